/*
 * Drives a screen for cancelling sold lines of an existing sales invoice. An invoice is loaded by
 * typed number, from a search list or from a browse dialog. Its lines, and the stored balance for
 * a named customer, are read through the billing and customer logic. Each Roll Back validates the
 * editor quantities and queues a pending line. It also lowers the line's remaining quantity, stock
 * and running customer balance in memory only, so the queue stays a local draft until Save sends
 * it as one request and reloads the invoice. Setters raise dependent notifications and refresh
 * command enablement as busy, selection and queue state change.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows.Input;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using MiveZo.BLL.Billing;
using MiveZo.BLL.Customers;
using MiveZo.BLL.Settings;
using MiveZo.DS;
using MiveZo.DS.Entities;
using MiveZo.Services;

namespace MiveZo.Controllers;

/// <summary>
/// Cancel flow: find bill → select line → optionally edit qty returned /
/// qty updated to stock / qty replaced / deduction / amount returned → Roll Back (queue) → Save with
/// customer balance check (adjust with balance or deduct shop balance).
/// </summary>
public sealed class CancelSalesState : NotifyBase
{
    private readonly IDatabaseService database;
    private readonly IAppBootstrapService bootstrap;
    private readonly BillingBLL billingBll;
    private readonly CustomersBLL customersBll;
    private readonly SettingsBLL settingsBll;
    private readonly AppState appState;

    public CancelSalesState(
        IDatabaseService database,
        IAppBootstrapService bootstrap,
        BillingBLL billingBll,
        CustomersBLL customersBll,
        SettingsBLL settingsBll,
        AppState appState)
    {
        this.database = database;
        this.bootstrap = bootstrap;
        this.billingBll = billingBll;
        this.customersBll = customersBll;
        this.settingsBll = settingsBll;
        this.appState = appState;

        // Each collection is created once and only cleared and refilled afterwards. Bindings can
        // therefore hold on to the same instances for the life of this object.
        SearchResults = new ObservableCollection<SalesBillSummary>();
        BillLines = new ObservableCollection<SalesBillLineDetail>();
        PendingRollbacks = new ObservableCollection<PendingCancelRollbackLine>();
        FindInvoiceResults = new ObservableCollection<SalesBillSummary>();

        // The three selection commands have no can-execute predicate. Each one ignores a null
        // argument inside its handler instead.
        SelectSearchResultCommand = new Command<SalesBillSummary>(SelectSearchResult);
        SelectFindInvoiceCommand = new Command<SalesBillSummary>(SelectFindInvoice);
        SelectBillLineCommand = new Command<SalesBillLineDetail>(SelectBillLine);
        OpenFindInvoiceCommand = new Command(OpenFindInvoice, () => !IsBusy);
        CloseFindInvoiceCommand = new Command(CloseFindInvoice);
        // Roll Back and Save re-evaluate these predicates only when RefreshCommands calls
        // ChangeCanExecute. Any state change that affects CanRollBack or CanSave must reach
        // RefreshCommands.
        RollBackCommand = new Command(RollBackSelectedLine, () => !IsBusy && CanRollBack);
        SaveCancelCommand = new Command(SaveCancel, () => !IsBusy && CanSave);
        // Clear Pending depends only on the queue size, not on IsBusy.
        ClearPendingCommand = new Command(ClearPending, () => PendingRollbacks.Count > 0);
        ClearCommand = new Command(ClearForm, () => !IsBusy);
    }

    public ObservableCollection<SalesBillSummary> SearchResults { get; }
    public ObservableCollection<SalesBillLineDetail> BillLines { get; }
    public ObservableCollection<PendingCancelRollbackLine> PendingRollbacks { get; }
    public ObservableCollection<SalesBillSummary> FindInvoiceResults { get; }

    private string invoiceSearchText = "";
    public string InvoiceSearchText
    {
        get => invoiceSearchText;
        set
        {
            // Typing a different number drops the loaded invoice, so lines and queued rollbacks
            // never stay attached to a changed number. Programmatic updates skip this through the
            // suppress flag set by SetInvoiceSearchText.
            if (!Set(ref invoiceSearchText, value)) return;
            if (!suppressInvoiceSearchClear)
                ClearLoadedInvoice();
            RefreshCommands();
        }
    }

    private string cancelReason = "";
    public string CancelReason
    {
        get => cancelReason;
        set => Set(ref cancelReason, value);
    }

    private DateTime rollbackDate = DateTime.Today;
    public DateTime RollbackDate
    {
        get => rollbackDate;
        set => Set(ref rollbackDate, value);
    }

    private SalesBillSummary? billSummary;
    public SalesBillSummary? BillSummary
    {
        get => billSummary;
        private set
        {
            // Set returns false when the value is unchanged. In that case no dependent
            // notifications are raised and commands are not refreshed.
            if (!Set(ref billSummary, value)) return;
            OnPropertyChanged(nameof(HasBillSummary));
            OnPropertyChanged(nameof(InvoiceHeaderText));
            OnPropertyChanged(nameof(HasCustomer));
            OnPropertyChanged(nameof(CanAdjustWithBalance));
            RefreshCommands();
        }
    }

    private SalesBillLineDetail? selectedLine;
    public SalesBillLineDetail? SelectedLine
    {
        get => selectedLine;
        private set
        {
            // Assigning the same instance again is a no-op here. SelectBillLine still resets the
            // editors in that case, because it writes the backing fields itself.
            if (!Set(ref selectedLine, value)) return;
            SyncBillLineSelectionStates();
            OnPropertyChanged(nameof(HasSelectedLine));
            OnPropertyChanged(nameof(SelectedLinePriceText));
            OnPropertyChanged(nameof(SelectedLineTaxRateText));
            OnPropertyChanged(nameof(CanEditStockQtys));
            RefreshCommands();
        }
    }

    public bool HasBillSummary => BillSummary != null;
    public bool HasSearchResults => SearchResults.Count > 0;
    public bool HasBillLines => BillLines.Count > 0;
    public bool HasPendingRollbacks => PendingRollbacks.Count > 0;
    public bool HasSelectedLine => SelectedLine != null;
    public bool HasFindInvoiceResults => FindInvoiceResults.Count > 0;
    public bool HasCustomer => BillSummary != null && !string.IsNullOrWhiteSpace(BillSummary.CustomerId);
    public bool CanAdjustWithBalance => HasCustomer && ReturnMoney;

    /// <summary>
    /// The 0.0001 tolerance treats floating residue, such as 1e-9 left after fractional returns, as
    /// nothing left to return.
    /// </summary>
    public bool CanRollBack =>
        HasSelectedLine && SelectedLine!.RemainingQuantity > 0.0001 && BillSummary != null;

    public bool CanSave => HasPendingRollbacks && BillSummary != null;

    /// <summary>
    /// Only lines whose item exists in stock allow the updated and replaced quantities to be
    /// edited. RollBackSelectedLine enforces the same rule.
    /// </summary>
    public bool CanEditStockQtys => SelectedLine?.StockAvailable == true;

    private bool isFindInvoiceOpen;
    public bool IsFindInvoiceOpen
    {
        get => isFindInvoiceOpen;
        private set => Set(ref isFindInvoiceOpen, value);
    }

    private string findInvoiceFilter = "";
    public string FindInvoiceFilter
    {
        get => findInvoiceFilter;
        set
        {
            if (!Set(ref findInvoiceFilter, value)) return;
            // Every change to the filter re-queries the browse list. This runs even while the
            // dialog is closed.
            LoadFindInvoiceResults();
        }
    }

    private bool returnMoney = true;
    public bool ReturnMoney
    {
        get => returnMoney;
        set
        {
            if (!Set(ref returnMoney, value)) return;
            // Turning money off clears the balance option and zeroes both money texts. The
            // DeductionText setter recalculates and, with ReturnMoney now false, writes 0.00
            // again. Turning it back on recomputes the amount from the current line and deduction.
            if (!returnMoney)
            {
                AdjustWithBalance = false;
                DeductionText = "0.00";
                AmountReturnedText = "0.00";
            }
            else
            {
                RecalculateAmountReturned();
            }

            OnPropertyChanged(nameof(CanAdjustWithBalance));
            OnPropertyChanged(nameof(ShowMoneyFields));
            // The balance preview runs last, so it sees the final ReturnMoney and
            // AdjustWithBalance values.
            RecalculateCustomerBalancePreview();
        }
    }

    private bool adjustWithBalance;
    public bool AdjustWithBalance
    {
        get => adjustWithBalance;
        set
        {
            if (!Set(ref adjustWithBalance, value)) return;
            RecalculateCustomerBalancePreview();
            OnPropertyChanged(nameof(PendingShopImpactText));
        }
    }

    private bool deductionIsPercent;
    public bool DeductionIsPercent
    {
        get => deductionIsPercent;
        set
        {
            if (!Set(ref deductionIsPercent, value)) return;
            // Switching between percent and flat reinterprets the same deduction text. For
            // example, 10 means 10% of the amount or 10.00 currency units.
            RecalculateAmountReturned();
        }
    }

    public bool ShowMoneyFields => ReturnMoney;

    private string qtyReturnedText = "1";
    public string QtyReturnedText
    {
        get => qtyReturnedText;
        set
        {
            if (!Set(ref qtyReturnedText, value)) return;
            OnQtyReturnedChanged();
        }
    }

    private string qtyUpdatedText = "0";
    public string QtyUpdatedText
    {
        get => qtyUpdatedText;
        // Unlike the other editors, this quantity does not feed the refund amount. It is read only
        // when a line is queued.
        set => Set(ref qtyUpdatedText, value);
    }

    private string qtyReplacedText = "0";
    public string QtyReplacedText
    {
        get => qtyReplacedText;
        set
        {
            if (!Set(ref qtyReplacedText, value)) return;
            OnQtyReplacedChanged();
        }
    }

    private string deductionText = "0.00";
    public string DeductionText
    {
        get => deductionText;
        set
        {
            if (!Set(ref deductionText, value)) return;
            RecalculateAmountReturned();
        }
    }

    private string amountReturnedText = "0.00";
    public string AmountReturnedText
    {
        get => amountReturnedText;
        set
        {
            if (!Set(ref amountReturnedText, value)) return;
            // Edits to the refund amount, whether typed or computed, flow into the customer
            // preview and the shop impact text.
            RecalculateCustomerBalancePreview();
            OnPropertyChanged(nameof(PendingShopImpactText));
        }
    }

    public string AmountWithoutDeductionText => CurrencyFormatter.Format(amountWithoutDeduction);

    public string SelectedLinePriceText =>
        SelectedLine != null ? CurrencyFormatter.Format(SelectedLine.UnitPrice) : "—";

    public string SelectedLineTaxRateText =>
        SelectedLine != null ? $"{SelectedLine.TaxRate:0.##}%" : "—";

    /// <summary>
    /// The amount for the net returned quantity before any deduction. RecalculateAmountReturned
    /// sets it, and Roll Back uses it to derive the deduction.
    /// </summary>
    private double amountWithoutDeduction;
    /// <summary>
    /// The customer balance as read from the database at load. Save computes the final balance from
    /// this value, not from the running one.
    /// </summary>
    private double originalCustomerBalance;
    /// <summary>
    /// The running balance after queued customer-balance rollbacks. Each such Roll Back subtracts
    /// its refund here.
    /// </summary>
    private double customerPreviousBalance;
    /// <summary>
    /// Preview of the running balance minus the current draft refund, when the draft would be
    /// charged to the customer.
    /// </summary>
    private double customerNewBalance;

    public string CustomerPreviousBalanceText => CurrencyFormatter.Format(customerPreviousBalance);
    public string CustomerNewBalanceText => CurrencyFormatter.Format(customerNewBalance);

    public string PendingShopImpactText
    {
        get
        {
            // A refund applied to the customer balance, or no refund at all, moves no money from
            // the till.
            if (!ReturnMoney || AdjustWithBalance)
                return "Shop balance: no change (cash not returned from till).";

            // Sums queued shop-counted refunds plus the current draft if it could still be queued.
            // For example, queued 90.00 plus a draft of 40.00 shows a decrease of 130.00.
            double shopDelta = PendingRollbacks.Where(p => p.CountedTowardShopBalance).Sum(p => p.AmountReturned);
            double draft = ParseAmount(AmountReturnedText);
            return $"Shop balance will decrease by {CurrencyFormatter.Format(shopDelta + (CanRollBack ? draft : 0))} when saved.";
        }
    }

    public string InvoiceHeaderText
    {
        get
        {
            if (BillSummary == null) return "";
            // Shows the customer id, or Walk-in when the invoice has none, and marks invoices that
            // already carry cancellations.
            return $"Date: {BillSummary.SalesDate}  ·  Customer: {(string.IsNullOrWhiteSpace(BillSummary.CustomerId) ? "Walk-in" : BillSummary.CustomerId)}  ·  Lines: {BillSummary.LineCount}  ·  Total: {CurrencyFormatter.Format(BillSummary.GrandTotal)}" +
                   (BillSummary.IsCancelled ? "  ·  has cancellations" : "");
        }
    }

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
            RefreshCommands();
        }
    }

    public ICommand SelectSearchResultCommand { get; }
    public ICommand SelectFindInvoiceCommand { get; }
    public ICommand SelectBillLineCommand { get; }
    public ICommand OpenFindInvoiceCommand { get; }
    public ICommand CloseFindInvoiceCommand { get; }
    public ICommand RollBackCommand { get; }
    public ICommand SaveCancelCommand { get; }
    public ICommand ClearPendingCommand { get; }
    public ICommand ClearCommand { get; }

    /// <summary>
    /// When true, the InvoiceSearchText setter keeps the loaded invoice. Only SetInvoiceSearchText
    /// sets it, and it resets the flag in a finally block.
    /// </summary>
    private bool suppressInvoiceSearchClear;

    public async Task InitializeAsync()
    {
        // ConfigureAwait(false) may resume off the UI thread. The status update, which raises
        // property changes, is therefore marshalled back to the main thread.
        await bootstrap.InitializeAsync().ConfigureAwait(false);
        await MainThread.InvokeOnMainThreadAsync(() =>
        {
            SetStatus(
                database.IsReady
                    ? "Enter an invoice number or tap Find. Then select a line, set return options, Roll Back, and Save."
                    : database.LastError ?? "Database not ready.",
                !database.IsReady);
        });
    }

    public void LoadInvoiceFromSearch(string? invoiceText = null)
    {
        if (!database.IsReady)
        {
            SetStatus("Database not ready.", true);
            return;
        }

        // An explicit argument takes precedence over the search box. It is copied into the box
        // without clearing state, and the clear happens once below.
        var term = (invoiceText ?? InvoiceSearchText).Trim();
        if (!string.IsNullOrWhiteSpace(invoiceText) &&
            !term.Equals(InvoiceSearchText, StringComparison.Ordinal))
        {
            SetInvoiceSearchText(term, clearLoaded: false);
        }

        if (string.IsNullOrWhiteSpace(term))
        {
            SetStatus("Enter an invoice number.", true);
            return;
        }

        // Any earlier invoice, queue and search list are dropped before querying. A failed or
        // empty search therefore leaves nothing loaded.
        ClearLoadedInvoice();
        SetStatus("Loading invoice...", false);
        // At most 10 matches are requested. The error comes back through the out parameter rather
        // than as an exception.
        var results = billingBll.SearchSalesBills(term, 10, out var error);
        if (!string.IsNullOrWhiteSpace(error))
        {
            SetStatus(error, true);
            return;
        }

        if (results.Count == 0)
        {
            string suggestion = $"No invoice with line items matching '{term}' was found.";
            var latest = billingBll.GetLatestSalesId();
            if (!string.IsNullOrWhiteSpace(latest))
                suggestion += $" Latest saved invoice: {latest}.";
            SetStatus(suggestion, true);
            return;
        }

        // A case-insensitive exact id match wins over partial matches. For example, searching
        // "s12" loads S12 even when S120 and S121 are also returned.
        var exact = results.FirstOrDefault(r =>
            r.SalesId.Equals(term, StringComparison.OrdinalIgnoreCase));
        if (exact != null)
        {
            ApplyLoadedInvoice(exact);
            return;
        }

        if (results.Count == 1)
        {
            ApplyLoadedInvoice(results[0]);
            return;
        }

        // With several partial matches and no exact one, the user must pick from the list, which
        // calls ApplyLoadedInvoice.
        foreach (var summary in results)
            SearchResults.Add(summary);

        OnPropertyChanged(nameof(HasSearchResults));
        SetStatus($"{results.Count} invoices found. Tap one to load its details.", false);
    }


    private void SelectSearchResult(SalesBillSummary? summary)
    {
        if (summary == null) return;
        ApplyLoadedInvoice(summary);
    }

    private void OpenFindInvoice()
    {
        if (!database.IsReady)
        {
            SetStatus("Database not ready.", true);
            return;
        }
        // The backing field is reset directly so the setter does not query. A single load runs
        // after the dialog opens.
        findInvoiceFilter = "";
        OnPropertyChanged(nameof(FindInvoiceFilter));
        IsFindInvoiceOpen = true;
        LoadFindInvoiceResults();
    }

    private void CloseFindInvoice()
    {
        IsFindInvoiceOpen = false;
    }

    private void LoadFindInvoiceResults()
    {
        // The list is cleared before the readiness check. A database that is not ready leaves the
        // dialog empty, and no status message is shown.
        FindInvoiceResults.Clear();
        if (!database.IsReady)
            return;

        // Up to 50 rows are returned for the current filter text.
        var results = billingBll.ListSalesBillsForBrowse(FindInvoiceFilter, 50, out var error);
        if (!string.IsNullOrWhiteSpace(error))
        {
            SetStatus(error, true);
            OnPropertyChanged(nameof(HasFindInvoiceResults));
            return;
        }

        foreach (var row in results)
            FindInvoiceResults.Add(row);

        OnPropertyChanged(nameof(HasFindInvoiceResults));
    }

    private void SelectFindInvoice(SalesBillSummary? summary)
    {
        if (summary == null) return;
        IsFindInvoiceOpen = false;
        ApplyLoadedInvoice(summary);
    }

    private void ApplyLoadedInvoice(SalesBillSummary summary)
    {
        // Loading always discards the search list and any queued rollbacks. Switching invoices
        // therefore never carries a queue across.
        SearchResults.Clear();
        OnPropertyChanged(nameof(HasSearchResults));

        PendingRollbacks.Clear();
        OnPropertyChanged(nameof(HasPendingRollbacks));

        // The summary is set before the search text. The text is then written with the clear
        // suppressed, because otherwise the setter would wipe the invoice just assigned.
        BillSummary = summary;
        SetInvoiceSearchText(summary.SalesId, clearLoaded: false);

        BillLines.Clear();
        var lines = billingBll.GetSalesBillLines(summary.SalesId);
        foreach (var line in lines)
            BillLines.Add(line);
        OnPropertyChanged(nameof(HasBillLines));

        customerPreviousBalance = 0;
        customerNewBalance = 0;
        originalCustomerBalance = 0;
        if (HasCustomer)
        {
            // A failed balance read abandons the whole load. This avoids previewing or saving
            // against an unknown balance.
            originalCustomerBalance = customersBll.GetCustomerBalance(summary.CustomerId, out var balanceError);
            if (!string.IsNullOrWhiteSpace(balanceError))
            {
                ClearLoadedInvoice();
                SetStatus(balanceError, true);
                return;
            }
            customerPreviousBalance = originalCustomerBalance;
            customerNewBalance = originalCustomerBalance;
        }

        OnPropertyChanged(nameof(CustomerPreviousBalanceText));
        OnPropertyChanged(nameof(CustomerNewBalanceText));

        // If these already hold these values, their setters do nothing. Selecting null first makes
        // the following SelectBillLine a real change, which resyncs highlights.
        ReturnMoney = true;
        AdjustWithBalance = false;
        SelectedLine = null;

        // Auto-selects the first line with quantity left so the editors start filled. For example,
        // lines with remaining 0, 2 and 5 select the second one.
        var firstReturnable = BillLines.FirstOrDefault(line => line.RemainingQuantity > 0.0001);
        if (firstReturnable != null)
            SelectBillLine(firstReturnable);

        SetStatus(
            BillLines.Any(line => line.RemainingQuantity > 0.0001)
                ? $"Invoice {summary.SalesId} loaded. Select a line, set options, tap Roll Back for each return, then Save."
                : $"Invoice {summary.SalesId} has no remaining quantity to return.",
            false);

        RefreshCommands();
        OnPropertyChanged(nameof(PendingShopImpactText));
    }

    private void SyncBillLineSelectionStates()
    {
        foreach (var line in BillLines)
            line.IsSelected = ReferenceEquals(line, SelectedLine);
    }

    private void SelectBillLine(SalesBillLineDetail? line)
    {
        if (line == null) return;
        SelectedLine = line;

        // The default returned quantity is one unit, or the whole remainder when less than one is
        // left. A remaining 4 gives "1", a remaining 0.5 gives "0.5", and a remaining 0 gives "0".
        qtyReturnedText = line.RemainingQuantity > 0
            ? FormatQty(Math.Min(1, line.RemainingQuantity))
            : "0";
        if (line.RemainingQuantity >= 1)
            qtyReturnedText = "1";
        else if (line.RemainingQuantity > 0)
            qtyReturnedText = FormatQty(line.RemainingQuantity);
        // Backing fields are written directly and notified one by one. This stops each setter from
        // recalculating with half-reset values, and a single recalculation runs at the end.
        OnPropertyChanged(nameof(QtyReturnedText));

        qtyReplacedText = "0";
        OnPropertyChanged(nameof(QtyReplacedText));

        qtyUpdatedText = "0";
        OnPropertyChanged(nameof(QtyUpdatedText));

        deductionText = "0.00";
        OnPropertyChanged(nameof(DeductionText));

        RecalculateAmountReturned();
        RefreshCommands();
    }

    private void OnQtyReturnedChanged()
    {
        if (SelectedLine == null) return;
        // The clamped value stays local. The text itself is left as typed, and Roll Back validates
        // it against the remaining quantity.
        double qty = ParseQty(QtyReturnedText);
        if (qty < 0) qty = 0;
        if (qty > SelectedLine.RemainingQuantity)
            qty = SelectedLine.RemainingQuantity;
        RecalculateAmountReturned();
        OnPropertyChanged(nameof(PendingShopImpactText));
    }

    private void OnQtyReplacedChanged()
    {
        RecalculateAmountReturned();
    }

    private void RecalculateAmountReturned()
    {
        if (SelectedLine == null)
        {
            amountWithoutDeduction = 0;
            AmountReturnedText = "0.00";
            OnPropertyChanged(nameof(AmountWithoutDeductionText));
            return;
        }

        double qtyReturned = ParseQty(QtyReturnedText);
        double qtyReplaced = ParseQty(QtyReplacedText);
        // Replaced units are not refunded. For example, 3 returned with 1 replaced gives a net of
        // 2, and a unit paid of 50.00 makes the amount 100.00.
        double netReturned = Math.Max(0, qtyReturned - qtyReplaced);

        double unitAmount = SelectedLine.GetUnitAmountPaid();
        amountWithoutDeduction = unitAmount * netReturned;
        OnPropertyChanged(nameof(AmountWithoutDeductionText));

        if (!ReturnMoney)
        {
            AmountReturnedText = "0.00";
            return;
        }

        double deductionValue = ParseAmount(DeductionText);
        // A 10% deduction on 100.00 takes 10.00, leaving 90.00. A flat deduction of 120 would go
        // negative and is floored to 0.00.
        double deductionAmount = DeductionIsPercent
            ? amountWithoutDeduction * deductionValue / 100
            : deductionValue;

        double amountOut = Math.Max(0, amountWithoutDeduction - deductionAmount);
        // The refund is written with the invariant culture so ParseAmount reads it back exactly.
        AmountReturnedText = amountOut.ToString("0.00", CultureInfo.InvariantCulture);
    }

    private void RecalculateCustomerBalancePreview()
    {
        if (!HasCustomer)
        {
            customerNewBalance = customerPreviousBalance;
            OnPropertyChanged(nameof(CustomerNewBalanceText));
            return;
        }

        // When the refund goes to the till, or there is no refund, the customer balance is
        // unchanged by the draft.
        if (!ReturnMoney || !AdjustWithBalance)
        {
            customerNewBalance = customerPreviousBalance;
            OnPropertyChanged(nameof(CustomerNewBalanceText));
            OnPropertyChanged(nameof(PendingShopImpactText));
            return;
        }

        // The draft counts only while the current line can still be queued. For example, a running
        // 410.00 with a draft of 40.00 previews 370.00.
        double amountOut = CanRollBack ? ParseAmount(AmountReturnedText) : 0;
        customerNewBalance = customerPreviousBalance - amountOut;
        OnPropertyChanged(nameof(CustomerNewBalanceText));
        OnPropertyChanged(nameof(PendingShopImpactText));
    }

    private void RollBackSelectedLine()
    {
        if (SelectedLine == null || BillSummary == null)
            return;

        double qtyReturned = ParseQty(QtyReturnedText);
        double qtyUpdated = ParseQty(QtyUpdatedText);
        double qtyReplaced = ParseQty(QtyReplacedText);

        if (qtyReturned <= 0)
        {
            SetStatus("Quantity returned must be greater than zero.", true);
            return;
        }

        // The 0.0001 slack absorbs rounding. With 2 remaining, 2.00005 is accepted but 2.001 is
        // rejected.
        if (qtyReturned > SelectedLine.RemainingQuantity + 0.0001)
        {
            SetStatus($"Quantity returned cannot exceed remaining {SelectedLine.RemainingQuantity:0.##}.", true);
            return;
        }

        if (qtyReplaced > qtyReturned + 0.0001)
        {
            SetStatus("Qty replaced cannot exceed qty returned.", true);
            return;
        }

        if (qtyUpdated > qtyReturned + 0.0001)
        {
            SetStatus("Qty updated to stock cannot exceed qty returned.", true);
            return;
        }

        // Items missing from stock can be refunded but cannot move units back to stock or be
        // replaced.
        if (!SelectedLine.StockAvailable)
        {
            if (qtyUpdated > 0 || qtyReplaced > 0)
            {
                SetStatus("This item is not in stock master; leave Qty Updated / Replaced at 0.", true);
                return;
            }
        }

        // The total uses the full returned quantity, while the refund uses the net quantity after
        // replacements.
        double totalAmount = SelectedLine.GetUnitAmountPaid() * qtyReturned;
        double amountReturned = ReturnMoney ? ParseAmount(AmountReturnedText) : 0;
        // The deduction is whatever the refund falls short of the pre-deduction amount. If the
        // user typed 85.00 against 100.00, the queued deduction is 15.00 whatever the deduction
        // field says.
        double deduction = ReturnMoney ? Math.Max(0, amountWithoutDeduction - amountReturned) : 0;

        PendingRollbacks.Add(new PendingCancelRollbackLine
        {
            ItemId = SelectedLine.ItemId,
            ItemName = SelectedLine.ItemName,
            QtyReturned = qtyReturned,
            QtyUpdatedToStock = qtyUpdated,
            QtyReplaced = qtyReplaced,
            TotalAmount = totalAmount,
            AmountReturned = amountReturned,
            Deduction = deduction,
            CauseOfReturn = CancelReason.Trim(),
            CountedTowardCustomerBalance = ReturnMoney && AdjustWithBalance,
            CountedTowardShopBalance = ReturnMoney && !AdjustWithBalance
        });
        OnPropertyChanged(nameof(HasPendingRollbacks));

        // Replaced units stay owed, so only the net quantity leaves the remainder. For example,
        // remaining 5 with 3 returned and 1 replaced becomes 3. Updated 2 with replaced 1 adds 1
        // to stock.
        SelectedLine.RemainingQuantity = Math.Max(0, SelectedLine.RemainingQuantity - (qtyReturned - qtyReplaced));
        if (SelectedLine.StockAvailable)
            SelectedLine.AvailableStock += qtyUpdated - qtyReplaced;
        // These in-memory edits are undone only by ClearPending or by reloading the invoice.
        RefreshBillLineDisplay(SelectedLine);

        if (ReturnMoney && AdjustWithBalance)
        {
            // The running balance absorbs each queued refund, so the next draft previews on top of
            // it. For example, 500.00 minus 90.00 becomes 410.00.
            customerPreviousBalance -= amountReturned;
            customerNewBalance = customerPreviousBalance;
            OnPropertyChanged(nameof(CustomerPreviousBalanceText));
            OnPropertyChanged(nameof(CustomerNewBalanceText));
        }

        SetStatus($"Queued rollback for {SelectedLine.ItemName}. Add more lines or tap Save.", false);

        var nextReturnable = BillLines.FirstOrDefault(line => line.RemainingQuantity > 0.0001);
        // Stays on the same line while units remain, otherwise moves to the first line with any
        // left. When no line has units left, the selection and editors are cleared.
        if (SelectedLine != null && SelectedLine.RemainingQuantity > 0.0001)
            SelectBillLine(SelectedLine);
        else if (nextReturnable != null)
            SelectBillLine(nextReturnable);
        else
        {
            SelectedLine = null;
            ClearLineEditors();
        }

        RecalculateCustomerBalancePreview();
        RefreshCommands();
        OnPropertyChanged(nameof(PendingShopImpactText));
    }

    private void ClearPending()
    {
        if (BillSummary == null) return;
        PendingRollbacks.Clear();
        OnPropertyChanged(nameof(HasPendingRollbacks));

        // Reloading from the database restores remaining quantities and stock, which queued
        // rollbacks changed only in memory.
        BillLines.Clear();
        var lines = billingBll.GetSalesBillLines(BillSummary.SalesId);
        foreach (var line in lines)
            BillLines.Add(line);
        OnPropertyChanged(nameof(HasBillLines));

        if (HasCustomer)
        {
            // The balance is re-read so the running balance drops all queued customer adjustments.
            originalCustomerBalance = customersBll.GetCustomerBalance(BillSummary.CustomerId, out var balanceError);
            if (!string.IsNullOrWhiteSpace(balanceError))
            {
                ClearLoadedInvoice();
                SetStatus(balanceError, true);
                return;
            }
            customerPreviousBalance = originalCustomerBalance;
            customerNewBalance = originalCustomerBalance;
            OnPropertyChanged(nameof(CustomerPreviousBalanceText));
            OnPropertyChanged(nameof(CustomerNewBalanceText));
        }

        var firstReturnable = BillLines.FirstOrDefault(line => line.RemainingQuantity > 0.0001);
        if (firstReturnable != null)
            SelectBillLine(firstReturnable);

        SetStatus("Pending rollbacks cleared.", false);
        RefreshCommands();
        OnPropertyChanged(nameof(PendingShopImpactText));
    }

    private void SaveCancel()
    {
        if (BillSummary == null || PendingRollbacks.Count == 0)
        {
            SetStatus("Roll back at least one line before saving.", true);
            return;
        }

        if (!database.IsReady)
        {
            SetStatus("Database not ready.", true);
            return;
        }

        var settings = settingsBll.Load(database.PosIniPath);
        // The date uses the format from the settings file, passed with the invariant culture.
        string rollbackDateString = RollbackDate.ToString(settings.DateFormat, CultureInfo.InvariantCulture);

        // Negative because refunds leave the till. For example, queued shop refunds of 90.00 and
        // 40.00 give -130.00.
        double shopBalanceDelta = -PendingRollbacks
            .Where(p => p.CountedTowardShopBalance)
            .Sum(p => p.AmountReturned);

        bool adjustCustomer = HasCustomer && PendingRollbacks.Any(p => p.CountedTowardCustomerBalance);
        // Money is flagged when any line carries a refund or either counting flag, even if its
        // refund is zero.
        bool anyMoney = PendingRollbacks.Any(p => p.AmountReturned > 0.0001 || p.CountedTowardShopBalance || p.CountedTowardCustomerBalance);

        // Derived again from the stored balance rather than the running one. For example, 500.00
        // with customer refunds of 90.00 and 40.00 gives 370.00.
        double customerNew = adjustCustomer
            ? originalCustomerBalance - PendingRollbacks
                .Where(p => p.CountedTowardCustomerBalance)
                .Sum(p => p.AmountReturned)
            : customerNewBalance;

        var request = new SalesCancelRequest
        {
            SalesId = BillSummary.SalesId,
            RollbackDate = rollbackDateString,
            UserName = appState.CurrentUserName,
            ReturnMoney = anyMoney,
            AdjustWithCustomerBalance = adjustCustomer,
            CustomerNewBalance = customerNew,
            ShopBalanceDelta = shopBalanceDelta,
            Lines = PendingRollbacks.Select(p => new SalesCancelLineRequest
            {
                ItemId = p.ItemId,
                QtyReturned = p.QtyReturned,
                QtyUpdatedToStock = p.QtyUpdatedToStock,
                QtyReplaced = p.QtyReplaced,
                TotalAmount = p.TotalAmount,
                AmountReturned = p.AmountReturned,
                Deduction = p.Deduction,
                CauseOfReturn = string.IsNullOrWhiteSpace(p.CauseOfReturn) ? CancelReason.Trim() : p.CauseOfReturn
            }).ToList()
        };

        // Busy disables Roll Back, Save, Find and Clear until the finally block, including on
        // early return.
        IsBusy = true;
        try
        {
            var result = billingBll.CancelSales(request);
            if (!result.Success)
            {
                SetStatus(result.ErrorMessage ?? "Failed to save cancellation.", true);
                return;
            }

            // Re-applying the saved invoice clears the queue and reloads lines and balance. If the
            // summary cannot be read, the previous state stays on screen.
            var updated = billingBll.GetSalesBillSummary(result.SalesId, out _);
            if (updated != null)
                ApplyLoadedInvoice(updated);

            SetStatus($"Invoice {result.SalesId} cancellation saved (Windows Sales Details logic).", false);
        }
        finally
        {
            IsBusy = false;
        }
    }

    private void ClearLineEditors()
    {
        // Backing fields are cleared directly to avoid setter recalculation. Each field is then
        // notified explicitly.
        qtyReturnedText = "0";
        qtyUpdatedText = "0";
        qtyReplacedText = "0";
        deductionText = "0.00";
        amountReturnedText = "0.00";
        amountWithoutDeduction = 0;

        OnPropertyChanged(nameof(QtyReturnedText));
        OnPropertyChanged(nameof(QtyUpdatedText));
        OnPropertyChanged(nameof(QtyReplacedText));
        OnPropertyChanged(nameof(DeductionText));
        OnPropertyChanged(nameof(AmountReturnedText));
        OnPropertyChanged(nameof(AmountWithoutDeductionText));
    }

    private void RefreshBillLineDisplay(SalesBillLineDetail line)
    {
        var idx = BillLines.IndexOf(line);
        if (idx < 0) return;
        // Removing and reinserting the same instance at its index raises collection changes. This
        // makes a bound list redraw the row with its updated quantities.
        BillLines.RemoveAt(idx);
        BillLines.Insert(idx, line);
    }

    private void ClearForm()
    {
        IsFindInvoiceOpen = false;
        // The filter field is reset without its setter, so no browse query runs while clearing.
        findInvoiceFilter = "";
        OnPropertyChanged(nameof(FindInvoiceFilter));
        FindInvoiceResults.Clear();
        OnPropertyChanged(nameof(HasFindInvoiceResults));
        CancelReason = "";
        ReturnMoney = true;
        AdjustWithBalance = false;
        DeductionIsPercent = false;
        // The empty text is written with the clear allowed, and ClearLoadedInvoice then runs once
        // more explicitly.
        SetInvoiceSearchText("", clearLoaded: true);
        ClearLoadedInvoice();
        SetStatus("Cleared.", false);
        RefreshCommands();
    }

    private void ClearLoadedInvoice()
    {
        // Setting the summary to null also raises the customer and header notifications through
        // its setter.
        BillSummary = null;
        SelectedLine = null;
        BillLines.Clear();
        PendingRollbacks.Clear();
        SearchResults.Clear();
        OnPropertyChanged(nameof(HasSearchResults));
        OnPropertyChanged(nameof(HasBillLines));
        OnPropertyChanged(nameof(HasPendingRollbacks));
        ClearLineEditors();
    }

    private void SetInvoiceSearchText(string value, bool clearLoaded)
    {
        // clearLoaded false raises the suppress flag for this one assignment. The finally block
        // lowers it even if the setter throws.
        suppressInvoiceSearchClear = !clearLoaded;
        try
        {
            InvoiceSearchText = value;
        }
        finally
        {
            suppressInvoiceSearchClear = false;
        }
    }

    private void RefreshCommands()
    {
        (RollBackCommand as Command)?.ChangeCanExecute();
        (SaveCancelCommand as Command)?.ChangeCanExecute();
        (ClearPendingCommand as Command)?.ChangeCanExecute();
        (OpenFindInvoiceCommand as Command)?.ChangeCanExecute();
        (ClearCommand as Command)?.ChangeCanExecute();
        // These two are computed properties with no setter. They are announced here so bindings to
        // them update together with the commands.
        OnPropertyChanged(nameof(CanRollBack));
        OnPropertyChanged(nameof(CanSave));
    }

    private void SetStatus(string message, bool isError)
    {
        StatusMessage = message;
        StatusIsError = isError;
    }

    private static double ParseQty(string? text)
    {
        // Invariant parsing comes first so internally formatted text such as "90.00" reads
        // exactly. Text it rejects, such as "2,5" under a comma-decimal culture, is retried with
        // the current culture. Anything still unparsable becomes 0.
        if (!double.TryParse(text?.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var value))
        {
            if (!double.TryParse(text?.Trim(), NumberStyles.Any, CultureInfo.CurrentCulture, out value))
                return 0;
        }

        return value;
    }

    /// <summary>
    /// Amounts share the quantity parsing and its zero fallback.
    /// </summary>
    private static double ParseAmount(string? text) => ParseQty(text);

    private static string FormatQty(double value)
    {
        // Whole values print without decimals and others to at most three places. For example, 3.0
        // gives "3", 0.25 gives "0.25" and 0.3333 gives "0.333".
        if (value == Math.Floor(value))
            return ((int)value).ToString(CultureInfo.InvariantCulture);
        return value.ToString("0.###", CultureInfo.InvariantCulture);
    }

}
