/*
 * Resource dictionary whose constructor loads the resources declared in its XAML.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ZalveRia
{
	public partial class FontStyles : ResourceDictionary
	{
		public FontStyles()
		{
			InitializeComponent();
		}
	}
}
