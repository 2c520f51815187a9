/*
 * Shows the login view, bound to the LoginState it is given.
 */
using MiveZo.Controllers;

namespace MiveZo.Views;

public partial class LoginPage : ContentView
{
    public LoginPage(LoginState state)
    {
        InitializeComponent();
        BindingContext = state;
    }
}
