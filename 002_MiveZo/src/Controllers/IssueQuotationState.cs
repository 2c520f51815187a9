/*
 * Drives the quotation variant of the billing checkout screen. It reuses the shared cart, totals
 * and customer handling, and replaces the labels, numbering prefix and save step. Settings loading
 * stores the quotation prefix, and BeginNewDocument later reads that prefix to generate the next
 * quotation number. Saving checks the database, the items and the customer in that order. It then
 * turns the decimal totals into a double-valued header and one line draft per cart item, and hands
 * them with the print options to QuotationBLL.SaveQuotation. On success it resets to a fresh
 * document.
 */
using System.Linq;
using MiveZo.BLL.Billing;
using MiveZo.BLL.Customers;
using MiveZo.BLL.Products;
using MiveZo.BLL.Settings;
using MiveZo.DS;
using MiveZo.DS.Entities;
using MiveZo.Services;

namespace MiveZo.Controllers;

public sealed class IssueQuotationState : BillingCheckoutStateBase
{
    private readonly QuotationBLL quotationBll;

    public IssueQuotationState(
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
        : base(
            appState,
            billingBll,
            productsBll,
            posTaxBll,
            customersBll,
            settingsBll,
            bootstrap,
            database,
            navigation,
            billActions,
            barcodeScanService)
    {
        this.quotationBll = quotationBll;
    }

    protected override string DocumentInfoLabel => "Quotation Info";
    public override string DocumentNumberFieldLabel => "Quotation No.";
    protected override string ReadyStatusMessage => "Ready to create quotation.";
    protected override string ReceiptDocumentTitle => "QUOTATION";

    /// <summary>
    /// A quotation can be saved only when the base checks pass and a customer is chosen, so the
    /// save action stays disabled for walk-in sales.
    /// </summary>
    protected override bool CanSaveDocument() => base.CanSaveDocument() && HasSelectedCustomer;

    /// <summary>
    /// Cess is offered as a separate option, and kept apart from GST, whenever either the GST
    /// breakdown or VAT tax is shown.
    /// </summary>
    public override bool ShowIncludeCessOption => ShowGstBreakdown || ShowVatTax;

    protected override bool SeparateCessFromGst => ShowGstBreakdown || ShowVatTax;

    protected override void OnSettingsLoaded(AppSettings settings)
    {
        documentPrefix = settings.QuotationPrefix;
    }

    public Task InitializeAsync() => EnsureBillingReadyAsync();

    protected override void BeginNewDocument()
    {
        // Clears the shell first and then draws the next number, using the prefix that
        // OnSettingsLoaded stored.
        ClearDocumentShell();
        InvoiceNo = quotationBll.GenerateNextQuotationId(documentPrefix);
    }

    protected override void SaveCurrentDocument()
    {
        // The guards run before IsBusy is set. A failed check only posts an error status and
        // leaves the cart as it is.
        if (!database.IsReady)
        {
            SetStatus("Database not ready.", isError: true);
            return;
        }

        if (InvoiceItems.Count == 0)
        {
            SetStatus("Add at least one item.", isError: true);
            return;
        }

        if (!HasSelectedCustomer)
        {
            SetStatus("Select a customer before saving the quotation.", isError: true);
            return;
        }

        var customerId = SelectedCustomer.Id;
        // A blank customer id skips the lookup. customerInfo is then null and CustomerState falls
        // back to an empty string; any lookup error text is discarded.
        CustomerPosInfo? customerInfo = string.IsNullOrWhiteSpace(customerId)
            ? null
            : customersBll.GetCustomerPosInfo(customerId, out _);

        // Gross is the pre-discount sum of Qty × Price over all items. For example, 2 × 50 plus 1
        // × 100 gives 200.
        var gross = (double)InvoiceItems.Sum(i => i.Qty * i.Price);
        var discount = (double)DiscountTotal;
        var net = (double)SubTotal;
        var handling = (double)HandlingChargesTotal;
        var tax = (double)TaxTotal;
        var grandTotal = (double)GrandTotal;
        // The percentage is derived from the amounts. With gross 200 and discount 20 it is 20 /
        // 200 × 100 = 10. A zero gross gives 0 instead of dividing by zero.
        var discPercent = gross > 0 ? discount / gross * 100.0 : 0d;
        var cess = (double)CessTotal;

        // A blank PaymentType is stored as "Cash". The title is fixed, and the date is formatted
        // with the invariant culture so the stored text does not depend on device locale.
        var header = new QuotationHeaderDraft
        {
            QuotationId = InvoiceNo.Trim(),
            SalesDate = InvoiceDate.ToString(dateFormat, System.Globalization.CultureInfo.InvariantCulture),
            CustomerId = customerId,
            GrossAmount = gross,
            DiscountAmount = discount,
            DiscountPercent = discPercent,
            NetAmount = net,
            TaxAmount = tax,
            GrandTotal = grandTotal,
            PayType = string.IsNullOrWhiteSpace(PaymentType) ? "Cash" : PaymentType,
            UserName = SalesPerson,
            CustomerState = customerInfo?.CustomerState ?? "",
            QuotationTitle = "QUOTATION",
            CessAmount = cess,
            HandlingCharges = handling,
            ReceiptType = SelectedReceiptType.ToLabel()
        };

        // Line drafts are built before the busy flag is set. Each one queries the item's tax rates
        // through BuildQuotationLine.
        var lines = InvoiceItems.Select(BuildQuotationLine).ToList();

        // The finally block clears IsBusy on every exit, including the early return on failure and
        // any exception from the save.
        IsBusy = true;

        try
        {
            var printSnap = LoadBillPrintOptions();
            var result = quotationBll.SaveQuotation(
                header,
                lines,
                appState.BillTaxMode,
                defaultCounter,
                documentType: "QUOTATION_TYPE",
                generalBillFormat: printSnap.GeneralBillFormat,
                vatBillFormat: printSnap.VatBillFormat,
                receiptType: printSnap.ReceiptType);

            // On failure the cart is kept so the user can retry. A generic message is shown when
            // the result carries none.
            if (!result.Success)
            {
                SetStatus(result.ErrorMessage ?? "Failed to save quotation.", isError: true);
                return;
            }

            CompleteSaveAndBeginNewDocument($"Quotation {result.QuotationId} saved. You can print or share it.");
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Maps one cart item to a line draft. It looks up the item's tax rates, discarding any error
    /// text, to compute its cess, and converts each decimal amount to double. The category is
    /// stored empty.
    /// </summary>
    private QuotationLineDraft BuildQuotationLine(InvoiceItem item)
    {
        var taxRates = posTaxBll.GetItemTaxRates(item.ItemId, out _);
        var lineCess = CalculateLineCessAmount(item, taxRates);
        return new QuotationLineDraft
        {
            ItemId = item.ItemId,
            ItemName = item.ItemName,
            CategoryName = "",
            Price = (double)item.Price,
            Quantity = (double)item.Qty,
            Unit = item.Unit,
            TotalPrice = (double)item.NetAmount,
            TaxRate = (double)item.TaxPercent,
            TotalTax = (double)item.TaxAmount,
            Discount = (double)item.Discount,
            CessAmount = lineCess
        };
    }
}
