/*
 * Hosts the Xamarin.Forms app on Android and bridges platform input into Prism events. OnCreate
 * builds the App with Android registrations, resolves the event aggregator, logging and dialog
 * services from its container, loads the app, then subscribes to unsaved-data notifications. NFC
 * foreground dispatch is enabled in OnResume and disabled in OnPause; matching intents reaching
 * OnNewIntent are parsed on a background task and a device id is published. Digit key presses are
 * forwarded as events, and Back asks for confirmation while the unsaved-changes flag is set.
 */
using ZalveRia.Droid.Events;
using Evnotor.Mobile.CoreStandard.Providers;
using ZalveRia.Providers;
using ZalveRia.Droid.Providers;
using Prism.Events;
using Prism.Ioc;
using Android.App;
using Android.Content.PM;
using Android.OS;
using FFImageLoading.Forms.Platform;
using Prism;
using System.Linq;
using System.Threading.Tasks;
using Rg.Plugins.Popup;
using Xamarin.Forms.Platform.Android;
using Android.Runtime;
using Xamarin.Forms;
using Android.Content;
using ZalveRia.Helpers;
using ZalveRia.Services;
using ZalveRia.Events;
using System;
using Android.Util;
using Android.Nfc.Tech;
using Android.Nfc;
using System.Text;
using System.Collections.Generic;
using Android.Views;

namespace ZalveRia.Droid
{
    /// <summary>
    /// Declaring orientation and screen-size changes means rotation does not recreate the activity,
    /// so Init and the container are not rebuilt for it.
    /// </summary>
    [Activity(Label = "ZalveRia", Icon = "@drawable/icon", Theme = "@style/MainTheme", MainLauncher = false, ConfigurationChanges = (ConfigChanges.Orientation | ConfigChanges.ScreenSize), ScreenOrientation = ScreenOrientation.Portrait)]
    public class MainActivity : FormsAppCompatActivity
    {
        /// <summary>
        /// Only presses of these top-row and numpad digit keys are forwarded by OnKeyDown.
        /// </summary>
        private readonly List<Keycode> _availableKeys = new List<Keycode> { Keycode.Num0, Keycode.Num1, Keycode.Num2, Keycode.Num3, Keycode.Num4, Keycode.Num5, Keycode.Num6, Keycode.Num7, Keycode.Num8, Keycode.Num9, Keycode.Numpad0, Keycode.Numpad1, Keycode.Numpad2, Keycode.Numpad3, Keycode.Numpad4, Keycode.Numpad5, Keycode.Numpad6, Keycode.Numpad7, Keycode.Numpad8, Keycode.Numpad9 };

        /// <summary>
        /// Assigned in GetServices during Init and null before that, which is why OnKeyDown
        /// publishes through a null-conditional.
        /// </summary>
        private IEventAggregator _aggregator;

        private DialogService _dialogService;
        private LoggingService _loggingService;
        /// <summary>
        /// Holds the last UnsavedDataEvent payload and is cleared once the user confirms leaving.
        /// </summary>
        private bool _unsavedChanges;
        private IContainerProvider _container;
        /// <summary>
        /// Null when the device has no NFC hardware; SetNfc and OnPause treat null as unsupported.
        /// </summary>
        private NfcAdapter _nfcAdapter;

        public readonly string LogCategory = "MainActivity";

