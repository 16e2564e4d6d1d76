/*
 * A Xamarin.Forms TabbedPage subclass that adds no members of its own.
 */
using Xamarin.Forms;

namespace ZalveRia.Controls
{
    public class ExtendedTabbedPage : TabbedPage
    {
    }
}
