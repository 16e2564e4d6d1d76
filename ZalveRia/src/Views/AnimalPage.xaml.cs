/*
 * Page deriving from BluetoothScanPage whose constructor only loads its XAML layout.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Prism.Events;

namespace ZalveRia.Views
{
	public partial class AnimalPage : ZalveRia.Controls.BluetoothScanPage
	{
		public AnimalPage()
		{
			InitializeComponent();
		}
	}
}
