// Stand-in for Xamarin.Forms.Platform.Android (the platform side of pages): shows the application's pages on the headless device — platform-enables them, sends Appearing/Disappearing as pages are shown and hidden, keeps focus, and holds the alerts Page.DisplayAlert opens until the device answers them.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Android.OS;
using Xamarin.Forms.Internals;

namespace Xamarin.Forms.Platform.Android
{
    public static class HeadlessPlatform
    {
        private static readonly object Gate = new object();
        private static readonly object AlertSubscriber = new object();
        private static readonly List<AlertArguments> OpenAlerts = new List<AlertArguments>();
        private static readonly ConditionalWeakTable<VisualElement, object> FocusHooked = new ConditionalWeakTable<VisualElement, object>();
        private static readonly ConditionalWeakTable<Page, object> ContainerHooked = new ConditionalWeakTable<Page, object>();
        private static readonly PageSync Sync = new PageSync();
        private static List<Page> _shown = new List<Page>();
        private static HashSet<Page> _enabled = new HashSet<Page>();
        private static bool _syncing;
        private static bool _syncAgain;
        private static bool _started;
        private static Application _application;

        /// <summary>The activity that loaded the application.</summary>
        public static FormsAppCompatActivity Activity { get; private set; }

        public static Application Application => _application;

        /// <summary>Open alerts, oldest first; the last one is on top.</summary>
        public static IReadOnlyList<AlertArguments> Alerts
        {
            get
            {
                lock (Gate)
                {
                    return OpenAlerts.ToArray();
                }
            }
        }

        /// <summary>The element that has focus, or null.</summary>
        public static VisualElement Focused { get; private set; }

        /// <summary>The pages shown now, from the application's main (or top modal) page down to the innermost current page.</summary>
        public static IReadOnlyList<Page> ShownPages => _shown.ToArray();

        /// <summary>Closes an open alert with the button's result (accept = true) on the main thread.</summary>
        public static void Answer(AlertArguments alert, bool accept)
        {
            lock (Gate)
            {
                if (!OpenAlerts.Remove(alert))
                {
                    return;
                }
            }

            new Handler(Looper.MainLooper).Post(() => alert.SetResult(accept));
        }

        /// <summary>Lets the element take and give up focus as a real control would (Focus(), Unfocus()).</summary>
        public static void Track(VisualElement element)
        {
            // Focus moves here only for tracked elements through Focus() and Unfocus(), whereas on
            // Android each rendered control's native view takes focus itself.
            if (element == null || FocusHooked.TryGetValue(element, out _))
            {
                return;
            }

            FocusHooked.Add(element, null);
            element.FocusChangeRequested += OnFocusChangeRequested;
        }

        /// <summary>Gives the element focus (the user touched it), taking it from the element that had it.</summary>
        public static void SetFocus(VisualElement element)
        {
            if (Focused == element)
            {
                return;
            }

            var previous = Focused;
            Focused = element;
            if (previous != null)
            {
                previous.SetValueFromRenderer(VisualElement.IsFocusedPropertyKey, false);
            }

            if (element != null)
            {
                Track(element);
                element.SetValueFromRenderer(VisualElement.IsFocusedPropertyKey, true);
            }
        }

        internal static void Start()
        {
            if (_started)
            {
                return;
            }

            _started = true;
            // Alerts are only queued here until Answer closes them, whereas Xamarin.Forms on
            // Android shows each one as an AlertDialog whose button completes it.
            MessagingCenter.Subscribe<Page, AlertArguments>(AlertSubscriber, Page.AlertSignalName, (page, alert) =>
            {
                lock (Gate)
                {
                    OpenAlerts.Add(alert);
                }
            });
            Looper.MainLooper.Queue.AddIdleHandler(Sync);
        }

        internal static void Attach(FormsAppCompatActivity activity, Application application)
        {
            if (_application != null)
            {
                _application.PropertyChanged -= OnApplicationPropertyChanged;
                _application.ModalPushed -= OnModalChanged;
                _application.ModalPopped -= OnModalChanged;
            }

            Activity = activity;
            _application = application;
            lock (Gate)
            {
                OpenAlerts.Clear();
            }

            application.PropertyChanged += OnApplicationPropertyChanged;
            application.ModalPushed += OnModalChanged;
            application.ModalPopped += OnModalChanged;
            SyncPages();
        }

        internal static void Detach(FormsAppCompatActivity activity)
        {
            if (Activity != activity)
            {
                return;
            }

            foreach (var page in Enumerable.Reverse(_shown))
            {
                page.SendDisappearing();
            }

            _shown = new List<Page>();
            if (_application != null)
            {
                _application.PropertyChanged -= OnApplicationPropertyChanged;
                _application.ModalPushed -= OnModalChanged;
                _application.ModalPopped -= OnModalChanged;
            }

            _application = null;
            Activity = null;
            Focused = null;
        }

