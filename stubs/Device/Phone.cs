// Stand-in for an Android phone (device program): launches the app's MainActivity on the device's main thread, takes a person's input lines and answers with the screen as text.
using System;
using System.Collections.Generic;
using Stopwatch = System.Diagnostics.Stopwatch;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.Nfc;
using Android.Nfc.Tech;
using Android.OS;
using Android.Views;
using Prism;
using Prism.Ioc;
using Rg.Plugins.Popup.Services;
using Telerik.XamarinForms.Common.Data;
using Telerik.XamarinForms.DataControls;
using Telerik.XamarinForms.Input;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using ZalveRia.Droid;
using ZalveRia.Providers;

namespace Device
{
    /// <summary>
    /// The phone. Launch() starts the app; Send(line) runs one input line and returns the screen once the app has settled;
    /// WaitFor(text, timeout) returns the screen as soon as it shows the text; Quit() closes the app.
    /// </summary>
    public sealed class Phone : IDisposable
    {
        public const string Help =
            "tap <button text or name> | type <name> <text> | enter <name> | item [<list>] <n> | select [<list>] <n> | deselect [<list>] <n>\n" +
            "pick <name> <n or text> | check <name> | date <name> yyyy-mm-dd | time <name> hh:mm | answer <button text>\n" +
            "back | up | keys <digits> | nfc <text> | tab <n or title> | network off|on | wait <seconds> | screen | launch | quit";

        private static readonly TimeSpan ShortQuiet = TimeSpan.FromMilliseconds(150);
        private static readonly TimeSpan LongQuiet = TimeSpan.FromMilliseconds(800);
        private static readonly TimeSpan RealWaitLimit = TimeSpan.FromSeconds(3);

        private readonly object _printedGate = new object();
        private readonly List<string> _printed = new List<string>();
        private readonly Handler _main = new Handler(Looper.MainLooper);
        private readonly Instrumentation _instrumentation = new Instrumentation();
        private int _recentStart;
        private MainActivity _activity;
        private TextWriter _originalOut;
        private CultureInfo _originalDefaultCulture;
        private CultureInfo _originalDefaultUiCulture;
        private bool _quit;

        /// <param name="dataDirectory">The device's storage folder (sets DEVICE_DATA_DIR); null keeps the environment's.</param>
        /// <param name="locale">The device's Java locale text, e.g. "iw_IL" (sets DEVICE_LOCALE); null keeps the environment's.</param>
        public Phone(string dataDirectory = null, string locale = null)
        {
            if (dataDirectory != null)
            {
                Environment.SetEnvironmentVariable("DEVICE_DATA_DIR", dataDirectory);
            }

            if (locale != null)
            {
                Environment.SetEnvironmentVariable("DEVICE_LOCALE", locale);
            }
        }

        /// <summary>Longest time one input waits for the app to settle before the screen is drawn anyway.</summary>
        public TimeSpan SettleTimeout { get; set; } = TimeSpan.FromSeconds(20);

        /// <summary>The error of the last input (no such element, disabled, no alert…), or null; the screen also starts with "! error".</summary>
        public string LastError { get; private set; }

        /// <summary>Every line the app printed (analytics, vibrate…) since launch.</summary>
        public IReadOnlyList<string> Printed
        {
            get
            {
                lock (_printedGate)
                {
                    return _printed.ToArray();
                }
            }
        }

        /// <summary>True while the app's activity is alive (not closed, not crashed).</summary>
        public bool IsRunning => _activity != null && !_activity.IsDestroyed && Looper.MainLooper.Queue.Crash == null;

