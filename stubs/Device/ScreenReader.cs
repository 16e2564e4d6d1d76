// Stand-in for the phone's screen (device program): reads what the app shows — page, tabs, popups, alert — as lines of text, and the elements a user can act on.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using Rg.Plugins.Popup.Services;
using Telerik.XamarinForms.Chart;
using Telerik.XamarinForms.Common.Data;
using Telerik.XamarinForms.DataControls;
using Telerik.XamarinForms.Input;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using Xamarin.Forms.Platform.Android;

namespace Device
{
    internal enum TargetKind
    {
        Button,
        Tappable,
        Toolbar,
        Entry,
        Picker,
        Switch,
        Date,
        Time,
        Stepper,
        List,
        AutoComplete
    }

    internal sealed class Target
    {
        public TargetKind Kind;
        public Element Element;
        public object Extra;
        public readonly List<string> Names = new List<string>();
        public readonly List<object> Items = new List<object>();

        public void AddName(string name)
        {
            if (!string.IsNullOrWhiteSpace(name) && !Names.Contains(name.Trim()))
            {
                Names.Add(name.Trim());
            }
        }
    }

    internal sealed class ScreenModel
    {
        public readonly List<string> Lines = new List<string>();
        public readonly List<Target> Targets = new List<Target>();
        public AlertArguments Alert;
        public TabbedPage Tabs;
        public NavigationPage Navigation;
        public bool HasBackArrow;
    }

    internal static class ScreenReader
    {
        private static readonly ConditionalWeakTable<object, Dictionary<object, string>> FieldNames = new ConditionalWeakTable<object, Dictionary<object, string>>();
        private static readonly ConditionalWeakTable<Element, Dictionary<object, ItemView>> ItemViews = new ConditionalWeakTable<Element, Dictionary<object, ItemView>>();

        /// <summary>Reads the screen; runs on the main thread.</summary>
        public static ScreenModel Read()
        {
            var model = new ScreenModel();
            var shown = HeadlessPlatform.ShownPages;
            if (HeadlessPlatform.Application == null || shown.Count == 0)
            {
                model.Lines.Add("(blank screen)");
                return model;
            }

            var popups = PopupNavigation.Instance.PopupStack;
            var titleIndex = shown.ToList().FindIndex(p => !(p is NavigationPage));
            var titlePage = titleIndex >= 0 ? shown[titleIndex] : shown[shown.Count - 1];
            var leaf = shown[shown.Count - 1];
            model.Navigation = titleIndex > 0 ? shown[titleIndex - 1] as NavigationPage : null;
            model.HasBackArrow = model.Navigation != null
                                 && model.Navigation.Navigation.NavigationStack.Count > 1
                                 && NavigationPage.GetHasBackButton(titlePage);
            model.Lines.Add($"== {(model.HasBackArrow ? "<- " : string.Empty)}{Describe(titlePage)} ==");

            var pageLayer = new Walker(model, model.Lines, popups.Count == 0);
            // Toolbar items from every shown page are listed together, whatever their Order,
            // unlike Android, which keeps items with Order Secondary in an overflow menu until
            // that menu is opened.
            var toolbar = shown.SelectMany(p => p.ToolbarItems).Distinct().ToList();
            if (toolbar.Count > 0)
            {
                model.Lines.Add("toolbar: " + string.Join(" ", toolbar.Select(t => $"({t.Text})")));
                if (popups.Count == 0)
                {
                    foreach (var item in toolbar)
                    {
                        var target = new Target { Kind = TargetKind.Toolbar, Extra = item };
                        target.AddName(item.Text);
                        target.AddName(item.AutomationId);
                        model.Targets.Add(target);
                    }
                }
            }

            foreach (var page in shown)
            {
                if (page is TabbedPage tabs)
                {
                    model.Tabs = tabs;
                    model.Lines.Add("tabs: " + string.Join(" | ", tabs.Children.Select(c => c == tabs.CurrentPage ? $"*{Title(c)}*" : Title(c))));
                }
            }

            if (shown.Any(p => p.IsBusy))
            {
                model.Lines.Add("<busy>");
            }

            if (leaf is ContentPage content && content.Content != null)
            {
                pageLayer.Walk(content.Content);
            }

            for (var i = 0; i < popups.Count; i++)
            {
                var popup = popups[i];
                model.Lines.Add($"== popup {Describe(popup)} ==");
                if (popup.IsBusy)
                {
                    model.Lines.Add("<busy>");
                }

                if (popup.Content != null)
                {
                    new Walker(model, model.Lines, i == popups.Count - 1).Walk(popup.Content);
                }
            }

            foreach (var alert in HeadlessPlatform.Alerts)
            {
                model.Lines.Add($"== alert: {alert.Title} ==");
                if (!string.IsNullOrEmpty(alert.Message))
                {
                    model.Lines.AddRange(alert.Message.Replace("\r", string.Empty).Split('\n'));
                }

                model.Lines.Add(string.Join(" ", new[] { alert.Accept, alert.Cancel }.Where(b => b != null).Select(b => $"({b})")));
                model.Alert = alert;
            }

            return model;
        }

