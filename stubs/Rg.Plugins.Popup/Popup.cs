// Stand-in for Rg.Plugins.Popup (platform entry): start-up hook and the hardware back key for open popups.
using System;
using Rg.Plugins.Popup.Services;

namespace Rg.Plugins.Popup
{
    public static class Popup
    {
        public static void Init(object context, object bundle)
        {
        }

        public static bool SendBackPressed(Action backPressedHandler = null)
        {
            if (PopupNavigation.Instance.PopupStack.Count > 0)
            {
                PopupNavigation.Instance.PopAsync();
                return true;
            }

            backPressedHandler?.Invoke();
            return false;
        }
    }
}
