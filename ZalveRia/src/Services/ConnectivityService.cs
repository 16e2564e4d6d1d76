/*
 * Tracks whether the device lacks internet access and publishes ConnectivityChangedEvent on each
 * platform connectivity change. The event carries true when internet access is available.
 */
using ZalveRia.Events;
using Prism.Events;
using Xamarin.Essentials;

namespace ZalveRia.Services
{
    public class ConnectivityService
    {
        private readonly IEventAggregator _aggregator;

        public ConnectivityService(IEventAggregator aggregator)
        {
            _aggregator = aggregator;

            // The starting state is read here without publishing an event, so only later changes
            // are broadcast.
            IsNotConnected = Connectivity.NetworkAccess != NetworkAccess.Internet;

            Connectivity.ConnectivityChanged += ConnectivityOnConnectivityChanged;
        }

        public bool IsNotConnected { get; set; }

        private void ConnectivityOnConnectivityChanged(object sender, ConnectivityChangedEventArgs e)
        {
            IsNotConnected = e.NetworkAccess != NetworkAccess.Internet;
            _aggregator.GetEvent<ConnectivityChangedEvent>().Publish(!IsNotConnected);
        }
    }
}
