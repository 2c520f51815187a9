/*
 * A view-model for a customers screen that shows a searchable, paged customer list and an add/edit
 * form, and saves or deletes customers through CustomersBLL. Typing in the search box schedules a
 * debounced reload, and paging appends rows at an offset equal to the current list size. The form
 * fields are plain properties copied from a loaded CustomerRecord and its tax record, then copied
 * back into new records on save. IsBusy, IsEditing and the selection decide which commands are
 * enabled, and RefreshCommands re-evaluates them after each change. AppState supplies the tax
 * mode, the list size limit and a return-to-billing flow that can open the form and navigate back
 * after save or cancel.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows.Input;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using MiveZo.BLL.Customers;
using MiveZo.BLL.Settings;
using MiveZo.DS.Entities;
using MiveZo.Services;

namespace MiveZo.Controllers;

/// <summary>
/// Setters below go on to follow-up work only when NotifyBase's Set reports a change, so assigning
/// the same value raises nothing further.
/// </summary>
public sealed class CustomersState : NotifyBase
{
    private readonly IDatabaseService database;
    private readonly IAppBootstrapService bootstrap;
    private readonly CustomersBLL customersBll;
    private readonly SettingsBLL settingsBll;
    private readonly AppState appState;
    private readonly INavigationService navigation;
    /// <summary>
    /// Delays list reloads while the user types; RunSearchNow cancels any pending run so a reload
    /// is not done twice.
    /// </summary>
    private readonly SearchDebouncer searchDebouncer = new();

    private string searchText = "";
    private CustomerListItem? selectedCustomer;
    private bool isEditing;
    private bool isNew;
    private bool isBusy;
    private bool hasMoreCustomers;
    private string statusMessage = "";
    private bool statusIsError;

    private string customerId = "";
    private string firstName = "";
    private string lastName = "";
    private string selectedTitle = "";
    private CustomerTitleOption? selectedTitleOption;
    private string phoneNo = "";
    private string email = "";
    private string address = "";
    private string membershipDate = "";
    private string expiryDate = "";
    private string membershipFeeText = "";
    private string depositText = "";
    private string balanceText = "";
    private string comments = "";
    /// <summary>
    /// Holds the trimmed image string that is written to CustomerRecord.Picture, while
    /// customerImage is the ImageSource built from it; both are assigned only through
    /// SetCustomerImage.
    /// </summary>
    private string customerImageData = "";
    /// <summary>
    /// Has no public property: it carries the loaded record's category into the saved record
    /// unchanged and is blanked for a new customer.
    /// </summary>
    private string customerCategoryId = "";
    private ImageSource? customerImage;
    private string tinNo = "";
    private string cstNo = "";
    private string gstin = "";
    private string selectedState = "";
    private bool membershipExpanded;

    public CustomersState(
        IDatabaseService database,
        IAppBootstrapService bootstrap,
        CustomersBLL customersBll,
        SettingsBLL settingsBll,
        AppState appState,
        INavigationService navigation)
    {
        this.database = database;
        this.bootstrap = bootstrap;
        this.customersBll = customersBll;
        this.settingsBll = settingsBll;
        this.appState = appState;
        this.navigation = navigation;
        Customers = new ObservableCollection<CustomerListItem>();
        TitleOptions = new ObservableCollection<CustomerTitleOption>(CustomerTitleOption.All);
        StateOptions = new ObservableCollection<string>();
        // Assigns the field rather than the property, so SelectedTitle stays "" until a title is
        // applied through SelectedTitleOption.
        selectedTitleOption = TitleOptions[0];

        SearchCommand = new Command(RunSearchNow);
        // The can-execute conditions read IsBusy, IsEditing, SelectedCustomer and
        // HasMoreCustomers; their setters call ChangeCanExecute so buttons follow them.
        LoadMoreCommand = new Command(LoadMoreCustomers, () => HasMoreCustomers && !IsBusy);
        NewCommand = new Command(BeginNewCustomer, () => !IsBusy);
        EditCommand = new Command(BeginEditCustomer, () => !IsBusy && SelectedCustomer is not null);
        // Deleting is disabled while the form is open, so the list selection cannot be removed
        // under an edit in progress.
        DeleteCommand = new Command(async () => await DeleteCustomerAsync(), () => !IsBusy && SelectedCustomer is not null && !IsEditing);
        SaveCommand = new Command(async () => await SaveCustomerAsync(), () => !IsBusy && IsEditing);
        CancelCommand = new Command(CancelEdit, () => IsEditing);
        SelectCustomerCommand = new Command<CustomerListItem?>(customer => { SelectedCustomer = customer; });
        ToggleMembershipCommand = new Command(() => { MembershipExpanded = !MembershipExpanded; });
        SelectImageCommand = new Command(async () => await SelectCustomerImageAsync(), () => !IsBusy && IsEditing);
        ClearImageCommand = new Command(ClearCustomerImage, () => !IsBusy && IsEditing && CustomerImage is not null);

        // A tax mode change refreshes the tax-related properties and the state list; a list limit
        // change reloads the list only when the form is closed, so a change made while editing
        // waits for a later reload.
        appState.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName is nameof(AppState.BillTaxMode) or nameof(AppState.IsGstMode) or nameof(AppState.IsVatMode))
                NotifyTaxModeProperties();
            else if (e.PropertyName == nameof(AppState.ListDisplayLimit) && !IsEditing)
                ReloadCustomers();
        };
    }

    public ObservableCollection<CustomerListItem> Customers { get; }
    public ObservableCollection<CustomerTitleOption> TitleOptions { get; }
    public ObservableCollection<string> StateOptions { get; }

    public string SearchText
    {
        get => searchText;
        set
        {
            if (!Set(ref searchText, value))
                return;

            // Each keystroke restarts a 350 ms wait; the reload is sent to the main thread because
            // it changes the bound Customers collection.
            searchDebouncer.RunAsync(
                () => MainThread.InvokeOnMainThreadAsync(ReloadCustomers),
                delayMilliseconds: 350);
        }
    }

    public CustomerListItem? SelectedCustomer
    {
        get => selectedCustomer;
        set
        {
            if (!Set(ref selectedCustomer, value))
                return;

            // Marks the matching list item as selected so rows can show it, then refreshes Edit
            // and Delete, which need a selection.
            SyncCustomerSelectionStates();
            RefreshCommands();
        }
    }

    public bool IsEditing
    {
        get => isEditing;
        private set
        {
            if (!Set(ref isEditing, value))
                return;
            // ShowCustomerList and ShowEditForm are computed from IsEditing and raise no
            // notification of their own.
            OnPropertyChanged(nameof(ShowCustomerList));
            OnPropertyChanged(nameof(ShowEditForm));
            RefreshCommands();
        }
    }

    public bool IsNew
    {
        get => isNew;
        private set => Set(ref isNew, value);
    }

    public bool IsBusy
    {
        get => isBusy;
        private set
        {
            if (!Set(ref isBusy, value))
                return;
            RefreshCommands();
        }
    }

    public string StatusMessage
    {
        get => statusMessage;
        private set
        {
            if (!Set(ref statusMessage, value))
                return;
            // HasStatusMessage is computed from StatusMessage, so it is raised here.
            OnPropertyChanged(nameof(HasStatusMessage));
        }
    }

    public bool StatusIsError
    {
        get => statusIsError;
        private set => Set(ref statusIsError, value);
    }

    public bool HasStatusMessage => !string.IsNullOrWhiteSpace(StatusMessage);

    public bool HasMoreCustomers
    {
        get => hasMoreCustomers;
        private set
        {
            if (!Set(ref hasMoreCustomers, value))
                return;
            (LoadMoreCommand as Command)?.ChangeCanExecute();
        }
    }

    public bool ShowCustomerList => !IsEditing;
    public bool ShowEditForm => IsEditing;
    public string EditFormTitle => IsNew ? "Add customer" : "Edit customer";

    public string CustomerId
    {
        get => customerId;
        set => Set(ref customerId, value);
    }

    public string FirstName
    {
        get => firstName;
        set => Set(ref firstName, value);
    }

    public string LastName
    {
        get => lastName;
        set => Set(ref lastName, value);
    }

    public string SelectedTitle
    {
        get => selectedTitle;
        private set => Set(ref selectedTitle, value);
    }

    public CustomerTitleOption? SelectedTitleOption
    {
        get => selectedTitleOption;
        set
        {
            if (!Set(ref selectedTitleOption, value))
                return;
            // SaveCustomerAsync stores SelectedTitle, so a null option saves an empty title.
            SelectedTitle = value?.Value ?? "";
        }
    }

    public string PhoneNo
    {
        get => phoneNo;
        set => Set(ref phoneNo, value);
    }

    public string Email
    {
        get => email;
        set => Set(ref email, value);
    }

    public string Address
    {
        get => address;
        set => Set(ref address, value);
    }

    public string MembershipDate
    {
        get => membershipDate;
        set => Set(ref membershipDate, value);
    }

    public string ExpiryDate
    {
        get => expiryDate;
        set => Set(ref expiryDate, value);
    }

    public string MembershipFeeText
    {
        get => membershipFeeText;
        set => Set(ref membershipFeeText, value);
    }

    public string DepositText
    {
        get => depositText;
        set => Set(ref depositText, value);
    }

    public string BalanceText
    {
        get => balanceText;
        set => Set(ref balanceText, value);
    }

    public string Comments
    {
        get => comments;
        set => Set(ref comments, value);
    }

    public ImageSource? CustomerImage
    {
        get => customerImage;
        private set
        {
            if (!Set(ref customerImage, value))
                return;
            // ClearImageCommand can run only while an image is present, so its state follows this
            // property.
            OnPropertyChanged(nameof(HasCustomerImage));
            (ClearImageCommand as Command)?.ChangeCanExecute();
        }
    }

    public bool HasCustomerImage => CustomerImage is not null;

    public string TinNo
    {
        get => tinNo;
        set => Set(ref tinNo, value);
    }

    public string CstNo
    {
        get => cstNo;
        set => Set(ref cstNo, value);
    }

    public string Gstin
    {
        get => gstin;
        set => Set(ref gstin, value);
    }

    public string SelectedState
    {
        get => selectedState;
        set => Set(ref selectedState, value);
    }

    public bool IsGstMode => appState.IsGstMode;
    public bool IsVatMode => appState.IsVatMode;
    public bool IsGeneralTaxMode => appState.IsGeneralTaxMode;
    /// <summary>
    /// Also decides whether SaveCustomerAsync writes the tax details record.
    /// </summary>
    public bool ShowPosTaxSection => IsGstMode || IsVatMode;
    public string GstinLabel => "GSTIN";

    public bool MembershipExpanded
    {
        get => membershipExpanded;
        set
        {
            if (!Set(ref membershipExpanded, value))
                return;
            OnPropertyChanged(nameof(MembershipToggleText));
        }
    }

    public string MembershipToggleText => MembershipExpanded ? "▼ Membership" : "▶ Membership";

    public ICommand SearchCommand { get; }
    public ICommand LoadMoreCommand { get; }
    public ICommand NewCommand { get; }
    public ICommand EditCommand { get; }
    public ICommand DeleteCommand { get; }
    public ICommand SaveCommand { get; }
    public ICommand CancelCommand { get; }
    public ICommand SelectCustomerCommand { get; }
    public ICommand ToggleMembershipCommand { get; }
    public ICommand SelectImageCommand { get; }
    public ICommand ClearImageCommand { get; }

    /// <summary>
    /// Uses the first window's page; with no page it returns false, so a delete confirmation is
    /// then treated as declined.
    /// </summary>
    private static async Task<bool> DisplayAlertAsync(string title, string message, string accept, string cancel)
    {
        var page = Application.Current?.Windows.FirstOrDefault()?.Page;
        return page is not null
            && await MainThread.InvokeOnMainThreadAsync(() => page.DisplayAlert(title, message, accept, cancel));
    }

    private void ApplyStoredTitle(string? title) => SelectedTitleOption = CustomerTitleOption.Match(TitleOptions, title);

    public Task LoadFromDatabaseAsync() => LoadCoreAsync();

    /// <summary>
    /// Returns false and leaves the screen as it is unless AppState has a pending request from
    /// billing; otherwise opens a blank form with a status hint.
    /// </summary>
    public bool TryOpenNewCustomerFromBilling()
    {
        if (!appState.TryConsumeOpenNewCustomerFromBilling())
            return false;

        BeginNewCustomer();
        SetStatus("Add a customer for the current bill.", isError: false);
        return true;
    }

    /// <summary>
    /// Closes the form without saving or navigating, unlike CancelEdit, and tells AppState the
    /// return to billing was abandoned.
    /// </summary>
    public void AbandonCustomerReturnIfNeeded()
    {
        if (!appState.IsCustomerReturnToBilling)
            return;

        if (IsEditing)
        {
            IsEditing = false;
            IsNew = false;
        }

        appState.AbandonCustomerReturnToBilling();
    }

    private async Task LoadCoreAsync()
    {
        // ConfigureAwait(false) lets the continuation run off the UI thread, which is why all the
        // list and property updates below are sent to the main thread.
        await bootstrap.InitializeAsync().ConfigureAwait(false);

        await MainThread.InvokeOnMainThreadAsync(() =>
        {
            // With the database not ready, nothing is loaded and the error, or a default message,
            // is shown instead.
            if (!database.IsReady)
            {
                SetStatus(database.LastError ?? "Database not ready.", isError: true);
                return;
            }

            ReloadStates();
            NotifyTaxModeProperties();
            ReloadCustomers();
            // Runs after the first reload, so a pending search replaces that list and the count in
            // the status reflects the searched list.
            ApplyPendingGlobalSearch();
            SetStatus($"Loaded {Customers.Count} customers.", isError: false);
        });
    }

    private void ApplyPendingGlobalSearch()
    {
        // Setting SearchText schedules a debounced reload, and RunSearchNow cancels it and reloads
        // at once, so the keyword is applied immediately and only once.
        if (!appState.TryTakePendingCustomersSearch(out var keyword))
            return;

        SearchText = keyword;
        RunSearchNow();
    }

    private void ReloadStates()
    {
        // Clearing the list makes the bound Picker push null into SelectedState, so the chosen
        // state is put back once the list is filled again.
        var keepState = SelectedState;
        StateOptions.Clear();
        foreach (var state in settingsBll.LoadStates(appState.BillTaxMode, out _))
            StateOptions.Add(state);
        SelectedState = keepState;
    }

    private string ResolveDefaultState()
    {
        // Example: with options North and South in GST mode and a shop state of "south", the
        // result is "South"; an unknown shop state, a non-GST mode or an unready database gives
        // "North", and an empty list gives "".
        var fallback = StateOptions.FirstOrDefault() ?? "";
        if (!appState.IsGstMode || !database.IsReady)
            return fallback;

        var shopState = settingsBll.Load(database.PosIniPath).State?.Trim() ?? "";
        if (string.IsNullOrEmpty(shopState))
            return fallback;

        return StateOptions.FirstOrDefault(s => string.Equals(s, shopState, StringComparison.OrdinalIgnoreCase)) ?? fallback;
    }

    /// <summary>
    /// Requests one row more than the limit to learn whether more exist without a separate count.
    /// Example: with a limit of 50, 51 rows are asked for; if 51 return, 50 are shown and
    /// HasMoreCustomers becomes true. A limit of zero or less is raised to 1. The previous
    /// selection is restored by ID when still listed, else cleared, which also disables Edit and
    /// Delete.
    /// </summary>
    private void ReloadCustomers()
    {
        var previousId = SelectedCustomer?.CustomerId;
        Customers.Clear();
        var limit = Math.Max(1, appState.ListDisplayLimit);
        var customers = customersBll.SearchCustomers(SearchText, limit + 1, out var errorMessage);

        foreach (var customer in customers.Take(limit))
            Customers.Add(customer);

        HasMoreCustomers = customers.Count > limit;
        SelectedCustomer = !string.IsNullOrWhiteSpace(previousId)
            ? Customers.FirstOrDefault(c => c.CustomerId == previousId)
            : null;

        if (!string.IsNullOrWhiteSpace(errorMessage))
            SetStatus(errorMessage, isError: true);
    }

    private void RunSearchNow()
    {
        searchDebouncer.Cancel();
        ReloadCustomers();
    }

    /// <summary>
    /// Repeats the command's condition before paging.
    /// </summary>
    private void LoadMoreCustomers()
    {
        if (!HasMoreCustomers || IsBusy)
            return;

        var limit = Math.Max(1, appState.ListDisplayLimit);
        // Uses the rows already shown as the offset. Example: with 50 shown and a limit of 50, up
        // to 51 rows are requested from offset 50 and at most 50 are appended.
        var offset = Customers.Count;
        var customers = customersBll.SearchCustomers(SearchText, limit + 1, out var errorMessage, offset);

        foreach (var customer in customers.Take(limit))
            Customers.Add(customer);

        HasMoreCustomers = customers.Count > limit;

        if (!string.IsNullOrWhiteSpace(errorMessage))
            SetStatus(errorMessage, isError: true);
        else
            SetStatus($"Showing {Customers.Count} customers.", isError: false);
    }

    private void SyncCustomerSelectionStates()
    {
        var selectedCustomerId = SelectedCustomer?.CustomerId;
        foreach (var customer in Customers)
            customer.IsSelected = customer.CustomerId == selectedCustomerId;
    }

    /// <summary>
    /// IsNew is set first and IsEditing last, so the form opens with every field already filled,
    /// and NotifyTaxModeProperties sees a new customer only once the form is open.
    /// </summary>
    private void BeginNewCustomer()
    {
        IsNew = true;
        CustomerId = customersBll.GenerateNextCustomerId();
        FirstName = "";
        LastName = "";
        SelectedTitleOption = CustomerTitleOption.Match(TitleOptions, "");
        PhoneNo = "";
        Email = "";
        Address = "";
        // Uses today and the same day a year later; the slash in the pattern becomes the current
        // culture's date separator.
        MembershipDate = DateTime.Today.ToString("dd/MM/yyyy");
        ExpiryDate = DateTime.Today.AddYears(1).ToString("dd/MM/yyyy");
        MembershipFeeText = "";
        DepositText = "";
        BalanceText = "";
        Comments = "";
        SetCustomerImage("");
        customerCategoryId = "";
        TinNo = "";
        CstNo = "";
        Gstin = "";
        SelectedState = ResolveDefaultState();
        MembershipExpanded = false;
        IsEditing = true;
    }

    /// <summary>
    /// Reloads the full record by ID instead of using the list item, and shows the load error when
    /// it is missing; a failure to read the tax record is ignored.
    /// </summary>
    private void BeginEditCustomer()
    {
        if (SelectedCustomer is null)
            return;

        var customer = customersBll.GetCustomer(SelectedCustomer.CustomerId, out var loadError);
        if (customer is null)
        {
            SetStatus(loadError ?? "Customer not found.", isError: true);
            return;
        }

        var posInfo = customersBll.GetCustomerPosInfo(customer.CustomerId, out _);

        IsNew = false;
        CustomerId = customer.CustomerId;
        FirstName = customer.FirstName;
        LastName = customer.LastName;
        ApplyStoredTitle(customer.Title);
        PhoneNo = customer.PhoneNo;
        Email = customer.Email;
        Address = customer.Address;
        MembershipDate = customer.MembershipDate;
        ExpiryDate = customer.ExpiryDate;
        // FormatNumber shows zero as blank, so untouched amounts open as empty fields.
        MembershipFeeText = FormatNumber(customer.MembershipFee);
        DepositText = FormatNumber(customer.Deposit);
        BalanceText = FormatNumber(customer.Balance);
        Comments = customer.Comments;
        SetCustomerImage(customer.Picture);
        customerCategoryId = customer.CategoryId;
        TinNo = posInfo?.TinNo ?? "";
        CstNo = posInfo?.CstNo ?? "";
        Gstin = posInfo?.Gstin ?? "";
        // A missing tax record, or a null stored state, falls back to the default state, as a new
        // customer gets.
        SelectedState = posInfo?.CustomerState ?? ResolveDefaultState();
        MembershipExpanded = false;
        IsEditing = true;
    }

    private void CancelEdit()
    {
        // Reads the return flag before closing the form; the edited field values are left as they
        // are but hidden.
        var wasReturnMode = appState.IsCustomerReturnToBilling;
        IsEditing = false;
        IsNew = false;

        if (wasReturnMode)
            ReturnToBillingIfNeeded(saved: false);
    }

    /// <summary>
    /// Passes the outcome and, after a save, the customer ID to AppState, then navigates to the
    /// "Billing" route.
    /// </summary>
    private void ReturnToBillingIfNeeded(bool saved, string? customerId = null)
    {
        if (!appState.IsCustomerReturnToBilling)
            return;

        appState.CompleteCustomerReturnToBilling(saved, customerId);
        navigation.NavigateTo("Billing");
    }

    /// <summary>
    /// All work is synchronous and every path returns a completed task. The amounts are checked
    /// before IsBusy is set, and a blank amount saves as 0.
    /// </summary>
    private Task SaveCustomerAsync()
    {
        if (!database.IsReady)
        {
            SetStatus("Database not ready.", isError: true);
            return Task.CompletedTask;
        }

        if (!TryParseDouble(MembershipFeeText, out var membershipFee) ||
            !TryParseDouble(DepositText, out var deposit) ||
            !TryParseDouble(BalanceText, out var balance))
        {
            SetStatus("Enter valid numeric values for membership fee, deposit, and balance.", isError: true);
            return Task.CompletedTask;
        }

        var customer = new CustomerRecord
        {
            CustomerId = CustomerId.Trim(),
            FirstName = FirstName.Trim(),
            LastName = LastName.Trim(),
            Title = SelectedTitle.Trim(),
            Address = Address.Trim(),
            PhoneNo = PhoneNo.Trim(),
            Email = Email.Trim(),
            CategoryId = customerCategoryId,
            MembershipDate = MembershipDate.Trim(),
            ExpiryDate = ExpiryDate.Trim(),
            MembershipFee = membershipFee,
            Deposit = deposit,
            Balance = balance,
            Picture = customerImageData,
            Comments = Comments.Trim()
        };

        IsBusy = true;
        try
        {
            // IsNew picks between adding and updating inside SaveCustomer.
            if (!customersBll.SaveCustomer(customer, IsNew, out var saveError))
            {
                SetStatus(saveError ?? "Failed to save customer.", isError: true);
                return Task.CompletedTask;
            }

            if (ShowPosTaxSection)
            {
                var posInfo = new CustomerPosInfo
                {
                    CustomerId = customer.CustomerId,
                    TinNo = TinNo.Trim(),
                    CstNo = CstNo.Trim(),
                    Gstin = Gstin.Trim(),
                    CustomerState = SelectedState.Trim()
                };

                // Runs only after the customer record is saved, so on failure that record stays
                // saved while the form remains open with the error.
                if (!customersBll.SaveCustomerPosInfo(posInfo, out saveError))
                {
                    SetStatus(saveError ?? "Customer saved, but tax details failed.", isError: true);
                    return Task.CompletedTask;
                }
            }

            // After success the form closes, the list reloads and other screens are notified; in
            // return-to-billing mode the flow navigates away without a saved message.
            IsEditing = false;
            IsNew = false;
            ReloadCustomers();
            appState.NotifyCustomersChanged();
            if (appState.IsCustomerReturnToBilling)
            {
                ReturnToBillingIfNeeded(saved: true, customer.CustomerId);
                return Task.CompletedTask;
            }

            SetStatus($"Customer '{customer.DisplayName}' saved.", isError: false);
        }
        finally
        {
            IsBusy = false;
        }

        return Task.CompletedTask;
    }

    private async Task DeleteCustomerAsync()
    {
        if (SelectedCustomer is null)
            return;

        if (!database.IsReady)
        {
            SetStatus("Database not ready.", isError: true);
            return;
        }

        // Captures the name before deleting, because the selection is cleared afterwards and the
        // message still needs it.
        var customerName = SelectedCustomer.DisplayName;
        var confirmed = await DisplayAlertAsync("Delete customer", $"Are you sure you want to delete the Customer details for '{customerName}'?", "Yes", "No");
        if (!confirmed)
            return;

        // IsBusy is set only after the user confirms, so declining leaves every command state
        // untouched.
        IsBusy = true;
        try
        {
            string? deleteError = null;
            if (!customersBll.DeleteCustomer(SelectedCustomer.CustomerId, out deleteError))
            {
                SetStatus(deleteError ?? "Failed to delete customer.", isError: true);
                return;
            }

            SelectedCustomer = null;
            ReloadCustomers();
            appState.NotifyCustomersChanged();
            SetStatus($"Customer '{customerName}' deleted.", isError: false);
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Reloads the state list because its contents depend on AppState.BillTaxMode; ReloadStates
    /// restores the current state, and only a new customer being edited gets a fresh default state.
    /// </summary>
    private void NotifyTaxModeProperties()
    {
        OnPropertyChanged(nameof(IsGstMode));
        OnPropertyChanged(nameof(IsVatMode));
        OnPropertyChanged(nameof(IsGeneralTaxMode));
        OnPropertyChanged(nameof(ShowPosTaxSection));
        ReloadStates();
        if (IsNew && IsEditing)
            SelectedState = ResolveDefaultState();
    }

    private void SetStatus(string message, bool isError)
    {
        StatusMessage = message;
        StatusIsError = isError;
    }

    /// <summary>
    /// Search, select and membership-toggle commands have no condition and are not re-evaluated
    /// here.
    /// </summary>
    private void RefreshCommands()
    {
        (NewCommand as Command)?.ChangeCanExecute();
(EditCommand as Command)?.ChangeCanExecute();
(DeleteCommand as Command)?.ChangeCanExecute();
(SaveCommand as Command)?.ChangeCanExecute();
(CancelCommand as Command)?.ChangeCanExecute();
(LoadMoreCommand as Command)?.ChangeCanExecute();
(SelectImageCommand as Command)?.ChangeCanExecute();
(ClearImageCommand as Command)?.ChangeCanExecute();
    }

    /// <summary>
    /// A null result from the picker leaves the current image as it is; any exception is shown as
    /// an error status instead of propagating.
    /// </summary>
    private async Task SelectCustomerImageAsync()
    {
        try
        {
            var value = await ImageStorageHelper.PickBase64ImageAsync("Select customer image");
            if (value is not null)
                SetCustomerImage(value);
        }
        catch (Exception ex)
        {
            SetStatus(ex.Message, isError: true);
        }
    }

    private void ClearCustomerImage() => SetCustomerImage("");

    private void SetCustomerImage(string? value)
    {
        // A null value is stored as "", and the ImageSource is rebuilt from the trimmed value each
        // time.
        customerImageData = value?.Trim() ?? "";
        CustomerImage = ImageStorageHelper.CreateImageSource(customerImageData);
    }

    /// <summary>
    /// Values within 1e-7 of zero show as blank; others use at most two decimals, no grouping and a
    /// dot separator, so 10 gives "10" and 1234.5 gives "1234.5".
    /// </summary>
    private static string FormatNumber(double value) =>
        Math.Abs(value) < 1e-7 ? "" : value.ToString("0.##", CultureInfo.InvariantCulture);

    /// <summary>
    /// Blank text counts as valid and gives 0. Invariant culture is tried first without thousands
    /// separators, then the current culture with them: "1.5" gives 1.5, while "1,234" fails the
    /// first try and is read by the current culture's rules.
    /// </summary>
    private static bool TryParseDouble(string? text, out double value)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            value = 0;
            return true;
        }

        return double.TryParse(text.Trim(), NumberStyles.Any & ~NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out value) ||
               double.TryParse(text.Trim(), NumberStyles.Any, CultureInfo.CurrentCulture, out value);
    }
}
