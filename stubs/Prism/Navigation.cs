// Stand-in for Prism (Prism.Navigation, Prism.AppModel): parameters, navigation-aware interfaces and page navigation by the URI forms the app writes.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Prism.AppModel;
using Prism.Common;
using Prism.Ioc;
using Prism.Mvvm;
using Xamarin.Forms;

namespace Prism.AppModel
{
    /// <summary>
    /// Navigates pages by registered name and calls INavigationAware, IAutoInitialize and
    /// IDestructible on pages and their view models. It never animates, never shows pages modally
    /// and has no confirmation step like Prism's IConfirmNavigation.
    /// </summary>
    public interface IAutoInitialize
    {
    }
}

namespace Prism.Navigation
{
    /// <summary>
    /// Unlike Prism's parameters, this interface has no TryGetValue or GetValues, and no navigation
    /// mode is ever added to it.
    /// </summary>
    public interface INavigationParameters : IEnumerable<KeyValuePair<string, object>>
    {
        int Count { get; }

        IEnumerable<string> Keys { get; }

        object this[string key] { get; }

        void Add(string key, object value);

        bool ContainsKey(string key);

        T GetValue<T>(string key);
    }

    public class NavigationParameters : INavigationParameters
    {
        private readonly List<KeyValuePair<string, object>> _entries = new List<KeyValuePair<string, object>>();

        public int Count => _entries.Count;

        public IEnumerable<string> Keys => _entries.Select(e => e.Key);

        public object this[string key] => _entries.FirstOrDefault(e => e.Key == key).Value;

        public void Add(string key, object value) => _entries.Add(new KeyValuePair<string, object>(key, value));

        public bool ContainsKey(string key) => _entries.Any(e => e.Key == key);

        public T GetValue<T>(string key)
        {
            foreach (var entry in _entries)
            {
                if (entry.Key == key)
                {
                    return (T)ConvertValue(entry.Value, typeof(T));
                }
            }
            return default(T);
        }

        public IEnumerator<KeyValuePair<string, object>> GetEnumerator() => _entries.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public override string ToString() =>
            _entries.Count == 0 ? string.Empty : "?" + string.Join("&", _entries.Select(e => $"{e.Key}={e.Value}"));

        internal static object ConvertValue(object value, Type type)
        {
            var target = Nullable.GetUnderlyingType(type) ?? type;
            if (value == null)
            {
                return type.IsValueType && target == type ? Activator.CreateInstance(type) : null;
            }
            if (type.IsInstanceOfType(value) || target.IsInstanceOfType(value))
            {
                return value;
            }
            if (target.IsEnum)
            {
                return value is string text ? Enum.Parse(target, text, true) : Enum.ToObject(target, value);
            }
            return Convert.ChangeType(value, target, CultureInfo.InvariantCulture);
        }
    }

    public interface INavigationResult
    {
        bool Success { get; }

        Exception Exception { get; }
    }

    public class NavigationResult : INavigationResult
    {
        public bool Success { get; set; }

        public Exception Exception { get; set; }
    }

    public class NavigationException : Exception
    {
        public NavigationException(string message) : base(message)
        {
        }
    }

    public interface INavigationAware
    {
        void OnNavigatedFrom(INavigationParameters parameters);

        void OnNavigatedTo(INavigationParameters parameters);
    }

    public interface IDestructible
    {
        void Destroy();
    }

    public interface INavigationService
    {
        Task<INavigationResult> NavigateAsync(string name);

        Task<INavigationResult> NavigateAsync(string name, INavigationParameters parameters);

        Task<INavigationResult> GoBackAsync();

        Task<INavigationResult> GoBackAsync(INavigationParameters parameters);
    }

    public static class INavigationServiceExtensions
    {
        public static Task<INavigationResult> NavigateAsync(this INavigationService navigationService, string name,
            params (string Key, object Value)[] parameters)
        {
            var navigationParameters = new NavigationParameters();
            foreach (var (key, value) in parameters)
            {
                navigationParameters.Add(key, value);
            }
            return navigationService.NavigateAsync(name, navigationParameters);
        }
    }

    // A navigation service bound to one page (or to none, for the application); relative URIs are relative to that page.
    public class PageNavigationService : INavigationService
    {
        private static readonly ConditionalWeakTable<Page, object> _createdPages = new ConditionalWeakTable<Page, object>();
        private static bool _goingBack;
        private readonly IContainerExtension _container;
        private readonly IApplicationProvider _applicationProvider;

        public PageNavigationService(IContainerExtension container, IApplicationProvider applicationProvider)
        {
            _container = container;
            _applicationProvider = applicationProvider;
        }

        public Page Page { get; set; }

        public Task<INavigationResult> NavigateAsync(string name) => NavigateAsync(name, null);

        /// <summary>
        /// The name is used as it stands: a query such as Page?id=5 is not split off into
        /// parameters as Prism does. It is looked up as an unregistered name and the navigation
        /// fails.
        /// </summary>
        public Task<INavigationResult> NavigateAsync(string name, INavigationParameters parameters) =>
            Run($"navigate to '{name}'", () => NavigateCore(name, parameters ?? new NavigationParameters()));

