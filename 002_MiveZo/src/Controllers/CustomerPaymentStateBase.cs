/*
 * Drives a customer payment page: the user searches customers, picks one, enters an amount and
 * saves it through AccountsBLL. Subclasses supply the page texts, the EventType sent with each
 * save and the ComputeNewBalance rule that derives the new balance. Derived properties store
 * nothing, so the setters of SelectedCustomer, AmountText and IsBusy re-announce them and refresh
 * SaveCommand. InitializeAsync awaits the bootstrap service and then reports whether the database
 * is ready. Search and Save refuse to work while it is not.
 */
namespace MiveZo.Controllers;

using System;
using System.Collections.ObjectModel;
using System.Windows.Input;
using Microsoft.Maui.Controls;
using MiveZo.BLL.Accounts;
using MiveZo.BLL.Customers;
using MiveZo.BLL.Settings;
using MiveZo.DS;
using MiveZo.DS.Entities;
using MiveZo.Services;

/// <summary>
/// Shared base for the customer payment pages: look up a customer, enter an amount, save, clear.
/// </summary>
public abstract class CustomerPaymentStateBase : NotifyBase
{
    protected readonly IDatabaseService database;
    protected readonly IAppBootstrapService bootstrap;
    protected readonly CustomersBLL customersBll;
    protected readonly AccountsBLL accountsBll;
    protected readonly SettingsBLL settingsBll;
    protected readonly AppState appState;

    protected CustomerPaymentStateBase(
        IDatabaseService database,
        IAppBootstrapService bootstrap,
        CustomersBLL customersBll,
        AccountsBLL accountsBll,
        SettingsBLL settingsBll,
        AppState appState)
    {
        this.database = database;
        this.bootstrap = bootstrap;
        this.customersBll = customersBll;
        this.accountsBll = accountsBll;
        this.settingsBll = settingsBll;
        this.appState = appState;

        SearchResults = new ObservableCollection<CustomerListItem>();
        SelectResultCommand = new Command<CustomerListItem>(SelectResult);
        // The can-execute check is re-read only when ChangeCanExecute is called, so each setter
        // that affects CanSave calls it.
        SaveCommand = new Command(Save, () => CanSave);
        ClearCommand = new Command(Clear);
    }

    public abstract string Title { get; }
    public abstract string Description { get; }
    public abstract string AmountLabel { get; }
    public abstract string ActionText { get; }

    /// <summary>
    /// Passed unchanged to SaveCustomerPayment, so each subclass records its own kind of event.
    /// </summary>
    public abstract int EventType { get; }

    public ObservableCollection<CustomerListItem> SearchResults { get; }
    public bool HasSearchResults => SearchResults.Count > 0;

    public ICommand SelectResultCommand { get; }
    public ICommand SaveCommand { get; }
    public ICommand ClearCommand { get; }

    private string searchText = "";
    public string CustomerSearchText
    {
        get => searchText;
        set => Set(ref searchText, value);
    }

    private CustomerListItem? selectedCustomer;
    public CustomerListItem? SelectedCustomer
    {
        get => selectedCustomer;
        private set
        {
            // When Set reports no change, the notifications are skipped. Otherwise every property
            // derived from the customer is re-announced, because none of them keeps its own value.
            if (!Set(ref selectedCustomer, value)) return;
            OnPropertyChanged(nameof(HasSelectedCustomer));
            OnPropertyChanged(nameof(SelectedCustomerName));
            OnPropertyChanged(nameof(SelectedCustomerId));
            OnPropertyChanged(nameof(PreviousBalance));
            OnPropertyChanged(nameof(PreviousBalanceText));
            OnPropertyChanged(nameof(NewBalance));
            OnPropertyChanged(nameof(NewBalanceText));
            OnPropertyChanged(nameof(CanSave));
            (SaveCommand as Command)?.ChangeCanExecute();
        }
    }

