// Stand-in for Xamarin.Android (Android.App.Activity, ActivityAttribute, Application): an activity with its lifecycle and key dispatch as Android runs them.
using System;
using System.Collections.Generic;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Views;

namespace Android.App
{
    /// <summary>
    /// Carries only a few of Xamarin.Android's ActivityAttribute properties; there is no Name or
    /// LaunchMode, for example.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ActivityAttribute : Attribute
    {
        public string Label { get; set; }

        public string Icon { get; set; }

        public string Theme { get; set; }

        public bool MainLauncher { get; set; }

        public ConfigChanges ConfigurationChanges { get; set; }

        public ScreenOrientation ScreenOrientation { get; set; }
    }

    public class Application : ContextWrapper
    {
        public static Context Context { get; } = new Application();
    }

    public class Activity : ContextWrapper
    {
        private static readonly List<Activity> RunningActivities = new List<Activity>();
        private Keycode? _trackedKey;

        internal enum LifecycleState
        {
            Initialized,
            Created,
            Started,
            Resumed,
            Paused,
            Stopped,
            Destroyed
        }

        internal LifecycleState State { get; set; }

        internal static IReadOnlyList<Activity> Running
        {
            get
            {
                lock (RunningActivities)
                {
                    return RunningActivities.ToArray();
                }
            }
        }

        public Intent Intent { get; set; } = new Intent();

        public bool IsFinishing { get; private set; }

        public bool IsDestroyed => State == LifecycleState.Destroyed;

        /// <summary>Device-facing: true between OnResume and OnPause.</summary>
        public bool IsResumed => State == LifecycleState.Resumed;

        public override Context ApplicationContext => Application.Context;

        /// <summary>
        /// An override that skips the base call goes unnoticed here, whereas Android throws
        /// SuperNotCalledException.
        /// </summary>
        protected virtual void OnCreate(Bundle savedInstanceState)
        {
        }

        protected virtual void OnStart()
        {
        }

        protected virtual void OnRestart()
        {
        }

        protected virtual void OnResume()
        {
        }

        protected virtual void OnPause()
        {
        }

        protected virtual void OnStop()
        {
        }

        protected virtual void OnDestroy()
        {
        }

        protected virtual void OnNewIntent(Intent intent)
        {
        }

        public virtual void OnBackPressed()
        {
            Finish();
        }

        public virtual bool OnKeyDown(Keycode keyCode, KeyEvent e)
        {
            if (keyCode == Keycode.Back)
            {
                e.StartTracking();
                return true;
            }

            return false;
        }

        public virtual bool OnKeyUp(Keycode keyCode, KeyEvent e)
        {
            if (keyCode == Keycode.Back && e.IsTracking && !e.IsCanceled)
            {
                OnBackPressed();
                return true;
            }

            return false;
        }

        /// <summary>
        /// Keys go straight to OnKeyDown and OnKeyUp here, whereas Android first offers them to the
        /// window's view hierarchy.
        /// </summary>
        public virtual bool DispatchKeyEvent(KeyEvent e)
        {
            if (e.Action == KeyEventActions.Down)
            {
                var handled = OnKeyDown(e.KeyCode, e);
                _trackedKey = e.IsTracking ? e.KeyCode : (Keycode?)null;
                return handled;
            }

            if (e.Action == KeyEventActions.Up)
            {
                if (_trackedKey == e.KeyCode)
                {
                    e.StartTracking();
                }

                _trackedKey = null;
                return OnKeyUp(e.KeyCode, e);
            }

            return false;
        }

        public virtual void Finish()
        {
            if (IsFinishing)
            {
                return;
            }

            IsFinishing = true;
            new Handler(Looper.MainLooper).Post(() =>
            {
                var instrumentation = new Instrumentation();
                if (State == LifecycleState.Resumed)
                {
                    instrumentation.CallActivityOnPause(this);
                }

                if (State == LifecycleState.Started || State == LifecycleState.Paused)
                {
                    instrumentation.CallActivityOnStop(this);
                }

                if (State != LifecycleState.Destroyed)
                {
                    instrumentation.CallActivityOnDestroy(this);
                }
            });
        }

        internal void PerformCreate(Bundle bundle)
        {
            lock (RunningActivities)
            {
                RunningActivities.Add(this);
            }

            OnCreate(bundle);
            State = LifecycleState.Created;
        }

        internal void PerformStart()
        {
            if (State == LifecycleState.Stopped)
            {
                OnRestart();
            }

            OnStart();
            State = LifecycleState.Started;
        }

        internal void PerformResume()
        {
            State = LifecycleState.Resumed;
            OnResume();
        }

        internal void PerformPause()
        {
            OnPause();
            State = LifecycleState.Paused;
        }

        internal void PerformStop()
        {
            OnStop();
            State = LifecycleState.Stopped;
        }

        internal void PerformDestroy()
        {
            OnDestroy();
            State = LifecycleState.Destroyed;
            lock (RunningActivities)
            {
                RunningActivities.Remove(this);
            }
        }

        internal void PerformNewIntent(Intent intent)
        {
            OnNewIntent(intent);
        }
    }

    /// <summary>
    /// The system's hook into an activity's lifecycle callbacks (the device calls these as Android's activity manager would).
    /// </summary>
    public class Instrumentation
    {
        public void CallActivityOnCreate(Activity activity, Bundle icicle)
        {
            activity.PerformCreate(icicle);
        }

        public void CallActivityOnStart(Activity activity)
        {
            activity.PerformStart();
        }

        public void CallActivityOnResume(Activity activity)
        {
            activity.PerformResume();
        }

        public void CallActivityOnPause(Activity activity)
        {
            activity.PerformPause();
        }

        public void CallActivityOnStop(Activity activity)
        {
            activity.PerformStop();
        }

        public void CallActivityOnDestroy(Activity activity)
        {
            activity.PerformDestroy();
        }

        public void CallActivityOnNewIntent(Activity activity, Intent intent)
        {
            activity.PerformNewIntent(intent);
        }
    }
}
