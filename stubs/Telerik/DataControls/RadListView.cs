// Stand-in for Telerik UI for Xamarin (RadListView): a list that groups, sorts, taps and selects its items; the device draws it.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Windows.Input;
using Telerik.XamarinForms.Common;
using Telerik.XamarinForms.Common.Data;
using Telerik.XamarinForms.DataControls.ListView;
using Telerik.XamarinForms.DataControls.ListView.Commands;
using Xamarin.Forms;
using SelectionMode = Telerik.XamarinForms.DataControls.ListView.SelectionMode;

namespace Telerik.XamarinForms.DataControls
{
    public class RadListView : View
    {
        public static readonly BindableProperty ItemsSourceProperty = BindableProperty.Create(nameof(ItemsSource), typeof(IEnumerable), typeof(RadListView),
            propertyChanged: (b, o, n) => ((RadListView)b).OnItemsSourceChanged(o as INotifyCollectionChanged, n as INotifyCollectionChanged));

        public static readonly BindableProperty ItemTemplateProperty = BindableProperty.Create(nameof(ItemTemplate), typeof(DataTemplate), typeof(RadListView));

        public static readonly BindableProperty GroupHeaderTemplateProperty = BindableProperty.Create(nameof(GroupHeaderTemplate), typeof(DataTemplate), typeof(RadListView));

        public static readonly BindableProperty ItemTapCommandProperty = BindableProperty.Create(nameof(ItemTapCommand), typeof(ICommand), typeof(RadListView));

        public static readonly BindableProperty SelectionModeProperty = BindableProperty.Create(nameof(SelectionMode), typeof(SelectionMode), typeof(RadListView), SelectionMode.Single);

        public static readonly BindableProperty SelectionChangedCommandProperty = BindableProperty.Create(nameof(SelectionChangedCommand), typeof(ICommand), typeof(RadListView));

        public static readonly BindableProperty GroupDescriptorsProperty = BindableProperty.Create(nameof(GroupDescriptors), typeof(ObservableCollection<GroupDescriptorBase>), typeof(RadListView),
            defaultBindingMode: BindingMode.OneWayToSource,
            propertyChanged: (b, o, n) => ((RadListView)b).Observe(o as INotifyCollectionChanged, n as INotifyCollectionChanged),
            defaultValueCreator: b => ((RadListView)b).CreateObserved<GroupDescriptorBase>());

        public static readonly BindableProperty SortDescriptorsProperty = BindableProperty.Create(nameof(SortDescriptors), typeof(ObservableCollection<SortDescriptorBase>), typeof(RadListView),
            defaultBindingMode: BindingMode.OneWayToSource,
            propertyChanged: (b, o, n) => ((RadListView)b).Observe(o as INotifyCollectionChanged, n as INotifyCollectionChanged),
            defaultValueCreator: b => ((RadListView)b).CreateObserved<SortDescriptorBase>());

        public static readonly BindableProperty SelectedItemProperty = BindableProperty.Create(nameof(SelectedItem), typeof(object), typeof(RadListView),
            defaultBindingMode: BindingMode.TwoWay,
            propertyChanged: (b, o, n) => ((RadListView)b).OnSelectedItemChanged(n));

        private readonly DataView _dataView;
        private readonly ObservableCollection<object> _selectedItems = new ObservableCollection<object>();
        private bool _loaded;

        public RadListView()
        {
            _dataView = new DataView(this);
            SelectedItems = new ReadOnlyObservableCollection<object>(_selectedItems);
        }

        public event EventHandler NativeControlLoaded;

        public IEnumerable ItemsSource
        {
            get => (IEnumerable)GetValue(ItemsSourceProperty);
            set => SetValue(ItemsSourceProperty, value);
        }

        public DataTemplate ItemTemplate
        {
            get => (DataTemplate)GetValue(ItemTemplateProperty);
            set => SetValue(ItemTemplateProperty, value);
        }

