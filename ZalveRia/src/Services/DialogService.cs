using ZalveRia.Resources.Translations;
using Prism.Common;
using Prism.Services;
using System.Threading.Tasks;


namespace ZalveRia.Services
{

    /// <summary>
    /// a dialog service class that will include our standarised Alert messages
    /// </summary>
    public class DialogService : PageDialogService
    {
        public DialogService(IApplicationProvider applicationProvider) : base(applicationProvider)
        {

        }

        /// <summary>
        /// show a standard error message pop up 
        /// </summary>
        /// <param name="msg">the string to be displayed</param>
        public Task DisplayErrorMsgAsync(string msg)
        {
            return DisplayAlertAsync(AppResources.Error, msg, AppResources.Close);
        }

        /// <summary>
        /// a method that will display a connection error message
        /// </summary>
        public Task DisplayConnectionErrorMsgAsync(bool isNotConnected)
        {
            // True means the device itself has no internet; false means the device is online but
            // the farm side could not be reached.
            var msg = isNotConnected
                ? AppResources.InternetConnectionErrorMessage
                : AppResources.FarmInternetConnectionErrorMessage;
            return DisplayAlertAsync(AppResources.NoConnectionMessageHeader, msg,
                AppResources.Ok);
        }

        public Task<bool> DisplayConnectionErrorRetryMsgAsync(bool isNotConnected)
        {
            var msg = isNotConnected
                ? AppResources.InternetConnectionErrorMessage
                : AppResources.FarmInternetConnectionErrorMessage;
            // Returns true when the user picks Retry and false on Cancel.
            return DisplayAlertAsync(AppResources.NoConnectionMessageHeader, msg,
                AppResources.Retry,
                AppResources.Cancel);
        }

        /// <summary>
        /// a method that will display logout options
        /// </summary>
        /// <returns>true if clicked yes</returns>
        public Task<bool> DisplayLogoutDialogAsync()
        {
            // Returns true only for Yes; Cancel or dismissal returns false.
            return DisplayAlertAsync(AppResources.Logout, AppResources.LogoutMsg,
                AppResources.Yes,
                AppResources.Cancel);
        }

        /// <summary>
        /// display a message to inform user there are unsaved chenges and will requre his permission to clear
        /// </summary>
        public Task<bool> DisplayUnsavedChangesDialogAsync()
        {
            // Returns true when the user agrees to clear the unsaved changes; callers should keep
            // the changes on false.
            return DisplayAlertAsync(AppResources.UnsavedChangesMsgHeader, AppResources.UnsavedChangesMsg,
                AppResources.Yes, AppResources.Cancel);
        }
    }
}
