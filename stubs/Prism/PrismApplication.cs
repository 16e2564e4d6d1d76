// Stand-in for Prism (Prism, Prism.Unity): the application base that builds the Unity container, registers, and starts the app in its constructor.
using Prism.Common;
using Prism.Events;
using Prism.Ioc;
using Prism.Mvvm;
using Prism.Navigation;
using Prism.Services;
using Unity;
using Xamarin.Forms;

namespace Prism
{
    public interface IPlatformInitializer
    {
        void RegisterTypes(IContainerRegistry containerRegistry);
    }

    public abstract class PrismApplicationBase : Application
    {
        private readonly IContainerExtension _container;

        protected PrismApplicationBase(IPlatformInitializer initializer)
        {
            _container = CreateContainerExtension();
            RegisterRequiredTypes(_container);
            ViewModelLocationProvider.SetDefaultViewModelFactory((view, type) =>
                _container.Resolve(type, (typeof(INavigationService), CreateNavigationService(view as Page))));
            initializer?.RegisterTypes(_container);
            RegisterTypes(_container);
            NavigationService = CreateNavigationService(null);
            OnInitialized();
        }

        public new static PrismApplicationBase Current => Application.Current as PrismApplicationBase;

        public IContainerProvider Container => _container;

        protected INavigationService NavigationService { get; }

        protected abstract IContainerExtension CreateContainerExtension();

        protected abstract void RegisterTypes(IContainerRegistry containerRegistry);

        protected abstract void OnInitialized();

        /// <summary>
        /// Prism keeps this step protected and virtual and registers more services, among them
        /// PageDialogService behind the IPageDialogService interface; this stub fixes the list and
        /// registers only the concrete class.
        /// </summary>
        private void RegisterRequiredTypes(IContainerRegistry registry)
        {
            registry.RegisterInstance<IContainerExtension>(_container);
            registry.RegisterInstance<IContainerProvider>(_container);
            registry.RegisterInstance<IContainerRegistry>(_container);
            registry.RegisterSingleton<IEventAggregator, EventAggregator>();
            registry.RegisterSingleton<IApplicationProvider, ApplicationProvider>();
            registry.Register<INavigationService, PageNavigationService>();
            registry.Register<PageDialogService>();
        }

        private INavigationService CreateNavigationService(Page page)
        {
            var navigationService = _container.Resolve<INavigationService>();
            if (navigationService is PageNavigationService pageNavigationService)
            {
                pageNavigationService.Page = page;
            }
            return navigationService;
        }
    }
}

namespace Prism.Unity
{
    public abstract class PrismApplication : PrismApplicationBase
    {
        protected PrismApplication(IPlatformInitializer initializer = null) : base(initializer)
        {
        }

        protected override IContainerExtension CreateContainerExtension() => new UnityContainerExtension(new UnityContainer());
    }
}
