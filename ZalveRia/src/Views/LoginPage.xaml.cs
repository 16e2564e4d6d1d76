/*
 * Chains keyboard flow on the login form: finishing the account entry moves focus to the password
 * entry, and finishing the password entry runs the view model's login command.
 */
using System;
using ZalveRia.ViewModels;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ZalveRia.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class LoginPage
    {
        public LoginPage()
        {
            InitializeComponent();
        }

        private void AccountEntry_OnCompleted(object sender, EventArgs e)
        {
            PasswordEntry.Focus();
        }

        private void PasswordEntry_OnCompleted(object sender, EventArgs e)
        {
            // Does nothing unless the binding context is a LoginPageViewModel; the command runs
            // with a null parameter.
            if (BindingContext is LoginPageViewModel viewModel)
                viewModel.LoginCommand.Execute(null);
        }
    }
}
