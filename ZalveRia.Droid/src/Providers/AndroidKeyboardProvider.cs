/*
 * Builds a search term from characters published as AndroidKeyDownEvent and reports it once typing
 * pauses. Each key appends to the pending term and restarts a 400 ms one-shot timer. When the
 * timer fires, the term becomes SearchTerm and is raised through KeyDownEvent if it is longer than
 * four characters. The term is then marked so that the next key starts a fresh one. Both handlers
 * read and write the pending term and flag under one lock, because the timer's Elapsed handler can
 * run on another thread.
 */
using System;
using System.Timers;
using ZalveRia.Common;
using ZalveRia.Consts;
using ZalveRia.Droid.Events;
using ZalveRia.Helpers;
using ZalveRia.Providers;
using Prism;
using Prism.Events;
using Prism.Ioc;

namespace ZalveRia.Droid.Providers
{
    internal class AndroidKeyboardProvider : IKeyboardProvider
    {
        private readonly Timer _timer;
        private readonly object _termLock = new object();
        private string _newSearchTerm;
        private bool _toDelete;
        public event EventHandler<string> KeyDownEvent;

        public string SearchTerm { get; private set; } = string.Empty;

        public AndroidKeyboardProvider()
        {
            var eventAggregator = PrismApplicationBase.Current.Container.Resolve<IEventAggregator>();
            eventAggregator.GetEvent<AndroidKeyDownEvent>().Subscribe(OnAndroidKeyDown);
            // AutoReset false makes the timer fire once per restart, and the Stop below leaves it
            // idle until the first key arrives.
            _timer = new Timer { Interval = 400, AutoReset = false, Enabled = true };
            _timer.Elapsed += _timer_Elapsed;
            _timer.Stop();
        }

        private void OnAndroidKeyDown(char input)
        {
            try
            {
                // Spaces are dropped and do not restart the timer.
                if (input == ' ')
                {
                    return;
                }

                // A key that arrives while the pause is being handled waits for it, so it starts
                // the next term.
                lock (_termLock)
                {
                    if (_toDelete)
                    {
                        _toDelete = false;
                        _newSearchTerm = string.Empty;
                    }

                    _newSearchTerm += input.ToString();
                    _timer.Stop();
                    _timer.Start();
                }
            }
            catch (Exception)
            {
                // ignored
            }
        }

        void _timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            try
            {
                lock (_termLock)
                {
                    SearchTerm = _newSearchTerm;
                    // Example: the keys A, B, C, D, E and then a pause give length 5 and raise the
                    // event, while four keys only update SearchTerm.
                    if (SearchTerm?.Length > 4)
                    {
                        KeyDownEvent?.Invoke(this, SearchTerm);
                    }

                    _toDelete = true;
                    _timer.Stop();
                }
            }
            catch (Exception)
            {
                // ignored
            }
        }
    }
}
