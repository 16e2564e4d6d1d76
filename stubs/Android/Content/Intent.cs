// Stand-in for Xamarin.Android (Android.Content.Intent, IntentFilter, ActivityFlags): messages that start or reach an activity, with an action and extras.
using System;
using System.Collections.Generic;
using Android.OS;

namespace Android.Content
{
    [Flags]
    public enum ActivityFlags
    {
        ClearTop = 0x04000000,
        NewTask = 0x10000000,
        SingleTop = 0x20000000
    }

    public class Intent : IParcelable
    {
        private Bundle _extras;

        public Intent()
        {
        }

        public Intent(string action)
        {
            Action = action;
        }

        public Intent(Context packageContext, Type type)
        {
            Component = type;
        }

        public Intent(Intent other)
        {
            Action = other.Action;
            Component = other.Component;
            Flags = other.Flags;
            if (other._extras != null)
            {
                _extras = new Bundle(other._extras);
            }
        }

        public string Action { get; set; }

        public Type Component { get; set; }

        public ActivityFlags Flags { get; set; }

        public Bundle Extras => _extras == null ? null : new Bundle(_extras);

        public Intent AddFlags(ActivityFlags flags)
        {
            Flags |= flags;
            return this;
        }

        public Intent SetAction(string action)
        {
            Action = action;
            return this;
        }

        public bool HasExtra(string name)
        {
            return _extras != null && _extras.ContainsKey(name);
        }

        public Intent PutExtra(string name, string value)
        {
            ExtrasForWrite().PutString(name, value);
            return this;
        }

        public Intent PutExtra(string name, IParcelable value)
        {
            ExtrasForWrite().PutParcelable(name, value);
            return this;
        }

        public Intent PutExtra(string name, IParcelable[] value)
        {
            ExtrasForWrite().PutParcelableArray(name, value);
            return this;
        }

        public Intent PutExtra(string name, byte[] value)
        {
            ExtrasForWrite().PutByteArray(name, value);
            return this;
        }

        public string GetStringExtra(string name)
        {
            return _extras?.GetString(name);
        }

        public IParcelable GetParcelableExtra(string name)
        {
            return _extras?.GetParcelable(name);
        }

        public IParcelable[] GetParcelableArrayExtra(string name)
        {
            return _extras?.GetParcelableArray(name);
        }

        public byte[] GetByteArrayExtra(string name)
        {
            return _extras?.GetByteArray(name);
        }

        /// <summary>Copies the other intent's action (when this has none or it differs) and extras into this one.</summary>
        public int FillIn(Intent other, int flags)
        {
            // Android keeps an existing action unless flags include FILL_IN_ACTION, but this stub
            // always takes the other intent's action. The result is always 0 here, where Android
            // returns a bit for each field it filled.
            if (other.Action != null)
            {
                Action = other.Action;
            }

            if (other._extras != null)
            {
                ExtrasForWrite().PutAll(other._extras);
            }

            return 0;
        }

        private Bundle ExtrasForWrite()
        {
            return _extras ?? (_extras = new Bundle());
        }
    }

    public class IntentFilter
    {
        private readonly List<string> _actions = new List<string>();

        public IntentFilter()
        {
        }

        public IntentFilter(string action)
        {
            AddAction(action);
        }

        public void AddAction(string action)
        {
            if (!_actions.Contains(action))
            {
                _actions.Add(action);
            }
        }

        public bool HasAction(string action)
        {
            return _actions.Contains(action);
        }

        public int CountActions()
        {
            return _actions.Count;
        }

        public string GetAction(int index)
        {
            return _actions[index];
        }
    }
}
