/*
 * Holds the login screen state for the single Admin account. LoginCommand runs LoginAsync and is
 * disabled while a login is in progress. The attempt checks that the database is ready, that a
 * password is entered and that UsersBLL accepts it. Only then does it clear the password, mark the
 * session authenticated and open the Dashboard with history cleared.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Input;
using MiveZo.BLL.Users;
using MiveZo.Services;

namespace MiveZo.Controllers;

public sealed class LoginState : NotifyBase
{
    private readonly UsersBLL usersBll;
    private readonly AppState appState;
    private readonly INavigationService navigation;
    private readonly IDatabaseService database;
    private bool isBusy;

    private string password = "";
    private string errorMessage = "";

    public LoginState(
        UsersBLL usersBll,
        AppState appState,
        INavigationService navigation,
        IDatabaseService database)
    {
        this.usersBll = usersBll;
        this.appState = appState;
        this.navigation = navigation;
        this.database = database;
        // The command's can-execute reads IsBusy. The IsBusy setter calls ChangeCanExecute, so the
        // button disables and re-enables with it.
        LoginCommand = new Command(
            async () => await LoginAsync(),
            () => !IsBusy);
    }

    /// <summary>Single admin account; no username field required.</summary>
    public string UserId => "Admin";

    public string Password
    {
        get => password;
        set => Set(ref password, value);
    }

    public string ErrorMessage
    {
        get => errorMessage;
        private set
        {
            // HasError is raised only when the message actually changes.
            if (!Set(ref errorMessage, value))
            {
                return;
            }

            OnPropertyChanged(nameof(HasError));
        }
    }

    public bool HasError => !string.IsNullOrWhiteSpace(ErrorMessage);

    public bool IsBusy
    {
        get => isBusy;
        private set
        {
            if (!Set(ref isBusy, value))
            {
                return;
            }

            ((Command)LoginCommand).ChangeCanExecute();
        }
    }

    public ICommand LoginCommand { get; }

    private async Task LoginAsync()
    {
        // Guards against a second run starting before the first finishes.
        if (IsBusy)
        {
            return;
        }

        IsBusy = true;
        ErrorMessage = "";

        try
        {
            // All checks and state changes run on the main thread, because they update bound
            // properties and navigate.
            await MainThread.InvokeOnMainThreadAsync(() =>
            {
                if (!database.IsReady)
                {
                    ErrorMessage = database.LastError ?? "Database not ready.";
                    return;
                }

                if (string.IsNullOrWhiteSpace(Password))
                {
                    ErrorMessage = "Enter the Admin password.";
                    return;
                }

                if (!usersBll.ValidatePassword("Admin", Password, out var message))
                {
                    ErrorMessage = message ?? "Incorrect password.";
                    return;
                }

                // The password is cleared before navigating away, so it is not kept in this state
                // after a successful login.
                Password = "";
                appState.MarkAuthenticated("Admin");
                navigation.NavigateTo("Dashboard", clearHistory: true);
            });
        }
        finally
        {
            IsBusy = false;
        }
    }
}