        /// <summary>Starts the app as the launcher does (MainActivity: OnCreate, OnStart, OnResume) and returns the first screen.</summary>
        public string Launch()
        {
            if (IsRunning)
            {
                return Screen();
            }

            _quit = false;
            if (_originalOut == null)
            {
                _originalOut = Console.Out;
                Console.SetOut(new LineWriter(AddPrinted));
                _originalDefaultCulture = CultureInfo.DefaultThreadCurrentCulture;
                _originalDefaultUiCulture = CultureInfo.DefaultThreadCurrentUICulture;
                // Formatting here follows the invariant culture whatever the device locale is; on
                // a device, Xamarin sets the culture from the device's locale.
                CultureInfo.DefaultThreadCurrentCulture = CultureInfo.InvariantCulture;
                CultureInfo.DefaultThreadCurrentUICulture = CultureInfo.InvariantCulture;
            }

            Looper.MainLooper.Queue.Reset();
            StartRecent();
            LastError = null;
            try
            {
                RunOnMain(() =>
                {
                    CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
                    CultureInfo.CurrentUICulture = CultureInfo.InvariantCulture;
                    Xamarin.Essentials.Connectivity.ClearHandlers();
                    // The intent carries only the MAIN action; a launcher's intent also names the
                    // LAUNCHER category and the activity's component.
                    var activity = new MainActivity { Intent = new Intent("android.intent.action.MAIN") };
                    _activity = activity;
                    // A new, empty Bundle goes to OnCreate here, while Android passes null on a
                    // fresh start, so a null check on the saved state finds one.
                    _instrumentation.CallActivityOnCreate(activity, new Bundle());
                    _instrumentation.CallActivityOnStart(activity);
                    _instrumentation.CallActivityOnResume(activity);
                    return true;
                }, rethrowAppErrors: true);
            }
            catch (CommandException ex)
            {
                LastError = ex.Message;
            }

            Settle();
            return Compose();
        }

        /// <summary>Runs one input line (see Help) and returns the screen after the app settles.</summary>
        public string Send(string inputLine)
        {
            var line = (inputLine ?? string.Empty).Trim();
            StartRecent();
            LastError = null;
            var space = line.IndexOf(' ');
            var command = (space < 0 ? line : line.Substring(0, space)).ToLowerInvariant();
            var args = space < 0 ? string.Empty : line.Substring(space + 1).Trim();
            try
            {
                if (command == "launch")
                {
                    return Launch();
                }

                if (command == "quit")
                {
                    Quit();
                    return "(phone off)";
                }

                if (command == "help")
                {
                    return Help;
                }

                if (command.Length > 0 && command != "screen")
                {
                    if (!IsRunning)
                    {
                        throw new CommandException("the app is not running (launch starts it)");
                    }

                    Run(command, args);
                }
            }
            catch (CommandException ex)
            {
                LastError = ex.Message;
            }

            Settle();
            return Compose();
        }

        /// <summary>The screen now, with the lines printed since the last input.</summary>
        public string Screen()
        {
            return Compose();
        }

        /// <summary>Waits (pumping the device) until the screen contains the text; returns that screen or throws TimeoutException with the last screen.</summary>
        public string WaitFor(string text, TimeSpan timeout)
        {
            var watch = Stopwatch.StartNew();
            while (true)
            {
                var screen = Compose();
                if (screen.Contains(text, StringComparison.Ordinal))
                {
                    return screen;
                }

                if (watch.Elapsed > timeout || Looper.MainLooper.Queue.Crash != null)
                {
                    throw new TimeoutException($"\"{text}\" not on the screen after {timeout.TotalSeconds:0.#} s:\n{screen}");
                }

                Thread.Sleep(50);
            }
        }

        /// <summary>Closes the app (OnPause, OnStop, OnDestroy), drops what is left on the main thread, and gives standard output back.</summary>
        public void Quit()
        {
            if (_quit)
            {
                return;
            }

            _quit = true;
            var activity = _activity;
            if (activity != null && !activity.IsDestroyed && Looper.MainLooper.Queue.Crash == null)
            {
                try
                {
                    RunOnMain(() =>
                    {
                        if (activity.IsResumed)
                        {
                            _instrumentation.CallActivityOnPause(activity);
                        }

                        if (!activity.IsDestroyed)
                        {
                            _instrumentation.CallActivityOnStop(activity);
                            _instrumentation.CallActivityOnDestroy(activity);
                        }

                        while (PopupNavigation.Instance.PopupStack.Count > 0)
                        {
                            PopupNavigation.Instance.PopAsync(false);
                        }

                        return true;
                    }, rethrowAppErrors: false);
                }
                catch (CommandException)
                {
                }
            }

            Looper.MainLooper.Queue.Reset();
            _activity = null;
            if (_originalOut != null)
            {
                Console.Out.Flush();
                Console.SetOut(_originalOut);
                _originalOut = null;
                CultureInfo.DefaultThreadCurrentCulture = _originalDefaultCulture;
                CultureInfo.DefaultThreadCurrentUICulture = _originalDefaultUiCulture;
            }
        }

