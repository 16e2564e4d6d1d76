// Stand-in for Xamarin.Android (Android.OS.SystemClock): the device's uptime clock; it runs with real time and the device can move it on.
using System;
using System.Diagnostics;
using System.Threading;

namespace Android.OS
{
    public static class SystemClock
    {
        private static readonly Stopwatch Watch = Stopwatch.StartNew();
        private static long _offset;

        internal static event Action Advanced;

        public static long UptimeMillis()
        {
            return Watch.ElapsedMilliseconds + Interlocked.Read(ref _offset);
        }

        public static long ElapsedRealtime()
        {
            return UptimeMillis();
        }

        /// <summary>
        /// Device-facing: moves the clock on, so messages posted with a delay fall due sooner.
        /// </summary>
        public static void Advance(TimeSpan by)
        {
            if (by <= TimeSpan.Zero)
            {
                return;
            }

            Interlocked.Add(ref _offset, (long)by.TotalMilliseconds);
            Advanced?.Invoke();
        }

        /// <summary>
        /// Device-facing: moves the clock on to the given uptime (never back).
        /// </summary>
        public static void AdvanceTo(long uptimeMillis)
        {
            var now = UptimeMillis();
            if (uptimeMillis > now)
            {
                Advance(TimeSpan.FromMilliseconds(uptimeMillis - now));
            }
        }
    }
}
