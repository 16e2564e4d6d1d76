/*
 * Empty bindable view model for the main page; holds no state.
 */
using Prism.Mvvm;

namespace ZalveRia.ViewModels
{
    public class MainPageViewModel : BindableBase
    {
        public MainPageViewModel()
        {
        }
    }
}
