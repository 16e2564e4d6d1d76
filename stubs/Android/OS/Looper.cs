// Stand-in for Xamarin.Android (Android.OS.Looper, MessageQueue, Handler): the device's main thread running one message queue ordered by SystemClock.UptimeMillis.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using Android.Runtime;
using Android.Util;

namespace Android.OS
{
    /// <summary>
    /// Runs one main thread, started on first use of MainLooper, whose loop takes messages in
    /// due-time order, runs idle handlers once each time the queue goes idle, and waits up to 500
    /// ms between checks or until SystemClock advances. Handlers post actions onto that queue, and
    /// a synchronization context installed on the thread sends await continuations back through it,
    /// tagged by generation so those from before a Reset are dropped.
    /// </summary>
    public sealed class Looper
    {
        private static readonly object StartGate = new object();
        private static Looper _main;

        [ThreadStatic]
        private static Looper _current;

        private Looper(Thread thread)
        {
            Thread = thread;
            Queue = new MessageQueue(this);
        }

        /// <summary>
        /// Android's main looper exists from process start; here the first read starts a background
        /// thread named main and blocks until it has set its current looper and context.
        /// </summary>
        public static Looper MainLooper
        {
            get
            {
                lock (StartGate)
                {
                    if (_main == null)
                    {
                        var ready = new ManualResetEventSlim();
                        var thread = new Thread(() =>
                        {
                            _current = _main;
                            SynchronizationContext.SetSynchronizationContext(new LooperSynchronizationContext(_main, 0));
                            ready.Set();
                            _main.Queue.Loop();
                        })
                        { Name = "main", IsBackground = true };
                        _main = new Looper(thread);
                        thread.Start();
                        ready.Wait();
                    }

                    return _main;
                }
            }
        }

        public Thread Thread { get; }

        public MessageQueue Queue { get; }

        public bool IsCurrentThread => Thread == Thread.CurrentThread;

        public static Looper MyLooper()
        {
            return _current;
        }
    }

    public sealed class MessageQueue
    {
        private readonly object _gate = new object();
        private readonly List<Entry> _messages = new List<Entry>();
        private readonly List<IIdleHandler> _idleHandlers = new List<IIdleHandler>();
        private readonly Stopwatch _sinceActivity = Stopwatch.StartNew();
        private readonly Looper _looper;
        private long _sequence;
        private bool _running;
        private bool _idleDone;
        private int _pendingOperations;

        internal MessageQueue(Looper looper)
        {
            _looper = looper;
            SystemClock.Advanced += Wake;
        }

        public interface IIdleHandler
        {
            bool QueueIdle();
        }

        /// <summary>True when no message is due and none is running.</summary>
        public bool IsIdle
        {
            get
            {
                lock (_gate)
                {
                    return !_running && !HasDueMessage() && _idleDone;
                }
            }
        }

        /// <summary>Device-facing: async operations begun on the main thread and not yet finished (async void methods).</summary>
        public int PendingOperations => Volatile.Read(ref _pendingOperations);

        /// <summary>Device-facing: real time since the main thread last ran something.</summary>
        public TimeSpan SinceLastActivity
        {
            get
            {
                lock (_gate)
                {
                    return _running ? TimeSpan.Zero : _sinceActivity.Elapsed;
                }
            }
        }

        /// <summary>Device-facing: the uptime at which the next delayed message falls due, or null.</summary>
        public long? NextDueUptime
        {
            get
            {
                lock (_gate)
                {
                    return _messages.Count > 0 ? _messages[0].When : (long?)null;
                }
            }
        }

        /// <summary>Device-facing: the exception that stopped the main thread (the app crashed), or null.</summary>
        public Exception Crash { get; private set; }

        public void AddIdleHandler(IIdleHandler handler)
        {
            lock (_gate)
            {
                _idleHandlers.Add(handler);
            }
        }

        public void RemoveIdleHandler(IIdleHandler handler)
        {
            lock (_gate)
            {
                _idleHandlers.Remove(handler);
            }
        }

        /// <summary>
        /// Device-facing: drops every pending message and forgets a crash, as a new app process would start clean.
        /// </summary>
        public void Reset()
        {
            int generation;
            lock (_gate)
            {
                _messages.Clear();
                Crash = null;
                generation = ++Generation;
                Interlocked.Exchange(ref _pendingOperations, 0);
                Monitor.PulseAll(_gate);
            }

            Enqueue(() => SynchronizationContext.SetSynchronizationContext(new LooperSynchronizationContext(_looper, generation)), SystemClock.UptimeMillis(), this);
        }

        internal int Generation { get; private set; }

        internal bool Enqueue(Action action, long when, object owner)
        {
            lock (_gate)
            {
                if (Crash != null)
                {
                    return false;
                }

                var entry = new Entry { Action = action, When = when, Sequence = _sequence++, Owner = owner };
                var index = _messages.Count;
                while (index > 0 && _messages[index - 1].When > when)
                {
                    index--;
                }

                _messages.Insert(index, entry);
                Monitor.PulseAll(_gate);
                return true;
            }
        }

