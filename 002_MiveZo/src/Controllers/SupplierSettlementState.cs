/*
 * Backs a screen where the user finds a supplier, sees its balance and records a payment that
 * lowers it. Search asks the suppliers layer for matches and either selects an exact
 * registration-number hit or fills SearchResults for the user to tap. SelectedSupplier's setter
 * raises change notices for every derived display value, and each setter that affects CanSave also
 * calls ChangeCanExecute so the bound save button stays in step. Save reads the date format from
 * settings, writes the payment through the accounts layer and then replaces the selection with a
 * copy holding the new balance. InitializeAsync runs the app bootstrap and then sets the opening
 * status on the main thread.
 */
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using MiveZo.BLL.Accounts;
using MiveZo.BLL.Settings;
using MiveZo.BLL.Suppliers;
using MiveZo.DS;
using MiveZo.DS.Entities;
using MiveZo.Services;

namespace MiveZo.Controllers
{
    /// <summary>
    /// View-model for the Supplier Settlement screen.
    /// Search a supplier by reg no / name / phone, view the current balance and record
    /// a cash settlement (payment made against an outstanding supplier balance).
    /// </summary>
    public sealed class SupplierSettlementState : NotifyBase
    {
        private readonly IDatabaseService database;
        private readonly IAppBootstrapService bootstrap;
        private readonly SuppliersBLL suppliersBll;
        private readonly AccountsBLL accountsBll;
        private readonly SettingsBLL settingsBll;
        private readonly AppState appState;

        private bool statusIsError;
        /// <summary>
        /// CanSave reads this field, so the save command is disabled while IsBusy is true.
        /// </summary>
        private bool isBusy;
        private SupplierListItem? selectedSupplier;
        private string searchText = string.Empty;
        private string amountText = string.Empty;
        private string statusMessage = string.Empty;

        public SupplierSettlementState(
            IDatabaseService database,
            IAppBootstrapService bootstrap,
            SuppliersBLL suppliersBll,
            AccountsBLL accountsBll,
            SettingsBLL settingsBll,
            AppState appState)
        {
            this.database = database;
            this.bootstrap = bootstrap;
            this.suppliersBll = suppliersBll;
            this.accountsBll = accountsBll;
            this.settingsBll = settingsBll;
            this.appState = appState;

            SearchResults = new ObservableCollection<SupplierListItem>();

            // The command passes the tapped row to SelectResult, which ignores a null parameter.
            SelectResultCommand = new Command<SupplierListItem>(SelectResult);
            // CanSave is computed, so the command re-checks it only when ChangeCanExecute is
            // called in the setters of SelectedSupplier, AmountText and IsBusy.
            SaveCommand = new Command(Save, () => CanSave);
            ClearCommand = new Command(Clear);
        }

        // ---------- search ----------

        public ObservableCollection<SupplierListItem> SearchResults { get; }

        /// <summary>
        /// Because this is computed, every method that clears or fills SearchResults raises its
        /// change notice by hand.
        /// </summary>
        public bool HasSearchResults => SearchResults.Count > 0;

        public ICommand SelectResultCommand { get; }
        public ICommand SaveCommand { get; }
        public ICommand ClearCommand { get; }

        public string SupplierSearchText
        {
            get => searchText;
            set => Set(ref searchText, value);
        }

        // ---------- selected supplier ----------

        /// <summary>The supplier whose balance will be settled.</summary>
        public SupplierListItem? SelectedSupplier
        {
            get => selectedSupplier;
            private set
            {
                // When Set reports no change, the dependent notices and the can-execute refresh
                // are skipped.
                if (!Set(ref selectedSupplier, value))
                {
                    return;
                }

                OnPropertyChanged(nameof(HasSelectedSupplier));
                OnPropertyChanged(nameof(SelectedSupplierName));
                OnPropertyChanged(nameof(SelectedSupplierRegNo));
                OnPropertyChanged(nameof(PreviousBalance));
                OnPropertyChanged(nameof(PreviousBalanceText));
                OnPropertyChanged(nameof(NewBalance));
                OnPropertyChanged(nameof(NewBalanceText));
                OnPropertyChanged(nameof(CanSave));
                (SaveCommand as Command)?.ChangeCanExecute();
            }
        }