        public Task<INavigationResult> GoBackAsync() => GoBackAsync(null);

        public Task<INavigationResult> GoBackAsync(INavigationParameters parameters) =>
            Run("go back", () => GoBackCore(CurrentPage(), parameters ?? new NavigationParameters()));

        private static async Task<INavigationResult> Run(string what, Func<Task> action)
        {
            try
            {
                await action();
                return new NavigationResult { Success = true };
            }
            catch (Exception e)
            {
                // Unlike Prism, a failure is also written to standard error before it is returned
                // in the result.
                Console.Error.WriteLine($"Navigation failed to {what}: {e}");
                return new NavigationResult { Success = false, Exception = e };
            }
        }

        private async Task NavigateCore(string uri, INavigationParameters parameters)
        {
            var segments = uri.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            var removes = segments.TakeWhile(s => s == "..").Count();
            var names = segments.Skip(removes).ToArray();
            var current = CurrentPage();
            if (uri.StartsWith("/") || current == null)
            {
                await NavigateAbsolute(names, parameters);
                return;
            }
            if (removes == 0)
            {
                // Where Prism would show the page modally when there is no NavigationPage to push
                // onto, this throws and the navigation fails.
                var host = FindNavigationPage(current)
                    ?? throw new NavigationException($"'{current.GetType().Name}' is not inside a NavigationPage to push onto.");
                var from = host.CurrentPage;
                var pages = await CreateAndPlace(names, parameters, host);
                NotifyNavigated(from, pages, parameters);
                return;
            }
            var parent = current.Parent as NavigationPage
                ?? throw new NavigationException($"'{current.GetType().Name}' needs a NavigationPage parent for '{uri}'.");
            var stack = parent.Navigation.NavigationStack.ToList();
            var index = stack.IndexOf(current);
            if (names.Length == 0)
            {
                var below = stack.Skip(Math.Max(0, index - (removes - 1))).Take(Math.Min(index, removes - 1)).ToList();
                foreach (var page in below)
                {
                    parent.Navigation.RemovePage(page);
                    Destroy(page);
                }
                await GoBackCore(current, parameters);
                return;
            }
            var removed = stack.Skip(Math.Max(0, index - (removes - 1))).Take(Math.Min(index + 1, removes)).ToList();
            var created = await CreateAndPlace(names, parameters, parent);
            foreach (var page in removed)
            {
                parent.Navigation.RemovePage(page);
            }
            NotifyNavigated(current, created, parameters);
            foreach (var page in removed)
            {
                Destroy(page);
            }
        }

        private async Task NavigateAbsolute(string[] names, INavigationParameters parameters)
        {
            var old = _applicationProvider.MainPage;
            var from = old == null ? null : Top(old);
            var pages = await CreateAndPlace(names, parameters, null);
            _applicationProvider.MainPage = pages[0];
            NotifyNavigated(from, pages, parameters);
            if (old != null)
            {
                Destroy(old);
            }
        }

        private async Task GoBackCore(Page current, INavigationParameters parameters)
        {
            var host = FindNavigationPage(current)
                ?? throw new NavigationException("There is no NavigationPage to go back in.");
            if (host.Navigation.NavigationStack.Count < 2)
            {
                throw new NavigationException("There is no page to go back to.");
            }
            var popped = host.CurrentPage;
            _goingBack = true;
            try
            {
                // Pops without animation.
                await host.PopAsync(false);
            }
            finally
            {
                _goingBack = false;
            }
            Invoke<INavigationAware>(popped, v => v.OnNavigatedFrom(parameters));
            Invoke<INavigationAware>(host.CurrentPage, v => v.OnNavigatedTo(parameters));
            Destroy(popped);
        }

        private async Task<List<Page>> CreateAndPlace(string[] names, INavigationParameters parameters, NavigationPage host)
        {
            if (names.Length == 0)
            {
                throw new NavigationException("Nothing to navigate to.");
            }
            var pages = names.Select(name => CreatePage(name, parameters)).ToList();
            for (var i = 0; i < pages.Count; i++)
            {
                if (host != null)
                {
                    // Pages are always pushed without animation, where Prism animates by default.
                    await host.PushAsync(pages[i], false);
                }
                else if (i > 0)
                {
                    // In an absolute URI, a page that follows one that is not a NavigationPage
                    // fails here, where Prism would push it modally.
                    throw new NavigationException($"'{names[i]}' cannot be shown: '{names[i - 1]}' is not a NavigationPage.");
                }
                if (pages[i] is NavigationPage navigationPage)
                {
                    host = navigationPage;
                }
            }
            return pages;
        }

