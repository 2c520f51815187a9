/*
 * Backs a supplier screen that shows either a searchable list or an add/edit form, switching
 * between them through IsEditing. LoadFromDatabaseAsync waits for bootstrap and then fills the
 * state options and the supplier list on the main thread; both lists stay empty until then.
 * Commands route into the private methods. Changes to IsBusy, IsEditing and SelectedSupplier call
 * RefreshCommands, so bound buttons re-check their CanExecute predicates. Save and delete go
 * through SuppliersBLL, then reload the list and re-select rows by RegNo. Status text and its
 * error flag are always set together through SetStatus.
 */
namespace MiveZo.Controllers;

/// <summary>Suppliers module — list + maintenance.</summary>
public sealed class SuppliersState : NotifyBase
{
    private readonly MiveZo.Services.IDatabaseService database;
    private readonly MiveZo.Services.IAppBootstrapService bootstrap;
    private readonly MiveZo.BLL.Suppliers.SuppliersBLL suppliersBll;
    private readonly MiveZo.BLL.Settings.SettingsBLL settingsBll;
    private readonly AppState appState;

    /// <summary>
    /// Row currently picked in the list. Its RegNo is the key used to find it again after the list
    /// is rebuilt.
    /// </summary>
    private MiveZo.DS.Entities.SupplierListItem? selectedSupplier;
    private bool isEditing;
    private bool isNew;
    private bool isBusy;
    private bool statusIsError;
    private string searchText = "";
    private string statusMessage = "";

    /// <summary>
    /// Editor-bound form values. Balance is kept as text and only parsed on save, so bad input
    /// never reaches a SupplierRecord.
    /// </summary>
    private string regNo = "";
    private string name = "";
    private string address = "";
    private string phone = "";
    private string email = "";
    private string balanceText = "";
    private string gstin = "";
    private string selectedState = "";

    public SuppliersState(
        MiveZo.Services.IDatabaseService database,
        MiveZo.Services.IAppBootstrapService bootstrap,
        MiveZo.BLL.Suppliers.SuppliersBLL suppliersBll,
        MiveZo.BLL.Settings.SettingsBLL settingsBll,
        AppState appState)
    {
        this.database = database;
        this.bootstrap = bootstrap;
        this.suppliersBll = suppliersBll;
        this.settingsBll = settingsBll;
        this.appState = appState;

        // Created once and only cleared and refilled afterwards, so views bound to these instances
        // keep seeing updates.
        Suppliers = new System.Collections.ObjectModel.ObservableCollection<MiveZo.DS.Entities.SupplierListItem>();
        StateOptions = new System.Collections.ObjectModel.ObservableCollection<string>();

        // Has no CanExecute predicate, so searching stays available even while busy or editing.
        SearchCommand = new Microsoft.Maui.Controls.Command(() => ReloadSuppliers());
        NewCommand = new Microsoft.Maui.Controls.Command(BeginNewSupplier, () => !IsBusy);
        EditCommand = new Microsoft.Maui.Controls.Command(BeginEditSupplier, () => !IsBusy && SelectedSupplier != null);
        // Disabled while the form is open, so the record being edited cannot be deleted underneath
        // it.
        DeleteCommand = new Microsoft.Maui.Controls.Command(async () => await DeleteSupplierAsync(), () => !IsBusy && SelectedSupplier != null && !IsEditing);
        SaveCommand = new Microsoft.Maui.Controls.Command(async () => await SaveSupplierAsync(), () => !IsBusy && IsEditing);
        CancelCommand = new Microsoft.Maui.Controls.Command(CancelEdit, () => IsEditing);
        SelectSupplierCommand = new Microsoft.Maui.Controls.Command<MiveZo.DS.Entities.SupplierListItem>(supplier =>
        {
            SelectedSupplier = supplier;
        });
    }

    public System.Collections.ObjectModel.ObservableCollection<MiveZo.DS.Entities.SupplierListItem> Suppliers { get; }

    public System.Collections.ObjectModel.ObservableCollection<string> StateOptions { get; }

    public string SearchText

    {
        get => searchText;
        set => Set(ref searchText, value);

    }

