// Stand-in for Xamarin.Android (Android.Content.PM.ConfigChanges, ScreenOrientation): the activity attribute's manifest values.
using System;

namespace Android.Content.PM
{
    /// <summary>
    /// Defines a subset of Android's flags, with Android's values.
    /// </summary>
    [Flags]
    public enum ConfigChanges
    {
        Locale = 0x0004,
        Keyboard = 0x0010,
        KeyboardHidden = 0x0020,
        Orientation = 0x0080,
        ScreenLayout = 0x0100,
        UiMode = 0x0200,
        ScreenSize = 0x0400,
        SmallestScreenSize = 0x0800
    }

    public enum ScreenOrientation
    {
        Unspecified = -1,
        Landscape = 0,
        Portrait = 1
    }
}