        public void Dispose()
        {
            Quit();
        }

        private void Run(string command, string args)
        {
            switch (command)
            {
                case "tap":
                    Act(model => Tap(model, Required(args, "tap <button text or name>")));
                    break;
                case "type":
                    Act(model => Type(model, Required(args, "type <name> <text>")));
                    break;
                case "enter":
                    Act(model => Enter(model, Required(args, "enter <name>")));
                    break;
                case "item":
                case "select":
                case "deselect":
                    Act(model => ListItem(model, command, Required(args, command + " [<list>] <n>")));
                    break;
                case "pick":
                    Act(model => Pick(model, Required(args, "pick <name> <n or text>")));
                    break;
                case "check":
                    Act(model => Check(model, Required(args, "check <name>")));
                    break;
                case "date":
                    Act(model => SetDate(model, Required(args, "date <name> yyyy-mm-dd")));
                    break;
                case "time":
                    Act(model => SetTime(model, Required(args, "time <name> hh:mm")));
                    break;
                case "answer":
                    Answer(Required(args, "answer <button text>"));
                    break;
                case "back":
                    Back();
                    break;
                case "up":
                    Act(Up);
                    break;
                case "keys":
                    Keys(Required(args, "keys <digits>"));
                    break;
                case "nfc":
                    Nfc(Required(args, "nfc <text>"));
                    break;
                case "tab":
                    Act(model => Tab(model, Required(args, "tab <n or title>")));
                    break;
                case "network":
                    Network(args);
                    break;
                case "wait":
                    Wait(args);
                    break;
                default:
                    throw new CommandException($"unknown command \"{command}\" (help lists them)");
            }
        }

        private void Tap(ScreenModel model, string args)
        {
            NoAlert(model);
            var target = Find(model, args, TargetKind.Button, TargetKind.Tappable, TargetKind.Toolbar)
                         ?? Find(model, args, TargetKind.Entry, TargetKind.AutoComplete, TargetKind.Switch)
                         ?? throw new CommandException($"nothing to tap called \"{args}\"");
            switch (target.Kind)
            {
                case TargetKind.Toolbar:
                    ((IMenuItemController)target.Extra).Activate();
                    return;
                case TargetKind.Tappable when target.Extra is IDataGroup group:
                    group.IsExpanded = !group.IsExpanded;
                    return;
                case TargetKind.Switch:
                    Toggle(target);
                    return;
                case TargetKind.Entry:
                case TargetKind.AutoComplete:
                    Focus(target);
                    return;
            }

            var view = (VisualElement)target.Element;
            if (!view.IsEnabled)
            {
                throw new CommandException($"\"{args}\" is disabled");
            }

            switch (target.Element)
            {
                case Button button:
                    button.SendPressed();
                    button.SendReleased();
                    button.SendClicked();
                    break;
                case ImageButton imageButton:
                    imageButton.SendPressed();
                    imageButton.SendReleased();
                    imageButton.SendClicked();
                    break;
                default:
                    ((TapGestureRecognizer)target.Extra).SendTapped((View)target.Element);
                    break;
            }
        }

        private void Type(ScreenModel model, string args)
        {
            NoAlert(model);
            var (target, text) = FindWithValue(model, args, allowEmptyValue: true, TargetKind.Entry, TargetKind.AutoComplete);
            if (target.Element is InputView input && input.IsReadOnly)
            {
                throw new CommandException($"\"{target.Names.FirstOrDefault()}\" is read-only");
            }

            Focus(target);
            switch (target.Element)
            {
                case Entry entry:
                    if (entry.MaxLength >= 0 && text.Length > entry.MaxLength)
                    {
                        text = text.Substring(0, entry.MaxLength);
                    }

                    // The whole text is set in one change; a keyboard on a device usually commits
                    // it character by character, giving a text change for each.
                    entry.SetValueFromRenderer(Entry.TextProperty, text);
                    break;
                case SearchBar searchBar:
                    searchBar.SetValueFromRenderer(SearchBar.TextProperty, text);
                    break;
                case Editor editor:
                    editor.SetValueFromRenderer(Editor.TextProperty, text);
                    break;
                case RadAutoCompleteView autoComplete:
                    autoComplete.SetValueFromRenderer(RadAutoCompleteView.TextProperty, text);
                    if (text.Length > 0)
                    {
                        autoComplete.ShowSuggestions();
                    }

                    break;
            }
        }

