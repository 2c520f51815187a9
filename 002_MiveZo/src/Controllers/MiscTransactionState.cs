/*
 * Backs a screen that lists, adds, edits and deletes miscellaneous income or expense transactions
 * through bindable properties and commands. The business-layer objects fill two observable
 * collections: MiscItems holds the items of the current type, and Transactions holds the search
 * results for the chosen date range. Loading goes through LoadCoreAsync, which awaits bootstrap
 * initialisation and then applies every collection and property change on the main thread. The
 * IsEditing flag switches between the list and the edit form, and together with IsBusy and the
 * selected row it decides which commands are enabled. Changes to AppState's settings or inventory
 * revision re-read the date format or reload the item list.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Windows.Input;
using Microsoft.Maui.Controls;
using MiveZo.BLL.Misc;
using MiveZo.BLL.Settings;
using MiveZo.DS.Entities;
using MiveZo.Services;

namespace MiveZo.Controllers
{
    /// <summary>
    /// The setters below treat a false result from Set as "no change" and skip their follow-up
    /// notifications and reloads in that case.
    /// </summary>
    public sealed class MiscTransactionState : NotifyBase
    {
        private readonly IDatabaseService database;
        private readonly IAppBootstrapService bootstrap;
        private readonly MiscTransactionBLL miscTransactionBll;
        private readonly MiscItemBLL miscItemBll;
        private readonly SettingsBLL settingsBll;
        private readonly AppState appState;

        private bool isEditing;
        private bool isNew;
        private bool isBusy;
        private bool isIncome;
        private bool statusIsError;
        private MiscItemListItem? selectedMiscItem;
        private MiscTransactionListItem? selectedTransaction;
        private string statusMessage = "";
        /// <summary>
        /// Used until settings are loaded, both for showing dates and for writing the transaction
        /// date text that Save stores.
        /// </summary>
        private string dateFormat = "dd/MM/yyyy";
        private string transactionId = "";
        private string amountText = "";
        private string description = "";
        /// <summary>
        /// All three dates are cut to midnight by their setters, so comparisons and range searches
        /// work on whole days.
        /// </summary>
        private DateTime fromDate = DateTime.Today;
        private DateTime toDate = DateTime.Today;
        private DateTime transactionDate = DateTime.Today;

        public MiscTransactionState(
            IDatabaseService database,
            IAppBootstrapService bootstrap,
            MiscTransactionBLL miscTransactionBll,
            MiscItemBLL miscItemBll,
            SettingsBLL settingsBll,
            AppState appState)
        {
            this.database = database;
            this.bootstrap = bootstrap;
            this.miscTransactionBll = miscTransactionBll;
            this.miscItemBll = miscItemBll;
            this.settingsBll = settingsBll;
            this.appState = appState;

            MiscItems = new ObservableCollection<MiscItemListItem>();
            Transactions = new ObservableCollection<MiscTransactionListItem>();

            // Both branches do nothing while the database is not ready. A settings change re-reads
            // only the date format and notifies DatePickerFormat, which has no field of its own.
            // An inventory change reloads the item list.
            appState.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName == nameof(AppState.SettingsRevision))
                {
                    if (!database.IsReady)
                        return;
                    dateFormat = settingsBll.Load(database.PosIniPath).DateFormat;
                    OnPropertyChanged(nameof(DatePickerFormat));
                }
                else if (e.PropertyName == nameof(AppState.InventoryRevision) && database.IsReady)
                    ReloadMiscItems();
            };

            // MAUI only re-queries these predicates after ChangeCanExecute, so the setters of
            // IsBusy, IsEditing and SelectedTransaction call RefreshCommands.
            // SelectTransactionCommand has no predicate and is never disabled.
            RefreshCommand = new Command(async () => await LoadFromDatabaseAsync(), () => !IsBusy);
            NewCommand = new Command(BeginNew, () => !IsBusy);
            EditCommand = new Command(BeginEdit, () => !IsBusy && SelectedTransaction != null);
            DeleteCommand = new Command(async () => await DeleteAsync(), () => !IsBusy && SelectedTransaction != null && !IsEditing);
            SaveCommand = new Command(Save, () => !IsBusy && IsEditing);
            CancelCommand = new Command(CancelEdit, () => IsEditing);
            SelectTransactionCommand = new Command<MiscTransactionListItem>(tx => SelectedTransaction = tx);
            FindCommand = new Command(FindByDate, () => !IsBusy);
        }

        public ObservableCollection<MiscItemListItem> MiscItems { get; }
        public ObservableCollection<MiscTransactionListItem> Transactions { get; }

        public bool IsIncome
        {
            get => isIncome;
            set
            {
                // Switching type reloads both the items and the transactions, so the screen shows
                // only the chosen type.
                if (!Set(ref isIncome, value))
                    return;
                OnPropertyChanged(nameof(TypeLabel));
                ReloadMiscItems();
                ReloadTransactionsByDateRange();
            }
        }

        public bool IsExpense
        {
            // Has no field of its own and mirrors IsIncome, so setting it to false makes IsIncome
            // true.
            get => !isIncome;
            set => IsIncome = !value;
        }

        public MiscItemListItem? SelectedMiscItem
        {
            get => selectedMiscItem;
            set => Set(ref selectedMiscItem, value);
        }

        public MiscTransactionListItem? SelectedTransaction
        {
            get => selectedTransaction;
            set
            {
                // Marks the matching row in the list and re-evaluates the Edit and Delete
                // commands, which depend on having a selection.
                if (!Set(ref selectedTransaction, value))
                    return;
                SyncSelection();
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
                OnPropertyChanged(nameof(ShowList));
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

        public string TransactionId
        {
            get => transactionId;
            set => Set(ref transactionId, value);
        }

        public string AmountText
        {
            get => amountText;
            set => Set(ref amountText, value);
        }

        public string DatePickerFormat => dateFormat;

        public DateTime FromDate
        {
            get => fromDate;
            // The time part is dropped here, so FindByDate's same-day test and its reversed-range
            // check compare dates only.
            set => Set(ref fromDate, value.Date);
        }

        public DateTime ToDate
        {
            get => toDate;
            set => Set(ref toDate, value.Date);
        }

        public DateTime TransactionDate
        {
            get => transactionDate;
            set => Set(ref transactionDate, value.Date);
        }

        public string Description
        {
            get => description;
            set => Set(ref description, value);
        }

        public string StatusMessage
        {
            get => statusMessage;
            private set
            {
                // HasStatusMessage is notified only when the text actually changes.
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
        public bool ShowList => !IsEditing;
        public bool ShowEditForm => IsEditing;
        /// <summary>
        /// The collection's own change events do not raise this property, so
        /// ReloadTransactionsByDateRange notifies it explicitly.
        /// </summary>
        public bool HasTransactions => Transactions.Count > 0;
        public string EditFormTitle => IsNew ? "Add misc transaction" : "Edit misc transaction";
        public string TypeLabel => IsIncome ? "Income" : "Expense";

        public ICommand RefreshCommand { get; }
        public ICommand NewCommand { get; }
        public ICommand EditCommand { get; }
        public ICommand DeleteCommand { get; }
        public ICommand SaveCommand { get; }
        public ICommand CancelCommand { get; }
        public ICommand SelectTransactionCommand { get; }
        public ICommand FindCommand { get; }

        /// <summary>
        /// Both public entry points run the same load, which resets all three dates to today.
        /// </summary>
        public Task LoadFromDatabaseAsync() => LoadCoreAsync();

        public Task InitializeAsync() => LoadCoreAsync();

        /// <summary>
        /// Does nothing while the database is not ready. Otherwise it only repopulates the item
        /// list.
        /// </summary>
        public void RefreshInventoryCatalog()
        {
            if (!database.IsReady)
                return;
            ReloadMiscItems();
        }

        private async Task LoadCoreAsync()
        {
            // With ConfigureAwait(false) the code after this await may run off the UI thread. The
            // collection and property updates are therefore marshalled to the main thread, because
            // the view binds to them.
            await bootstrap.InitializeAsync().ConfigureAwait(false);
            await MainThread.InvokeOnMainThreadAsync(() =>
            {
                if (!database.IsReady)
                {
                    SetStatus(database.LastError ?? "Database not ready.", true);
                    return;
                }

                // The dates are reset to today before the reloads, so the first list shows today's
                // transactions for the current type.
                dateFormat = settingsBll.Load(database.PosIniPath).DateFormat;
                var today = DateTime.Today;
                FromDate = today;
                ToDate = today;
                TransactionDate = today;
                ReloadMiscItems();
                ReloadTransactionsByDateRange();
                SetStatus($"Loaded {Transactions.Count} transaction(s) for today.", false);
            });
        }

        private void ReloadMiscItems()
        {
            // Remembers the selected item's id and reselects it after refilling. If that id is
            // missing from the new list, for example after switching from income to expense, the
            // selection becomes null rather than the first item. Only when nothing was selected
            // before does the first item get picked. The error from ListByType is discarded.
            var type = IsIncome ? "Income" : "Expense";
            var previous = SelectedMiscItem?.MiscItemId;
            MiscItems.Clear();
            foreach (var item in miscItemBll.ListByType(type, out _))
                MiscItems.Add(item);

            SelectedMiscItem = !string.IsNullOrWhiteSpace(previous)
                ? MiscItems.FirstOrDefault(i => i.MiscItemId == previous)
                : MiscItems.FirstOrDefault();
        }

        private void ReloadTransactionsByDateRange()
        {
            var previous = SelectedTransaction?.TransactionId;
            var type = IsIncome ? "Income" : "Expense";
            Transactions.Clear();
            // Swaps the dates if they are reversed: a from date of the 10th and a to date of the
            // 5th search the 5th to the 10th. FindByDate rejects that case, but the IsIncome
            // setter, Save and DeleteAsync call this method directly.
            var from = FromDate <= ToDate ? FromDate : ToDate;
            var to = FromDate <= ToDate ? ToDate : FromDate;
            var results = miscTransactionBll.SearchTransactions(type, from, to, appState.ListDisplayLimit, dateFormat, out var error);
            foreach (var tx in results)
                Transactions.Add(tx);

            // Restores the selection by id when the row is still in the results, and clears it
            // otherwise. Setting it also refreshes the rows' IsSelected flags.
            SelectedTransaction = !string.IsNullOrWhiteSpace(previous)
                ? Transactions.FirstOrDefault(t => t.TransactionId == previous)
                : null;
            OnPropertyChanged(nameof(HasTransactions));
            // The results are kept even when the search reports an error, and the error is shown
            // as the status.
            if (!string.IsNullOrWhiteSpace(error))
                SetStatus(error, true);
        }

        private void FindByDate()
        {
            // Any open edit is dropped without saving before searching.
            if (IsEditing)
                CancelEdit();

            if (ToDate.Date < FromDate.Date)
            {
                SetStatus("To date cannot be before from date.", true);
                return;
            }

            ReloadTransactionsByDateRange();
            // A single-day range shows one date; otherwise the label shows "from – to", both in
            // the configured date format.
            var rangeLabel = FromDate.Date == ToDate.Date
                ? FormatDisplayDate(FromDate)
                : $"{FormatDisplayDate(FromDate)} – {FormatDisplayDate(ToDate)}";
            SetStatus(Transactions.Count > 0
                    ? $"Found {Transactions.Count} {TypeLabel.ToLowerInvariant()} transaction(s) for {rangeLabel}."
                    : $"No {TypeLabel.ToLowerInvariant()} transactions for {rangeLabel}.",
                false);
        }

        private void SyncSelection()
        {
            // Rows are matched by id. With no selection the id is null, so every row is unmarked.
            var id = SelectedTransaction?.TransactionId;
            foreach (var tx in Transactions)
                tx.IsSelected = tx.TransactionId == id;
        }

        private void BeginNew()
        {
            // A transaction needs a misc item of the current type, so the form does not open when
            // none exist.
            if (MiscItems.Count == 0)
            {
                SetStatus("Add a misc " + TypeLabel.ToLowerInvariant() + " item in Inventory first.", true);
                return;
            }

            IsNew = true;
            // The id is produced by the business layer when the form opens, before anything is
            // saved.
            TransactionId = miscTransactionBll.GenerateNextTransactionId();
            AmountText = "";
            Description = "";
            TransactionDate = DateTime.Today;
            SelectedMiscItem = MiscItems.FirstOrDefault();
            IsEditing = true;
        }

        private void BeginEdit()
        {
            if (SelectedTransaction == null)
                return;

            // Fetches the record again instead of using the list row, so the form shows the stored
            // values.
            var record = miscTransactionBll.GetTransaction(SelectedTransaction.TransactionId, out var error);
            if (record == null)
            {
                SetStatus(error ?? "Transaction not found.", true);
                return;
            }

            // Must come before the item lookup below: if the record's type differs, this reloads
            // MiscItems for that type, so the lookup searches the right list.
            IsIncome = string.Equals(record.MiscItemType, "Income", StringComparison.OrdinalIgnoreCase);
            IsNew = false;
            TransactionId = record.TransactionId;
            // Formats with at most two decimals: 7 becomes "7", 12.5 becomes "12.5", 3.456 becomes
            // "3.46".
            AmountText = record.Amount.ToString("0.##", CultureInfo.InvariantCulture);
            TransactionDate = ParseTransactionDate(record.TransactionDate);
            Description = record.Description;
            // Becomes null if the item no longer exists, and Save then returns without doing
            // anything.
            SelectedMiscItem = MiscItems.FirstOrDefault(i => i.MiscItemId == record.MiscItemId);
            IsEditing = true;
        }

        private async Task DeleteAsync()
        {
            if (SelectedTransaction == null)
                return;
            // Captured before the dialogs yield, so the delete uses the row that was confirmed
            // even if the selection changes meanwhile.
            var selected = SelectedTransaction;
            var confirm = await DisplayAlertAsync("Delete transaction", $"Delete transaction {selected.TransactionId}?", "Delete", "Cancel");
            if (!confirm)
                return;
            // Answering No, or having no page to show the dialog on, leaves the shop balance
            // unchanged.
            var reflectBalance = await DisplayAlertAsync("Shop balance", "Update shop balance for this deleted transaction?", "Yes", "No");

            // Reset in finally, so the commands become enabled again even when the delete fails.
            IsBusy = true;
            try
            {
                if (!miscTransactionBll.DeleteTransaction(selected.TransactionId, reflectBalance, out var error))
                {
                    SetStatus(error ?? "Failed to delete transaction.", true);
                    return;
                }

                ReloadTransactionsByDateRange();
                SetStatus(reflectBalance ? "Transaction deleted and shop balance updated." : "Transaction deleted (shop balance unchanged).", false);
            }
            finally
            {
                IsBusy = false;
            }
        }

        private void CancelEdit()
        {
            // Closes the form without clearing its fields; the next BeginNew or BeginEdit
            // overwrites them.
            IsEditing = false;
            IsNew = false;
        }

        private void Save()
        {
            // Returns silently when there is no database or no misc item selected.
            if (!database.IsReady || SelectedMiscItem == null)
                return;
            if (!TryParseDouble(AmountText, out var amount))
            {
                SetStatus("Enter a valid amount.", true);
                return;
            }

            var id = TransactionId.Trim();
            // The date is stored as text in the current date format. The type comes from IsIncome,
            // and IsNew tells the business layer whether to insert or update.
            var record = new MiscTransactionRecord(
                id,
                SelectedMiscItem.MiscItemId,
                SelectedMiscItem.Name,
                IsIncome ? "Income" : "Expense",
                amount,
                TransactionDate.ToString(dateFormat, CultureInfo.InvariantCulture),
                Description.Trim());

            IsBusy = true;
            try
            {
                if (!miscTransactionBll.SaveTransaction(record, IsNew, out var error))
                {
                    SetStatus(error ?? "Failed to save transaction.", true);
                    return;
                }

                // The form closes only after a successful save, so a failed save keeps the user's
                // input for another try.
                IsEditing = false;
                IsNew = false;
                ReloadTransactionsByDateRange();
                SetStatus("Misc transaction saved.", false);
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// SelectTransactionCommand is left out because it has no predicate to re-evaluate.
        /// </summary>
        private void RefreshCommands()
        {
            (RefreshCommand as Command)?.ChangeCanExecute();
            (NewCommand as Command)?.ChangeCanExecute();
            (EditCommand as Command)?.ChangeCanExecute();
            (DeleteCommand as Command)?.ChangeCanExecute();
            (SaveCommand as Command)?.ChangeCanExecute();
            (CancelCommand as Command)?.ChangeCanExecute();
            (FindCommand as Command)?.ChangeCanExecute();
        }

        private string FormatDisplayDate(DateTime date)
            => date.ToString(dateFormat, CultureInfo.InvariantCulture);

        /// <summary>
        /// If the stored text cannot be parsed with the current format, the date already in the
        /// form is kept.
        /// </summary>
        private DateTime ParseTransactionDate(string? text)
        {
            if (miscTransactionBll.TryParseTransactionDate(text, dateFormat, out var parsed))
                return parsed.Date;
            return TransactionDate;
        }

        private void SetStatus(string message, bool isError)
        {
            StatusMessage = message;
            StatusIsError = isError;
        }

        /// <summary>
        /// Tries the invariant culture first, then the current culture. NumberStyles.Float allows a
        /// sign and an exponent but no thousands separators. So "12.50" parses to 12.5, "1e3" to
        /// 1000, and "12,50" fails the invariant try and then gives 12.5 only under a culture that
        /// uses a comma as its decimal separator.
        /// </summary>
        private static bool TryParseDouble(string text, out double value)
        {
            if (double.TryParse(text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out value))
                return true;
            return double.TryParse(text.Trim(), NumberStyles.Float, CultureInfo.CurrentCulture, out value);
        }

        /// <summary>
        /// Uses the page of the first open window. When there is none it returns false, so callers
        /// treat the question as declined. The dialog itself is shown on the main thread.
        /// </summary>
        private static async Task<bool> DisplayAlertAsync(string title, string message, string accept, string cancel)
        {
            var page = Application.Current?.Windows.FirstOrDefault()?.Page;
            if (page == null)
                return false;
            return await MainThread.InvokeOnMainThreadAsync(() => page.DisplayAlert(title, message, accept, cancel));
        }
    }
}
