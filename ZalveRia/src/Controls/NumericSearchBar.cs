/*
 * A Xamarin.Forms SearchBar subclass that adds no members of its own.
 */
using Xamarin.Forms;

namespace ZalveRia.Controls
{
    public class NumericSearchBar : SearchBar
    {
    }
}