        private void Enter(ScreenModel model, string args)
        {
            NoAlert(model);
            var target = Find(model, args, TargetKind.Entry) ?? throw new CommandException($"no field called \"{args}\"");
            switch (target.Element)
            {
                case SearchBar searchBar:
                    searchBar.OnSearchButtonPressed();
                    break;
                case Entry entry:
                    if (entry.ReturnType != ReturnType.Next && HeadlessPlatform.Focused == entry)
                    {
                        HeadlessPlatform.SetFocus(null);
                    }

                    entry.SendCompleted();
                    break;
                case Editor editor:
                    editor.SendCompleted();
                    break;
            }
        }

        private void ListItem(ScreenModel model, string command, string args)
        {
            NoAlert(model);
            var words = args.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (!int.TryParse(words[words.Length - 1], out var number))
            {
                throw new CommandException($"{command} [<list>] <n>: \"{words[words.Length - 1]}\" is not a number");
            }

            var name = string.Join(" ", words.Take(words.Length - 1));
            var target = name.Length == 0
                ? model.Targets.FirstOrDefault(t => t.Kind == TargetKind.List) ?? throw new CommandException("no list on the screen")
                : Find(model, name, TargetKind.List) ?? throw new CommandException($"no list called \"{name}\"");
            if (number < 1 || number > target.Items.Count)
            {
                throw new CommandException($"the list has {target.Items.Count} items; no item {number}");
            }

            var list = (RadListView)target.Element;
            var item = target.Items[number - 1];
            switch (command)
            {
                case "item":
                    list.TapItem(item);
                    break;
                case "select":
                    list.SelectItem(item);
                    break;
                default:
                    list.DeselectItem(item);
                    break;
            }
        }

        private void Pick(ScreenModel model, string args)
        {
            NoAlert(model);
            var (target, value) = FindWithValue(model, args, allowEmptyValue: false, TargetKind.Picker, TargetKind.AutoComplete);
            if (target.Element is Picker picker)
            {
                var items = picker.Items;
                var index = int.TryParse(value, out var n) && n >= 1 && n <= items.Count
                    ? n - 1
                    : IndexOf(items.ToList(), value);
                if (index < 0)
                {
                    throw new CommandException($"\"{value}\" is not an option of {target.Names.FirstOrDefault()}");
                }

                picker.SetValueFromRenderer(Picker.SelectedIndexProperty, index);
                return;
            }

            var autoComplete = (RadAutoCompleteView)target.Element;
            var texts = target.Items.Select(i => ScreenReader.ItemText(i, autoComplete.SearchPath)).ToList();
            var chosen = int.TryParse(value, out var number) && number >= 1 && number <= texts.Count
                ? number - 1
                : IndexOf(texts, value);
            if (chosen < 0)
            {
                throw new CommandException($"\"{value}\" is not a suggestion of {target.Names.FirstOrDefault()}");
            }

            autoComplete.ChooseSuggestion(target.Items[chosen]);
        }

        private void Check(ScreenModel model, string args)
        {
            NoAlert(model);
            var target = Find(model, args, TargetKind.Switch) ?? throw new CommandException($"no switch called \"{args}\"");
            Toggle(target);
        }

        private void SetDate(ScreenModel model, string args)
        {
            NoAlert(model);
            var (target, value) = FindWithValue(model, args, allowEmptyValue: false, TargetKind.Date);
            if (!DateTime.TryParseExact(value, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date))
            {
                throw new CommandException($"\"{value}\" is not a date yyyy-mm-dd");
            }

            Enabled(target);
            target.Element.SetValueFromRenderer(DatePicker.DateProperty, date);
        }

        private void SetTime(ScreenModel model, string args)
        {
            NoAlert(model);
            var (target, value) = FindWithValue(model, args, allowEmptyValue: false, TargetKind.Time);
            if (!TimeSpan.TryParseExact(value, new[] { @"h\:mm", @"hh\:mm" }, CultureInfo.InvariantCulture, out var time) || time.TotalHours >= 24)
            {
                throw new CommandException($"\"{value}\" is not a time hh:mm");
            }

            Enabled(target);
            target.Element.SetValueFromRenderer(TimePicker.TimeProperty, time);
        }

