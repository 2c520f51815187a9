/*
 * Backs a profile screen that loads the current user's profile, saves an edited full name and
 * changes the password through UsersBLL. Each of the three async operations runs in the same
 * order: return if IsBusy is set, set IsBusy, await bootstrap initialization, then check the
 * database and call the BLL on the main thread, and finally clear IsBusy on the main thread.
 * IsBusy drives the CanExecute of the reload, save and change-password commands, so they are
 * disabled while one is running. Outcomes appear through StatusMessage and StatusIsError.
 */
using Microsoft.Maui.ApplicationModel;
using MiveZo.BLL.Users;
using MiveZo.Controllers;
using MiveZo.Services;
using System.Windows.Input;

namespace MiveZo.Controllers;

/// <summary>Profile page - full name + change password.</summary>
public sealed class ProfileState : NotifyBase
{
    private readonly UsersBLL usersBll;
    private readonly AppState appState;
    private readonly IDatabaseService database;
    private readonly IAppBootstrapService bootstrap;

    private string userId = "";
    private string userName = "";
    private string currentPassword = "";
    private string newPassword = "";
    private string confirmPassword = "";
    private string statusMessage = "";
    private bool statusIsError;
    private bool isBusy;
    private bool showChangePassword;

    public ProfileState(
        UsersBLL usersBll,
        AppState appState,
        IDatabaseService database,
        IAppBootstrapService bootstrap)
    {
        this.usersBll = usersBll;
        this.appState = appState;
        this.database = database;
        this.bootstrap = bootstrap;

        // Only the three data commands are gated by IsBusy; the toggle has no CanExecute, so the
        // password section can be shown or hidden during an operation.
        ReloadCommand = new Command(async () => await LoadAsync(), () => !IsBusy);
        SaveProfileCommand = new Command(async () => await SaveProfileAsync(), () => !IsBusy);
        ChangePasswordCommand = new Command(async () => await ChangePasswordAsync(), () => !IsBusy);
        ToggleChangePasswordCommand = new Command(() => ShowChangePassword = !ShowChangePassword);
    }

    public string UserId
    {
        get => userId;
        private set => Set(ref userId, value);
    }

    public string UserName
    {
        get => userName;
        set => Set(ref userName, value);
    }

    public string CurrentPassword
    {
        get => currentPassword;
        set => Set(ref currentPassword, value);
    }

    public string NewPassword
    {
        get => newPassword;
        set => Set(ref newPassword, value);
    }

    public string ConfirmPassword
    {
        get => confirmPassword;
        set => Set(ref confirmPassword, value);
    }

    public string StatusMessage
    {
        get => statusMessage;
        private set => Set(ref statusMessage, value);
    }

    public bool StatusIsError
    {
        get => statusIsError;
        private set => Set(ref statusIsError, value);
    }

    public bool HasStatusMessage => !string.IsNullOrWhiteSpace(StatusMessage);

    public bool IsBusy
    {
        get => isBusy;
        private set
        {
            // Commands are re-queried only when the flag actually flips, since Set returns false
            // for an unchanged value; the casts rely on the constructor having assigned Command
            // instances.
            if (!Set(ref isBusy, value))
                return;

            ((Command)ReloadCommand).ChangeCanExecute();
            ((Command)SaveProfileCommand).ChangeCanExecute();
            ((Command)ChangePasswordCommand).ChangeCanExecute();
        }
    }

    public bool ShowChangePassword
    {
        get => showChangePassword;
        set
        {
            if (!Set(ref showChangePassword, value))
                return;

            // ChangePasswordToggleText is computed from this flag and has no setter of its own, so
            // its change must be raised here.
            OnPropertyChanged(nameof(ChangePasswordToggleText));
        }
    }

    public string ChangePasswordToggleText => ShowChangePassword
        ? "▼ Change Password"
        : "▶ Change Password";

    public ICommand ReloadCommand { get; }
    public ICommand SaveProfileCommand { get; }
    public ICommand ChangePasswordCommand { get; }
    public ICommand ToggleChangePasswordCommand { get; }

