// Stand-in for Xamarin.Android (Android.Runtime.AndroidEnvironment): raises UnhandledExceptionRaiser for an exception that reaches the main loop.
using System;

namespace Android.Runtime
{
    public class RaiseThrowableEventArgs : EventArgs
    {
        public RaiseThrowableEventArgs(Exception exception)
        {
            Exception = exception;
        }

        public Exception Exception { get; }

        public bool Handled { get; set; }
    }

    public static class AndroidEnvironment
    {
        public static event EventHandler<RaiseThrowableEventArgs> UnhandledExceptionRaiser;

        internal static bool RaiseUnhandled(Exception exception)
        {
            var handlers = UnhandledExceptionRaiser;
            if (handlers == null)
            {
                return false;
            }

            var args = new RaiseThrowableEventArgs(exception);
            foreach (EventHandler<RaiseThrowableEventArgs> handler in handlers.GetInvocationList())
            {
                try
                {
                    handler(null, args);
                }
                catch (Exception)
                {
                }

                if (args.Handled)
                {
                    return true;
                }
            }

            return false;
        }
    }
}