        private void Answer(string button)
        {
            var alert = HeadlessPlatform.Alerts.LastOrDefault() ?? throw new CommandException("no alert is open");
            if (alert.Accept != null && string.Equals(alert.Accept, button, StringComparison.OrdinalIgnoreCase))
            {
                HeadlessPlatform.Answer(alert, true);
            }
            else if (alert.Cancel != null && string.Equals(alert.Cancel, button, StringComparison.OrdinalIgnoreCase))
            {
                HeadlessPlatform.Answer(alert, false);
            }
            else
            {
                throw new CommandException($"the alert has no button \"{button}\"");
            }
        }

        private void Back()
        {
            var alert = HeadlessPlatform.Alerts.LastOrDefault();
            if (alert != null)
            {
                HeadlessPlatform.Answer(alert, false);
                return;
            }

            var activity = _activity;
            RunOnMain(() => activity.DispatchKeyEvent(new KeyEvent(KeyEventActions.Down, Keycode.Back)), rethrowAppErrors: true);
            RunOnMain(() => activity.DispatchKeyEvent(new KeyEvent(KeyEventActions.Up, Keycode.Back)), rethrowAppErrors: true);
        }

        private void Up(ScreenModel model)
        {
            NoAlert(model);
            if (!model.HasBackArrow)
            {
                throw new CommandException("there is no back arrow on this page");
            }

            model.Navigation.PopAsync();
        }

        private void Keys(string digits)
        {
            var activity = _activity;
            foreach (var c in digits.Where(c => !char.IsWhiteSpace(c)))
            {
                if (c < '0' || c > '9')
                {
                    throw new CommandException($"\"{c}\" is not a digit key");
                }
            }

            var keyboard = RunOnMain(() => PrismApplicationBase.Current.Container.Resolve<IKeyboardProvider>(), rethrowAppErrors: true);
            var searchTerm = keyboard.GetType().GetProperty("SearchTerm");
            var term = searchTerm.GetValue(keyboard);
            foreach (var c in digits.Where(char.IsDigit))
            {
                var code = Keycode.Num0 + (c - '0');
                RunOnMain(() => activity.DispatchKeyEvent(new KeyEvent(KeyEventActions.Down, code)), rethrowAppErrors: true);
                RunOnMain(() => activity.DispatchKeyEvent(new KeyEvent(KeyEventActions.Up, code)), rethrowAppErrors: true);
            }

            // The wand's pause ends the term when the provider's timer sets a new SearchTerm; only then
            // does the next input start a term of its own.
            var watch = Stopwatch.StartNew();
            while (ReferenceEquals(searchTerm.GetValue(keyboard), term) && watch.Elapsed < SettleTimeout)
            {
                Thread.Sleep(10);
            }

            Thread.Sleep(200);
        }

        private void Nfc(string text)
        {
            var tag = new Tag(Guid.NewGuid().ToByteArray().Take(7).ToArray(), Java.Lang.Class.FromType(typeof(Ndef)).Name, "android.nfc.tech.NfcA");
            var message = new NdefMessage(new[] { NdefRecord.CreateTextRecord("en", text) });
            if (!NfcAdapter.GetDefaultAdapter(Android.App.Application.Context).DiscoverTag(tag, message))
            {
                throw new CommandException("no app is reading NFC tags now");
            }

            Thread.Sleep(300);
        }

        private void Tab(ScreenModel model, string args)
        {
            NoAlert(model);
            var tabs = model.Tabs ?? throw new CommandException("this page has no tabs");
            var children = tabs.Children.ToList();
            var index = int.TryParse(args, out var n) && n >= 1 && n <= children.Count
                ? n - 1
                : children.FindIndex(c => string.Equals(c.Title, args, StringComparison.OrdinalIgnoreCase));
            if (index < 0)
            {
                throw new CommandException($"no tab \"{args}\"");
            }

            tabs.CurrentPage = children[index];
        }

        private void Network(string args)
        {
            Xamarin.Essentials.NetworkAccess access;
            switch (args.ToLowerInvariant())
            {
                case "off":
                    access = Xamarin.Essentials.NetworkAccess.None;
                    break;
                case "on":
                    access = Xamarin.Essentials.NetworkAccess.Internet;
                    break;
                default:
                    throw new CommandException("network off|on");
            }

            RunOnMain(() =>
            {
                Xamarin.Essentials.Connectivity.SetNetworkAccess(access);
                return true;
            }, rethrowAppErrors: true);
        }

