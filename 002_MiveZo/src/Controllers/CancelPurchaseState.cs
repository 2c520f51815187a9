/*
 * Drives a screen for cancelling purchase bills. A purchase is loaded from a typed number or a
 * browse list, its lines are shown, and either one line or all remaining open lines are cancelled
 * through PurchaseBLL, after which the bill is reloaded. The loaded summary, its lines and the
 * selected line are shared state: typing in the search box discards them unless the change comes
 * from SetPurchaseSearchText with clearing suppressed. IsBusy and the derived Can* flags gate the
 * commands, which re-evaluate only when RefreshCommands runs. InitializeAsync reports database
 * readiness, and the search, browse and cancel paths each check database.IsReady before querying.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using MiveZo.BLL.Purchases;
using MiveZo.BLL.Settings;
using MiveZo.DS;
using MiveZo.DS.Entities;
using MiveZo.Services;

namespace MiveZo.Controllers;

public sealed class CancelPurchaseState : NotifyBase
{
    private readonly IDatabaseService database;
    private readonly IAppBootstrapService bootstrap;
    private readonly PurchaseBLL purchaseBll;
    private readonly SettingsBLL settingsBll;
    private readonly AppState appState;
    private bool statusIsError;
    private bool isBusy;
    /// <summary>
    /// True only while SetPurchaseSearchText is writing the search box internally, so the
    /// PurchaseSearchText setter keeps the loaded purchase instead of clearing it.
    /// </summary>
    private bool suppressPurchaseSearchClear;
    private PurchaseBillSummary billSummary;
    private PurchaseBillLineDetail selectedLine;
    private string purchaseSearchText = "";
    private string cancelReason = "";
    private string statusMessage = "";
    private bool isFindPurchaseOpen;
    private string findPurchaseFilter = "";

    public CancelPurchaseState(
        IDatabaseService database,
        IAppBootstrapService bootstrap,
        PurchaseBLL purchaseBll,
        SettingsBLL settingsBll,
        AppState appState)
    {
        this.database = database;
        this.bootstrap = bootstrap;
        this.purchaseBll = purchaseBll;
        this.settingsBll = settingsBll;
        this.appState = appState;

        SearchResults = new ObservableCollection<PurchaseBillSummary>();
        BillLines = new ObservableCollection<PurchaseBillLineDetail>();
        FindPurchaseResults = new ObservableCollection<PurchaseBillSummary>();

        // The three selection commands have no can-execute predicate, so they stay enabled while
        // IsBusy is true; the others re-query their predicates only when RefreshCommands calls
        // ChangeCanExecute.
        SelectSearchResultCommand = new Command<PurchaseBillSummary>(SelectSearchResult);
        SelectFindPurchaseCommand = new Command<PurchaseBillSummary>(SelectFindPurchase);
        SelectBillLineCommand = new Command<PurchaseBillLineDetail>(SelectBillLine);
        OpenFindPurchaseCommand = new Command(OpenFindPurchase, () => !IsBusy);
        CloseFindPurchaseCommand = new Command(CloseFindPurchase);
        CancelSelectedLineCommand = new Command(CancelSelectedLine, () => !IsBusy && CanCancelSelectedLine);
        CancelPurchaseCommand = new Command(CancelPurchase, () => !IsBusy && CanCancelRemaining);
        ClearCommand = new Command(ClearForm, () => !IsBusy);
    }

    public ObservableCollection<PurchaseBillSummary> SearchResults { get; }
    public ObservableCollection<PurchaseBillLineDetail> BillLines { get; }
    public ObservableCollection<PurchaseBillSummary> FindPurchaseResults { get; }

    /// <summary>
    /// An edit by the user drops the loaded bill, lines and results, so the details never describe
    /// a different number than the box shows. Internal writes go through SetPurchaseSearchText.
    /// </summary>
    public string PurchaseSearchText
    {
        get => purchaseSearchText;
        set
        {
            if (!Set(ref purchaseSearchText, value)) return;
            if (!suppressPurchaseSearchClear)
                ClearLoadedPurchase();
            RefreshCommands();
        }
    }

    public string CancelReason
    {
        get => cancelReason;
        set => Set(ref cancelReason, value);
    }

    public PurchaseBillSummary BillSummary
    {
        get => billSummary;
        private set
        {
            if (!Set(ref billSummary, value)) return;
            OnPropertyChanged(nameof(HasBillSummary));
            OnPropertyChanged(nameof(PurchaseHeaderText));
            RefreshCommands();
        }
    }

    public PurchaseBillLineDetail SelectedLine
    {
        get => selectedLine;
        private set
        {
            // Pushes the new selection onto each line's IsSelected flag so list rows can highlight
            // it, then re-raises the dependent flags and command states.
            if (!Set(ref selectedLine, value)) return;
            SyncBillLineSelectionStates();
            OnPropertyChanged(nameof(HasSelectedLine));
            OnPropertyChanged(nameof(SelectedLineSummary));
            RefreshCommands();
        }
    }

    public bool HasBillSummary => BillSummary != null;
    public bool HasSearchResults => SearchResults.Count > 0;
    public bool HasBillLines => BillLines.Count > 0;
    public bool HasFindPurchaseResults => FindPurchaseResults.Count > 0;
    public bool HasSelectedLine => SelectedLine != null;
    /// <summary>
    /// Recomputed on every read and not raised automatically when BillLines changes, which is why
    /// callers raise it by hand after reloading or clearing lines.
    /// </summary>
    public bool HasOpenLines => BillLines.Any(line => !line.IsCancelled);

    public bool CanCancelSelectedLine =>
        HasSelectedLine && SelectedLine != null && !SelectedLine.IsCancelled;

    public bool CanCancelRemaining => HasBillSummary && HasOpenLines;

    public string SelectedLineSummary
    {
        get
        {
            if (SelectedLine == null) return "";
            if (SelectedLine.IsCancelled)
                return SelectedLine.ItemName + " is already cancelled.";
            // The 0.## pattern drops trailing zeros and rounds to two places: a Qty of 3 shows
            // "3", 2.5 shows "2.5" and 1.236 shows "1.24".
            return $"{SelectedLine.ItemName}  ·  Qty {SelectedLine.Qty:0.##}  ·  {CurrencyFormatter.Format(SelectedLine.TotalPrice)}";
        }
    }

    public string PurchaseHeaderText
    {
        get
        {
            if (BillSummary == null)
                return "";

            if (BillSummary.IsCancelled)
                return $"Purchase {BillSummary.PurchaseId} is fully cancelled.";

            // A blank or whitespace supplier name falls back to the supplier id.
            var supplier = string.IsNullOrWhiteSpace(BillSummary.SupplierName)
                ? BillSummary.SupplierId
                : BillSummary.SupplierName;
            // Marks a partly cancelled bill: with three lines and one of them cancelled, the
            // summary is not IsCancelled, so this branch runs and the suffix is appended.
            var partial = BillLines.Any(line => line.IsCancelled) ? "  ·  some items cancelled" : "";
            return $"Date: {BillSummary.PurchaseDate}  ·  Supplier: {supplier}  ·  Lines: {BillSummary.LineCount}  ·  Total: {CurrencyFormatter.Format(BillSummary.GrandTotal)}{partial}";
        }
    }

    public string StatusMessage
    {
        get => statusMessage;
        private set
        {
            if (!Set(ref statusMessage, value)) return;
            OnPropertyChanged(nameof(HasStatusMessage));
        }
    }

    public bool StatusIsError
    {
        get => statusIsError;
        private set => Set(ref statusIsError, value);
    }

    public bool HasStatusMessage => !string.IsNullOrWhiteSpace(StatusMessage);

    public bool IsFindPurchaseOpen
    {
        get => isFindPurchaseOpen;
        private set => Set(ref isFindPurchaseOpen, value);
    }

    public string FindPurchaseFilter
    {
        get => findPurchaseFilter;
        set
        {
            if (!Set(ref findPurchaseFilter, value)) return;
            // Every change of the filter re-queries the browse list, up to 50 rows.
            LoadFindPurchaseResults();
        }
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

    public ICommand SelectSearchResultCommand { get; }
    public ICommand SelectFindPurchaseCommand { get; }
    public ICommand SelectBillLineCommand { get; }
    public ICommand OpenFindPurchaseCommand { get; }
    public ICommand CloseFindPurchaseCommand { get; }
    public ICommand CancelSelectedLineCommand { get; }
    public ICommand CancelPurchaseCommand { get; }
    public ICommand ClearCommand { get; }

    /// <summary>
    /// Because of ConfigureAwait(false) the continuation may run off the UI thread, so the status,
    /// which raises bound property notifications, is set through MainThread.
    /// </summary>
    public async Task InitializeAsync()
    {
        await bootstrap.InitializeAsync().ConfigureAwait(false);
        await MainThread.InvokeOnMainThreadAsync(() =>
        {
            var ready = database.IsReady ? "Enter a purchase number or tap Find. Select a line to cancel one item, or cancel remaining items." : (database.LastError ?? "Database not ready.");
            SetStatus(ready, !database.IsReady);
        });
    }

    /// <summary>
    /// An argument overrides the current box text; either way the term is trimmed before use.
    /// </summary>
    public void LoadPurchaseFromSearch(string purchaseText = null)
    {
        if (!database.IsReady)
        {
            SetStatus("Database not ready.", true);
            return;
        }

        var term = (purchaseText ?? PurchaseSearchText).Trim();
        // When a different non-blank term is passed in, the box is updated to match without
        // clearing; the loaded purchase is cleared a few lines below anyway.
        if (!string.IsNullOrWhiteSpace(purchaseText) &&
            !term.Equals(PurchaseSearchText, StringComparison.Ordinal))
        {
            SetPurchaseSearchText(term, clearLoaded: false);
        }

        if (string.IsNullOrWhiteSpace(term))
        {
            SetStatus("Enter a purchase number.", true);
            return;
        }

        ClearLoadedPurchase();
        SearchResults.Clear();
        OnPropertyChanged(nameof(HasSearchResults));

        // Asks for at most 10 matches; a non-empty error message wins over any returned list.
        var list = purchaseBll.SearchPurchaseBills(term, 10, out var error);
        if (!string.IsNullOrWhiteSpace(error))
        {
            SetStatus(error, true);
            return;
        }

        if (list.Count == 0)
        {
            SetStatus($"No purchase with line items matching '{term}' was found.", true);
            return;
        }

        // A case-insensitive exact id match wins over partial matches: searching "12" with results
        // "120", "12" and "312" loads "12". Otherwise a single result loads directly and several
        // are listed for the user to pick.
        var exactMatch = list.FirstOrDefault(r =>
            r.PurchaseId.Equals(term, StringComparison.OrdinalIgnoreCase));

        if (exactMatch != null)
            ApplyLoadedPurchase(exactMatch);
        else if (list.Count == 1)
            ApplyLoadedPurchase(list[0]);
        else
        {
            foreach (var item in list)
                SearchResults.Add(item);
            OnPropertyChanged(nameof(HasSearchResults));
            SetStatus($"{list.Count} purchases found. Tap one to load its details.", false);
        }
    }

    private void SelectSearchResult(PurchaseBillSummary summary)
    {
        if (summary == null) return;
        ApplyLoadedPurchase(summary);
    }

    private void OpenFindPurchase()
    {
        if (!database.IsReady)
        {
            SetStatus("Database not ready.", true);
            return;
        }

        // Writes the backing field directly so the FindPurchaseFilter setter does not run its own
        // query; the list is loaded once after the panel opens.
        findPurchaseFilter = "";
        OnPropertyChanged(nameof(FindPurchaseFilter));
        IsFindPurchaseOpen = true;
        LoadFindPurchaseResults();
    }

    private void CloseFindPurchase()
    {
        IsFindPurchaseOpen = false;
    }

    private void LoadFindPurchaseResults()
    {
        // Cleared before the readiness check so stale rows disappear when the database is
        // unavailable.
        FindPurchaseResults.Clear();
        if (!database.IsReady)
            return;

        var list = purchaseBll.ListPurchaseBillsForBrowse(findPurchaseFilter, 50, out var error);
        if (!string.IsNullOrWhiteSpace(error))
        {
            SetStatus(error, true);
            // Raised on the error path too, so the empty state shows after the clear above.
            OnPropertyChanged(nameof(HasFindPurchaseResults));
            return;
        }

        foreach (var item in list)
            FindPurchaseResults.Add(item);
        OnPropertyChanged(nameof(HasFindPurchaseResults));
    }

    private void SelectFindPurchase(PurchaseBillSummary summary)
    {
        if (summary == null) return;
        IsFindPurchaseOpen = false;
        ApplyLoadedPurchase(summary);
    }

    /// <summary>
    /// The summary is stored before the search box is synced with clearing suppressed; a clearing
    /// write would null the summary just set. Lines are then fetched fresh from PurchaseBLL for the
    /// bill's id.
    /// </summary>
    private void ApplyLoadedPurchase(
        PurchaseBillSummary summary,
        string statusOverride = null,
        bool statusIsErrorOverride = false)
    {
        SearchResults.Clear();
        OnPropertyChanged(nameof(HasSearchResults));

        BillSummary = summary;
        SetPurchaseSearchText(summary.PurchaseId, clearLoaded: false);

        BillLines.Clear();
        foreach (var line in purchaseBll.GetPurchaseBillLines(summary.PurchaseId))
            BillLines.Add(line);

        OnPropertyChanged(nameof(HasBillLines));
        OnPropertyChanged(nameof(HasOpenLines));
        // Raised again after the lines load, because the partial-cancel suffix reads BillLines and
        // the BillSummary setter raised it while the old lines were still present.
        OnPropertyChanged(nameof(PurchaseHeaderText));

        // Null when every line is cancelled, which leaves nothing selected and disables Cancel
        // Item.
        var firstOpen = BillLines.FirstOrDefault(line => !line.IsCancelled);
        SelectedLine = firstOpen;

        // RunCancel passes its success message here so it replaces the generic "loaded" text.
        if (!string.IsNullOrWhiteSpace(statusOverride))
        {
            SetStatus(statusOverride, statusIsErrorOverride);
        }
        else if (summary.IsCancelled)
        {
            SetStatus($"Purchase {summary.PurchaseId} loaded. All items on this purchase are cancelled.", false);
        }
        else
        {
            SetStatus($"Purchase {summary.PurchaseId} loaded. Tap a line to cancel one item, or cancel remaining items.", false);
        }

        RefreshCommands();
    }

    private void SelectBillLine(PurchaseBillLineDetail line)
    {
        if (line == null)
            return;

        SelectedLine = line;
        if (line.IsCancelled)
            SetStatus($"This item is already cancelled: {line.ItemName}.", false);
        else
            SetStatus($"Selected {line.ItemName}. Tap Cancel Item to roll back this product only.", false);
    }

    private void SyncBillLineSelectionStates()
    {
        // Uses reference equality, so only the exact instance held in SelectedLine is flagged.
        foreach (var line in BillLines)
            line.IsSelected = ReferenceEquals(line, SelectedLine);
    }

    private void CancelSelectedLine()
    {
        if (BillSummary == null || SelectedLine == null)
        {
            SetStatus("Select a product line to cancel.", true);
            return;
        }

        if (SelectedLine.IsCancelled)
        {
            SetStatus("This item is already cancelled.", true);
            return;
        }

        // The line is identified by the bill id and its SlNo, and the reason is trimmed. The
        // success message reads SelectedLine, but RunCancel builds it as an argument before
        // ApplyLoadedPurchase reselects, so it names the line that was cancelled.
        RunCancel(
            () => purchaseBll.CancelPurchaseLine(
                BillSummary.PurchaseId,
                SelectedLine.SlNo,
                CancelReason.Trim(),
                RollbackDateText(),
                appState.CurrentUserName),
            purchaseId => $"Cancelled {SelectedLine.ItemName} on purchase {purchaseId}.");
    }

    private void CancelPurchase()
    {
        if (BillSummary == null)
        {
            SetStatus("Load a purchase before cancelling.", true);
            return;
        }

        // HasOpenLines is checked so a fully cancelled bill is refused here as well as by the
        // command's predicate.
        if (!HasOpenLines)
        {
            SetStatus("All items on this purchase are already cancelled.", true);
            return;
        }

        RunCancel(
            () => purchaseBll.CancelPurchase(
                BillSummary.PurchaseId,
                CancelReason.Trim(),
                RollbackDateText(),
                appState.CurrentUserName),
            purchaseId => $"Purchase {purchaseId} cancelled. Stock adjusted for tracked items.");
    }

    /// <summary>
    /// IsBusy disables the gated commands around the synchronous cancel and is reset in finally
    /// even if the call throws. On failure the loaded bill and status error stay; on success the
    /// summary is refetched so the header and line states reflect the cancellation.
    /// </summary>
    private void RunCancel(Func<CancelPurchaseResult> cancel, Func<string, string> successMessage)
    {
        if (!database.IsReady)
        {
            SetStatus("Database not ready.", true);
            return;
        }

        IsBusy = true;
        try
        {
            var result = cancel();
            if (!result.Success)
            {
                SetStatus(result.ErrorMessage ?? "Failed to cancel purchase.", true);
                return;
            }

            // The lookup error is ignored; if no summary comes back, only the success message is
            // shown and the old lines stay on screen.
            var refreshed = purchaseBll.GetPurchaseBillSummary(result.PurchaseId, out _);
            if (refreshed != null)
                ApplyLoadedPurchase(refreshed, successMessage(result.PurchaseId));
            else
                SetStatus(successMessage(result.PurchaseId), false);
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Settings are loaded on every call, and today's date is formatted with the configured
    /// DateFormat. Invariant culture keeps digits, month names and the "/" separator independent of
    /// the device locale.
    /// </summary>
    private string RollbackDateText()
    {
        var pos = settingsBll.Load(database.PosIniPath);
        return DateTime.Today.ToString(
            pos.DateFormat,
            System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Browse state, reason and search text are reset first. The explicit ClearLoadedPurchase below
    /// covers the case where the box was already empty, since Set then reports no change and the
    /// setter skips its own clear.
    /// </summary>
    private void ClearForm()
    {
        IsFindPurchaseOpen = false;
        findPurchaseFilter = "";
        OnPropertyChanged(nameof(FindPurchaseFilter));
        FindPurchaseResults.Clear();
        OnPropertyChanged(nameof(HasFindPurchaseResults));
        CancelReason = "";
        SetPurchaseSearchText("", clearLoaded: true);
        ClearLoadedPurchase();
        SetStatus("Cleared.", false);
        RefreshCommands();
    }

    /// <summary>
    /// Leaves the search text and the cancel reason untouched; only loaded bill data and search
    /// results go.
    /// </summary>
    private void ClearLoadedPurchase()
    {
        BillSummary = null;
        SelectedLine = null;
        BillLines.Clear();
        SearchResults.Clear();
        OnPropertyChanged(nameof(HasSearchResults));
        OnPropertyChanged(nameof(HasBillLines));
        OnPropertyChanged(nameof(HasOpenLines));
    }

    /// <summary>
    /// The flag is reset in finally so an exception inside the setter's handlers cannot leave
    /// clearing suppressed for later user edits.
    /// </summary>
    private void SetPurchaseSearchText(string value, bool clearLoaded)
    {
        suppressPurchaseSearchClear = !clearLoaded;
        try
        {
            PurchaseSearchText = value;
        }
        finally
        {
            suppressPurchaseSearchClear = false;
        }
    }

    /// <summary>
    /// Re-queries the can-execute predicates of the four gated commands, then raises the flags that
    /// views bind to for enabling or showing buttons.
    /// </summary>
    private void RefreshCommands()
    {
        (CancelSelectedLineCommand as Command)?.ChangeCanExecute();
        (CancelPurchaseCommand as Command)?.ChangeCanExecute();
        (OpenFindPurchaseCommand as Command)?.ChangeCanExecute();
        (ClearCommand as Command)?.ChangeCanExecute();
        OnPropertyChanged(nameof(CanCancelSelectedLine));
        OnPropertyChanged(nameof(CanCancelRemaining));
        OnPropertyChanged(nameof(HasOpenLines));
    }

    /// <summary>
    /// The message and the error flag are raised as two separate notifications, message first.
    /// </summary>
    private void SetStatus(string message, bool isError)
    {
        StatusMessage = message;
        StatusIsError = isError;
    }
}