        internal void Remove(Action action, object owner)
        {
            lock (_gate)
            {
                _messages.RemoveAll(m => m.Action == action && m.Owner == owner);
            }
        }

        internal void OperationStarted()
        {
            Interlocked.Increment(ref _pendingOperations);
        }

        internal void OperationCompleted()
        {
            Interlocked.Decrement(ref _pendingOperations);
        }

        private void Wake()
        {
            lock (_gate)
            {
                Monitor.PulseAll(_gate);
            }
        }

        private bool HasDueMessage()
        {
            return _messages.Count > 0 && _messages[0].When <= SystemClock.UptimeMillis();
        }

        internal void Loop()
        {
            while (true)
            {
                Entry next = null;
                IIdleHandler[] idle = null;
                lock (_gate)
                {
                    while (true)
                    {
                        if (HasDueMessage())
                        {
                            next = _messages[0];
                            _messages.RemoveAt(0);
                            break;
                        }

                        if (!_idleDone)
                        {
                            _idleDone = true;
                            idle = _idleHandlers.ToArray();
                            break;
                        }

                        var wait = _messages.Count > 0 ? Math.Min(_messages[0].When - SystemClock.UptimeMillis(), 500) : 500;
                        Monitor.Wait(_gate, (int)Math.Max(wait, 1));
                    }

                    _running = true;
                }

                try
                {
                    if (next != null)
                    {
                        next.Action();
                    }
                    else
                    {
                        foreach (var handler in idle)
                        {
                            if (!handler.QueueIdle())
                            {
                                RemoveIdleHandler(handler);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Android kills the process on an unhandled exception; here, unless
                    // RaiseUnhandled reports it handled, the loop keeps running with Crash set and
                    // the queue cleared, and later posts are refused until Reset.
                    if (!AndroidEnvironment.RaiseUnhandled(ex))
                    {
                        Log.Error("AndroidRuntime", "FATAL EXCEPTION: main\n" + ex);
                        lock (_gate)
                        {
                            Crash = ex;
                            _messages.Clear();
                        }
                    }
                }
                finally
                {
                    lock (_gate)
                    {
                        _running = false;
                        if (next != null)
                        {
                            _idleDone = false;
                        }

                        _sinceActivity.Restart();
                    }
                }
            }
        }

        private sealed class Entry
        {
            public Action Action;
            public long When;
            public long Sequence;
            public object Owner;
        }
    }

    public class Handler
    {
        /// <summary>
        /// Only the thread started by MainLooper has MyLooper set, so this constructor throws on
        /// any other thread.
        /// </summary>
        public Handler()
            : this(Looper.MyLooper() ?? throw new InvalidOperationException("Can't create handler inside thread that has not called Looper.prepare()"))
        {
        }

        public Handler(Looper looper)
        {
            Looper = looper ?? throw new ArgumentNullException(nameof(looper));
        }

        public Looper Looper { get; }

        public bool Post(Action action)
        {
            return Looper.Queue.Enqueue(action, SystemClock.UptimeMillis(), this);
        }

        public bool PostDelayed(Action action, long delayMillis)
        {
            return Looper.Queue.Enqueue(action, SystemClock.UptimeMillis() + Math.Max(0, delayMillis), this);
        }

        public void RemoveCallbacks(Action action)
        {
            Looper.Queue.Remove(action, this);
        }
    }

    internal sealed class LooperSynchronizationContext : SynchronizationContext
    {
        private readonly Looper _looper;
        private readonly Handler _handler;
        private readonly int _generation;

        public LooperSynchronizationContext(Looper looper, int generation)
        {
            _looper = looper;
            _handler = new Handler(looper);
            _generation = generation;
        }

        private bool Current => _looper.Queue.Generation == _generation;

        public override void Post(SendOrPostCallback d, object state)
        {
            if (Current)
            {
                _handler.Post(() => d(state));
            }
        }

        public override void Send(SendOrPostCallback d, object state)
        {
            if (_looper.IsCurrentThread)
            {
                d(state);
                return;
            }

            Exception error = null;
            using (var done = new ManualResetEventSlim())
            {
                var posted = _handler.Post(() =>
                {
                    try
                    {
                        d(state);
                    }
                    catch (Exception ex)
                    {
                        error = ex;
                    }
                    finally
                    {
                        done.Set();
                    }
                });
                if (!posted)
                {
                    throw new InvalidOperationException("The main thread has stopped.");
                }

                done.Wait();
            }

            if (error != null)
            {
                throw error;
            }
        }

        public override void OperationStarted()
        {
            if (Current)
            {
                _looper.Queue.OperationStarted();
            }
        }

        public override void OperationCompleted()
        {
            if (Current)
            {
                _looper.Queue.OperationCompleted();
            }
        }

        public override SynchronizationContext CreateCopy()
        {
            return this;
        }
    }
}