        private void Wait(string args)
        {
            if (!double.TryParse(args, NumberStyles.Float, CultureInfo.InvariantCulture, out var seconds) || seconds < 0)
            {
                throw new CommandException("wait <seconds>");
            }

            var total = TimeSpan.FromSeconds(seconds);
            // Waits longer than 3 seconds sleep only 3 real seconds and move the uptime clock on
            // for the rest, running messages as they fall due; a device lets the whole time pass.
            var real = total < RealWaitLimit ? total : RealWaitLimit;
            var queue = Looper.MainLooper.Queue;
            var target = SystemClock.UptimeMillis() + (long)total.TotalMilliseconds;
            var watch = Stopwatch.StartNew();
            while (watch.Elapsed < real && queue.Crash == null)
            {
                Thread.Sleep(20);
            }

            for (var steps = 0; steps < 10000 && queue.Crash == null; steps++)
            {
                var next = queue.NextDueUptime;
                if (next == null || next.Value > target)
                {
                    break;
                }

                SystemClock.AdvanceTo(next.Value);
                Settle();
            }

            SystemClock.AdvanceTo(target);
        }

        private void Act(Action<ScreenModel> action)
        {
            RunOnMain(() =>
            {
                action(ScreenReader.Read());
                return true;
            }, rethrowAppErrors: true);
        }

        private T RunOnMain<T>(Func<T> function, bool rethrowAppErrors)
        {
            var done = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
            var posted = _main.Post(() =>
            {
                try
                {
                    done.TrySetResult(function());
                }
                catch (CommandException ex)
                {
                    done.TrySetException(ex);
                }
                catch (Exception ex)
                {
                    done.TrySetException(new CommandException("the app failed: " + ex.Message));
                    if (rethrowAppErrors)
                    {
                        throw;
                    }
                }
            });
            if (!posted)
            {
                throw new CommandException("the app's main thread has stopped");
            }

            try
            {
                // Here the input fails after SettleTimeout, which is 20 s unless changed; Android
                // flags an app as not responding when input goes unhandled for about 5 s.
                if (!done.Task.Wait(SettleTimeout))
                {
                    throw new CommandException("the app's main thread is not responding");
                }

                return done.Task.Result;
            }
            catch (AggregateException ex) when (ex.InnerException is CommandException inner)
            {
                throw inner;
            }
        }

        private void Settle()
        {
            var queue = Looper.MainLooper.Queue;
            var watch = Stopwatch.StartNew();
            while (watch.Elapsed < SettleTimeout && queue.Crash == null)
            {
                var waitingForApp = queue.PendingOperations > 0 && HeadlessPlatform.Alerts.Count == 0;
                if (queue.IsIdle && queue.SinceLastActivity >= (waitingForApp ? LongQuiet : ShortQuiet))
                {
                    return;
                }

                Thread.Sleep(10);
            }
        }

        private string Compose()
        {
            var text = new StringBuilder();
            if (LastError != null)
            {
                text.AppendLine("! " + LastError);
            }

            var crash = Looper.MainLooper.Queue.Crash;
            if (crash != null)
            {
                text.AppendLine("*** ZalveRia has stopped ***");
                text.AppendLine(crash.GetType().Name + ": " + crash.Message);
                foreach (var frame in (crash.StackTrace ?? string.Empty).Split('\n').Take(8))
                {
                    text.AppendLine(frame.TrimEnd());
                }
            }
            else if (_activity == null || _activity.IsDestroyed)
            {
                text.AppendLine("(ZalveRia is closed)");
            }
            else
            {
                List<string> lines;
                try
                {
                    lines = RunOnMain(() =>
                    {
                        try
                        {
                            return ScreenReader.Read().Lines;
                        }
                        catch (Exception ex)
                        {
                            return new List<string> { "! the screen could not be read: " + ex };
                        }
                    }, rethrowAppErrors: false);
                }
                catch (CommandException ex)
                {
                    lines = new List<string> { "! " + ex.Message };
                }

                foreach (var line in lines)
                {
                    text.AppendLine(line);
                }
            }

            string[] recent;
            lock (_printedGate)
            {
                recent = _printed.Skip(_recentStart).ToArray();
            }

            if (recent.Length > 0)
            {
                text.AppendLine("-- printed --");
                foreach (var line in recent)
                {
                    text.AppendLine(line);
                }
            }

            return text.ToString().TrimEnd('\n', '\r');
        }

