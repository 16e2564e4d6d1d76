/*
 * Boots the Prism app: RegisterTypes fills the container with singleton services and navigable
 * pages, then OnInitialized resolves the logger and locale provider, sets the culture for
 * translated resources, initializes local data, opens the splash page inside a navigation page and
 * starts cloud logging. Each awaited step runs only after the one before succeeds, and any failure
 * is logged if possible and rethrown.
 */
using System;
using Prism;
using Prism.Ioc;
using ZalveRia.ViewModels;
using ZalveRia.Views;
using Prism.Unity;
using Xamarin.Forms.Xaml;
using Rg.Plugins.Popup;
using ZalveRia.Services;
using ZalveRia.Providers;
using System.Globalization;
using ZalveRia.Resources.Translations;
using ZalveRia.Services.Analytics;
using ZalveRia.Views.Actions;
using ZalveRia.Views.Lists;
using ZalveRia.Views.Popups;
using Evnotor.Mobile.CoreStandard.Providers;
using Evnotor.Mobile.CoreStandard.Services;
using Xamarin.Forms;

namespace ZalveRia
{
	public partial class App : PrismApplication
	{
		/// <summary>
		/// Set by InitServices and read only by GetCulture.
		/// </summary>
		private ILocaleProvider _localeProvider;
		/// <summary>
		/// Null until InitServices runs, which is why every use goes through the null-conditional
		/// operator.
		/// </summary>
		LoggingService _logger;

		/// <summary>
		/// Passes a null initializer to the constructor below.
		/// </summary>
		public App() : this(null) { }

		public App(IPlatformInitializer initializer) : base(initializer) { }

		/// <summary>
		/// async void: the rethrown exception reaches no caller and ends the app.
		/// </summary>
		protected override async void OnInitialized()
		{
			try
			{
				InitializeComponent();

				// Must run before GetCulture, which uses both of these services.
				InitServices();

				GetCulture();

				// A throw here skips navigation and cloud logging and goes straight to the catch
				// block.
				await Container.Resolve<LocalService>().Init();
				await NavigationService.NavigateAsync("NavigationPage/SplashPage");

				// Starts only once local data and the splash page have succeeded.
				await Container.Resolve<CloudService>().StartCloudLogging();
			}
			catch (Exception e)
			{
				System.Console.WriteLine(e);

				// _logger may still be null if the failure came earlier.
				_logger?.ReportError("AppMain", e, 200, "OnInitialized");
				// A bare throw keeps the original stack trace.
				throw;
			}
		}

		protected override void RegisterTypes(IContainerRegistry containerRegistry)
		{
			containerRegistry.RegisterSingleton<LoggingService>();
			// Maps the interface to the same LoggingService singleton, so both resolve to one
			// shared instance.
			containerRegistry.RegisterSingleton<ILoggerProvider>(c => c.Resolve<LoggingService>());
			containerRegistry.RegisterSingleton<LocalService>();
			containerRegistry.RegisterSingleton<NetworkService>();
			containerRegistry.RegisterSingleton<AnimalService>();
			containerRegistry.RegisterSingleton<LoginService>();
			containerRegistry.RegisterSingleton<CloudService>();
			containerRegistry.RegisterSingleton<ConnectivityService>();
			containerRegistry.RegisterSingleton<DialogService>();
			containerRegistry.RegisterSingleton<HttpService>();
			containerRegistry.RegisterSingleton<LoginNetworkService>();
			containerRegistry.RegisterSingleton<CloudStorageService>();
			// Consumers asking for IAnalyticsProvider get one shared ZalveRiaAnalyticsProvider.
			containerRegistry.RegisterSingleton<IAnalyticsProvider, ZalveRiaAnalyticsProvider>();
			containerRegistry.RegisterSingleton<AnalyticsService>();
			containerRegistry.RegisterSingleton<AppAnalyticsService>();

			containerRegistry.RegisterForNavigation<NavigationPage>();
			containerRegistry.RegisterForNavigation<SplashPage>();
			containerRegistry.RegisterForNavigation<LoginPage>();
			containerRegistry.RegisterForNavigation<MainPage>();
			containerRegistry.RegisterForNavigation<AnimalPage>();
			containerRegistry.RegisterForNavigation<AnimalListPage>();
			containerRegistry.RegisterForNavigation<MyListPage>();
			containerRegistry.RegisterForNavigation<SortActionPage>();
			containerRegistry.RegisterForNavigation<InseminationActionPage>();
			containerRegistry.RegisterForNavigation<VetActionPage>();
			containerRegistry.RegisterForNavigation<PDCheckActionPage>();
			containerRegistry.RegisterForNavigation<CalvingActionPage>();
			containerRegistry.RegisterForNavigation<GroupChangeActionPage>();
			containerRegistry.RegisterForNavigation<TagAssignActionPage>();
			containerRegistry.RegisterForNavigation<CodeAssignActionPage>();
			containerRegistry.RegisterForNavigation<DryActionPage>();
			containerRegistry.RegisterForNavigation<BcsActionPage>();
			// Only this popup names its view model explicitly; the other registrations rely on
			// Prism's naming convention to find theirs.
			containerRegistry.RegisterForNavigation<PasswordForgotPopup, PasswordForgotPopupViewModel>();
		}

		private void InitServices()
		{
			_logger = Container.Resolve<LoggingService>();
			_localeProvider = Container.Resolve<ILocaleProvider>();
		}

		private void GetCulture()
		{
			// For example, a device already set to fr-FR keeps that culture and skips the block
			// below.
			var defaultCultureInfo = CultureInfo.CurrentCulture;

			// Device culture is consulted only when the current one is invariant.
			if (Equals(defaultCultureInfo, CultureInfo.InvariantCulture))
			{
				try
				{
					// If this getter throws, defaultCultureInfo stays invariant, so the check
					// below still applies the fallback.
					defaultCultureInfo = _localeProvider.DeviceCultureInfo;
				}
				catch (Exception e)
				{
					_logger?.ReportError("AppMain", "GetCulture error: " + e.Message, 200, "GetCulture");
				}

				if (Equals(defaultCultureInfo, CultureInfo.InvariantCulture))
				{
					_logger?.ReportWarning("AppMain", "GetCulture: Invariant Culture found", 200, "GetCulture");
					// The neutral English culture is the final fallback when neither source gives
					// a usable culture.
					defaultCultureInfo = new CultureInfo("en");
				}
			}

			// Sets the culture that the generated resource class uses to look up translated
			// strings.
			AppResources.Culture = defaultCultureInfo;

			_logger?.ReportDebug("AppMain", $"Culture = {defaultCultureInfo}", 200, "GetCulture");
		}
	}
}