        public bool HasSelectedSupplier => SelectedSupplier != null;

        public string SelectedSupplierRegNo => SelectedSupplier?.RegNo ?? string.Empty;

        public string SelectedSupplierName => SelectedSupplier?.Name ?? string.Empty;

        /// <summary>
        /// With no selection the balance reads as 0, so NewBalance is then just the negated amount.
        /// </summary>
        public double PreviousBalance => SelectedSupplier?.Balance ?? 0;

        public string PreviousBalanceText => CurrencyFormatter.Format(PreviousBalance);

        // ---------- settlement ----------

        /// <summary>Amount paid / settled to the supplier.</summary>
        public string AmountText
        {
            get => amountText;
            set
            {
                if (!Set(ref amountText, value))
                {
                    return;
                }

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
                // Parsing tries three ways in order. First it uses the device culture without
                // group separators. If that fails it uses the invariant culture with group
                // separators. If both fail it retries the device culture with group separators. In
                // an en-US culture "1,250" fails the first pass and becomes 1250 in the second.
                // Text that fails all three leaves value at 0, which CanSave treats as not
                // savable.
                if (!double.TryParse(amountText, NumberStyles.Number & ~NumberStyles.AllowThousands, CultureInfo.CurrentCulture, out var value)
                    && !double.TryParse(amountText, NumberStyles.Number, CultureInfo.InvariantCulture, out value))
                {
                    double.TryParse(amountText, NumberStyles.Number, CultureInfo.CurrentCulture, out value);
                }

                return value;
            }
        }

        /// <summary>New balance = previous balance - payment.</summary>
        public double NewBalance => PreviousBalance - Amount;

        public string NewBalanceText => CurrencyFormatter.Format(NewBalance);

        /// <summary>
        /// All three conditions must hold: a supplier is selected, the parsed amount is above zero
        /// and no save is running.
        /// </summary>
        public bool CanSave => HasSelectedSupplier && Amount > 0 && !isBusy;

        // ---------- status & busy ----------

        public string StatusMessage
        {
            get => statusMessage;
            private set
            {
                if (Set(ref statusMessage, value))
                {
                    OnPropertyChanged(nameof(HasStatusMessage));
                }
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
                {
                    return;
                }

                OnPropertyChanged(nameof(CanSave));
                (SaveCommand as Command)?.ChangeCanExecute();
            }
        }

        // ---------- commands ----------

        public async Task InitializeAsync()
        {
            // ConfigureAwait(false) lets the rest of the method continue off the UI thread. That
            // is why the status update, which raises property notices, is marshalled back onto the
            // main thread.
            await bootstrap.InitializeAsync().ConfigureAwait(false);

            await MainThread.InvokeOnMainThreadAsync(() =>
            {
                // When the database is not ready, its LastError is shown if there is one, with a
                // generic fallback message otherwise.
                SetStatus(
                    database.IsReady
                        ? "Search a supplier by registration number, name or phone to begin."
                        : database.LastError ?? "Database not ready.",
                    isError: !database.IsReady);
            });
        }

        public void Search(string? text = null)
        {
            if (!database.IsReady)
            {
                SetStatus("Database not ready.", isError: true);
                return;
            }

            // An explicit argument overrides the bound search box text, and surrounding whitespace
            // is trimmed either way.
            var term = (text ?? SupplierSearchText).Trim();
            // The list is emptied before the blank-term check, so searching with an empty box
            // clears old results without changing the status.
            SearchResults.Clear();
            OnPropertyChanged(nameof(HasSearchResults));

            if (string.IsNullOrWhiteSpace(term))
            {
                return;
            }

            // At most 25 rows are asked for. A non-blank error string is treated as failure even
            // if rows came back.
            var results = suppliersBll.SearchSuppliers(term, 25, out var error);
            if (!string.IsNullOrWhiteSpace(error))
            {
                SetStatus(error, isError: true);
                return;
            }

            if (results.Count == 0)
            {
                SetStatus($"No supplier matching '{term}' was found.", isError: true);
                return;
            }

            // An exact reg no. hit selects straight away; otherwise list the matches.
            var exact = results.FirstOrDefault(r => r.RegNo.Equals(term, StringComparison.OrdinalIgnoreCase));
            // The match ignores case, so "s001" selects a supplier whose reg no is "S001". If
            // several rows match, the first one wins.
            if (exact != null)
            {
                SelectResult(exact);
                return;
            }

            foreach (var row in results)
            {
                SearchResults.Add(row);
            }

            OnPropertyChanged(nameof(HasSearchResults));
            SetStatus($"{results.Count} supplier(s) found. Tap one to select.", isError: false);
        }

