// Stand-in for Xamarin.Android (Android.App.PendingIntent): an intent the system sends later on the app's behalf, delivered to the running single-top activity through OnNewIntent.
using System;
using System.Linq;
using Android.Content;
using Android.OS;
using Android.Util;

namespace Android.App
{
    [Flags]
    public enum PendingIntentFlags
    {
        Mutable = 0x02000000,
        Immutable = 0x04000000,
        UpdateCurrent = 0x08000000,
        CancelCurrent = 0x10000000,
        NoCreate = 0x20000000,
        OneShot = 0x40000000
    }

    public sealed class PendingIntent
    {
        private readonly Intent _intent;
        private readonly PendingIntentFlags _flags;

        private PendingIntent(Intent intent, PendingIntentFlags flags)
        {
            _intent = new Intent(intent);
            _flags = flags;
        }

        /// <summary>
        /// NoCreate still yields a new object here, whereas Android returns null when no matching
        /// pending intent exists.
        /// </summary>
        public static PendingIntent GetActivity(Context context, int requestCode, Intent intent, PendingIntentFlags flags)
        {
            return new PendingIntent(intent, flags);
        }

        public void Send(Context context, int code, Intent intent)
        {
            var delivered = new Intent(_intent);
            if (intent != null && (_flags & PendingIntentFlags.Immutable) == 0)
            {
                delivered.FillIn(intent, 0);
            }

            var target = Activity.Running.LastOrDefault(a => a.GetType() == delivered.Component && !a.IsFinishing);
            // Android would start the activity here, whereas this stub logs the intent and drops
            // it.
            if (target == null || (delivered.Flags & ActivityFlags.SingleTop) == 0)
            {
                Log.Warn("ActivityManager", $"No running single-top activity for {delivered.Component?.Name}; intent {delivered.Action} dropped");
                return;
            }

            new Handler(Looper.MainLooper).Post(() =>
            {
                var instrumentation = new Instrumentation();
                var wasResumed = target.State == Activity.LifecycleState.Resumed;
                if (wasResumed)
                {
                    instrumentation.CallActivityOnPause(target);
                }

                instrumentation.CallActivityOnNewIntent(target, delivered);
                if (wasResumed)
                {
                    instrumentation.CallActivityOnResume(target);
                }
            });
        }
    }
}