    public async Task LoadAsync()
    {
        // LoadAsync is public and can be called directly rather than through ReloadCommand, so it
        // repeats the busy guard itself.
        if (IsBusy)
            return;

        IsBusy = true;
        try
        {
            // ConfigureAwait(false) lets the continuation resume off the UI thread, which is why
            // all property updates below are marshalled back with InvokeOnMainThreadAsync.
            await bootstrap.InitializeAsync().ConfigureAwait(false);

            await MainThread.InvokeOnMainThreadAsync(() =>
            {
                if (!database.IsReady)
                {
                    SetStatus(database.LastError ?? "Database not ready.", true);
                    return;
                }

                // A blank or whitespace user name falls back to "Admin"; otherwise the name is
                // trimmed, so " bob " looks up "bob".
                var targetId = string.IsNullOrWhiteSpace(appState.CurrentUserName)
                    ? "Admin"
                    : appState.CurrentUserName.Trim();

                var profile = usersBll.GetProfile(targetId, out var message);
                if (profile is null)
                {
                    // On failure the fields still show the requested id, and later saves or
                    // password changes target it.
                    UserId = targetId;
                    UserName = targetId;
                    SetStatus(message ?? "Could not load profile.", true);
                    return;
                }

                UserId = profile.UserId;
                // A blank FullName is replaced by the user id, so the name field is never left
                // empty after a successful load.
                UserName = string.IsNullOrWhiteSpace(profile.FullName)
                    ? profile.UserId
                    : profile.FullName;

                ClearPasswordFields();
                SetStatus("Profile loaded.", false);
            });
        }
        finally
        {
            // Running in finally means IsBusy is cleared even if bootstrap or the BLL call throws;
            // the reset is posted to the main thread without being awaited.
            MainThread.BeginInvokeOnMainThread(() => IsBusy = false);
        }
    }

    private async Task SaveProfileAsync()
    {
        if (IsBusy)
            return;

        IsBusy = true;
        try
        {
            await bootstrap.InitializeAsync().ConfigureAwait(false);

            await MainThread.InvokeOnMainThreadAsync(() =>
            {
                if (!database.IsReady)
                {
                    SetStatus(database.LastError ?? "Database not ready.", true);
                    return;
                }

                // The edited UserName is stored as the full name of whichever UserId the last load
                // set.
                var updated = usersBll.UpdateFullName(UserId, UserName, out var message);
                SetStatus(updated ? "Profile saved." : (message ?? "Save failed."),
                    !updated);
            });
        }
        finally
        {
            MainThread.BeginInvokeOnMainThread(() => IsBusy = false);
        }
    }

    private async Task ChangePasswordAsync()
    {
        if (IsBusy)
            return;

        // The match is checked before IsBusy is set, so a mismatch never triggers initialization;
        // the ordinal comparison is case-sensitive, so "abc" and "ABC" are rejected.
        if (!string.Equals(NewPassword, ConfirmPassword, StringComparison.Ordinal))
        {
            SetStatus("New password and confirmation do not match.", true);
            return;
        }

        IsBusy = true;
        try
        {
            await bootstrap.InitializeAsync().ConfigureAwait(false);

            await MainThread.InvokeOnMainThreadAsync(() =>
            {
                if (!database.IsReady)
                {
                    SetStatus(database.LastError ?? "Database not ready.", true);
                    return;
                }

                var ok = usersBll.ChangePassword(UserId, CurrentPassword, NewPassword, out var message);
                if (ok)
                {
                    // After success the fields are cleared and the section collapses. After
                    // failure the entered passwords are kept so the user can retry.
                    ClearPasswordFields();
                    ShowChangePassword = false;
                    SetStatus("Password changed.", false);
                    return;
                }

                SetStatus(message ?? "Password change failed.", true);
            });
        }
        finally
        {
            MainThread.BeginInvokeOnMainThread(() => IsBusy = false);
        }
    }

    private void ClearPasswordFields()
    {
        CurrentPassword = "";
        NewPassword = "";
        ConfirmPassword = "";
    }

    private void SetStatus(string message, bool isError)
    {
        StatusMessage = message;
        StatusIsError = isError;
        // HasStatusMessage is computed from StatusMessage and has no setter, so it is raised
        // explicitly here with each status change.
        OnPropertyChanged(nameof(HasStatusMessage));
    }
}