        public static string NameOf(Element element)
        {
            if (!string.IsNullOrEmpty(element.StyleId))
            {
                return element.StyleId;
            }

            for (var owner = element.Parent; owner != null; owner = owner.Parent)
            {
                var names = FieldNames.GetValue(owner, BuildFieldNames);
                if (names.TryGetValue(element, out var name))
                {
                    return name;
                }
            }

            return null;
        }

        public static string ItemText(object item, string path)
        {
            if (item == null)
            {
                return string.Empty;
            }

            if (!string.IsNullOrEmpty(path))
            {
                var property = item.GetType().GetProperty(path, BindingFlags.Public | BindingFlags.Instance);
                if (property != null)
                {
                    return Convert.ToString(property.GetValue(item), CultureInfo.CurrentCulture) ?? string.Empty;
                }
            }

            return item.ToString();
        }

        private static Dictionary<object, string> BuildFieldNames(object owner)
        {
            var names = new Dictionary<object, string>(ReferenceEqualityComparer.Instance);
            var type = owner.GetType();
            if (type.Assembly == typeof(Element).Assembly)
            {
                return names;
            }

            for (var t = type; t != null && t.Assembly != typeof(Element).Assembly; t = t.BaseType)
            {
                foreach (var field in t.GetFields(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.DeclaredOnly))
                {
                    if (typeof(Element).IsAssignableFrom(field.FieldType) && field.GetValue(owner) is Element value && !names.ContainsKey(value))
                    {
                        names[value] = field.Name;
                    }
                }
            }

            return names;
        }

        private static string Describe(Page page)
        {
            var title = page.Title;
            return string.IsNullOrWhiteSpace(title) ? page.GetType().Name : $"{page.GetType().Name}: {title}";
        }

        private static string Title(Page page)
        {
            return string.IsNullOrWhiteSpace(page.Title) ? page.GetType().Name : page.Title;
        }

        private sealed class ItemView
        {
            public DataTemplate Template;
            public View View;
            public object Source;
        }

        private sealed class Walker
        {
            private readonly ScreenModel _model;
            private readonly List<string> _output;
            private readonly bool _interactive;
            private readonly string _itemNumber;

            public Walker(ScreenModel model, List<string> output, bool interactive, string itemNumber = null)
            {
                _model = model;
                _output = output;
                _interactive = interactive;
                _itemNumber = itemNumber;
            }

