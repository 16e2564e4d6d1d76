// Stand-in for Prism (Prism.Common, Prism.Services): the application provider and the page dialog service showing alerts on the main page.
using System.Threading.Tasks;
using Prism.Common;
using Xamarin.Forms;

namespace Prism.Common
{
    public interface IApplicationProvider
    {
        Page MainPage { get; set; }
    }

    public class ApplicationProvider : IApplicationProvider
    {
        public Page MainPage
        {
            get => Application.Current?.MainPage;
            set => Application.Current.MainPage = value;
        }
    }
}

namespace Prism.Services
{
    /// <summary>
    /// Prism's own class implements IPageDialogService; this one implements no interface, so it
    /// resolves only as the concrete type.
    /// </summary>
    public class PageDialogService
    {
        protected readonly IApplicationProvider _applicationProvider;

        public PageDialogService(IApplicationProvider applicationProvider)
        {
            _applicationProvider = applicationProvider;
        }

        public virtual Task<bool> DisplayAlertAsync(string title, string message, string acceptButton, string cancelButton) =>
            _applicationProvider.MainPage.DisplayAlert(title, message, acceptButton, cancelButton);

        public virtual Task DisplayAlertAsync(string title, string message, string cancelButton) =>
            _applicationProvider.MainPage.DisplayAlert(title, message, cancelButton);
    }
}