    public bool HasSelectedCustomer => SelectedCustomer != null;
    public string SelectedCustomerId => SelectedCustomer?.CustomerId ?? "";
    public string SelectedCustomerName
    {
        get
        {
            if (SelectedCustomer == null) return "";
            // Falls back to the ID when the display name is blank, so status messages still name
            // the customer.
            return string.IsNullOrWhiteSpace(SelectedCustomer.DisplayName) ? SelectedCustomer.CustomerId : SelectedCustomer.DisplayName;
        }
    }
    public double PreviousBalance => SelectedCustomer?.Balance ?? 0;
    public string PreviousBalanceText => CurrencyFormatter.Format(PreviousBalance);

    private string amountText = "";
    public string AmountText
    {
        get => amountText;
        set
        {
            if (!Set(ref amountText, value)) return;
            OnPropertyChanged(nameof(Amount));
            OnPropertyChanged(nameof(NewBalance));
            OnPropertyChanged(nameof(NewBalanceText));
            OnPropertyChanged(nameof(CanSave));
            (SaveCommand as Command)?.ChangeCanExecute();
        }
    }

    public double Amount
    {
        get
        {
            // The first parse uses the current culture without group separators. In a culture
            // whose decimal mark is a comma, 1,5 reads as 1.5. Typing 1.5 fails there, because the
            // dot is only a group separator, and the invariant parse then reads it as 1.5 instead
            // of 15. Text that neither parse accepts gives 0, which keeps CanSave false.
            if (double.TryParse(amountText, System.Globalization.NumberStyles.Number & ~System.Globalization.NumberStyles.AllowThousands, System.Globalization.CultureInfo.CurrentCulture, out var v)) return v;
            if (double.TryParse(amountText, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out var v2)) return v2;
            return 0;
        }
    }

    public double NewBalance => ComputeNewBalance(PreviousBalance, Amount);

    protected abstract double ComputeNewBalance(double previousBalance, double amount);

    public string NewBalanceText => CurrencyFormatter.Format(NewBalance);

    /// <summary>
    /// False while a save runs, so SaveCommand cannot start a second save.
    /// </summary>
    public bool CanSave => HasSelectedCustomer && Amount > 0 && !isBusy;

    private string statusMessage = "";
    public string StatusMessage
    {
        get => statusMessage;
        private set
        {
            if (!Set(ref statusMessage, value)) return;
            OnPropertyChanged(nameof(HasStatusMessage));
        }
    }

    private bool statusIsError;
    public bool StatusIsError
    {
        get => statusIsError;
        private set => Set(ref statusIsError, value);
    }

    public bool HasStatusMessage => !string.IsNullOrWhiteSpace(StatusMessage);

    private bool isBusy;
    public bool IsBusy
    {
        get => isBusy;
        private set
        {
            if (!Set(ref isBusy, value)) return;
            OnPropertyChanged(nameof(CanSave));
            (SaveCommand as Command)?.ChangeCanExecute();
        }
    }

    public async System.Threading.Tasks.Task InitializeAsync()
    {
        // ConfigureAwait(false) lets the rest run off the UI thread, so the status update, which
        // raises property changes, is sent back to the main thread.
        await bootstrap.InitializeAsync().ConfigureAwait(false);
        await Microsoft.Maui.ApplicationModel.MainThread.InvokeOnMainThreadAsync(() =>
        {
            SetStatus(database.IsReady ? "Search a customer by ID, name or phone to begin." : database.LastError ?? "Database not ready.",
                isError: !database.IsReady);
        });
    }

    /// <summary>
    /// Results are cleared before the term is checked, so an empty term just empties the list.
    /// Otherwise up to 25 matches are fetched, and an error string from the lookup is shown instead
    /// of results.
    /// </summary>
    public void Search(string text = null)
    {
        if (!database.IsReady) { SetStatus("Database not ready.", true); return; }

        var term = (text ?? CustomerSearchText).Trim();
        SearchResults.Clear();
        OnPropertyChanged(nameof(HasSearchResults));
        if (string.IsNullOrWhiteSpace(term)) return;

        var results = customersBll.SearchCustomers(term, 25, out var error);
        if (!string.IsNullOrWhiteSpace(error)) { SetStatus(error!, true); return; }

        if (results.Count == 0)
        {
            SetStatus($"No customer matching '{term}' was found.", true);
            return;
        }

        // An exact ID match selects immediately; otherwise show the result list.
        var exact = System.Linq.Enumerable.FirstOrDefault(results, r => r.CustomerId.Equals(term, StringComparison.OrdinalIgnoreCase));
        if (exact != null) { SelectResult(exact); return; }

        foreach (var r in results) SearchResults.Add(r);
        OnPropertyChanged(nameof(HasSearchResults));
        SetStatus($"{results.Count} customer(s) found. Tap one to select.", false);
    }

