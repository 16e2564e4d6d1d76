// Stand-in for Xamarin.Android (Android.Util.Log): the device log, kept as logcat.txt in the device folder (DEVICE_DATA_DIR) and echoed to standard error when DEVICE_LOGCAT=1.
using System;
using System.IO;

namespace Android.Util
{
    public static class Log
    {
        private static readonly object Gate = new object();

        internal static string DataDirectory
        {
            get
            {
                var dir = Environment.GetEnvironmentVariable("DEVICE_DATA_DIR");
                return Directory.CreateDirectory(string.IsNullOrEmpty(dir) ? Path.Combine(Path.GetTempPath(), "zalveria-device") : dir).FullName;
            }
        }

        public static int Verbose(string tag, string msg) => Write('V', tag, msg);

        public static int Debug(string tag, string msg) => Write('D', tag, msg);

        public static int Info(string tag, string msg) => Write('I', tag, msg);

        public static int Warn(string tag, string msg) => Write('W', tag, msg);

        public static int Error(string tag, string msg) => Write('E', tag, msg);

        private static int Write(char priority, string tag, string msg)
        {
            var line = $"{DateTime.Now:MM-dd HH:mm:ss.fff} {priority}/{tag}: {msg}";
            lock (Gate)
            {
                try
                {
                    File.AppendAllText(Path.Combine(DataDirectory, "logcat.txt"), line + Environment.NewLine);
                }
                catch (IOException)
                {
                }

                if (Environment.GetEnvironmentVariable("DEVICE_LOGCAT") == "1")
                {
                    Console.Error.WriteLine(line);
                }
            }

            // Returns the length in characters of the whole timestamped line; Android returns the
            // bytes written.
            return line.Length;
        }
    }
}