        private Page CreatePage(string name, INavigationParameters parameters)
        {
            var type = _container.GetNavigationType(name)
                ?? throw new NavigationException($"No page is registered for navigation under the name '{name}'.");
            var page = (Page)(type.GetConstructor(Type.EmptyTypes) != null ? Activator.CreateInstance(type) : _container.Resolve(type));
            _createdPages.GetValue(page, _ => new object());
            if (page is NavigationPage navigationPage)
            {
                navigationPage.Popped += OnSystemGoBack;
            }
            if (page is TabbedPage tabbedPage)
            {
                foreach (var child in tabbedPage.Children.Where(c => c.BindingContext == null || c.BindingContext == page.BindingContext))
                {
                    ViewModelLocationProvider.AutowireViewModel(child);
                }
            }
            if (page.BindingContext == null)
            {
                ViewModelLocationProvider.AutowireViewModel(page);
            }
            AutoInitialize(page, parameters);
            if (page is TabbedPage tabs)
            {
                foreach (var child in tabs.Children.Where(c => c.BindingContext != page.BindingContext))
                {
                    AutoInitialize(child, parameters);
                }
            }
            return page;
        }

        private static void AutoInitialize(Page page, INavigationParameters parameters)
        {
            foreach (var target in new object[] { page, page.BindingContext }.OfType<IAutoInitialize>().Distinct())
            {
                var properties = target.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance)
                    .Where(p => p.CanWrite && p.SetMethod.IsPublic && p.GetIndexParameters().Length == 0);
                foreach (var property in properties)
                {
                    foreach (var parameter in parameters)
                    {
                        if (string.Equals(parameter.Key, property.Name, StringComparison.InvariantCultureIgnoreCase))
                        {
                            property.SetValue(target, NavigationParameters.ConvertValue(parameter.Value, property.PropertyType));
                            break;
                        }
                    }
                }
            }
        }

        // A page popped by the device (hardware back key or the navigation-bar arrow) is navigated from, and the page below it to.
        private static void OnSystemGoBack(object sender, NavigationEventArgs e)
        {
            if (_goingBack)
            {
                return;
            }
            var parameters = new NavigationParameters();
            Invoke<INavigationAware>(e.Page, v => v.OnNavigatedFrom(parameters));
            Invoke<INavigationAware>(((NavigationPage)sender).CurrentPage, v => v.OnNavigatedTo(parameters));
            Destroy(e.Page);
        }

        private static void NotifyNavigated(Page from, List<Page> to, INavigationParameters parameters)
        {
            if (from != null)
            {
                Invoke<INavigationAware>(from, v => v.OnNavigatedFrom(parameters));
            }
            foreach (var page in to)
            {
                Invoke<INavigationAware>(page, v => v.OnNavigatedTo(parameters));
            }
        }

        // The page and its view model; for a TabbedPage also its current tab and that tab's view model.
        private static void Invoke<T>(Page page, Action<T> action)
        {
            var targets = new List<object> { page, page.BindingContext };
            if (page is TabbedPage tabbedPage && tabbedPage.CurrentPage != null)
            {
                targets.Add(tabbedPage.CurrentPage);
                targets.Add(tabbedPage.CurrentPage.BindingContext);
            }
            foreach (var target in targets.OfType<T>().Distinct().ToList())
            {
                action(target);
            }
        }

        private static void Destroy(Page page)
        {
            if (page is NavigationPage navigationPage)
            {
                foreach (var child in navigationPage.Navigation.NavigationStack.Reverse().ToList())
                {
                    Destroy(child);
                }
            }
            else if (page is TabbedPage tabbedPage)
            {
                foreach (var child in tabbedPage.Children.ToList())
                {
                    Destroy(child);
                }
            }
            foreach (var target in new[] { page.BindingContext, page }.OfType<IDestructible>().Distinct().ToList())
            {
                target.Destroy();
            }
            page.BindingContext = null;
        }

        private Page CurrentPage()
        {
            var page = Page;
            if (page != null && !_createdPages.TryGetValue(page, out _) && FindNavigationPage(page) == null && page != _applicationProvider.MainPage)
            {
                page = null;
            }
            if (page != null && !IsShown(page))
            {
                throw new NavigationException($"'{page.GetType().Name}' is no longer shown.");
            }
            if (page == null && _applicationProvider.MainPage != null)
            {
                page = Top(_applicationProvider.MainPage);
                while (page is TabbedPage tabbedPage && tabbedPage.CurrentPage != null)
                {
                    page = Top(tabbedPage.CurrentPage);
                }
            }
            return page;
        }

        private static bool IsShown(Element element)
        {
            while (element != null && !(element is Application))
            {
                element = element.Parent;
            }
            return element != null;
        }

        private static Page Top(Page page)
        {
            while (page is NavigationPage navigationPage && navigationPage.CurrentPage != null)
            {
                page = navigationPage.CurrentPage;
            }
            return page;
        }

        private static NavigationPage FindNavigationPage(Page page)
        {
            for (var element = page?.Parent; element != null; element = element.Parent)
            {
                if (element is NavigationPage navigationPage)
                {
                    return navigationPage;
                }
            }
            return null;
        }
    }
}
