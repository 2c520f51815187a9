/*
 * Drives a four-step setup wizard bound to a MAUI view. The Next, Previous and Finish commands
 * move CurrentStep between 0 and 3, and each real step change raises notifications for every
 * step-derived property and re-queries all three commands' CanExecute. Shop name and address are
 * checked only on the first and last steps. Finish saves through the shared SettingsState and
 * dismisses the overlay through AppState unless AppState still reports that shop setup is needed.
 * IsBusy disables all three commands while a save or a return to Settings runs, and
 * InitializeAsync resets the step and status and reloads stored settings.
 */
using System;
using System.Windows.Input;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Maui.Controls;
using MiveZo.DS;

namespace MiveZo.Controllers;

/// <summary>First-run setup wizard shown when shop information is missing.</summary>
public sealed class SetupWizardState : NotifyBase
{
    /// <summary>
    /// Step indices run from 0 to StepCount - 1, and StepTitle and the four Show...Step flags each
    /// cover only indices 0 to 3, so changing this count needs matching cases there.
    /// </summary>
    public const int StepCount = 4;

    private readonly SettingsState settings;
    private readonly AppState appState;
    private int currentStep;
    private bool statusIsError;
    private bool isBusy;
    private string statusMessage = "";
    /// <summary>
    /// Single-slot gate that InitializeAsync takes with a zero timeout, so a concurrent second call
    /// returns at once instead of queueing.
    /// </summary>
    private readonly SemaphoreSlim initializeGate = new(1, 1);
    private bool isInitializing;

    public SetupWizardState(SettingsState settings, AppState appState)
    {
        this.settings = settings;
        this.appState = appState;
        // MAUI re-reads these CanExecute delegates only when ChangeCanExecute is called, which the
        // IsBusy setter, NotifyStepChanged and OnAppStatePropertyChanged do.
        NextCommand = new Command(GoNext, () => !IsBusy && !IsLastStep);
        PreviousCommand = new Command(GoPrevious, CanGoPrevious);
        FinishCommand = new Command(async () => await FinishAsync(), () => !IsBusy && IsLastStep);
        // Lets the back-button visibility and Previous's enabled state follow AppState's wizard
        // flags.
        appState.PropertyChanged += OnAppStatePropertyChanged;
    }

    public SettingsState Settings => settings;

    public ICommand NextCommand { get; }
    public ICommand PreviousCommand { get; }
    public ICommand FinishCommand { get; }

    /// <summary>Cancel back to Settings when the wizard was opened manually (not first-run setup).</summary>
    public bool ShowReturnToSettingsButton => appState.IsSetupWizardManuallyOpen;

    /// <summary>Back arrow is visible on steps after the first, or on step one when returning to Settings.</summary>
    public bool ShowBackButton => !IsFirstStep || ShowReturnToSettingsButton;

    public int CurrentStep
    {
        get => currentStep;
        private set
        {
            // Set returns false when the value is unchanged, so notifications and CanExecute
            // refreshes happen only on an actual step change.
            if (!Set(ref currentStep, value))
                return;
            NotifyStepChanged();
        }
    }

    public bool IsFirstStep => CurrentStep == 0;
    public bool IsLastStep => CurrentStep == StepCount - 1;

    public string StepTitle => CurrentStep switch
    {
        0 => "Shop Information",
        1 => "POS & Tax Mode",
        2 => "Invoice & Other Prefix Settings",
        3 => "Preference Settings",
        _ => ""
    };

    public string StepIndicator => $"Step {CurrentStep + 1} of {StepCount}";

    public bool ShowShopInformationStep => CurrentStep == 0;
    public bool ShowPosTaxModeStep => CurrentStep == 1;
    public bool ShowPrefixSettingsStep => CurrentStep == 2;
    public bool ShowPreferenceSettingsStep => CurrentStep == 3;

