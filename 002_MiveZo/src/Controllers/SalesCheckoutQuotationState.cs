/*
 * Turns a saved quotation into a sales bill. A quotation is loaded by a typed id or picked from a
 * browse list, and its lines and header values are copied into the inherited invoice editor. The
 * result is then saved through the billing layer as a sales document. Totals, customer selection,
 * status and numbering come from BillingCheckoutStateBase, and the overrides make numbering use
 * the invoice prefix and skip refreshing it while a quotation is loaded. loadedQuotationId is the
 * shared state that gates saving, and it is cleared whenever a new document begins.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows.Input;
using MiveZo.BLL.Billing;
using MiveZo.BLL.Customers;
using MiveZo.BLL.Products;
using MiveZo.BLL.Settings;
using MiveZo.Services;
using MiveZo.DS;
using MiveZo.DS.Entities;

namespace MiveZo.Controllers;

public sealed class SalesCheckoutQuotationState : BillingCheckoutStateBase
{
   private readonly QuotationBLL quotationBll;
   private string quotationSearchText = string.Empty;
   private bool isFindQuotationOpen;
   private string findQuotationFilter = string.Empty;
   /// <summary>
   /// Id of the quotation currently applied to the editor. Null or blank means none, which blocks
   /// saving and lets the document number refresh from settings.
   /// </summary>
   private string? loadedQuotationId;

   public SalesCheckoutQuotationState(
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
      FindQuotationResults = [];
      // The command passes no id, so LoadQuotation falls back to QuotationSearchText. It is
      // disabled while busy or while the search box is blank.
      LoadQuotationCommand = new Command(() => LoadQuotation(), () => !IsBusy && !string.IsNullOrWhiteSpace(QuotationSearchText));
      OpenFindQuotationCommand = new Command(OpenFindQuotation, () => !IsBusy);
      CloseFindQuotationCommand = new Command(CloseFindQuotation);
      SelectFindQuotationCommand = new Command<QuotationSummary>(SelectFindQuotation);
      // Listens to its own change notifications so that IsBusy changes re-query the commands'
      // CanExecute, which Command does not do by itself.
      this.PropertyChanged += OnQuotationPropertyChanged;
   }

   public ObservableCollection<QuotationSummary> FindQuotationResults { get; }

   public string QuotationSearchText
   {
      get => quotationSearchText;
      set
      {
         if (!Set(ref quotationSearchText, value))
         {
            return;
         }

         (LoadQuotationCommand as Command)?.ChangeCanExecute();
      }
   }

   public bool IsFindQuotationOpen
   {
      get => isFindQuotationOpen;
      private set => Set(ref isFindQuotationOpen, value);
   }

   public string FindQuotationFilter
   {
      get => findQuotationFilter;
      set
      {
         if (!Set(ref findQuotationFilter, value))
         {
            return;
         }

         // Each accepted filter change re-runs the browse query at once.
         LoadFindQuotationResults();
      }
   }

   public bool HasFindQuotationResults => FindQuotationResults.Count > 0;

   public bool HasLoadedQuotation => !string.IsNullOrWhiteSpace(loadedQuotationId);

   public string LoadedQuotationSummary => HasLoadedQuotation ? $"Loaded quotation: {loadedQuotationId}" : string.Empty;

   public ICommand LoadQuotationCommand { get; }
   public ICommand OpenFindQuotationCommand { get; }
   public ICommand CloseFindQuotationCommand { get; }
   public ICommand SelectFindQuotationCommand { get; }

   /// <summary>
   /// Cess is offered as a separate option whenever either the GST breakdown or VAT tax is shown.
   /// </summary>
   public override bool ShowIncludeCessOption => ShowGstBreakdown || ShowVatTax;

   protected override bool SeparateCessFromGst => ShowGstBreakdown || ShowVatTax;

   public Task InitializeAsync() => EnsureBillingReadyAsync();

   protected override string ReadyStatusMessage =>
       "Enter a quotation number, tap Load, or use Find to browse quotations.";

   /// <summary>
   /// Keeps the number generated for the loaded quotation's bill from being overwritten by a
   /// settings reload.
   /// </summary>
   protected override bool CanRefreshDocumentNumberFromSettings() =>
       base.CanRefreshDocumentNumberFromSettings() && !HasLoadedQuotation;

   protected override void OnSettingsLoaded(AppSettings settings)
   {
      // Sales numbering uses the invoice prefix; BeginNewDocument passes it to
      // GenerateNextSalesId.
      documentPrefix = settings.InvoicePrefix;
   }

   protected override void BeginNewDocument()
   {
      // Clears the shell first, then drops the loaded quotation and notifies the UI, and only then
      // draws a fresh sales id so the new document starts unlinked.
      ClearDocumentShell();
      loadedQuotationId = null;
      OnPropertyChanged(nameof(HasLoadedQuotation));
      OnPropertyChanged(nameof(LoadedQuotationSummary));
      InvoiceNo = billingBll.GenerateNextSalesId(documentPrefix);
   }

   private void OpenFindQuotation()
   {
      if (!database.IsReady)
      {
         SetStatus("Database not ready.", true);
         return;
      }

      // Writes the backing field rather than the property, because the setter would run a query of
      // its own; the single query happens below after the panel opens.
      findQuotationFilter = string.Empty;
      OnPropertyChanged(nameof(FindQuotationFilter));
      IsFindQuotationOpen = true;
      LoadFindQuotationResults();
   }

   private void CloseFindQuotation() => IsFindQuotationOpen = false;

   private void LoadFindQuotationResults()
   {
      // Clears before the readiness check, so old results disappear even when no query can run.
      FindQuotationResults.Clear();
      if (!database.IsReady)
      {
         return;
      }

      // Returns at most 50 summaries matching the filter; a non-blank error means the list is not
      // shown.
      var summaries = quotationBll.ListQuotationsForBrowse(findQuotationFilter, maxResults: 50, out var error);
      if (!string.IsNullOrWhiteSpace(error))
      {
         SetStatus(error, true);
         OnPropertyChanged(nameof(HasFindQuotationResults));
         return;
      }

      foreach (var summary in summaries)
      {
         FindQuotationResults.Add(summary);
      }

      OnPropertyChanged(nameof(HasFindQuotationResults));
   }

   private void SelectFindQuotation(QuotationSummary? summary)
   {
      if (summary == null)
      {
         return;
      }

      IsFindQuotationOpen = false;
      // Mirrors the chosen id into the search box, then loads by the explicit id rather than
      // relying on the box.
      QuotationSearchText = summary.QuotationId;
      LoadQuotation(summary.QuotationId);
   }

   public void LoadQuotationFromSearch(string quotationId)
   {
      QuotationSearchText = quotationId.Trim();
      // The search box shows the trimmed value, and the same trimmed id is what gets looked up.
      LoadQuotation(quotationId.Trim());
   }

   private void LoadQuotation(string? quotationId = null)
   {
      if (!database.IsReady)
      {
         SetStatus("Database not ready.", true);
         return;
      }

      // A blank argument falls back to the search box, e.g. LoadQuotation() from the command uses
      // whatever the user typed.
      var searchText = string.IsNullOrWhiteSpace(quotationId) ? QuotationSearchText : quotationId;
      var result = quotationBll.LoadQuotation(searchText);
      if (!result.Success || result.Header == null)
      {
         SetStatus(result.ErrorMessage ?? "Failed to load quotation.", true);
         return;
      }

      ApplyLoadedQuotation(result);
   }

   private void ApplyLoadedQuotation(LoadQuotationResult result)
   {
      var lines = new List<InvoiceItem>();
      foreach (var line in result.Lines)
      {
         // The product is looked up only to copy TrackQuantity; a missing product gives false.
         var product = productsBll.GetProduct(line.ItemId, out _);
         lines.Add(new InvoiceItem
         {
            ItemId = line.ItemId,
            ItemName = line.ItemName,
            Qty = (decimal)line.Quantity,
            Unit = line.Unit,
            Price = (decimal)line.Price,
            Discount = AllowDiscount ? (decimal)line.Discount : 0m,
            TaxPercent = (decimal)line.TaxRate,
            TaxType = 0,
            TrackQuantity = product?.TrackQuantity ?? false,
         });
      }

      ReplaceInvoiceLines(lines);
      loadedQuotationId = result.Header.QuotationId;
      QuotationSearchText = result.Header.QuotationId;

      // An unparsable or missing quotation date falls back to today.
      var loadedDate = TryParseInvoiceDate(result.Header.SalesDate);

      InvoiceDate = loadedDate ?? DateTime.Today;
      // Blank payment type or user name on the quotation keeps the editor's current values.
      PaymentType = string.IsNullOrWhiteSpace(result.Header.PayType) ? PaymentType : result.Header.PayType;
      SalesPerson = string.IsNullOrWhiteSpace(result.Header.UserName) ? SalesPerson : result.Header.UserName;

      if (!string.IsNullOrWhiteSpace(result.Header.CustomerId))
      {
         SelectCustomerById(result.Header.CustomerId);
      }
      else
      {
         ClearCustomer();
      }

      // Handling charge is copied only when allowed and positive, formatted with invariant
      // culture, e.g. 12.5 becomes "12.5"; otherwise "0".
      HandlingChargesText = AllowHandlingCharge && result.Header.HandlingCharges > 0
          ? result.Header.HandlingCharges.ToString(CultureInfo.InvariantCulture)
          : "0";
      // Cess inclusion is inferred from the quotation having any cess amount.
      IncludeCess = result.Header.CessAmount > 0;
      // Line tax percents are adjusted for GST before totals are recalculated, so the totals
      // reflect the adjusted rates.
      ApplyGstLineTaxPercents();
      RecalculateTotals();

      OnPropertyChanged(nameof(HasLoadedQuotation));
      OnPropertyChanged(nameof(LoadedQuotationSummary));
      SetStatus($"Quotation {result.Header.QuotationId} loaded. Complete checkout and save as sales.", false);
   }

   protected override void SaveCurrentDocument()
   {
      // Guards run in order: quotation loaded, database ready, at least one line; each failure
      // only sets a status.
      if (!HasLoadedQuotation)
      {
         SetStatus("Load a quotation before saving the sales bill.", true);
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

      // No customer or a blank placeholder customer yields an empty id, which skips the POS lookup
      // and uses a balance of 0.
      var customerId = SelectedCustomer is null || SelectedCustomer.IsBlank ? string.Empty : SelectedCustomer.Id;
      var customerPos = string.IsNullOrWhiteSpace(customerId)
          ? null
          : customersBll.GetCustomerPosInfo(customerId, out _);

      // Gross is computed before discounts, from quantity times price per line.
      var grossTotal = (double)InvoiceItems.Sum(item => item.Qty * item.Price);
      var discountTotal = (double)DiscountTotal;
      var netTotal = (double)SubTotal;
      var taxTotal = (double)TaxTotal;
      var grandTotal = (double)GrandTotal;
      // Discount percent is relative to gross, e.g. gross 200 with discount 20 gives 10; a zero
      // gross gives 0 to avoid dividing by zero.
      var discountPct = grossTotal > 0 ? discountTotal / grossTotal * 100.0 : 0;
      string? balanceError = null;
      var customerBalance = string.IsNullOrWhiteSpace(customerId) ? 0 : customersBll.GetCustomerBalance(customerId, out balanceError);
      // A failed balance lookup stops the save before anything is written.
      if (!string.IsNullOrWhiteSpace(balanceError))
      {
         SetStatus(balanceError, true);
         return;
      }

      var header = new SalesHeaderDraft
      {
         SalesId = InvoiceNo.Trim(),
         SalesDate = InvoiceDate.ToString(dateFormat, CultureInfo.InvariantCulture),
         CustomerId = customerId,
         GrossAmount = grossTotal,
         DiscountAmount = discountTotal,
         DiscountPercent = discountPct,
         NetAmount = netTotal,
         TaxAmount = taxTotal,
         GrandTotal = grandTotal,
         PayType = string.IsNullOrWhiteSpace(PaymentType) ? "Cash" : PaymentType,
         UserName = SalesPerson,
         CustomerState = customerPos?.CustomerState ?? string.Empty,
         CessAmount = (double)CessTotal,
         HandlingCharges = (double)HandlingChargesTotal,
         CustomerCurrentBalance = customerBalance,
         ReceiptType = SelectedReceiptType.ToLabel()
      };

      // Lines are built before IsBusy is set, so a failure there leaves the busy flag untouched.
      var lines = InvoiceItems.Select(BuildSalesLine).ToList();

      // Setting IsBusy disables Load and Find through OnQuotationPropertyChanged; the finally
      // block restores it even on the early return after a failed save.
      IsBusy = true;
      try
      {
         var billOptions = LoadBillPrintOptions();
         var result = billingBll.SaveBill(
            header,
            lines,
            appState.BillTaxMode,
            defaultCounter,
            billOptions.GeneralBillFormat,
            billOptions.VatBillFormat,
            billOptions.ReceiptType);

         if (!result.Success)
         {
            SetStatus(result.ErrorMessage ?? "Failed to save bill.", true);
            return;
         }

         // The message is built before the new document starts, so it still contains the loaded
         // quotation id that the reset then clears.
         CompleteSaveAndBeginNewDocument(
             $"Bill {result.SalesId} saved from quotation {loadedQuotationId}. You can print or share the receipt.");
      }
      finally
      {
         IsBusy = false;
      }
   }

   private void OnQuotationPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
   {
      if (e.PropertyName == nameof(IsBusy))
      {
         (LoadQuotationCommand as Command)?.ChangeCanExecute();
         (OpenFindQuotationCommand as Command)?.ChangeCanExecute();
      }
   }
}
