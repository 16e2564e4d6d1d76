/*
 * Tabbed page that, whenever the selected tab changes, publishes the new tab's view model through
 * Prism's event aggregator.
 */
using System;
using ZalveRia.ViewModels;
using Prism.Ioc;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ZalveRia.Views
{
	public partial class MainPage : Controls.ExtendedTabbedPage
	{
		public MainPage()
		{
			InitializeComponent();
		}
		void MainPage_OnCurrentPageChanged(object sender, EventArgs e)
		{
			var EventAggregator = App.Current.Container.Resolve<Prism.Events.IEventAggregator>();
			// The payload is the newly selected tab's binding context cast to HomeViewModel; the
			// null-conditional skips publishing when no aggregator is returned.
			EventAggregator?.GetEvent<ZalveRia.Events.TabbedPageChanged>().Publish((HomeViewModel)CurrentPage.BindingContext);
		}
	}
}