        public DataTemplate GroupHeaderTemplate
        {
            get => (DataTemplate)GetValue(GroupHeaderTemplateProperty);
            set => SetValue(GroupHeaderTemplateProperty, value);
        }

        public ICommand ItemTapCommand
        {
            get => (ICommand)GetValue(ItemTapCommandProperty);
            set => SetValue(ItemTapCommandProperty, value);
        }

        public SelectionMode SelectionMode
        {
            get => (SelectionMode)GetValue(SelectionModeProperty);
            set => SetValue(SelectionModeProperty, value);
        }

        public ICommand SelectionChangedCommand
        {
            get => (ICommand)GetValue(SelectionChangedCommandProperty);
            set => SetValue(SelectionChangedCommandProperty, value);
        }

        public ObservableCollection<GroupDescriptorBase> GroupDescriptors
        {
            get => (ObservableCollection<GroupDescriptorBase>)GetValue(GroupDescriptorsProperty);
            set => SetValue(GroupDescriptorsProperty, value);
        }

        public ObservableCollection<SortDescriptorBase> SortDescriptors
        {
            get => (ObservableCollection<SortDescriptorBase>)GetValue(SortDescriptorsProperty);
            set => SetValue(SortDescriptorsProperty, value);
        }

        public IList SelectedItems { get; }

        public object SelectedItem
        {
            get => GetValue(SelectedItemProperty);
            set => SetValue(SelectedItemProperty, value);
        }

        private void OnSelectedItemChanged(object item)
        {
            if (item == null)
            {
                foreach (var old in _selectedItems.ToList())
                {
                    DeselectItem(old);
                }
            }
            else
            {
                SelectItem(item);
            }
        }

        /// <summary>
        /// The first call raises NativeControlLoaded in this stub, because it has no platform
        /// control to load. In Telerik UI for Xamarin that event comes from the native control
        /// being loaded.
        /// </summary>
        public IDataViewCollection GetDataView()
        {
            if (!_loaded)
            {
                _loaded = true;
                NativeControlLoaded?.Invoke(this, EventArgs.Empty);
            }

            return _dataView;
        }

        public void TapItem(object item)
        {
            if (SelectionMode == SelectionMode.Multiple && _selectedItems.Contains(item))
            {
                DeselectItem(item);
            }
            else
            {
                SelectItem(item);
            }

            var context = new ItemTapCommandContext(item);
            if (ItemTapCommand?.CanExecute(context) == true)
            {
                ItemTapCommand.Execute(context);
            }
        }

        public void SelectItem(object item)
        {
            if (SelectionMode == SelectionMode.None || _selectedItems.Contains(item))
            {
                return;
            }

            var oldItems = SelectionMode == SelectionMode.Single && _selectedItems.Count > 0 ? _selectedItems.ToList() : null;
            if (oldItems != null)
            {
                _selectedItems.Clear();
            }

            _selectedItems.Add(item);
            SelectedItem = item;
            SendSelectionChanged(new List<object> { item }, oldItems);
        }

        public void DeselectItem(object item)
        {
            if (_selectedItems.Remove(item))
            {
                if (Equals(SelectedItem, item))
                {
                    SelectedItem = _selectedItems.LastOrDefault();
                }

                SendSelectionChanged(null, new List<object> { item });
            }
        }

        private void SendSelectionChanged(IList newItems, IList oldItems)
        {
            var context = new SelectionChangedCommandContext(newItems, oldItems);
            if (SelectionChangedCommand?.CanExecute(context) == true)
            {
                SelectionChangedCommand.Execute(context);
            }
        }

        private ObservableCollection<T> CreateObserved<T>()
        {
            var collection = new ObservableCollection<T>();
            Observe(null, collection);
            return collection;
        }

        private void Observe(INotifyCollectionChanged oldSource, INotifyCollectionChanged newSource)
        {
            if (oldSource != null)
            {
                oldSource.CollectionChanged -= OnSourceChanged;
            }

            if (newSource != null)
            {
                newSource.CollectionChanged += OnSourceChanged;
            }

            _dataView.Invalidate();
        }