            public void Walk(Element element)
            {
                if (element is VisualElement visual)
                {
                    if (!visual.IsVisible)
                    {
                        return;
                    }

                    HeadlessPlatform.Track(visual);
                }

                switch (element)
                {
                    case RadListView list:
                        WalkList(list);
                        return;
                    case RadAutoCompleteView autoComplete:
                        WalkAutoComplete(autoComplete);
                        return;
                    case RadCartesianChart chart:
                        // Only the horizontal axis labels are written out, unlike the real chart,
                        // which also draws the plotted series and the other axis.
                        var labels = chart.GetHorizontalLabels()?.ToList() ?? new List<string>();
                        Emit("chart: " + (labels.Count == 0 ? "(empty)" : string.Join(" | ", labels)));
                        return;
                    case ActivityIndicator indicator:
                        if (indicator.IsRunning)
                        {
                            Emit("<busy>");
                        }

                        return;
                    case Button button:
                        Emit($"({button.Text}){Disabled(button)}");
                        AddTarget(TargetKind.Button, button, button.Text, NameOf(button), button.AutomationId);
                        return;
                    case ImageButton imageButton:
                        var imageName = NameOf(imageButton) ?? (imageButton.Source as FileImageSource)?.File ?? "image";
                        Emit($"({imageName}){Disabled(imageButton)}");
                        AddTarget(TargetKind.Button, imageButton, imageName, imageButton.AutomationId);
                        return;
                    case SearchBar searchBar:
                        Field(searchBar, TargetKind.Entry, searchBar.Placeholder, searchBar.Text);
                        return;
                    case Entry entry:
                        Field(entry, TargetKind.Entry, entry.Placeholder, entry.IsPassword ? new string('*', (entry.Text ?? string.Empty).Length) : entry.Text);
                        return;
                    case Editor editor:
                        Field(editor, TargetKind.Entry, editor.Placeholder, editor.Text);
                        return;
                    case Picker picker:
                        var items = picker.Items;
                        var selected = picker.SelectedIndex >= 0 && picker.SelectedIndex < items.Count ? items[picker.SelectedIndex] : string.Empty;
                        // The first 20 picker options are listed inline under the closed field,
                        // unlike an Android picker, which shows its options only in a dialog after
                        // a tap and lists all of them there.
                        var options = items.Count == 0
                            ? " options: (none)"
                            : " options: " + string.Join(", ", items.Take(20).Select((text, i) => $"{i + 1} {text}")) + (items.Count > 20 ? ", …" : string.Empty);
                        Field(picker, TargetKind.Picker, picker.Title, selected, options);
                        return;
                    case Switch toggle:
                        Field(toggle, TargetKind.Switch, null, toggle.IsToggled ? "on" : "off");
                        return;
                    case CheckBox checkBox:
                        Field(checkBox, TargetKind.Switch, null, checkBox.IsChecked ? "on" : "off");
                        return;
                    case DatePicker datePicker:
                        // The date is always written as yyyy-MM-dd, ignoring the DatePicker's
                        // Format property, unlike Android, which formats the shown date with that
                        // property.
                        Field(datePicker, TargetKind.Date, null, datePicker.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
                        return;
                    case TimePicker timePicker:
                        // The time is always written as 24-hour hours and minutes, ignoring the
                        // TimePicker's Format property, unlike Android, which formats the shown
                        // time with that property and the culture.
                        Field(timePicker, TargetKind.Time, null, $"{(int)timePicker.Time.TotalHours:00}:{timePicker.Time.Minutes:00}");
                        return;
                    case Stepper stepper:
                        // The stepper's value is printed, unlike Android, which draws a stepper as
                        // only a minus and a plus button with no number.
                        Field(stepper, TargetKind.Stepper, null, stepper.Value.ToString(CultureInfo.InvariantCulture));
                        return;
                }

                if (element is View view && view.GestureRecognizers.OfType<TapGestureRecognizer>().FirstOrDefault() is TapGestureRecognizer tap)
                {
                    var text = string.Join(" ", Texts(view));
                    var name = NameOf(view);
                    var shownText = text.Length > 0 ? text : name ?? "tap";
                    Emit($"({shownText}){Disabled(view)}");
                    var target = AddTarget(TargetKind.Tappable, view, shownText, name, view.AutomationId);
                    if (target != null)
                    {
                        target.Extra = tap;
                    }

                    return;
                }

                if (element is Label label)
                {
                    var text = LabelText(label);
                    if (!string.IsNullOrWhiteSpace(text))
                    {
                        foreach (var line in text.Replace("\r", string.Empty).Split('\n'))
                        {
                            if (!string.IsNullOrWhiteSpace(line))
                            {
                                Emit(line.Trim());
                            }
                        }
                    }

                    return;
                }

                if (element is Layout layout)
                {
                    IEnumerable<Element> children = ((ILayoutController)layout).Children;
                    if (layout is Grid)
                    {
                        children = children.Select((c, i) => (c, i))
                            .OrderBy(p => Grid.GetRow(p.c))
                            .ThenBy(p => Grid.GetColumn(p.c))
                            .ThenBy(p => p.i)
                            .Select(p => p.c)
                            .ToList();
                    }

                    // Every visible child is written out whatever its position, so a ScrollView's
                    // content appears in full, unlike Android, which draws only the part inside
                    // the visible area until the user scrolls.
                    foreach (var child in children.ToList())
                    {
                        Walk(child);
                    }
                }
            }

            private void Emit(string line)
            {
                _output.Add(line);
            }

            private Target AddTarget(TargetKind kind, Element element, params string[] names)
            {
                if (!_interactive)
                {
                    return null;
                }

                var target = new Target { Kind = kind, Element = element };
                foreach (var name in names)
                {
                    target.AddName(name);
                    if (_itemNumber != null && !string.IsNullOrWhiteSpace(name))
                    {
                        target.AddName($"{name} {_itemNumber}");
                    }
                }

                _model.Targets.Add(target);
                return target;
            }

            private void Field(View view, TargetKind kind, string hint, string value, string suffix = "")
            {
                var name = NameOf(view);
                var label = NeighbourLabel(view);
                var shownName = name ?? (string.IsNullOrWhiteSpace(hint) ? null : hint) ?? label ?? kind.ToString().ToLowerInvariant();
                var focus = HeadlessPlatform.Focused == view ? ">" : string.Empty;
                Emit($"{focus}[{shownName}: {value}]{Disabled(view)}{suffix}");
                AddTarget(kind, view, name, hint, label, view.AutomationId);
            }

            private void WalkList(RadListView list)
            {
                var name = NameOf(list) ?? "list";
                Emit(name + ":");
                var target = AddTarget(TargetKind.List, list, name, list.AutomationId);
                var numbered = new List<object>();
                var entries = list.GetDataView()?.Items ?? (IReadOnlyList<object>)Array.Empty<object>();
                // Every entry in the data view is numbered and written out at once, unlike the
                // real list, which only draws the rows that fit its visible area and shows the
                // rest on scrolling.
                foreach (var entry in entries)
                {
                    AddEntry(list, entry, numbered);
                }

                if (entries.Count == 0)
                {
                    Emit("  (empty)");
                }

                target?.Items.AddRange(numbered);
                if (ItemViews.TryGetValue(list, out var views))
                {
                    var shown = new HashSet<object>(numbered, ReferenceEqualityComparer.Instance);
                    foreach (var stale in views.Keys.Where(k => !(k is IDataGroup) && !shown.Contains(k)).ToList())
                    {
                        views[stale].View.BindingContext = null;
                        views.Remove(stale);
                    }
                }
            }

            private void AddEntry(RadListView list, object entry, List<object> numbered)
            {
                if (!(entry is IDataGroup group))
                {
                    AddItem(list, entry, numbered);
                    return;
                }

                var parts = list.GroupHeaderTemplate != null ? ItemParts(list, list.GroupHeaderTemplate, group, null) : new List<string>();
                var header = parts.Count > 0 ? string.Join(" | ", parts) : Convert.ToString(group.Key, CultureInfo.CurrentCulture);
                Emit(group.IsExpanded ? $"  # {header}" : $"  # {header} (+{group.Items.Count})");
                var target = AddTarget(TargetKind.Tappable, list, header, Convert.ToString(group.Key, CultureInfo.CurrentCulture));
                if (target != null)
                {
                    target.Extra = group;
                }

                if (group.IsExpanded)
                {
                    foreach (var item in group.Items)
                    {
                        AddEntry(list, item, numbered);
                    }
                }
            }

            private void AddItem(RadListView list, object item, List<object> numbered)
            {
                numbered.Add(item);
                var number = numbered.Count;
                var selected = list.SelectedItems != null && list.SelectedItems.Contains(item) ? "*" : string.Empty;
                var parts = ItemParts(list, list.ItemTemplate, item, number.ToString(CultureInfo.InvariantCulture));
                var text = parts.Count > 0 ? string.Join(" | ", parts) : Convert.ToString(item, CultureInfo.CurrentCulture);
                Emit($"  {number}.{selected} {text}");
            }

            private List<string> ItemParts(Element owner, DataTemplate template, object item, string number)
            {
                var parts = new List<string>();
                var view = ItemViewFor(owner, template, item);
                if (view != null)
                {
                    new Walker(_model, parts, _interactive && number != null, number).Walk(view);
                }

                return parts;
            }

            private static View ItemViewFor(Element owner, DataTemplate template, object item)
            {
                if (template is DataTemplateSelector selector)
                {
                    template = selector.SelectTemplate(item, owner);
                }

                if (template == null || item == null)
                {
                    return null;
                }

                var views = ItemViews.GetValue(owner, _ => new Dictionary<object, ItemView>(ReferenceEqualityComparer.Instance));
                if (!views.TryGetValue(item, out var cached) || cached.Template != template || cached.Source != (owner as RadListView)?.ItemsSource)
                {
                    var content = template.CreateContent();
                    var view = content as View ?? (content as ViewCell)?.View;
                    if (view == null)
                    {
                        return null;
                    }

                    view.Parent = owner;
                    view.BindingContext = item;
                    cached = new ItemView { Template = template, View = view, Source = (owner as RadListView)?.ItemsSource };
                    views[item] = cached;
                }

                return cached.View;
            }

            private void WalkAutoComplete(RadAutoCompleteView autoComplete)
            {
                var name = NameOf(autoComplete);
                var label = NeighbourLabel(autoComplete);
                var shownName = name ?? (string.IsNullOrWhiteSpace(autoComplete.Watermark) ? null : autoComplete.Watermark) ?? label ?? "autocomplete";
                var focus = HeadlessPlatform.Focused == autoComplete ? ">" : string.Empty;
                Emit($"{focus}[{shownName}: {autoComplete.Text}]{Disabled(autoComplete)}");
                var suggestions = (autoComplete.Suggestions ?? Enumerable.Empty<object>()).Cast<object>().ToList();
                if (autoComplete.IsSuggestionsOpen)
                {
                    for (var i = 0; i < suggestions.Count; i++)
                    {
                        Emit($"  > {i + 1}. {ItemText(suggestions[i], autoComplete.SearchPath)}");
                    }
                }

                var target = AddTarget(TargetKind.AutoComplete, autoComplete, name, autoComplete.Watermark, label, autoComplete.AutomationId);
                target?.Items.AddRange(suggestions);
            }

            private static string Disabled(VisualElement element)
            {
                return element.IsEnabled ? string.Empty : " disabled";
            }

            private static string LabelText(Label label)
            {
                if (label.FormattedText != null && label.FormattedText.Spans.Count > 0)
                {
                    return string.Concat(label.FormattedText.Spans.Select(s => s.Text));
                }

                return label.Text;
            }

            private static IEnumerable<string> Texts(Element element)
            {
                if (element is VisualElement visual && !visual.IsVisible)
                {
                    yield break;
                }

                if (element is Label label)
                {
                    var text = LabelText(label);
                    if (!string.IsNullOrWhiteSpace(text))
                    {
                        yield return text.Trim();
                    }

                    yield break;
                }

                if (element is Button button)
                {
                    yield return button.Text;
                    yield break;
                }

                if (element is Layout layout)
                {
                    foreach (var child in ((ILayoutController)layout).Children)
                    {
                        foreach (var text in Texts(child))
                        {
                            yield return text;
                        }
                    }
                }
            }

            private static string NeighbourLabel(View view)
            {
                if (!(view.Parent is Layout parent))
                {
                    return null;
                }

                var siblings = ((ILayoutController)parent).Children.ToList();
                var index = siblings.IndexOf(view);
                foreach (var i in new[] { index - 1, index + 1 })
                {
                    if (i >= 0 && i < siblings.Count && siblings[i] is Label label && label.IsVisible)
                    {
                        var text = LabelText(label);
                        if (!string.IsNullOrWhiteSpace(text))
                        {
                            return text.Trim();
                        }
                    }
                }

                return null;
            }
        }
    }
}
