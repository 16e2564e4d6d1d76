// Stand-in for Rg.Plugins.Popup (popup navigation): keeps the stack of open popups that the device draws over the page.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Rg.Plugins.Popup.Pages;
using Xamarin.Forms;

namespace Rg.Plugins.Popup.Services
{
    public interface IPopupNavigation
    {
        IReadOnlyList<PopupPage> PopupStack { get; }

        Task PushAsync(PopupPage page, bool animate = true);

        Task PopAsync(bool animate = true);
    }

    public static class PopupNavigation
    {
        public static IPopupNavigation Instance { get; } = new PopupNavigationImpl();
    }

    internal class PopupNavigationImpl : IPopupNavigation
    {
        private readonly List<PopupPage> _stack = new List<PopupPage>();

        public IReadOnlyList<PopupPage> PopupStack
        {
            get
            {
                lock (_stack)
                {
                    return _stack.ToArray();
                }
            }
        }

        /// <summary>
        /// The animate flag is ignored and nothing is drawn: the page is only recorded, parented
        /// and sent Appearing, and the returned task is already complete, whereas the library adds
        /// a native view and awaits its animation.
        /// </summary>
        public Task PushAsync(PopupPage page, bool animate = true)
        {
            if (page == null)
            {
                throw new ArgumentNullException(nameof(page));
            }

            lock (_stack)
            {
                if (_stack.Contains(page))
                {
                    throw new InvalidOperationException("The popup is already open.");
                }

                _stack.Add(page);
            }

            if (page.Parent == null && Application.Current != null)
            {
                page.Parent = Application.Current;
            }

            page.IsPlatformEnabled = true;
            page.SendAppearing();
            return Task.CompletedTask;
        }

        public Task PopAsync(bool animate = true)
        {
            PopupPage page;
            lock (_stack)
            {
                if (_stack.Count == 0)
                {
                    throw new InvalidOperationException("No popup is open.");
                }

                page = _stack[_stack.Count - 1];
                _stack.RemoveAt(_stack.Count - 1);
            }

            page.SendDisappearing();
            if (page.Parent == Application.Current)
            {
                page.Parent = null;
            }

            return Task.CompletedTask;
        }
    }
}