        private void OnSourceChanged(object sender, NotifyCollectionChangedEventArgs e) => _dataView.Invalidate();

        private void OnItemsSourceChanged(INotifyCollectionChanged oldSource, INotifyCollectionChanged newSource)
        {
            if (oldSource != null)
            {
                oldSource.CollectionChanged -= OnItemsChanged;
            }

            if (newSource != null)
            {
                newSource.CollectionChanged += OnItemsChanged;
            }

            OnItemsChanged(null, null);
        }

        private void OnItemsChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            _dataView.Invalidate();
            if (_selectedItems.Count > 0)
            {
                var items = ItemsSource?.Cast<object>().ToList() ?? new List<object>();
                foreach (var gone in _selectedItems.Where(item => !items.Contains(item)).ToList())
                {
                    DeselectItem(gone);
                }
            }
        }

        private class DataView : IDataViewCollection
        {
            private readonly RadListView _owner;
            private IReadOnlyList<object> _items = new object[0];
            private bool _dirty = true;
            private bool _expandNew = true;

            public DataView(RadListView owner)
            {
                _owner = owner;
            }

            public IReadOnlyList<object> Items
            {
                get
                {
                    if (_dirty)
                    {
                        _dirty = false;
                        var source = _owner.ItemsSource?.Cast<object>().ToList() ?? new List<object>();
                        _items = Build(source, _owner.GroupDescriptors.ToList(), _items);
                    }

                    return _items;
                }
            }

            public void Invalidate() => _dirty = true;

            public void CollapseAll() => SetExpanded(false);

            public void ExpandAll() => SetExpanded(true);

            private void SetExpanded(bool expanded)
            {
                _expandNew = expanded;
                var pending = new Stack<object>(Items);
                while (pending.Count > 0)
                {
                    if (pending.Pop() is DataGroup group)
                    {
                        group.IsExpanded = expanded;
                        foreach (var child in group.Items)
                        {
                            pending.Push(child);
                        }
                    }
                }
            }

            private IReadOnlyList<object> Build(IEnumerable<object> items, IReadOnlyList<GroupDescriptorBase> groupBy, IReadOnlyList<object> previous)
            {
                if (groupBy.Count == 0)
                {
                    IOrderedEnumerable<object> sorted = null;
                    foreach (var descriptor in _owner.SortDescriptors.ToList())
                    {
                        sorted = sorted == null
                            ? (descriptor.SortOrder == SortOrder.Ascending ? items.OrderBy(descriptor.GetValue, ValueComparer.Instance) : items.OrderByDescending(descriptor.GetValue, ValueComparer.Instance))
                            : (descriptor.SortOrder == SortOrder.Ascending ? sorted.ThenBy(descriptor.GetValue, ValueComparer.Instance) : sorted.ThenByDescending(descriptor.GetValue, ValueComparer.Instance));
                    }

                    return (sorted ?? items).ToList();
                }

                var first = groupBy[0];
                var rest = groupBy.Skip(1).ToList();
                var groups = items.GroupBy(first.GetKey);
                groups = first.SortOrder == SortOrder.Ascending ? groups.OrderBy(g => g.Key, ValueComparer.Instance) : groups.OrderByDescending(g => g.Key, ValueComparer.Instance);
                var result = new List<object>();
                foreach (var group in groups)
                {
                    var old = previous.OfType<DataGroup>().FirstOrDefault(g => Equals(g.Key, group.Key));
                    result.Add(new DataGroup(group.Key, Build(group, rest, old?.Items ?? new object[0]), old?.IsExpanded ?? _expandNew));
                }

                return result;
            }
        }

        private class DataGroup : IDataGroup
        {
            public DataGroup(object key, IReadOnlyList<object> items, bool isExpanded)
            {
                Key = key;
                Items = items;
                IsExpanded = isExpanded;
            }

            public object Key { get; }

            public IReadOnlyList<object> Items { get; }

            public bool IsExpanded { get; set; }
        }
    }
}
