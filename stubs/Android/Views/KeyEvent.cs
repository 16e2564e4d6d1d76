// Stand-in for Xamarin.Android (Android.Views.Keycode, KeyEvent): hardware key presses with the key's code, printed label and back-key tracking.
namespace Android.Views
{
    public enum Keycode
    {
        Unknown = 0,
        Back = 4,
        Num0 = 7,
        Num1 = 8,
        Num2 = 9,
        Num3 = 10,
        Num4 = 11,
        Num5 = 12,
        Num6 = 13,
        Num7 = 14,
        Num8 = 15,
        Num9 = 16,
        Enter = 66,
        Numpad0 = 144,
        Numpad1 = 145,
        Numpad2 = 146,
        Numpad3 = 147,
        Numpad4 = 148,
        Numpad5 = 149,
        Numpad6 = 150,
        Numpad7 = 151,
        Numpad8 = 152,
        Numpad9 = 153
    }

    public enum KeyEventActions
    {
        Down = 0,
        Up = 1,
        Multiple = 2
    }

    public class KeyEvent
    {
        public KeyEvent(KeyEventActions action, Keycode code)
        {
            Action = action;
            KeyCode = code;
        }

        public KeyEventActions Action { get; }

        public Keycode KeyCode { get; }

        /// <summary>
        /// This is always 0 here; Android reports how many times a held key has repeated.
        /// </summary>
        public int RepeatCount => 0;

        public bool IsTracking { get; private set; }

        public bool IsCanceled { get; private set; }

        public char DisplayLabel
        {
            get
            {
                if (KeyCode >= Keycode.Num0 && KeyCode <= Keycode.Num9)
                {
                    return (char)('0' + (KeyCode - Keycode.Num0));
                }

                if (KeyCode >= Keycode.Numpad0 && KeyCode <= Keycode.Numpad9)
                {
                    return (char)('0' + (KeyCode - Keycode.Numpad0));
                }

                // Android's key character map also labels letters and other keys; here every key
                // but a digit gives '\0'.
                return '\0';
            }
        }

        public void StartTracking()
        {
            IsTracking = true;
        }
    }
}