    /// <summary>
    /// Clears the list and the amount so an earlier entry is not carried over to a different
    /// customer.
    /// </summary>
    private void SelectResult(CustomerListItem item)
    {
        if (item == null) return;
        SelectedCustomer = item;
        SearchResults.Clear();
        OnPropertyChanged(nameof(HasSearchResults));
        AmountText = "";
        SetStatus($"{SelectedCustomerName} selected. Enter the {AmountLabel.ToLowerInvariant()}.", false);
    }

    private void Save()
    {
        if (SelectedCustomer == null) { SetStatus("Select a customer first.", true); return; }
        if (Amount <= 0) { SetStatus($"Enter a valid {AmountLabel.ToLowerInvariant()}.", true); return; }
        if (!database.IsReady) { SetStatus("Database not ready.", true); return; }

        // Settings are loaded on each save. The date uses their DateFormat under the invariant
        // culture, so the text does not depend on the device locale.
        var settings = settingsBll.Load(database.PosIniPath);
        var date = DateTime.Today.ToString(settings.DateFormat, System.Globalization.CultureInfo.InvariantCulture);
        // Captured first, because ReloadSelectedBalance and the AmountText reset below change the
        // properties these values come from.
        var custId = SelectedCustomer!.CustomerId;
        var amount = Amount;
        var newBalance = NewBalance;

        // Keeps CanSave false during the call; the finally block clears it even when the save
        // fails or throws.
        IsBusy = true;
        try
        {
            if (!accountsBll.SaveCustomerPayment(custId, amount, newBalance, EventType, date, appState.CurrentUserName, out var error))
            {
                SetStatus(error ?? "Failed to save.", true);
                return;
            }

            SetStatus($"{ActionText} of {CurrencyFormatter.Format(amount)} recorded for {SelectedCustomerName}. New balance {CurrencyFormatter.Format(newBalance)}.", false);

            // Refresh the balance shown for next transaction.
            ReloadSelectedBalance(custId, newBalance);
            AmountText = "";
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Re-reads the stored balance; if the lookup reports an error, the balance computed before
    /// saving is used. The other fields are copied from the current selection, with fallbacks, and
    /// the new item goes through the SelectedCustomer setter to refresh the derived properties.
    /// </summary>
    private void ReloadSelectedBalance(string customerId, double fallbackBalance)
    {
        var bal = customersBll.GetCustomerBalance(customerId, out var err);
        SelectedCustomer = new CustomerListItem
        {
            CustomerId = SelectedCustomer?.CustomerId ?? customerId,
            FirstName = SelectedCustomer?.FirstName ?? "",
            LastName = SelectedCustomer?.LastName ?? "",
            PhoneNo = SelectedCustomer?.PhoneNo ?? "",
            Balance = string.IsNullOrWhiteSpace(err) ? bal : fallbackBalance,
        };
    }

    /// <summary>
    /// Returns to the starting state; the message matches the one InitializeAsync shows when the
    /// database is ready.
    /// </summary>
    private void Clear()
    {
        SelectedCustomer = null;
        SearchResults.Clear();
        OnPropertyChanged(nameof(HasSearchResults));
        CustomerSearchText = "";
        AmountText = "";
        SetStatus("Search a customer by ID, name or phone to begin.", false);
    }

    private void SetStatus(string message, bool isError)
    {
        StatusMessage = message;
        StatusIsError = isError;
    }
}
