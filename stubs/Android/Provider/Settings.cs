// Stand-in for Xamarin.Android (Android.Provider.Settings.Secure): the device's ANDROID_ID, a random 64-bit id made once and kept in the device folder.
using System;
using System.IO;
using System.Security.Cryptography;
using Android.Content;
using Android.Util;

namespace Android.Provider
{
    public static class Settings
    {
        public static class Secure
        {
            public const string AndroidId = "android_id";
            private static readonly object Gate = new object();

            public static string GetString(ContentResolver resolver, string name)
            {
                // Names other than android_id give null here, and the resolver goes unused;
                // Android reads any stored secure setting through the resolver.
                if (name != AndroidId)
                {
                    return null;
                }

                lock (Gate)
                {
                    var path = Path.Combine(Log.DataDirectory, "android_id");
                    if (File.Exists(path))
                    {
                        var kept = File.ReadAllText(path).Trim();
                        if (kept.Length > 0)
                        {
                            return kept;
                        }
                    }

                    var id = Convert.ToHexString(RandomNumberGenerator.GetBytes(8)).ToLowerInvariant();
                    File.WriteAllText(path, id);
                    return id;
                }
            }
        }
    }
}