        /// <summary>
        /// Runs on a thread-pool task started by OnNewIntent, so the event is published off the UI
        /// thread.
        /// </summary>
        private void HandleNewNfcTag(Intent intent)
        {
            Log.Info("Evnotor SeldeNix Pro_NFC", "New nfc tag received");

            var tag = intent.GetParcelableExtra(NfcAdapter.ExtraTag) as Tag;
            if (tag == null) { return; }

            try
            {
                // When the tag carries no NDEF data this extra is absent and the method returns.
                var nDefMessages = intent.GetParcelableArrayExtra(NfcAdapter.ExtraNdefMessages);
                if (nDefMessages == null) { return; }

                // Only the first record of the first message is read; any further records are
                // ignored.
                var nDefMessage = (NdefMessage)nDefMessages[0];
                var nDefMessageRecord = nDefMessage.GetRecords()[0];
                if (nDefMessageRecord == null || nDefMessageRecord.Tnf != NdefRecord.TnfWellKnown) { return; }

                var payload = nDefMessageRecord.GetPayload();
                // The low six bits of the first payload byte give the language code length, e.g. a
                // first byte of 0x02 gives 2, so the text starts at index 3.
                var languageCodeLength = payload[0] & 0x3f;

                // The decoded length excludes the status byte and the language code, e.g. a
                // 10-byte payload with length 2 yields 7 bytes of text.
                var res = Encoding.Default.GetString(payload, languageCodeLength + 1, payload.Length - languageCodeLength - 1);

                Log.Info("Evnotor SeldeNix Pro_NFC", "New nfc tag data = " + res);

                // A null or empty id means the text was not recognised and nothing is published.
                var deviceId = NfcParser.GetDeviceId(res);
                if (!string.IsNullOrEmpty(deviceId))
                {
                    _aggregator.GetEvent<NfcTagDiscoveredEvent>().Publish(deviceId);
                }
            }
            catch (Exception ex)
            {
                // Failures are logged rather than rethrown, since an exception here would
                // otherwise go unobserved on the background task.
                _loggingService.ReportError(LogCategory, "HandleNewNfcTag Failed! " + ex.Message);
            }
        }

        protected override void OnCreate(Bundle bundle)
        {
            base.OnCreate(bundle);

            Init(bundle);
        }

        public override bool OnKeyDown(Keycode keyCode, KeyEvent e)
        {
            try
            {
                // Publishes the key's display label, and this happens before the Back check so
                // digits are forwarded either way.
                if (_availableKeys.Contains(e.KeyCode))
                    _aggregator?.GetEvent<AndroidKeyDownEvent>().Publish(e.DisplayLabel);


                // While changes are unsaved, base.OnKeyDown is skipped so the default Back
                // handling does not run from here; the dialog decides instead.
                if (keyCode == Keycode.Back && _unsavedChanges)
                {
                    // Not awaited; the dialog runs later on the main thread.
                    CheckUnSavedChangesAsync();
                    return false;
                }
            }
            catch (Exception ex)
            {
                _loggingService.ReportError(LogCategory, "OnKeyDown Failed! " + ex.Message);
            }

            return base.OnKeyDown(keyCode, e);
        }

        protected override void OnResume()
        {
            base.OnResume();

            // Dispatch is switched off in OnPause, so it has to be re-enabled on every resume.
            SetNfc();
        }

        private void SetNfc()
        {
            try
            {
                if (_nfcAdapter == null)
                {
                    _loggingService.ReportWarning(LogCategory, "NFC is not supported on this device.");
                    return;
                }

                _loggingService.ReportDebug(LogCategory, _nfcAdapter.IsEnabled ? "NFC supported and enabled on this device." : "NFC supported on this device but the NFC reader is currently disabled.");

                // SingleTop delivers tag intents to this running instance through OnNewIntent
                // instead of starting a new activity.
                var readerIntent = new Intent(this, GetType()).AddFlags(ActivityFlags.SingleTop);
                // The tech lists are alternatives, so a tag supporting either Ndef or
                // MifareClassic matches.
                _nfcAdapter.EnableForegroundDispatch(this, PendingIntent.GetActivity(this, 0, readerIntent, 0), new[] { new IntentFilter(NfcAdapter.ActionNdefDiscovered), new IntentFilter(NfcAdapter.ActionTechDiscovered) }, new[] { new[] { Java.Lang.Class.FromType(typeof(Ndef)).Name }, new[] { Java.Lang.Class.FromType(typeof(MifareClassic)).Name } });
            }
            catch (Exception ex)
            {
                _loggingService?.ReportError(LogCategory, "SetNfc Failed! " + ex.Message);
            }
        }

        protected override void OnPause()
        {
            base.OnPause();
            try
            {
                // Pairs with SetNfc; foreground dispatch must be released before the activity
                // leaves the foreground.
                _nfcAdapter?.DisableForegroundDispatch(this);
            }
            catch (Exception ex)
            {
                _loggingService?.ReportError(LogCategory, "DisableForegroundDispatch Failed! " + ex.Message);
            }
        }