        private void StartRecent()
        {
            lock (_printedGate)
            {
                _recentStart = _printed.Count;
            }
        }

        private void AddPrinted(string line)
        {
            lock (_printedGate)
            {
                _printed.Add(line);
            }
        }

        private static string Required(string args, string usage)
        {
            if (string.IsNullOrWhiteSpace(args))
            {
                throw new CommandException("usage: " + usage);
            }

            return args;
        }

        private static void NoAlert(ScreenModel model)
        {
            if (model.Alert != null)
            {
                throw new CommandException($"an alert is open ({model.Alert.Title}); answer it first");
            }
        }

        private static void Enabled(Target target)
        {
            if (target.Element is VisualElement element && !element.IsEnabled)
            {
                throw new CommandException($"\"{target.Names.FirstOrDefault()}\" is disabled");
            }
        }

        private static void Focus(Target target)
        {
            Enabled(target);
            HeadlessPlatform.SetFocus((VisualElement)target.Element);
        }

        private static void Toggle(Target target)
        {
            Enabled(target);
            switch (target.Element)
            {
                case Switch toggle:
                    toggle.SetValueFromRenderer(Switch.IsToggledProperty, !toggle.IsToggled);
                    break;
                case CheckBox checkBox:
                    checkBox.SetValueFromRenderer(CheckBox.IsCheckedProperty, !checkBox.IsChecked);
                    break;
            }
        }

        private static int IndexOf(List<string> texts, string value)
        {
            var index = texts.FindIndex(t => string.Equals(t, value, StringComparison.OrdinalIgnoreCase));
            return index >= 0 ? index : texts.FindIndex(t => t != null && t.IndexOf(value, StringComparison.OrdinalIgnoreCase) >= 0);
        }

        private static Target Find(ScreenModel model, string name, params TargetKind[] kinds)
        {
            var candidates = model.Targets.Where(t => kinds.Contains(t.Kind)).ToList();
            return candidates.FirstOrDefault(t => t.Names.Any(n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase)))
                   ?? candidates.FirstOrDefault(t => t.Names.Any(n => n.IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0));
        }

        private static (Target, string) FindWithValue(ScreenModel model, string args, bool allowEmptyValue, params TargetKind[] kinds)
        {
            var words = args.Split(' ');
            var candidates = model.Targets.Where(t => kinds.Contains(t.Kind)).ToList();
            foreach (var exact in new[] { true, false })
            {
                for (var count = allowEmptyValue ? words.Length : words.Length - 1; count >= 1; count--)
                {
                    var name = string.Join(" ", words.Take(count));
                    var target = candidates.FirstOrDefault(t => t.Names.Any(n => exact
                        ? string.Equals(n, name, StringComparison.OrdinalIgnoreCase)
                        : n.IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0));
                    if (target != null)
                    {
                        return (target, string.Join(" ", words.Skip(count)));
                    }
                }
            }

            throw new CommandException($"no field matches \"{args}\"");
        }

        private sealed class CommandException : Exception
        {
            public CommandException(string message)
                : base(message)
            {
            }
        }

        private sealed class LineWriter : TextWriter
        {
            private readonly Action<string> _onLine;
            private readonly StringBuilder _current = new StringBuilder();

            public LineWriter(Action<string> onLine)
            {
                _onLine = onLine;
            }

            public override Encoding Encoding => Encoding.UTF8;

            public override void Write(char value)
            {
                lock (_current)
                {
                    if (value == '\n')
                    {
                        _onLine(_current.ToString().TrimEnd('\r'));
                        _current.Clear();
                    }
                    else
                    {
                        _current.Append(value);
                    }
                }
            }

            public override void Write(string value)
            {
                if (value == null)
                {
                    return;
                }

                lock (_current)
                {
                    foreach (var c in value)
                    {
                        Write(c);
                    }
                }
            }

            public override void WriteLine(string value)
            {
                lock (_current)
                {
                    Write(value);
                    Write('\n');
                }
            }

            public override void Flush()
            {
                lock (_current)
                {
                    if (_current.Length > 0)
                    {
                        _onLine(_current.ToString());
                        _current.Clear();
                    }
                }
            }
        }
    }
}
