// Stand-in for Xamarin.Android (Android.OS.Bundle, IParcelable): a key/value map of values passed between components.
using System.Collections.Generic;

namespace Android.OS
{
    /// <summary>
    /// Declares the marker interface for values a Bundle may carry, and a Bundle that keeps every
    /// value by key in an in-memory dictionary, with typed getters returning null for absent or
    /// mismatched keys.
    /// </summary>
    public interface IParcelable
    {
    }

    public sealed class Bundle : IParcelable
    {
        private readonly Dictionary<string, object> _values = new Dictionary<string, object>();

        public Bundle()
        {
        }

        public Bundle(Bundle other)
        {
            if (other != null)
            {
                foreach (var pair in other._values)
                {
                    _values[pair.Key] = pair.Value;
                }
            }
        }

        public int Size()
        {
            return _values.Count;
        }

        public ICollection<string> KeySet()
        {
            return _values.Keys;
        }

        public bool ContainsKey(string key)
        {
            return _values.ContainsKey(key);
        }

        public void PutString(string key, string value)
        {
            _values[key] = value;
        }

        public string GetString(string key)
        {
            return _values.TryGetValue(key, out var value) ? value as string : null;
        }

        public void PutParcelable(string key, IParcelable value)
        {
            _values[key] = value;
        }

        public IParcelable GetParcelable(string key)
        {
            return _values.TryGetValue(key, out var value) ? value as IParcelable : null;
        }

        public void PutParcelableArray(string key, IParcelable[] value)
        {
            _values[key] = value;
        }

        public IParcelable[] GetParcelableArray(string key)
        {
            return _values.TryGetValue(key, out var value) ? value as IParcelable[] : null;
        }

        public void PutByteArray(string key, byte[] value)
        {
            _values[key] = value;
        }

        public byte[] GetByteArray(string key)
        {
            return _values.TryGetValue(key, out var value) ? value as byte[] : null;
        }

        public void PutAll(Bundle other)
        {
            foreach (var pair in other._values)
            {
                _values[pair.Key] = pair.Value;
            }
        }
    }
}
