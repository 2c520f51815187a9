/*
 * Runs the POS sales checkout. It saves a new invoice or updates one loaded for edit, parks the
 * current cart as a quotation titled "HOLD BILL", and renders receipt PDFs from either the stored
 * bill or the unsaved draft. The invoice and quotation prefixes captured in OnSettingsLoaded feed
 * the generated invoice and hold-bill ids. The class listens to its own PropertyChanged events, so
 * changes to the selected customer, GrandTotal and InvoiceNo drive the cached customer balance,
 * the default amount paid and the Edit Invoice command state. The amount paid follows the grand
 * total until the user types a value, and a customer change, reset or invoice load clears that
 * override.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows.Input;
using Microsoft.Maui.Controls;
using MiveZo.BLL.Billing;
using MiveZo.BLL.Customers;
using MiveZo.BLL.Products;
using MiveZo.BLL.Reports;
using MiveZo.BLL.Settings;
using MiveZo.DS;
using MiveZo.DS.Entities;
using MiveZo.Services;

namespace MiveZo.Controllers;

/// <summary>
/// POS Sales tab — Save Bill, Hold Bill, Edit Invoice; amount paid; receipt PDF.
/// </summary>
public sealed class PosSalesCheckoutState : BillingCheckoutStateBase
{
    /// <summary>
    /// Quotation store, used here only to generate hold-bill ids and save held bills.
    /// </summary>
    private readonly QuotationBLL quotationBll;
    /// <summary>
    /// Cached stored balance of the selected customer (0 with none), refreshed on customer change
    /// and on reset and read by ProjectedCustomerBalance; SaveCurrentDocument re-reads the balance
    /// into its own local instead of using this field.
    /// </summary>
    private decimal customerBalance;
    /// <summary>
    /// Set once the user changes AmountPaidText, so SyncAmountPaidDefault stops overwriting their
    /// entry with the grand total.
    /// </summary>
    private bool amountPaidManuallyEdited;
    /// <summary>
    /// Quotation prefix from settings, passed to GenerateNextQuotationId when holding a bill.
    /// </summary>
    private string holdBillPrefix = string.Empty;

    public PosSalesCheckoutState(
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
        : base(appState, billingBll, productsBll, posTaxBll, customersBll, settingsBll, bootstrap, database, navigation, billActions, barcodeScanService)
    {
        this.quotationBll = quotationBll;
        // Whether Hold Bill is enabled is left to the base class's CanHoldBill.
        HoldBillCommand = new Command(HoldBill, () => CanHoldBill);
        // Edit Invoice needs an idle screen and a non-blank invoice number; OnThisPropertyChanged
        // re-queries this when InvoiceNo changes.
        EditInvoiceCommand = new Command(LoadInvoiceForEdit, () => !IsBusy && !string.IsNullOrWhiteSpace(InvoiceNo));
        // Self-subscription so customer, total and invoice-number changes drive the amount-paid
        // state and the command state below.
        PropertyChanged += OnThisPropertyChanged;
    }

    public override bool ShowHoldBillOption => true;

    public override ICommand HoldBillCommand { get; }

    public override bool ShowEditInvoiceButton => true;

    public override ICommand EditInvoiceCommand { get; }

    /// <summary>
    /// Computed from edit mode, so every place that flips IsSalesEditMode raises this property's
    /// change itself.
    /// </summary>
    public override string SaveBillButtonText => IsSalesEditMode ? "Update Bill" : "Save Bill";

    /// <summary>Show the CESS toggle whenever GST or VAT breakdown is visible.</summary>
    public override bool ShowIncludeCessOption => ShowGstBreakdown || ShowVatTax;

    /// <summary>Keep CESS separate from GST whenever GST or VAT breakdown is visible.</summary>
    protected override bool SeparateCessFromGst => ShowGstBreakdown || ShowVatTax;

    protected override string ReadyStatusMessage => "Ready for billing.";

    public override bool ShowAmountPaid => HasSelectedCustomer;

    public override bool ShowProjectedCustomerBalance => HasSelectedCustomer;

    public override string AmountPaidText
    {
        get => amountPaidText;
        set
        {
            // Set returns false for an unchanged value, so assigning the same text does not mark
            // the amount as manually edited.
            if (!Set(ref amountPaidText, value))
                return;

            amountPaidManuallyEdited = true;
            OnPropertyChanged(nameof(ProjectedCustomerBalance));
        }
    }

    /// <summary>
    /// Balance after this bill, for example stored balance 200, grand total 150 and paid 100 give
    /// 200 + 150 - 100 = 250.
    /// </summary>
    public override decimal ProjectedCustomerBalance =>
        customerBalance + GrandTotal - ParseDecimal(amountPaidText);

    protected override void OnSettingsLoaded(AppSettings settings)
    {
        // The invoice prefix goes into the base documentPrefix used for new sales ids, and the
        // quotation prefix is kept for hold bills.
        documentPrefix = settings.InvoicePrefix;
        holdBillPrefix = settings.QuotationPrefix;
    }

    protected override void BeginNewDocument()
    {
        // Edit mode is dropped before the shell is cleared so the next save creates a new bill
        // rather than updating the loaded one.
        IsSalesEditMode = false;
        OnPropertyChanged(nameof(SaveBillButtonText));
        ClearDocumentShell();
        InvoiceNo = billingBll.GenerateNextSalesId(documentPrefix);
    }

    private void LoadInvoiceForEdit()
    {
        if (!database.IsReady)
        {
            SetStatus("Database not ready.", true);
            return;
        }

        // The number typed into the invoice field is the key of the bill to load.
        var salesId = InvoiceNo.Trim();
        if (string.IsNullOrWhiteSpace(salesId))
        {
            SetStatus("Enter an invoice number.", true);
            return;
        }

        var result = billingBll.LoadSalesBillForEdit(salesId);
        // Both a success flag and a header are required before anything on screen is replaced.
        if (!result.Success || result.Header == null)
        {
            SetStatus(result.ErrorMessage ?? "Failed to load invoice.", true);
            return;
        }

        ApplyLoadedSalesBill(result);
    }

    private void ApplyLoadedSalesBill(LoadSalesBillResult result)
    {
        var items = new List<InvoiceItem>();
        foreach (var line in result.Lines)
        {
            // The current product record is read only to refresh TrackQuantity, and the stored
            // line's flag is used when the product is not found.
            var product = productsBll.GetProduct(line.ItemId, out _);
            // Stored double values become decimals, discounts are dropped when discounts are
            // disabled, and TaxType is reset to 0 for ApplyGstLineTaxPercents to reapply rates
            // later.
            items.Add(new InvoiceItem
            {
                ItemId = line.ItemId,
                ItemName = line.ItemName,
                Qty = (decimal)line.Quantity,
                Unit = line.Unit,
                Price = (decimal)line.Price,
                Discount = AllowDiscount ? (decimal)line.Discount : 0m,
                TaxPercent = (decimal)line.TaxRate,
                TaxType = 0,
                TrackQuantity = product?.TrackQuantity ?? line.TrackQuantity
            });
        }

        // Lines are replaced before the header fields so the customer and totals applied next work
        // on the loaded items.
        ReplaceInvoiceLines(items);

        var hdr = result.Header;
        InvoiceNo = hdr.SalesId;
        // A stored date that cannot be parsed falls back to today.
        InvoiceDate = TryParseInvoiceDate(hdr.SalesDate) ?? DateTime.Today;
        // Blank stored pay type or user name keep whatever is currently selected.
        PaymentType = string.IsNullOrWhiteSpace(hdr.PayType) ? PaymentType : hdr.PayType;
        SalesPerson = string.IsNullOrWhiteSpace(hdr.UserName) ? SalesPerson : hdr.UserName;
        // Passing the label through the enum and back turns the stored text into the label form
        // the screen uses.
        ReceiptType = hdr.ReceiptType.FromLabel().ToLabel();

        if (!string.IsNullOrWhiteSpace(hdr.CustomerId))
            SelectCustomerById(hdr.CustomerId);
        else
            ClearCustomer();

        // Handling charges come back, formatted in the invariant culture, only when they are
        // allowed and positive; otherwise the field shows "0".
        HandlingChargesText = AllowHandlingCharge && hdr.HandlingCharges > 0d
            ? hdr.HandlingCharges.ToString(CultureInfo.InvariantCulture)
            : "0";

        // CESS is switched on when the stored bill carried any CESS amount.
        IncludeCess = hdr.CessAmount > 0d;
        ShowDetailedTaxInfo = hdr.ReceiptType.FromLabel() == PosReceiptType.Detailed;
        IsSalesEditMode = true;
        // Clears the previous receipt, and resetting the manual flag lets the amount paid follow
        // the loaded bill's total again.
        ClearLastSavedReceipt();
        amountPaidManuallyEdited = false;
        OnPropertyChanged(nameof(SaveBillButtonText));
        // Line tax percents are reapplied before totals are recalculated so the totals use those
        // rates.
        ApplyGstLineTaxPercents();
        RecalculateTotals();
        SetStatus($"Invoice {hdr.SalesId} loaded for editing.", false);
    }

    protected override byte[] GenerateReceiptPdf(BillReceiptDraft draft)
    {
        // A bill already in the database is printed from its stored record, and an unsaved one
        // from a snapshot built out of the draft.
        var snapshot = billingBll.GetSalesReceipt(draft.DocumentNo, out _) ?? BuildUnsavedReceiptSnapshot(draft);
        var settings = settingsBll.Load(database.PosIniPath);
        // The currency symbol is set globally before the report is built so amounts format with
        // the configured symbol.
        CurrencyFormatter.SetSymbol(settings.CurrencySymbol);

        CustomerPosInfo? customer = string.IsNullOrWhiteSpace(snapshot.CustomerId)
            ? null
            : customersBll.GetCustomerPosInfo(snapshot.CustomerId, out _);

        // The receipt type stored with the bill wins, and the draft's type is used when the
        // snapshot has none.
        var receiptType = string.IsNullOrWhiteSpace(snapshot.ReceiptType)
            ? draft.ReceiptType
            : snapshot.ReceiptType.FromLabel();

        var report = PosReceiptReportBuilder.Build(
            snapshot,
            settings,
            appState.BillTaxMode,
            customer,
            billNoLabel: "Bill No",
            receiptType: receiptType,
            salesCategoryId: snapshot.SalesCategoryId,
            generalBillFormat: settings.GeneralBillFormat,
            vatBillFormat: settings.VatBillFormat);

        return ReportPdfGenerator.Generate(report);
    }

    /// <summary>
    /// Mirrors a stored receipt from the draft; gross is rebuilt as SubTotal + DiscountTotal, for
    /// example 90 + 10 = 100, and a General-mode draft flagged as GST resolves its sales category
    /// as Gst.
    /// </summary>
    private static PosReceiptSnapshot BuildUnsavedReceiptSnapshot(BillReceiptDraft draft) =>
        new()
        {
            DocumentNo = draft.DocumentNo,
            DocumentDate = draft.DocumentDate,
            DocumentTitle = draft.DocumentTitle,
            CustomerName = draft.CustomerName,
            CustomerPhone = draft.CustomerPhone,
            CustomerState = draft.CustomerState,
            PaymentType = draft.PaymentType,
            SalesPerson = draft.SalesPerson,
            ReceiptType = draft.ReceiptType.ToLabel(),
            GrossAmount = (double)(draft.SubTotal + draft.DiscountTotal),
            DiscountAmount = (double)draft.DiscountTotal,
            NetAmount = (double)draft.SubTotal,
            TaxAmount = (double)draft.TaxTotal,
            CessAmount = (double)draft.CessTotal,
            HandlingCharges = (double)draft.HandlingCharges,
            GrandTotal = (double)draft.GrandTotal,
            TaxTypeLabel = draft.TaxModeLabel,
            CgstAmount = (double)draft.Cgst,
            SgstAmount = (double)draft.Sgst,
            IgstAmount = (double)draft.Igst,
            VatAmount = (double)draft.VatTotal,
            SalesCategoryId = BillPrintLayout.ResolveSalesCategoryId(
                draft.TaxMode == BillTaxMode.General && draft.IsGstMode ? BillTaxMode.Gst : draft.TaxMode,
                draft.GeneralBillFormat,
                draft.VatBillFormat,
                draft.ReceiptType),
            Lines = draft.Lines
                .Select(line => new PosReceiptLineSnapshot
                {
                    ItemId = line.ItemId,
                    ItemName = line.ItemName,
                    HsnOrSac = line.HsnOrSac,
                    Quantity = (double)line.Qty,
                    Unit = line.Unit,
                    Price = (double)line.Price,
                    Discount = (double)line.Discount,
                    TaxRate = (double)line.TaxPercent,
                    TotalTax = (double)line.TaxAmount,
                    TotalPrice = (double)line.TaxableAmount
                })
                .ToList()
        };

    /// <summary>
    /// Checks run in order: database ready, at least one line, amount paid within total, customer
    /// balance readable; any failure sets an error status and saves nothing.
    /// </summary>
    protected override void SaveCurrentDocument()
    {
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

        // The blank placeholder customer counts as no customer and is stored as an empty id.
        var customerId = SelectedCustomer == null || SelectedCustomer.IsBlank ? "" : SelectedCustomer.Id;
        var customer = string.IsNullOrWhiteSpace(customerId)
            ? null
            : customersBll.GetCustomerPosInfo(customerId, out _);

        // Gross is quantity × price before discounts, and the percent is derived from it, for
        // example gross 200 with discount 20 gives 10%; zero gross yields 0 instead of dividing by
        // zero.
        var grossAmount = (double)InvoiceItems.Sum(i => i.Qty * i.Price);
        var discountAmount = (double)DiscountTotal;
        var netAmount = (double)SubTotal;
        var taxAmount = (double)TaxTotal;
        var grandTotal = (double)GrandTotal;
        var discountPercent = grossAmount > 0d
            ? discountAmount / grossAmount * 100d
            : 0d;

        // Without a customer the bill is treated as fully paid; with one the entered amount is
        // used, and the 0.0001 margin absorbs double rounding, so a total of 150 and paid
        // 150.00005 still passes.
        var amountPaid = HasSelectedCustomer ? (double)ParseDecimal(amountPaidText) : grandTotal;
        if (HasSelectedCustomer && amountPaid > grandTotal + 0.0001)
        {
            SetStatus("Amount paid cannot exceed grand total.", true);
            return;
        }

        string? balanceError = null;
        // The balance is re-read from the store at save time rather than taken from the cached
        // field, and a read error stops the save.
        var customerBalance = HasSelectedCustomer
            ? customersBll.GetCustomerBalance(customerId, out balanceError)
            : 0d;
        if (!string.IsNullOrWhiteSpace(balanceError))
        {
            SetStatus(balanceError, true);
            return;
        }

        // Pay type defaults to "Cash" when none is selected.
        var salesHeader = new SalesHeaderDraft
        {
            SalesId = InvoiceNo.Trim(),
            SalesDate = InvoiceDate.ToString(dateFormat, CultureInfo.InvariantCulture),
            CustomerId = customerId,
            GrossAmount = grossAmount,
            DiscountAmount = discountAmount,
            DiscountPercent = discountPercent,
            NetAmount = netAmount,
            TaxAmount = taxAmount,
            GrandTotal = grandTotal,
            PayType = string.IsNullOrWhiteSpace(PaymentType) ? "Cash" : PaymentType,
            UserName = SalesPerson,
            CustomerState = customer?.CustomerState ?? "",
            CessAmount = (double)CessTotal,
            HandlingCharges = (double)HandlingChargesTotal,
            AmountPaid = amountPaid,
            CustomerCurrentBalance = customerBalance,
            ReceiptType = SelectedReceiptType.ToLabel()
        };

        var lines = InvoiceItems.Select(BuildSalesLine).ToList();

        // Busy disables the Edit Invoice command, and the finally block clears it even on the
        // early return after a failed save.
        IsBusy = true;
        try
        {
            var (saveCompanyName, saveCompanyAddress, saveReceiptType) = LoadBillPrintOptions();
            SaveBillResult result;

            // Edit mode only decides between UpdateBill and SaveBill; both get the same header,
            // lines, tax mode, counter and print options.
            if (IsSalesEditMode)
            {
                result = billingBll.UpdateBill(
                    salesHeader,
                    lines,
                    appState.BillTaxMode,
                    defaultCounter,
                    saveCompanyName,
                    saveCompanyAddress,
                    saveReceiptType);
            }
            else
            {
                result = billingBll.SaveBill(
                    salesHeader,
                    lines,
                    appState.BillTaxMode,
                    defaultCounter,
                    saveCompanyName,
                    saveCompanyAddress,
                    saveReceiptType);
            }

            if (!result.Success)
            {
                SetStatus(result.ErrorMessage ?? (IsSalesEditMode ? "Failed to update bill." : "Failed to save bill."), true);
                return;
            }

            // IsSalesEditMode is read while the message is built, before the call that starts the
            // next document runs.
            CompleteSaveAndBeginNewDocument(IsSalesEditMode
                ? $"Bill {result.SalesId} updated. You can print or share the receipt."
                : $"Bill {result.SalesId} saved. You can print or share the receipt.");
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Reset keeps the selected customer's stored balance, or 0 with none, and leaves the
    /// visibility flags to be re-read.
    /// </summary>
    protected override void OnAmountPaidReset()
    {
        // Unlike the customer-change path, this does not refill the amount paid with the grand
        // total; SyncAmountPaidDefault fills it on the next customer or GrandTotal change.
        amountPaidManuallyEdited = false;
        customerBalance = HasSelectedCustomer
            ? (decimal)customersBll.GetCustomerBalance(SelectedCustomer.Id, out _)
            : 0m;
        OnPropertyChanged(nameof(ShowAmountPaid));
        OnPropertyChanged(nameof(ShowProjectedCustomerBalance));
    }

    /// <summary>
    /// Called when HasSelectedCustomer changes. It drops any manual amount, reloads the stored
    /// balance and refreshes the dependent bindings.
    /// </summary>
    private void OnCustomerPaymentContextChanged()
    {
        amountPaidManuallyEdited = false;
        customerBalance = HasSelectedCustomer
            ? (decimal)customersBll.GetCustomerBalance(SelectedCustomer.Id, out _)
            : 0m;
        OnPropertyChanged(nameof(ShowAmountPaid));
        OnPropertyChanged(nameof(ShowProjectedCustomerBalance));
        OnPropertyChanged(nameof(ProjectedCustomerBalance));
        // Refills the amount paid with the new grand total now that the manual flag is cleared.
        SyncAmountPaidDefault();
    }

    private void SyncAmountPaidDefault()
    {
        // Only a selected customer shows an amount paid, and a user-typed value is never
        // overwritten.
        if (!HasSelectedCustomer || amountPaidManuallyEdited)
            return;

        SetAmountPaidWithoutManualFlag(FormatEditableAmount(GrandTotal));
        OnPropertyChanged(nameof(ProjectedCustomerBalance));
    }

    /// <summary>
    /// Writes the backing field directly so the AmountPaidText setter does not mark this
    /// programmatic value as a manual edit.
    /// </summary>
    private void SetAmountPaidWithoutManualFlag(string value)
    {
        // An unchanged value raises no notification.
        if (amountPaidText == value)
            return;

        amountPaidText = value;
        OnPropertyChanged(nameof(AmountPaidText));
    }

    /// <summary>
    /// Stores the cart as a quotation under a new quotation id, using the same database, item and
    /// amount logic as saving a bill but without the amount-paid and balance checks.
    /// </summary>
    private void HoldBill()
    {
        if (!database.IsReady)
        {
            SetStatus("Database not ready.", true);
            return;
        }

        if (InvoiceItems.Count == 0)
        {
            SetStatus("Add at least one item before holding the bill.", true);
            return;
        }

        var customerId = SelectedCustomer == null || SelectedCustomer.IsBlank ? "" : SelectedCustomer.Id;
        CustomerPosInfo? customer = string.IsNullOrWhiteSpace(customerId)
            ? null
            : customersBll.GetCustomerPosInfo(customerId, out _);

        var grossAmount = (double)InvoiceItems.Sum(i => i.Qty * i.Price);
        var discountAmount = (double)DiscountTotal;
        var netAmount = (double)SubTotal;
        var taxAmount = (double)TaxTotal;
        var grandTotal = (double)GrandTotal;
        var discountPercent = grossAmount > 0d ? discountAmount / grossAmount * 100d : 0d;
        // The quotation id is generated before the save, so it carries the hold-bill prefix from
        // settings.
        var quotationId = quotationBll.GenerateNextQuotationId(holdBillPrefix);

        var header = new QuotationHeaderDraft
        {
            QuotationId = quotationId,
            SalesDate = InvoiceDate.ToString(dateFormat, CultureInfo.InvariantCulture),
            CustomerId = customerId,
            GrossAmount = grossAmount,
            DiscountAmount = discountAmount,
            DiscountPercent = discountPercent,
            NetAmount = netAmount,
            TaxAmount = taxAmount,
            GrandTotal = grandTotal,
            PayType = string.IsNullOrWhiteSpace(PaymentType) ? "Cash" : PaymentType,
            UserName = SalesPerson,
            CustomerState = customer?.CustomerState ?? "",
            CessAmount = (double)CessTotal,
            HandlingCharges = (double)HandlingChargesTotal,
            QuotationTitle = "HOLD BILL",
            ReceiptType = SelectedReceiptType.ToLabel()
        };

        // Hold lines carry no category and zero per-line CESS; the CESS total travels on the
        // header.
        var lines = InvoiceItems.Select(item => new QuotationLineDraft
        {
            ItemId = item.ItemId,
            ItemName = item.ItemName,
            CategoryName = "",
            Price = (double)item.Price,
            Quantity = (double)item.Qty,
            Unit = item.Unit,
            TotalPrice = (double)item.Amount,
            TaxRate = (double)item.TaxPercent,
            TotalTax = (double)item.TaxAmount,
            Discount = (double)item.Discount,
            CessAmount = 0
        }).ToList();

        IsBusy = true;
        try
        {
            var (holdCompanyName, holdCompanyAddress, holdReceiptType) = LoadBillPrintOptions();
            var result = quotationBll.SaveHoldBill(
                header,
                lines,
                appState.BillTaxMode,
                defaultCounter,
                holdCompanyName,
                holdCompanyAddress,
                holdReceiptType);
            if (!result.Success)
            {
                SetStatus(result.ErrorMessage ?? "Failed to hold bill.", true);
                return;
            }

            // On success the cart is cleared and a new invoice number is generated, as after a
            // normal save.
            BeginNewDocument();
            SetStatus($"Bill held as {result.QuotationId}. Retrieve it from Billing → Retrieve Hold Bill.", false);
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Routes each own property change to its dependent update: customer changes reset payment
    /// state, total changes refill the default amount paid, and invoice-number changes re-query
    /// Edit Invoice.
    /// </summary>
    private void OnThisPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(HasSelectedCustomer))
        {
            OnCustomerPaymentContextChanged();
        }
        else if (e.PropertyName == nameof(GrandTotal))
        {
            SyncAmountPaidDefault();
        }
        else if (e.PropertyName == nameof(InvoiceNo))
        {
            (EditInvoiceCommand as Command)?.ChangeCanExecute();
        }
    }
}