    public MiveZo.DS.Entities.SupplierListItem? SelectedSupplier

    {
        get => selectedSupplier;
        set
        {
            // Set returns false when the value is unchanged, which skips the row resync and
            // command refresh.
            if (!Set(ref selectedSupplier, value)) return;
            SyncSupplierSelectionStates();
            RefreshCommands();
        }
    }

    public bool IsEditing
    {
        get => isEditing;
        private set
        {
            // ShowSupplierList and ShowEditForm are computed from IsEditing, so their change
            // notifications must be raised here by hand.
            if (!Set(ref isEditing, value)) return;
            OnPropertyChanged(nameof(ShowSupplierList));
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
            if (!Set(ref isBusy, value)) return;
            RefreshCommands();
        }
    }

    public string StatusMessage
    {
        get => statusMessage;
        private set
        {
            // HasStatusMessage is computed from StatusMessage and is notified only when the text
            // actually changes.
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

    public bool ShowSupplierList => !IsEditing;

    public bool ShowEditForm => IsEditing;

    public string EditFormTitle => IsNew ? "Add supplier" : "Edit supplier";

    public string RegNo
    {
        get => regNo;
        set => Set(ref regNo, value);

    }

    public string Name
    {
        get => name;
        set => Set(ref name, value);

    }

    public string Address
    {
        get => address;
        set => Set(ref address, value);

    }

    public string Phone
    {
        get => phone;
        set => Set(ref phone, value);

    }

    public string Email
    {
        get => email;
        set => Set(ref email, value);

    }

    public string BalanceText
    {
        get => balanceText;
        set => Set(ref balanceText, value);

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

    public System.Windows.Input.ICommand SearchCommand { get; }

    public System.Windows.Input.ICommand NewCommand { get; }

    public System.Windows.Input.ICommand EditCommand { get; }

    public System.Windows.Input.ICommand DeleteCommand { get; }

    public System.Windows.Input.ICommand SaveCommand { get; }

    public System.Windows.Input.ICommand CancelCommand { get; }

    public System.Windows.Input.ICommand SelectSupplierCommand { get; }

    public System.Threading.Tasks.Task LoadFromDatabaseAsync() => LoadCoreAsync();

    private async System.Threading.Tasks.Task LoadCoreAsync()
    {
        // After ConfigureAwait(false) the code may continue off the UI thread, so the collection
        // and property updates below are marshalled back to the main thread.
        await bootstrap.InitializeAsync().ConfigureAwait(false);
        await Microsoft.Maui.ApplicationModel.MainThread.InvokeOnMainThreadAsync(() =>
        {
            // When the database is not ready, neither list is loaded and only the error is shown.
            if (!database.IsReady)
            {
                SetStatus(database.LastError ?? "Database not ready.", true);
                return;
            }

            // States load first so the Picker has options. The supplier list is then loaded and
            // may be reloaded again by a pending global search. The count reported afterwards
            // reflects the final filtered list.
            ReloadStates();
            ReloadSuppliers();
            ApplyPendingGlobalSearch();
            SetStatus($"Loaded {Suppliers.Count} suppliers.", false);
        });
    }

    private void ApplyPendingGlobalSearch()
    {
        // When AppState hands over a query, it replaces SearchText and the list is searched a
        // second time with it.
        if (!appState.TryTakePendingSuppliersSearch(out var query))
            return;
        SearchText = query;
        ReloadSuppliers();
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

    /// <summary>
    /// Example: with options "Kerala" and "Tamil Nadu" in GST mode and a shop state of " tamil nadu
    /// ", the trimmed, case-insensitive match returns "Tamil Nadu". Outside GST mode, or with no
    /// match, it returns "Kerala". With no options at all it returns "".
    /// </summary>
    private string ResolveDefaultState()
    {
        var first = StateOptions.FirstOrDefault() ?? "";
        if (!appState.IsGstMode || !database.IsReady)
            return first;

        var shopState = settingsBll.Load(database.PosIniPath).State?.Trim() ?? "";
        if (string.IsNullOrEmpty(shopState))
            return first;

        return StateOptions.FirstOrDefault(s =>
                string.Equals(s, shopState, System.StringComparison.OrdinalIgnoreCase))
            ?? first;
    }

    private void ReloadSuppliers()
    {
        // The RegNo is captured before Clear because the rebuilt list holds the rows returned by
        // the new search. Selection is restored by key and becomes null when the supplier is no
        // longer in the results.
        var previousId = SelectedSupplier?.RegNo;
        Suppliers.Clear();
        // Results are capped at the app-wide display limit.
        var suppliers = suppliersBll.SearchSuppliers(SearchText, appState.ListDisplayLimit, out var message);
        foreach (var supplier in suppliers)
            Suppliers.Add(supplier);

        SelectedSupplier = !string.IsNullOrWhiteSpace(previousId)
            ? Suppliers.FirstOrDefault(s => s.RegNo == previousId)
            : null;

        // A non-blank message is shown as an error. A clean reload leaves the existing status
        // untouched.
        if (!string.IsNullOrWhiteSpace(message))
            SetStatus(message, true);
    }

    /// <summary>
    /// Marks exactly the rows whose RegNo equals the selection. A null selection unmarks every row
    /// with a non-null RegNo.
    /// </summary>
    private void SyncSupplierSelectionStates()
    {
        var selectedId = SelectedSupplier?.RegNo;
        foreach (var supplier in Suppliers)
            supplier.IsSelected = supplier.RegNo == selectedId;
    }

    private void BeginNewSupplier()
    {
        IsNew = true;
        // The next RegNo is fetched up front so the form can display it before saving.
        RegNo = suppliersBll.GenerateNextRegNo();
        Name = "";
        Address = "";
        Phone = "";
        Email = "";
        // A balance of "0" lets an untouched new form pass the balance parse on save.
        BalanceText = "0";
        Gstin = "";
        SelectedState = ResolveDefaultState();
        // IsEditing is set last so that every field is filled before the form becomes visible.
        IsEditing = true;
    }

    private void BeginEditSupplier()
    {
        if (SelectedSupplier == null) return;
        // The full record is loaded by RegNo because the list row is only a SupplierListItem.
        var supplier = suppliersBll.GetSupplier(SelectedSupplier.RegNo, out var message);
        if (supplier == null)
        {
            SetStatus(message ?? "Supplier not found.", true);
            return;
        }

        IsNew = false;
        RegNo = supplier.RegNo;
        Name = supplier.Name;
        Address = supplier.Address;
        Phone = supplier.Phone;
        Email = supplier.Email;
        // Example: 1234.567 shows as "1234.57" and 5 shows as "5", with no thousands separator, so
        // TryParseDouble reads it back on its invariant attempt.
        BalanceText = FormatNumber(supplier.Balance);
        Gstin = supplier.Gstin;
        SelectedState = supplier.State;
        IsEditing = true;
    }

    /// <summary>
    /// Field values are left as they are; the next BeginNewSupplier or BeginEditSupplier overwrites
    /// all of them.
    /// </summary>
    private void CancelEdit()
    {
        IsEditing = false;
        IsNew = false;
    }

    /// <summary>
    /// All work runs synchronously on the calling thread, and the method returns an already
    /// completed task on every path.
    /// </summary>
    private System.Threading.Tasks.Task SaveSupplierAsync()
    {
        if (!database.IsReady)
        {
            SetStatus("Database not ready.", true);
            return System.Threading.Tasks.Task.CompletedTask;
        }

        if (!TryParseDouble(BalanceText, out var balance))
        {
            SetStatus("Enter a valid balance.", true);
            return System.Threading.Tasks.Task.CompletedTask;
        }

        var supplier = new MiveZo.DS.Entities.SupplierRecord(
            RegNo.Trim(),
            Name.Trim(),
            Address.Trim(),
            Phone.Trim(),
            Email.Trim(),
            balance,
            Gstin.Trim(),
            SelectedState.Trim());

        IsBusy = true;
        try
        {
            // IsNew tells the BLL whether to insert or update. On failure the form stays open with
            // the entered values so the user can correct them.
            if (!suppliersBll.SaveSupplier(supplier, IsNew, out var message))
            {
                SetStatus(message ?? "Failed to save supplier.", true);
                return System.Threading.Tasks.Task.CompletedTask;
            }

            IsEditing = false;
            IsNew = false;
            ReloadSuppliers();
            // The saved supplier is re-selected, and the selection becomes null if the current
            // search filter excludes it.
            SelectedSupplier = Suppliers.FirstOrDefault(s => s.RegNo == supplier.RegNo);
            SetStatus("Supplier \"" + supplier.Name + "\" saved.", false);
        }
        finally
        {
            IsBusy = false;
        }

        return System.Threading.Tasks.Task.CompletedTask;
    }

    private async System.Threading.Tasks.Task DeleteSupplierAsync()
    {
        if (SelectedSupplier == null)
            return;

        // The row is captured before awaiting the dialog, so the name shown and the RegNo deleted
        // refer to the same supplier.
        var supplier = SelectedSupplier;
        var confirm = await DisplayAlertAsync(
            "Delete supplier",
            "Delete supplier \"" + supplier.Name + "\"?",
            "Delete",
            "Cancel");
        if (!confirm)
            return;

        IsBusy = true;
        try
        {
            if (!suppliersBll.DeleteSupplier(supplier.RegNo, out var message))
            {
                SetStatus(message ?? "Failed to delete supplier.", true);
                return;
            }

            // The deleted RegNo is no longer found, so the reload also clears the selection.
            ReloadSuppliers();
            SetStatus("Supplier \"" + supplier.Name + "\" deleted.", false);
        }
        finally
        {
            IsBusy = false;
        }
    }

    private static async System.Threading.Tasks.Task<bool> DisplayAlertAsync(string title, string message, string accept, string cancel)
    {
        // Without a window page, this returns false, which the delete path treats as a cancel.
        var page = Microsoft.Maui.Controls.Application.Current?.Windows.FirstOrDefault()?.Page;
        if (page == null)
            return false;

        return await Microsoft.Maui.ApplicationModel.MainThread.InvokeOnMainThreadAsync(() =>
            page.DisplayAlert(title, message, accept, cancel));
    }

    /// <summary>
    /// Makes bound controls re-query the predicates that read IsBusy, IsEditing and
    /// SelectedSupplier. SelectSupplierCommand has no predicate and is not refreshed.
    /// </summary>
    private void RefreshCommands()
    {
        (SearchCommand as Microsoft.Maui.Controls.Command)?.ChangeCanExecute();
        (NewCommand as Microsoft.Maui.Controls.Command)?.ChangeCanExecute();
        (EditCommand as Microsoft.Maui.Controls.Command)?.ChangeCanExecute();
        (DeleteCommand as Microsoft.Maui.Controls.Command)?.ChangeCanExecute();
        (SaveCommand as Microsoft.Maui.Controls.Command)?.ChangeCanExecute();
        (CancelCommand as Microsoft.Maui.Controls.Command)?.ChangeCanExecute();
    }

    /// <summary>
    /// Message and flag are updated back to back, so a success message never keeps a stale error
    /// style.
    /// </summary>
    private void SetStatus(string message, bool isError)
    {
        StatusMessage = message;
        StatusIsError = isError;
    }

    private static string FormatNumber(double value) =>
        value.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);

    private static bool TryParseDouble(string text, out double value)
    {
        // Invariant culture is tried first so values written by FormatNumber always parse; current
        // culture is the fallback for locale input such as a decimal comma. The invariant attempt
        // rejects thousands separators so a comma reaches the fallback; the fallback uses
        // NumberStyles.Any, which accepts thousands separators and currency symbols.
        if (double.TryParse(text.Trim(), System.Globalization.NumberStyles.Any & ~System.Globalization.NumberStyles.AllowThousands, System.Globalization.CultureInfo.InvariantCulture, out value))
            return true;
        // Example: "1,234.5" fails the invariant attempt because the thousands flag is removed,
        // then parses as 1234.5 under an English culture. Under a decimal-comma culture, "12,5"
        // becomes 12.5. Blank text fails both attempts.
        return double.TryParse(text.Trim(), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.CurrentCulture, out value);
    }
}