        private static void OnApplicationPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(Application.MainPage))
            {
                SyncPages();
            }
        }

        private static void OnModalChanged(object sender, EventArgs e)
        {
            SyncPages();
        }

        private static void OnContainerPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "CurrentPage" || e.PropertyName == "Detail")
            {
                SyncPages();
            }
        }

        private static void OnFocusChangeRequested(object sender, VisualElement.FocusRequestArgs e)
        {
            var element = (VisualElement)sender;
            if (e.Focus)
            {
                if (!element.IsEnabled || !element.IsVisible)
                {
                    e.Result = false;
                    return;
                }

                SetFocus(element);
                e.Result = true;
            }
            else
            {
                if (Focused == element)
                {
                    SetFocus(null);
                }

                e.Result = true;
            }
        }

        /// <summary>Brings the shown pages up to date with the application's navigation state.</summary>
        internal static void SyncPages()
        {
            if (_application == null)
            {
                return;
            }

            if (_syncing)
            {
                _syncAgain = true;
                return;
            }

            _syncing = true;
            try
            {
                var rounds = 0;
                do
                {
                    _syncAgain = false;
                    SyncOnce();
                }
                while (_syncAgain && ++rounds < 20);
            }
            finally
            {
                _syncing = false;
            }
        }

        private static void SyncOnce()
        {
            var application = _application;
            if (application == null)
            {
                return;
            }

            var chain = new List<Page>();
            var alive = new HashSet<Page>();
            var main = application.MainPage;
            var modals = main?.Navigation?.ModalStack ?? (IReadOnlyList<Page>)Array.Empty<Page>();
            var root = modals.Count > 0 ? modals[modals.Count - 1] : main;
            for (var page = root; page != null && !chain.Contains(page); page = Inner(page))
            {
                chain.Add(page);
            }

            if (main != null)
            {
                Collect(main, alive);
            }

            foreach (var modal in modals)
            {
                Collect(modal, alive);
            }

            foreach (var page in alive)
            {
                if (!page.IsPlatformEnabled)
                {
                    page.IsPlatformEnabled = true;
                }
            }

            foreach (var page in _enabled)
            {
                if (!alive.Contains(page) && page.IsPlatformEnabled)
                {
                    page.IsPlatformEnabled = false;
                }
            }

            _enabled = alive;
            if (chain.Count > 0)
            {
                TrackTree(chain[chain.Count - 1]);
            }

            var previous = _shown;
            _shown = chain;
            for (var i = previous.Count - 1; i >= 0; i--)
            {
                if (!chain.Contains(previous[i]))
                {
                    if (Focused != null && IsInside(Focused, previous[i]))
                    {
                        SetFocus(null);
                    }

                    previous[i].SendDisappearing();
                }
            }

            foreach (var page in chain)
            {
                if (!previous.Contains(page))
                {
                    page.SendAppearing();
                }
            }
        }

        private static Page Inner(Page page)
        {
            switch (page)
            {
                case FlyoutPage flyout:
                    return flyout.Detail;
                case IPageContainer<Page> container:
                    return container.CurrentPage;
                default:
                    return null;
            }
        }

        private static void Collect(Page page, HashSet<Page> alive)
        {
            if (page == null || !alive.Add(page))
            {
                return;
            }

            switch (page)
            {
                case NavigationPage navigation:
                    Hook(navigation);
                    foreach (var child in navigation.Navigation.NavigationStack)
                    {
                        Collect(child, alive);
                    }

                    break;
                case TabbedPage tabbed:
                    Hook(tabbed);
                    foreach (var child in tabbed.Children)
                    {
                        Collect(child, alive);
                    }

                    break;
                case CarouselPage carousel:
                    Hook(carousel);
                    foreach (var child in carousel.Children)
                    {
                        Collect(child, alive);
                    }

                    break;
                case FlyoutPage flyout:
                    Hook(flyout);
                    Collect(flyout.Flyout, alive);
                    Collect(flyout.Detail, alive);
                    break;
            }
        }

        private static void Hook(Page container)
        {
            if (ContainerHooked.TryGetValue(container, out _))
            {
                return;
            }

            ContainerHooked.Add(container, null);
            container.PropertyChanged += OnContainerPropertyChanged;
        }

        private static void TrackTree(Element element)
        {
            if (element is VisualElement visual)
            {
                Track(visual);
            }

            foreach (var child in ((IElementController)element).LogicalChildren)
            {
                if (!(child is Page))
                {
                    TrackTree(child);
                }
            }
        }

        private static bool IsInside(Element element, Element ancestor)
        {
            for (var e = element; e != null; e = e.Parent)
            {
                if (e == ancestor)
                {
                    return true;
                }
            }

            return false;
        }

        private sealed class PageSync : MessageQueue.IIdleHandler
        {
            public bool QueueIdle()
            {
                SyncPages();
                return true;
            }
        }
    }
}