        private void SelectResult(SupplierListItem? item)
        {
            if (item == null)
            {
                return;
            }

            SelectedSupplier = item;
            SearchResults.Clear();
            OnPropertyChanged(nameof(HasSearchResults));
            // Clearing the amount stops a figure typed for the previous supplier from carrying
            // over to the new one.
            AmountText = string.Empty;
            SetStatus($"{SelectedSupplierName} selected. Enter the amount paid.", isError: false);
        }

        private void Save()
        {
            if (SelectedSupplier == null)
            {
                SetStatus("Select a supplier first.", isError: true);
                return;
            }

            // These checks repeat CanSave's conditions so a direct call gets an explanatory status
            // message instead of doing nothing.
            if (Amount <= 0)
            {
                SetStatus("Enter a valid amount paid.", isError: true);
                return;
            }

            if (!database.IsReady)
            {
                SetStatus("Database not ready.", isError: true);
                return;
            }

            // The payment date is written in the shop's configured date format.
            var settings = settingsBll.Load(database.PosIniPath);
            // Formatting with the invariant culture makes separators and month names follow that
            // culture, not the device's culture.
            var dateText = DateTime.Today.ToString(settings.DateFormat, CultureInfo.InvariantCulture);

            var regNo = SelectedSupplier.RegNo;
            // Amount is re-parsed on every read, so it and NewBalance are captured once. This way
            // the stored values and the status message use the same numbers.
            var amount = Amount;
            var newBalance = NewBalance;

            IsBusy = true;
            try
            {
                // The accounts layer receives both the payment and the already computed new
                // balance, along with the current user's name.
                if (!accountsBll.SaveSupplierPayment(regNo, amount, newBalance, dateText, appState.CurrentUserName, out var error))
                {
                    SetStatus(error ?? "Failed to save.", isError: true);
                    return;
                }

                SetStatus(
                    $"Payment of {CurrencyFormatter.Format(amount)} recorded for {SelectedSupplierName}. New balance {CurrencyFormatter.Format(newBalance)}.",
                    isError: false);

                // Refresh the displayed balance by re-applying the selection.
                SelectedSupplier = new SupplierListItem
                {
                    RegNo = SelectedSupplier.RegNo,
                    Name = SelectedSupplier.Name,
                    Phone = SelectedSupplier.Phone,
                    Balance = newBalance
                };
                // Clearing the amount makes NewBalance equal the refreshed balance again and turns
                // CanSave off until a new amount is typed.
                AmountText = string.Empty;
            }
            finally
            {
                // The finally block resets IsBusy on a failed save and on any exception, so the
                // save button is re-enabled either way.
                IsBusy = false;
            }
        }

        private void Clear()
        {
            // Clearing the selection first raises the notices that blank out the name, reg no and
            // balances before the search box and amount are reset.
            SelectedSupplier = null;
            SearchResults.Clear();
            OnPropertyChanged(nameof(HasSearchResults));
            SupplierSearchText = string.Empty;
            AmountText = string.Empty;
            SetStatus("Search a supplier by registration number, name or phone to begin.", isError: false);
        }

        private void SetStatus(string message, bool isError)
        {
            // The message is set before the error flag, so a binding that reacts to StatusMessage
            // briefly sees the previous flag value.
            StatusMessage = message;
            StatusIsError = isError;
        }
    }
}