    public string StatusMessage
    {
        get => statusMessage;
        private set
        {
            // HasStatusMessage has no backing field, so its notification is raised here whenever
            // the message text changes.
            if (Set(ref statusMessage, value))
                OnPropertyChanged(nameof(HasStatusMessage));
        }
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
            if (!Set(ref isBusy, value))
                return;
            (NextCommand as Command)?.ChangeCanExecute();
            (PreviousCommand as Command)?.ChangeCanExecute();
            (FinishCommand as Command)?.ChangeCanExecute();
        }
    }

    public async Task InitializeAsync()
    {
        // Cheap early exit; the gate below still catches two calls that both pass this check.
        if (isInitializing)
            return;

        // A zero timeout never waits: if another call holds the gate, WaitAsync returns false and
        // this call does nothing.
        if (!await initializeGate.WaitAsync(0).ConfigureAwait(false))
            return;

        isInitializing = true;
        try
        {
            ClearStatus();
            CurrentStep = 0;
            // These two read AppState directly and have no backing fields, so they are notified
            // explicitly to reflect the current manual-open state.
            OnPropertyChanged(nameof(ShowReturnToSettingsButton));
            OnPropertyChanged(nameof(ShowBackButton));
            // Settings are loaded after the reset so the step-one fields show stored values.
            await settings.LoadFromDatabaseAsync().ConfigureAwait(false);
        }
        finally
        {
            // Released in finally so an exception from loading cannot leave the gate held and
            // block every later call.
            isInitializing = false;
            initializeGate.Release();
        }
    }

    private async Task ReturnToSettingsAsync()
    {
        // Does nothing unless the wizard was opened manually.
        if (!appState.IsSetupWizardManuallyOpen)
            return;

        ClearStatus();
        IsBusy = true;
        try
        {
            // Reloads stored settings before the overlay is dismissed, keeping IsBusy true so no
            // command runs in between.
            await settings.LoadFromDatabaseAsync().ConfigureAwait(true);
            appState.DismissSetupWizardOverlay();
        }
        finally
        {
            IsBusy = false;
        }
    }

    private void GoNext()
    {
        ClearStatus();
        // Validation applies only on step 0 and the last step, so Next from steps 1 and 2 always
        // advances.
        if (!ValidateShopInformation(showStatus: true))
            return;
        // Keeps CurrentStep at most 3 even if GoNext runs on the last step, where its CanExecute
        // is false.
        if (CurrentStep < StepCount - 1)
            CurrentStep++;
    }

    private void GoPrevious()
    {
        ClearStatus();
        // On step one of a manually opened wizard, Back leaves the wizard; the returned task is
        // not awaited.
        if (IsFirstStep && appState.IsSetupWizardManuallyOpen)
        {
            _ = ReturnToSettingsAsync();
            return;
        }

        if (CurrentStep > 0)
            CurrentStep--;
    }

    /// <summary>
    /// On step one of a first-run wizard ShowBackButton is false, so Previous is disabled there.
    /// </summary>
    private bool CanGoPrevious() => !IsBusy && ShowBackButton;

    private async Task FinishAsync()
    {
        ClearStatus();
        // Finish only runs on the last step, where validation is active; on failure the wizard
        // jumps back to step 0, where the shop fields are.
        if (!ValidateShopInformation(showStatus: true))
        {
            CurrentStep = 0;
            return;
        }

        IsBusy = true;
        try
        {
            // ConfigureAwait(true) resumes on the captured context so the status and step updates
            // below run there.
            if (!await settings.TrySaveSettingsAsync().ConfigureAwait(true))
            {
                SetStatus(settings.LastSaveError ?? "Failed to save settings.", isError: true);
                return;
            }

            // Even after a successful save, AppState's NeedsShopSetup can still report missing
            // shop data; the wizard then stays open on step 0.
            if (appState.NeedsShopSetup)
            {
                SetStatus("Enter a shop name and address to continue.", isError: true);
                CurrentStep = 0;
                return;
            }

            SetStatus("Setup complete.", isError: false);
            appState.DismissSetupWizardOverlay();
        }
        finally
        {
            IsBusy = false;
        }
    }

    private bool ValidateShopInformation(bool showStatus)
    {
        // Steps 1 and 2 pass unconditionally.
        if (CurrentStep != 0 && !IsLastStep)
            return true;

        var shopName = settings.ShopName?.Trim() ?? "";
        var shopAddress = settings.ShopAddress?.Trim() ?? "";
        // Example: "  shop name " trims to "shop name", which matches the placeholder "Shop Name"
        // ignoring case, so it is rejected like a blank name.
        if (string.IsNullOrWhiteSpace(shopName) || string.Equals(shopName, "Shop Name", StringComparison.OrdinalIgnoreCase))
        {
            if (showStatus)
                SetStatus("Enter your shop name.", isError: true);
            return false;
        }

        if (string.IsNullOrWhiteSpace(shopAddress))
        {
            if (showStatus)
                SetStatus("Enter your shop address.", isError: true);
            return false;
        }

        return true;
    }

    private void NotifyStepChanged()
    {
        OnPropertyChanged(nameof(IsFirstStep));
        OnPropertyChanged(nameof(IsLastStep));
        OnPropertyChanged(nameof(ShowBackButton));
        OnPropertyChanged(nameof(StepTitle));
        OnPropertyChanged(nameof(StepIndicator));
        OnPropertyChanged(nameof(ShowShopInformationStep));
        OnPropertyChanged(nameof(ShowPosTaxModeStep));
        OnPropertyChanged(nameof(ShowPrefixSettingsStep));
        OnPropertyChanged(nameof(ShowPreferenceSettingsStep));
        (NextCommand as Command)?.ChangeCanExecute();
        (PreviousCommand as Command)?.ChangeCanExecute();
        (FinishCommand as Command)?.ChangeCanExecute();
    }

    private void SetStatus(string message, bool isError)
    {
        StatusMessage = message;
        StatusIsError = isError;
    }

    private void ClearStatus()
    {
        StatusMessage = "";
        StatusIsError = false;
    }

    /// <summary>True when shop name or address is still missing.</summary>
    public static bool ComputeNeedsShopSetup(AppSettings settings)
    {
        // Same rule as ValidateShopInformation without the step check; Trim is reached only when
        // ShopName is not blank, so it never runs on null.
        return string.IsNullOrWhiteSpace(settings.ShopName)
            || string.Equals(settings.ShopName.Trim(), "Shop Name", StringComparison.OrdinalIgnoreCase)
            || string.IsNullOrWhiteSpace(settings.ShopAddress);
    }

    private void OnAppStatePropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // A change to either flag can change whether Back is shown on step one, so visibility and
        // Previous's enabled state are refreshed together.
        if (e.PropertyName is nameof(AppState.IsSetupWizardManuallyOpen) or nameof(AppState.ShowSetupWizardOverlay))
        {
            OnPropertyChanged(nameof(ShowReturnToSettingsButton));
            OnPropertyChanged(nameof(ShowBackButton));
            (PreviousCommand as Command)?.ChangeCanExecute();
        }
    }
}
