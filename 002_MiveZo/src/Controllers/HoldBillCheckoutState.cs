/*
 * Turns a held bill, stored as a quotation of kind "HOLD_BILL", into a saved sales bill. The user
 * types an id or picks one from the find panel. LoadHoldBill fetches the quotation, and
 * ApplyLoadedHoldBill copies its lines and header into the invoice state inherited from the base
 * class, then recalculates. SaveCurrentDocument builds sales drafts from the current totals and
 * saves them through billingBll; only on success is the held bill deleted and a new document
 * begun. loadedHoldBillId is the shared state: it gates saving, suppresses refreshing the document
 * number from settings, and BeginNewDocument clears it.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Text.Json;
using System.Windows.Input;
using MiveZo.BLL.Billing;
using MiveZo.BLL.Customers;
using MiveZo.BLL.Products;
using MiveZo.BLL.Settings;
using MiveZo.DS;
using MiveZo.DS.Entities;
using MiveZo.Services;

namespace MiveZo.Controllers;

public sealed class HoldBillCheckoutState : BillingCheckoutStateBase
{
    /// <summary>
    /// Used to list, load and delete held bills.
    /// </summary>
    private readonly QuotationBLL quotationBll;
    /// <summary>
    /// Id of the held bill whose contents are currently applied, or null when none is.
    /// HasLoadedHoldBill and LoadedHoldBillSummary are computed from it, so every write must be
    /// followed by raising both.
    /// </summary>
    private string? loadedHoldBillId;
    /// <summary>
    /// Backing field kept separate so OpenFindHoldBill can reset the filter without the setter
    /// triggering an extra list query.
    /// </summary>
    private string findHoldBillFilter = "";

    public HoldBillCheckoutState(
        AppState appState,
        BillingBLL billingBll,
        QuotationBLL quotationBll,
        ProductsBLL productsBll,
        PosTaxBLL posTaxBll,
        CustomersBLL customersBll,
        SettingsBLL settingsBll,
        IAppBootstrapService bootstrap,
        IDatabaseService database,
        INavigationService navigation,
        IBillActionService billActions,
        IBarcodeScanService barcodeScanService)
        : base(appState, billingBll, productsBll, posTaxBll, customersBll, settingsBll, bootstrap, database, navigation,
            billActions, barcodeScanService)
    {
        this.quotationBll = quotationBll;

        FindHoldBillResults = new ObservableCollection<QuotationSummary>();

        // Called with no id, so LoadHoldBill falls back to HoldBillSearchText; the command stays
        // disabled while busy or while the search box is blank.
        LoadHoldBillCommand = new Command(
            () => LoadHoldBill(),
            () => !IsBusy && !string.IsNullOrWhiteSpace(HoldBillSearchText));

        OpenFindHoldBillCommand = new Command(OpenFindHoldBill, () => !IsBusy);
        CloseFindHoldBillCommand = new Command(CloseFindHoldBill);
        SelectFindHoldBillCommand = new Command<QuotationSummary>(SelectFindHoldBill);

        // IsBusy lives in the base class, so this handler re-evaluates the two busy-dependent
        // commands whenever it changes; the close and select commands have no predicate and need
        // no refresh.
        PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(IsBusy))
            {
                (LoadHoldBillCommand as Command)?.ChangeCanExecute();
                (OpenFindHoldBillCommand as Command)?.ChangeCanExecute();
            }
        };
    }

    public ObservableCollection<QuotationSummary> FindHoldBillResults { get; }

    public string HoldBillSearchText
    {
        get;
        set
        {
            // Set returns false for an unchanged value, so the load command is only re-evaluated
            // on a real change.
            if (!Set(ref field, value)) return;
            (LoadHoldBillCommand as Command)?.ChangeCanExecute();
        }
    } = "";

    public bool IsFindHoldBillOpen { get; private set => Set(ref field, value); }

    public string FindHoldBillFilter
    {
        get => findHoldBillFilter;
        set
        {
            if (!Set(ref findHoldBillFilter, value)) return;
            // Each edit of the filter re-queries the held bills at once, with no debounce.
            LoadFindHoldBillResults();
        }
    }

    /// <summary>
    /// Computed from the collection, so it is raised by hand after every reload of
    /// FindHoldBillResults.
    /// </summary>
    public bool HasFindHoldBillResults => FindHoldBillResults.Count > 0;

    public bool HasLoadedHoldBill => !string.IsNullOrWhiteSpace(loadedHoldBillId);

    public string LoadedHoldBillSummary => HasLoadedHoldBill ? $"Loaded hold bill: {loadedHoldBillId}" : "";

    public ICommand LoadHoldBillCommand { get; }
    public ICommand OpenFindHoldBillCommand { get; }
    public ICommand CloseFindHoldBillCommand { get; }
    public ICommand SelectFindHoldBillCommand { get; }

    /// <summary>
    /// Cess is offered as a separate option whenever GST breakdown or VAT tax is shown, and the
    /// next member separates it from GST under the same condition.
    /// </summary>
    public override bool ShowIncludeCessOption => ShowGstBreakdown || ShowVatTax;

    protected override bool SeparateCessFromGst => ShowGstBreakdown || ShowVatTax;

    public Task InitializeAsync() => EnsureBillingReadyAsync();

    protected override string ReadyStatusMessage =>
        "Browse held bills, load one, then complete checkout and save as sales.";

    protected override bool CanRefreshDocumentNumberFromSettings()
    {
        // While a held bill is loaded, the document number is not refreshed from settings, on top
        // of whatever the base class requires.
        return base.CanRefreshDocumentNumberFromSettings() && !HasLoadedHoldBill;
    }

    protected override void OnSettingsLoaded(AppSettings settings)
    {
        // documentPrefix feeds GenerateNextSalesId in BeginNewDocument, so documents here take the
        // invoice prefix rather than a quotation prefix.
        documentPrefix = settings.InvoicePrefix;
    }

    protected override void BeginNewDocument()
    {
        // Forgets the loaded held bill and gives the new document the next sales id, so saving is
        // blocked until another held bill is loaded.
        ClearDocumentShell();
        loadedHoldBillId = null;
        OnPropertyChanged(nameof(HasLoadedHoldBill));
        OnPropertyChanged(nameof(LoadedHoldBillSummary));
        InvoiceNo = billingBll.GenerateNextSalesId(documentPrefix);
    }

    private void OpenFindHoldBill()
    {
        if (!database.IsReady)
        {
            SetStatus("Database not ready.", true);
            return;
        }

        // Writes the field and raises the change itself, so the list is queried once, by the
        // explicit call below, and not twice.
        findHoldBillFilter = "";
        OnPropertyChanged(nameof(FindHoldBillFilter));
        IsFindHoldBillOpen = true;
        LoadFindHoldBillResults();
    }

    private void CloseFindHoldBill() => IsFindHoldBillOpen = false;

    private void LoadFindHoldBillResults()
    {
        // Clearing first means a database that is not ready, or a failed query, leaves an empty
        // list rather than stale rows.
        FindHoldBillResults.Clear();
        if (!database.IsReady) return;

        // At most 50 held bills are listed for the current filter.
        IReadOnlyList<QuotationSummary> list = quotationBll.ListHoldBillsForBrowse(FindHoldBillFilter, 50, out string? error);
        if (!string.IsNullOrWhiteSpace(error))
        {
            SetStatus(error, true);
            OnPropertyChanged(nameof(HasFindHoldBillResults));
            return;
        }

        foreach (QuotationSummary summary in list)
            FindHoldBillResults.Add(summary);

        OnPropertyChanged(nameof(HasFindHoldBillResults));
    }

    private void SelectFindHoldBill(QuotationSummary? summary)
    {
        // A null selection is ignored; otherwise the panel closes, the id is mirrored into the
        // search box and that exact id is loaded.
        if (summary == null) return;
        IsFindHoldBillOpen = false;
        HoldBillSearchText = summary.QuotationId;
        LoadHoldBill(summary.QuotationId);
    }

    public void LoadHoldBillFromSearch(string holdBillId)
    {
        // The box shows the trimmed id, and the same trimmed id is what gets looked up.
        HoldBillSearchText = holdBillId.Trim();
        LoadHoldBill(holdBillId.Trim());
    }

    private void LoadHoldBill(string? holdBillId = null)
    {
        if (!database.IsReady)
        {
            SetStatus("Database not ready.", true);
            return;
        }

        // A blank argument means the command path, which uses the search box text as typed,
        // without trimming.
        string id = string.IsNullOrWhiteSpace(holdBillId) ? HoldBillSearchText : holdBillId;
        LoadQuotationResult result = quotationBll.LoadQuotation(id, "HOLD_BILL");
        // On failure nothing is applied, so a previously loaded held bill and its lines stay in
        // place; Header is also checked because ApplyLoadedHoldBill reads it.
        if (!result.Success || result.Header == null)
        {
            SetStatus(result.ErrorMessage ?? "Hold bill not found.", true);
            return;
        }

        ApplyLoadedHoldBill(result);
    }

    private void ApplyLoadedHoldBill(LoadQuotationResult result)
    {
        // Each quotation line becomes an invoice item, with values converted from double to
        // decimal. Discounts become 0 when discounts are not allowed, and TaxType is always 0.
        // TrackQuantity comes from the product record; a missing product, or a lookup error, which
        // is discarded, gives false.
        List<InvoiceItem> lines = new();
        foreach (QuotationLineDraft line in result.Lines)
        {
            StockItem? product = productsBll.GetProduct(line.ItemId, out _);
            lines.Add(new InvoiceItem
            {
                ItemId = line.ItemId,
                ItemName = line.ItemName,
                Qty = (decimal)line.Quantity,
                Unit = line.Unit,
                Price = (decimal)line.Price,
                Discount = AllowDiscount ? (decimal)line.Discount : 0,
                TaxPercent = (decimal)line.TaxRate,
                TaxType = 0,
                TrackQuantity = product?.TrackQuantity ?? false,
            });
        }

        ReplaceInvoiceLines(lines);
        loadedHoldBillId = result.Header.QuotationId;
        HoldBillSearchText = result.Header.QuotationId;

        // A sale date that fails to parse falls back to today.
        DateTime? saleDate = TryParseInvoiceDate(result.Header.SalesDate);
        InvoiceDate = saleDate ?? DateTime.Today;
        // A blank pay type or user name keeps whatever the screen already shows.
        PaymentType = string.IsNullOrWhiteSpace(result.Header.PayType) ? PaymentType : result.Header.PayType;
        SalesPerson = string.IsNullOrWhiteSpace(result.Header.UserName) ? SalesPerson : result.Header.UserName;

        // Without a customer id the customer is cleared, so one chosen earlier is not carried onto
        // this bill.
        if (!string.IsNullOrWhiteSpace(result.Header.CustomerId))
            SelectCustomerById(result.Header.CustomerId);
        else
            ClearCustomer();

        // Handling charges become invariant text, for example 25.5 gives "25.5"; zero, negative
        // amounts, or charges that are not allowed give "0".
        HandlingChargesText = AllowHandlingCharge && result.Header.HandlingCharges > 0
            ? result.Header.HandlingCharges.ToString(CultureInfo.InvariantCulture)
            : "0";
        IncludeCess = result.Header.CessAmount > 0;

        // Tax percents and totals are recomputed only after lines, customer, handling charges and
        // cess are all set, so the totals reflect every loaded value.
        ApplyGstLineTaxPercents();
        RecalculateTotals();

        OnPropertyChanged(nameof(HasLoadedHoldBill));
        OnPropertyChanged(nameof(LoadedHoldBillSummary));
        SetStatus($"Hold bill {result.Header.QuotationId} loaded. Complete checkout and save as sales.", false);
    }

    protected override void SaveCurrentDocument()
    {
        // Guards run in this order: a held bill must be loaded, the database must be ready, and
        // there must be at least one item.
        if (!HasLoadedHoldBill)
        {
            SetStatus("Load a hold bill before saving the sales bill.", true);
            return;
        }

        if (!database.IsReady)
        {
            SetStatus("Database not ready.", true);
            return;
        }

        if (InvoiceItems.Count == 0)
        {
            SetStatus("Add at least one item.", true);
            return;
        }

        // No customer, or the blank placeholder customer, gives an empty id and no POS info
        // lookup.
        string customerId = SelectedCustomer == null || SelectedCustomer.IsBlank ? "" : SelectedCustomer.Id;
        CustomerPosInfo? customerInfo = string.IsNullOrWhiteSpace(customerId)
            ? null
            : customersBll.GetCustomerPosInfo(customerId, out _);

        // Gross is quantity times price before discount, while the net value comes from SubTotal.
        // Example: gross 200 and discount 20 give a discount percent of 10; a gross of 0 gives 0
        // instead of dividing by zero.
        double subTotalValue = (double)InvoiceItems.Sum(i => i.Qty * i.Price);
        double discountValue = (double)DiscountTotal;
        double netValue = (double)SubTotal;
        double taxValue = (double)TaxTotal;
        double grandTotalValue = (double)GrandTotal;
        double discountPercent = subTotalValue > 0 ? (discountValue / subTotalValue) * 100.0 : 0.0;

        // A walk-in sale with no customer is treated as paid in full, at the grand total.
        double amountPaidValue = HasSelectedCustomer
            ? (double)ParseDecimal(amountPaidText)
            : grandTotalValue;

        // The 0.0001 margin absorbs double rounding: with a grand total of 100, a payment of
        // 100.00005 is accepted and 100.01 is rejected.
        if (HasSelectedCustomer && amountPaidValue > grandTotalValue + 0.0001)
        {
            SetStatus("Amount paid cannot exceed grand total.", true);
            return;
        }

        string? balanceError = null;
        // The balance is looked up only for a selected customer, and a lookup error aborts the
        // save.
        double customerBalanceValue = HasSelectedCustomer
            ? customersBll.GetCustomerBalance(customerId, out balanceError)
            : 0.0;
        if (!string.IsNullOrWhiteSpace(balanceError))
        {
            SetStatus(balanceError, true);
            return;
        }

        // The invoice number is trimmed, the date uses the base dateFormat in invariant culture,
        // and a blank payment type is saved as "Cash".
        SalesHeaderDraft header = new()
        {
            SalesId = InvoiceNo.Trim(),
            SalesDate = InvoiceDate.ToString(dateFormat, CultureInfo.InvariantCulture),
            CustomerId = customerId,
            GrossAmount = subTotalValue,
            DiscountAmount = discountValue,
            DiscountPercent = discountPercent,
            NetAmount = netValue,
            TaxAmount = taxValue,
            GrandTotal = grandTotalValue,
            PayType = string.IsNullOrWhiteSpace(PaymentType) ? "Cash" : PaymentType,
            UserName = SalesPerson,
            CustomerState = customerInfo?.CustomerState ?? "",
            CessAmount = (double)CessTotal,
            HandlingCharges = (double)HandlingChargesTotal,
            AmountPaid = amountPaidValue,
            CustomerCurrentBalance = customerBalanceValue,
            ReceiptType = SelectedReceiptType.ToLabel(),
        };

        List<SalesLineDraft> lines = InvoiceItems.Select(BuildSalesLine).ToList();

        // The id is captured before saving, so the delete and the final message use the held bill
        // this save started from; the earlier HasLoadedHoldBill guard makes it non-null.
        string holdBillIdToDelete = loadedHoldBillId!;
        // Busy disables the load and find commands during the save, and the finally block
        // re-enables them even if saving throws.
        IsBusy = true;
        try
        {
            (string generalBillFormat, string vatBillFormat, PosReceiptType receiptType) = LoadBillPrintOptions();
            SaveBillResult saveResult = billingBll.SaveBill(
                header,
                lines,
                appState.BillTaxMode,
                defaultCounter,
                generalBillFormat,
                vatBillFormat,
                receiptType);

            // On failure the held bill is neither deleted nor unloaded, so the save can be
            // retried.
            if (!saveResult.Success)
            {
                SetStatus(saveResult.ErrorMessage ?? "Failed to save bill.", true);
                return;
            }

            // The held bill is deleted only after the sales bill has saved, and the delete's
            // outcome is not checked.
            if (!string.IsNullOrWhiteSpace(holdBillIdToDelete))
                quotationBll.DeleteQuotation(holdBillIdToDelete);

            CompleteSaveAndBeginNewDocument(
                $"Bill {saveResult.SalesId} saved from hold bill {holdBillIdToDelete}. You can print or share the receipt.");
        }
        finally
        {
            IsBusy = false;
        }
    }
}
