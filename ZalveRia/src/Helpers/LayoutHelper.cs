/*
 * Extension that animates a layout to an offset with linear easing; the onFocus flag does not
 * change the call that is made.
 */
using Xamarin.Forms;

namespace ZalveRia.Helpers
{
    public static class LayoutHelper
    {
        #region Public Methods

        /// <summary>
        /// With the defaults, the layout moves back to offset (0, 0) over 50 milliseconds.
        /// </summary>
        public static void SetLayoutPosition(this Layout layout, bool onFocus, int x = 0, int y = 0, uint length = 50)
        {
            if (onFocus)
            {
                layout.TranslateTo(x, y, length, Easing.Linear);
            }
            else
            {
                layout.TranslateTo(x, y, length, Easing.Linear);
            }
        }

        #endregion
    }
}