        protected override void OnNewIntent(Intent intent)
        {
            try
            {
                // Intents with other actions are ignored, and base.OnNewIntent is not called.
                if (intent.Action.Equals(NfcAdapter.ActionTechDiscovered) || intent.Action.Equals(NfcAdapter.ActionNdefDiscovered))
                {
                    Task.Run(() => HandleNewNfcTag(intent));
                }
            }
            catch (Exception ex)
            {
                _loggingService?.ReportError(LogCategory, "OnNewIntent Failed! " + ex.Message);
            }
        }

        public override void OnBackPressed()
        {
            // Open popups get the Back press first, and base.OnBackPressed runs only if none
            // handles it.
            Popup.SendBackPressed(base.OnBackPressed);
        }

        private void Init(Bundle bundle)
        {
            Popup.Init(this, bundle);

            LoggingService.RegisterTargets();

            global::Xamarin.Forms.Forms.Init(this, bundle);
            CachedImageRenderer.Init(true);

            AppDomain.CurrentDomain.UnhandledException += CurrentDomainOnUnhandledException;
            TaskScheduler.UnobservedTaskException += TaskScheduler_UnobservedTaskException;
            AndroidEnvironment.UnhandledExceptionRaiser += AndroidEnvironment_UnhandledExceptionRaiser;

            // The initializer's registrations go into the container while App is constructed,
            // before GetServices reads from it.
            var application = new App(new AndroidInitializer());
            _container = application.Container;
            // Services must be resolved before LoadApplication and SubEvents; until then
            // _loggingService is null, hence the null-conditionals in the handlers.
            GetServices();

            LoadApplication(application);

            // Needs _aggregator, so it must come after GetServices.
            SubEvents();
        }

        private void SubEvents()
        {
            _aggregator.GetEvent<UnsavedDataEvent>().Subscribe(OnUnsavedDataEvent);
        }

        private void OnUnsavedDataEvent(bool unsavedChanges)
        {
            _unsavedChanges = unsavedChanges;
        }

        private void GetServices()
        {
            _aggregator = _container.Resolve<IEventAggregator>();
            _loggingService = _container.Resolve<LoggingService>();
            _dialogService = _container.Resolve<DialogService>();

            _nfcAdapter = NfcAdapter.GetDefaultAdapter(this);
        }

        private void TaskScheduler_UnobservedTaskException(object sender, UnobservedTaskExceptionEventArgs e)
        {
            HandleException(e.Exception);
        }

        private void CurrentDomainOnUnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            HandleException(e.ExceptionObject);
        }

        private void AndroidEnvironment_UnhandledExceptionRaiser(object sender, RaiseThrowableEventArgs e)
        {
            HandleException(e.Exception);
        }

        private void CheckUnSavedChangesAsync()
        {
            // The dialog is UI work, so it is marshalled onto the main thread.
            Device.BeginInvokeOnMainThread(async () =>
            {
                var isConfirmed = await _dialogService.DisplayUnsavedChangesDialogAsync();

                // Cancelling leaves the flag set, so the next Back press asks again.
                if (!isConfirmed) return;

                _unsavedChanges = false;
                // Calls the base implementation directly, bypassing the popup check in this
                // class's OnBackPressed override.
                base.OnBackPressed();
            });
        }

        private void HandleException(Exception exception)
        {
            // Null arrives when the thrown object was not an Exception, and then nothing is
            // logged.
            if (exception == null) return;
            _loggingService?.ReportFatal("UnHandled", exception);
        }

        /// <summary>
        /// Overload for the object-typed ExceptionObject of AppDomain unhandled-exception events.
        /// </summary>
        private void HandleException(object exception)
        {
            HandleException(exception as Exception);
        }
    }

    public class AndroidInitializer : IPlatformInitializer
    {
        /// <summary>
        /// Prism's Register resolves a new instance each time, while the keyboard provider is a
        /// single shared instance.
        /// </summary>
        public void RegisterTypes(IContainerRegistry containerRegistry)
        {
            containerRegistry.Register<IDeviceIDProvider, AndroidDeviceIDProvider>();
            containerRegistry.Register<ILocaleProvider, AndroidLocaleProvider>();
            containerRegistry.RegisterSingleton<IKeyboardProvider, AndroidKeyboardProvider>();
            containerRegistry.Register<INfcProvider, AndroidNfcProvider>();
        }
    }
}
