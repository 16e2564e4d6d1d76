/*
 * Page deriving from BluetoothScanPage whose constructor only loads the layout declared in XAML.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using Prism.Mvvm;

using ZalveRia.ViewModels.Lists;

namespace ZalveRia.Views
{
	public partial class MainSearchPage : ZalveRia.Controls.BluetoothScanPage
	{
		public MainSearchPage()
		{
			InitializeComponent();
		}
	}
}
