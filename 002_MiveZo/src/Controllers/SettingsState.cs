/*
 * Holds the editable settings form, loading AppSettings through settingsBll from
 * database.PosIniPath into bindable properties and building a new AppSettings from them on save,
 * which is then handed to appState on the main thread. One visible tax ID field is backed by three
 * stored values that are swapped whenever the bill tax mode changes. Payment methods are edited as
 * a list and saved as comma text with the other settings, while GST rate slabs are written to
 * posTaxBll as soon as one is added or removed. Backup, restore, copy and old-data deletion run
 * through backupService and OldDataMaintenanceBLL off the UI thread. IsBusy gates the data
 * commands, and results come back through the status properties on the main thread.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using MiveZo.BLL.Settings;
using MiveZo.DS;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Storage;
using MiveZo.Services;

namespace MiveZo.Controllers;

/// <summary>Shared settings state, commands, and logic for mobile/desktop editors.</summary>
public sealed class SettingsState : NotifyBase
{
    /// <summary>
    /// Collaborators supplied by the constructor: database readiness, paths and errors come from
    /// database, settings file reads and writes from settingsBll, GST slab storage from posTaxBll,
    /// and backup, restore and copy from backupService.
    /// </summary>
    private readonly IDatabaseService database;
    private readonly IAppBootstrapService bootstrap;
    private readonly MiveZo.BLL.Settings.SettingsBLL settingsBll;
    private readonly MiveZo.BLL.Products.PosTaxBLL posTaxBll;
    private readonly IDatabaseBackupService backupService;
    private readonly IFolderPickerService folderPicker;
    private readonly AppState appState;
    /// <summary>
    /// Created in the constructor rather than passed in; every call into it from this class is made
    /// inside Task.Run so the delete and list queries stay off the UI thread.
    /// </summary>
    private readonly OldDataMaintenanceBLL oldDataBll;

    private string shopName = "";
    private string shopCity = "";
    private string shopAddress = "";
    private string shopEmail = "";
    private string shopPhone = "";
    /// <summary>
    /// shopLogo is the displayable image and shopLogoData is the trimmed base64 text that
    /// BuildSettings saves; SetShopLogo updates both together so they always describe the same
    /// logo.
    /// </summary>
    private ImageSource? shopLogo;
    private string shopLogoData = "";
    /// <summary>
    /// Kept as entered text; ParseOpeningBalance turns it into a number only when settings are
    /// built, and blank or unparsable text becomes 0.
    /// </summary>
    private string openingBalanceText = "";
    private string currencySymbol = "Rs.";
    private string selectedDateFormat = "dd/MM/yyyy";
    /// <summary>
    /// Comma-joined form of PaymentMethodOptions, rewritten by SyncPaymentMethodsCsv after every
    /// list change; this text, not the list, is what BuildSettings saves.
    /// </summary>
    private string paymentMethods = "";
    private string selectedPaymentMethod = "";
    private string newPaymentMethodText = "";
    private string selectedGstTaxPercent = "";
    private string newGstTaxPercentText = "";
    /// <summary>
    /// Working copy of the GST slabs with every SlabRate normalised to two decimals;
    /// GstTaxPercentOptions is rebuilt from it, and add or remove edits it before writing the whole
    /// list back through posTaxBll.
    /// </summary>
    private List<CGstRateSlab> gstRateSlabs = new();
    private bool bypassLogin = true;
    /// <summary>
    /// Kept as text so the entry can hold anything while typing; both save paths reject text that
    /// is not an integer, and 15 is also the fallback used by ParseTopListingNumber.
    /// </summary>
    private string topListingNumberText = 15.ToString();
    private string receiptFooterText = "Have a nice day";
    /// <summary>
    /// gstin, tinNo and cstNo each keep the tax identifier for one bill tax mode; the form shows
    /// only one at a time through ShopTaxId, so switching modes does not lose what was typed for
    /// another mode.
    /// </summary>
    private string gstin = "";
    private string shopUpiVpa = "";
    private string tinNo = "";
    private string cstNo = "";
    /// <summary>
    /// Value shown in the single tax ID field; CommitShopTaxIdForMode copies it back into whichever
    /// of gstin, tinNo or cstNo belongs to the mode it was typed under.
    /// </summary>
    private string shopTaxId = "";
    private string ssiNo = "";
    private string selectedState = "";
    private string website = "";
    private string mainCurrencyWord = "Rupees";
    private string subCurrencyWord = "Paise";
    /// <summary>
    /// Stored as a display label; CurrentBillTaxMode parses it on every read, so the label text
    /// decides the mode.
    /// </summary>
    private string selectedBillTaxMode = BillTaxMode.Gst.ToDisplayLabel();
    private string selectedGeneralBillFormat = "Show Total Tax On Bill";
    private string selectedVatBillFormat = "RETAILERS";
    /// <summary>
    /// Has no property for editing; ApplyToForm loads it and BuildSettings writes it back unchanged
    /// so a save keeps the stored counter.
    /// </summary>
    private string defaultCounter = "Counter1";
    private string invoicePrefix = "";
    private string quotationPrefix = "";
    private string purchasePrefix = "";
    private string serviceInvoicePrefix = "";
    private bool includeCustomerDetails = true;
    private bool allowDiscount = true;
    private bool allowHandlingCharge;
    private bool enablePurchaseTax;
    private string statusMessage = "";
    private bool statusIsError;
    private bool isBusy;
    private string lastSaveError = "";
    /// <summary>
    /// isLoadingFromDatabase and loadGate together stop LoadCoreAsync from running two loads over
    /// each other.
    /// </summary>
    private bool isLoadingFromDatabase;
    private readonly SemaphoreSlim loadGate = new(1, 1);
    private string latestBackupSummary = "No backups created yet.";
    private bool shopInformationExpanded;
    private bool posTaxModeExpanded;
    private bool prefixSettingsExpanded;
    private bool preferenceSettingsExpanded;
    private bool backupRestoreExpanded;
    private bool focusTaxSection;
    private bool focusDataMaintenanceSection;
    private bool deleteOldDataExpanded;
    /// <summary>
    /// These labels are also the mode keys: the Is...Mode and IsAdvanced...Mode properties compare
    /// the selected label with them ignoring case, so changing a label here changes both the text
    /// shown and what matches.
    /// </summary>
    private const string DeleteModeOldData = "Old Data";
    private const string DeleteModeDeletePurchaseData = "Delete Purchase Data";
    private const string DeleteModeAdvanced = "Advanced";
    private const string AdvancedScopeBillNo = "Bill No";
    private const string AdvancedScopeSpecifiedPeriod = "Specified Period";
    private string selectedDeleteOldDataMode = DeleteModeOldData;
    private DateTime deleteOldDataCutoffDate = DateTime.Today;
    private bool oldDataSelectAll;
    private bool oldDataDeleteTransactions;
    private bool oldDataDeleteSales;
    private bool oldDataDeleteMiscTransaction;
    /// <summary>
    /// Set while OldDataSelectAll pushes its value into the three individual flags, so their
    /// setters skip recomputing select-all during that push and the setter ignores writes back into
    /// itself.
    /// </summary>
    private bool updatingOldDataSelectAll;
    private bool purchaseSelectAll;
    private bool purchaseDeletePurchases;
    private bool purchaseDeleteCancelledPurchases;
    /// <summary>
    /// Same role as updatingOldDataSelectAll, for the two purchase flags and PurchaseSelectAll.
    /// </summary>
    private bool updatingPurchaseSelectAll;
    private string advancedReceiptType = "Sales";
    private string advancedScope = AdvancedScopeBillNo;
    private string advancedBillNo = "";
    /// <summary>
    /// The Advanced period filter starts at one month before today and ends today.
    /// </summary>
    private DateTime advancedFromDate = DateTime.Today.AddMonths(-1);
    private DateTime advancedToDate = DateTime.Today;
    private AdvancedInvoiceListItem? selectedAdvancedInvoice;
    /// <summary>
    /// Turns true after the first completed invoice list load, so ShowAdvancedNoData does not
    /// report an empty result before any query has run.
    /// </summary>
    private bool advancedInvoiceListLoaded;
    private string advancedDeleteStatusMessage = "";
    private bool advancedDeleteStatusIsError;

    /// <summary>
    /// Builds the option lists and commands only; no settings are read here, so the form shows its
    /// field defaults until LoadFromDatabaseAsync runs.
    /// </summary>
    public SettingsState(
        IDatabaseService database,
        IAppBootstrapService bootstrap,
        MiveZo.BLL.Settings.SettingsBLL settingsBll,
        MiveZo.BLL.Products.PosTaxBLL posTaxBll,
        IDatabaseBackupService backupService,
        IFolderPickerService folderPicker,
        AppState appState)
    {
        this.database = database;
        this.bootstrap = bootstrap;
        this.settingsBll = settingsBll;
        this.posTaxBll = posTaxBll;
        this.backupService = backupService;
        this.folderPicker = folderPicker;
        this.appState = appState;
        oldDataBll = new OldDataMaintenanceBLL();

        // ApplyToForm falls back to the first entry when a loaded date format is not one of these.
        DateFormats = new ObservableCollection<string>
        {
            "dd/MM/yyyy",
            "MM/dd/yyyy",
            "yyyy-MM-dd",
            "dd-MMM-yyyy"
        };

        BillTaxModes = new ObservableCollection<string>
        {
            BillTaxMode.Gst.ToDisplayLabel(),
            BillTaxMode.Vat.ToDisplayLabel(),
            BillTaxMode.General.ToDisplayLabel()
        };

        // The general bill format choices come from GeneralBillFormatOptions, which also converts
        // between these labels and the stored value in ApplyToForm and BuildSettings.
        GeneralBillFormats = new ObservableCollection<string>(GeneralBillFormatOptions.DisplayLabels);

        VatBillFormats = new ObservableCollection<string>
        {
            "RETAILERS",
            "DEALERS",
            "MANUFACTURES"
        };

        StateOptions = new ObservableCollection<string>();

        PaymentMethodOptions = new ObservableCollection<string>();
        GstTaxPercentOptions = new ObservableCollection<string>();
        DeleteOldDataModeOptions = new ObservableCollection<string>
        {
            DeleteModeOldData,
            DeleteModeDeletePurchaseData,
            DeleteModeAdvanced
        };
        AdvancedReceiptTypeOptions = new ObservableCollection<string>
        {
            "Sales",
            "Quotation",
            "Purchase"
        };
        AdvancedScopeOptions = new ObservableCollection<string>
        {
            AdvancedScopeBillNo,
            AdvancedScopeSpecifiedPeriod
        };

        // Each command that touches data or files is disabled while IsBusy is true; the IsBusy
        // setter calls RefreshCommands so buttons re-enable when the work ends.
        SaveCommand = new Command(async () => await SaveAsync(), () => !IsBusy);
        BackupCommand = new Command(async () => await BackupAsync(), () => !IsBusy);
        RestoreCommand = new Command(async () => await RestoreAsync(), () => !IsBusy);
        CopyDatabaseCommand = new Command(async () => await CopyDatabaseAsync(), () => !IsBusy);
        ReloadCommand = new Command(async () => await LoadFromDatabaseAsync(), () => !IsBusy);
        OpenSetupWizardCommand = new Command(() => appState.RequestSetupWizard(), () => !IsBusy);
        SelectShopLogoCommand = new Command(async () => await SelectShopLogoAsync(), () => !IsBusy);
        // Clear and the two remove commands add their own conditions; the state they depend on
        // (logo present, list size) calls ChangeCanExecute itself, because RefreshCommands only
        // runs when IsBusy flips.
        ClearShopLogoCommand = new Command(ClearShopLogo, () => !IsBusy && ShopLogo != null);
        AddPaymentMethodCommand = new Command(AddPaymentMethod, () => !IsBusy);
        // Removal is offered only with two or more entries, so removing through the UI keeps at
        // least one payment method.
        RemovePaymentMethodCommand = new Command(RemovePaymentMethod, () => !IsBusy && PaymentMethodOptions.Count > 1);
        AddGstTaxPercentCommand = new Command(AddGstTaxPercent, () => !IsBusy);
        RemoveGstTaxPercentCommand = new Command(RemoveGstTaxPercent, () => !IsBusy && GstTaxPercentOptions.Count > 1);

        // The toggle commands and SelectAdvancedInvoiceCommand carry no can-execute test, so
        // sections can be expanded and invoices selected while a save, backup or delete is
        // running.
        ToggleShopInformationCommand = new Command(() => ShopInformationExpanded = !ShopInformationExpanded);
        TogglePosTaxModeCommand = new Command(() => PosTaxModeExpanded = !PosTaxModeExpanded);
        TogglePrefixSettingsCommand = new Command(() => PrefixSettingsExpanded = !PrefixSettingsExpanded);
        TogglePreferenceSettingsCommand = new Command(() => PreferenceSettingsExpanded = !PreferenceSettingsExpanded);
        ToggleBackupRestoreCommand = new Command(() => BackupRestoreExpanded = !BackupRestoreExpanded);
        ToggleDeleteOldDataCommand = new Command(ToggleDeleteOldDataExpanded);
        ExecuteDeleteOldDataCommand = new Command(async () => await ExecuteDeleteOldDataAsync(), () => !IsBusy);
        DeleteSelectedAdvancedInvoiceCommand = new Command(async () => await DeleteSelectedAdvancedInvoiceAsync(), () => !IsBusy && SelectedAdvancedInvoice != null);
        SelectAdvancedInvoiceCommand = new Command<AdvancedInvoiceListItem>(SelectAdvancedInvoice);
        AdvancedInvoiceList = new ObservableCollection<AdvancedInvoiceListItem>();

        // Fills LatestBackupSummary immediately so the backup section shows the newest existing
        // file before any backup is taken in this session.
        RefreshBackupInfo();
    }

    public ObservableCollection<string> DateFormats { get; }
    public ObservableCollection<string> BillTaxModes { get; }
    public ObservableCollection<string> GeneralBillFormats { get; }
    public ObservableCollection<string> VatBillFormats { get; }
    public ObservableCollection<string> StateOptions { get; }

    /// <summary>Country is fixed to India for GST/VAT billing.</summary>
    public string Country => "India";

    /// <summary>
    /// These flags and labels are computed from SelectedBillTaxMode and raise no change events of
    /// their own; NotifyBillModeUiChanged raises them whenever the mode changes.
    /// </summary>
    public bool ShowGstBillFormat => CurrentBillTaxMode == BillTaxMode.Gst;

    public bool ShowGstOrVatBillFormat =>
        CurrentBillTaxMode is BillTaxMode.Vat or BillTaxMode.Gst;

    public bool ShowGeneralBillFormat => CurrentBillTaxMode == BillTaxMode.General;

    /// <summary>
    /// In General mode this reads "VAT format", but ShowGstOrVatBillFormat is false in that mode,
    /// so the sub-format section is not shown.
    /// </summary>
    public string BillSubFormatLabel =>
        CurrentBillTaxMode == BillTaxMode.Gst ? "GST format" : "VAT format";

    /// <summary>
    /// Any mode other than VAT or GST is labelled CST, matching CommitShopTaxIdForMode, which files
    /// the ID under cstNo for those modes.
    /// </summary>
    public string ShopTaxIdLabel =>
        CurrentBillTaxMode switch
        {
            BillTaxMode.Vat => "TIN",
            BillTaxMode.Gst => "GSTIN",
            _ => "CST"
        };

    private BillTaxMode CurrentBillTaxMode => ParseBillTaxMode(SelectedBillTaxMode);

    public string ShopName
    {
        get => shopName;
        set => Set(ref shopName, value);
    }

    public string ShopCity
    {
        get => shopCity;
        set => Set(ref shopCity, value);
    }

    public string ShopAddress
    {
        get => shopAddress;
        set => Set(ref shopAddress, value);
    }

    public string ShopEmail
    {
        get => shopEmail;
        set => Set(ref shopEmail, value);
    }

    public string ShopPhone
    {
        get => shopPhone;
        set => Set(ref shopPhone, value);
    }

    /// <summary>
    /// Only SetShopLogo assigns this; a real change also raises HasShopLogo and re-evaluates
    /// ClearShopLogoCommand, which is enabled only while a logo is present.
    /// </summary>
    public ImageSource? ShopLogo
    {
        get => shopLogo;
        private set
        {
            if (!Set(ref shopLogo, value))
            {
                return;
            }

            OnPropertyChanged(nameof(HasShopLogo));
            (ClearShopLogoCommand as Command)?.ChangeCanExecute();
        }
    }

    public bool HasShopLogo => ShopLogo != null;

    public string OpeningBalanceText
    {
        get => openingBalanceText;
        set => Set(ref openingBalanceText, value);
    }

    public string CurrencySymbol
    {
        get => currencySymbol;
        set => Set(ref currencySymbol, value);
    }

    public string SelectedDateFormat
    {
        get => selectedDateFormat;
        set => Set(ref selectedDateFormat, value);
    }

    public string PaymentMethods
    {
        get => paymentMethods;
        private set => Set(ref paymentMethods, value);
    }

    /// <summary>
    /// A null coming from a picker is stored as empty text; a real change re-evaluates
    /// RemovePaymentMethodCommand.
    /// </summary>
    public string SelectedPaymentMethod
    {
        get => selectedPaymentMethod;
        set
        {
            if (!Set(ref selectedPaymentMethod, value ?? ""))
            {
                return;
            }

            (RemovePaymentMethodCommand as Command)?.ChangeCanExecute();
        }
    }

    public string NewPaymentMethodText
    {
        get => newPaymentMethodText;
        set => Set(ref newPaymentMethodText, value ?? "");
    }

    /// <summary>
    /// A null from the picker becomes empty text; a real change re-evaluates
    /// RemoveGstTaxPercentCommand.
    /// </summary>
    public string SelectedGstTaxPercent
    {
        get => selectedGstTaxPercent;
        set
        {
            if (!Set(ref selectedGstTaxPercent, value ?? ""))
            {
                return;
            }

            (RemoveGstTaxPercentCommand as Command)?.ChangeCanExecute();
        }
    }

    public string NewGstTaxPercentText
    {
        get => newGstTaxPercentText;
        set => Set(ref newGstTaxPercentText, value ?? "");
    }

    public bool BypassLogin
    {
        get => bypassLogin;
        set => Set(ref bypassLogin, value);
    }

    public string TopListingNumberText
    {
        get => topListingNumberText;
        set => Set(ref topListingNumberText, value);
    }

    public string ReceiptFooterText
    {
        get => receiptFooterText;
        set => Set(ref receiptFooterText, value);
    }

    public string ShopTaxId
    {
        get => shopTaxId;
        set => Set(ref shopTaxId, value);
    }

    public string SsiNo
    {
        get => ssiNo;
        set => Set(ref ssiNo, value);
    }

    public string ShopUpiVpa
    {
        get => shopUpiVpa;
        set => Set(ref shopUpiVpa, value);
    }

    public string SelectedState
    {
        get => selectedState;
        set => Set(ref selectedState, value);
    }

    public string Website
    {
        get => website;
        set => Set(ref website, value);
    }

    public string MainCurrencyWord
    {
        get => mainCurrencyWord;
        set => Set(ref mainCurrencyWord, value);
    }

    public string SubCurrencyWord
    {
        get => subCurrencyWord;
        set => Set(ref subCurrencyWord, value);
    }

    public string SelectedBillTaxMode
    {
        get => selectedBillTaxMode;
        set
        {
            // The old mode must be read before the field changes, because CurrentBillTaxMode
            // parses the field; afterwards it would already report the new mode.
            var oldMode = CurrentBillTaxMode;
            if (!Set(ref selectedBillTaxMode, value))
            {
                return;
            }

            // The ID typed so far is filed under the old mode before ApplyShopTaxIdForCurrentMode
            // replaces the field with the new mode's stored value. Example: in GST mode with "ABC"
            // in the field, switching to VAT sets gstin to "ABC" and then shows tinNo.
            CommitShopTaxIdForMode(oldMode, ShopTaxId);
            NotifyBillModeUiChanged();
            ApplyShopTaxIdForCurrentMode();
            // The state list depends on the tax mode, so it is rebuilt. The chosen state is kept
            // when the new list holds it.
            ReloadStateOptions(preserveSelection: true);
        }
    }

    public string SelectedGeneralBillFormat
    {
        get => selectedGeneralBillFormat;
        set => Set(ref selectedGeneralBillFormat, value);
    }

    public string SelectedVatBillFormat
    {
        get => selectedVatBillFormat;
        set => Set(ref selectedVatBillFormat, value);
    }

    public string InvoicePrefix
    {
        get => invoicePrefix;
        set => Set(ref invoicePrefix, value);
    }

    public string QuotationPrefix
    {
        get => quotationPrefix;
        set => Set(ref quotationPrefix, value);
    }

    public string PurchasePrefix
    {
        get => purchasePrefix;
        set => Set(ref purchasePrefix, value);
    }

    public string ServiceInvoicePrefix
    {
        get => serviceInvoicePrefix;
        set => Set(ref serviceInvoicePrefix, value);
    }

    public bool IncludeCustomerDetails
    {
        get => includeCustomerDetails;
        set => Set(ref includeCustomerDetails, value);
    }

    public bool AllowDiscount
    {
        get => allowDiscount;
        set => Set(ref allowDiscount, value);
    }

    public bool AllowHandlingCharge
    {
        get => allowHandlingCharge;
        set => Set(ref allowHandlingCharge, value);
    }

    public bool EnablePurchaseTax
    {
        get => enablePurchaseTax;
        set => Set(ref enablePurchaseTax, value);
    }

    public string StatusMessage
    {
        get => statusMessage;
        private set => Set(ref statusMessage, value);
    }

    public bool StatusIsError
    {
        get => statusIsError;
        private set => Set(ref statusIsError, value);
    }

    /// <summary>
    /// Computed from StatusMessage; SetStatus raises it because the StatusMessage setter does not.
    /// </summary>
    public bool HasStatusMessage => !string.IsNullOrWhiteSpace(StatusMessage);

    /// <summary>
    /// Raised at the end of ReloadStateOptions, the only place the state list changes.
    /// </summary>
    public bool ShowNoStatesHint => StateOptions.Count == 0;

    /// <summary>
    /// Only a real change re-queries the commands, so setting the same value twice does no extra
    /// work.
    /// </summary>
    public bool IsBusy
    {
        get => isBusy;
        private set
        {
            if (Set(ref isBusy, value))
            {
                RefreshCommands();
            }
        }
    }

    /// <summary>
    /// Each section flag also raises its arrow-prefixed heading text, since the heading is computed
    /// from the flag; the four section properties below follow the same pattern.
    /// </summary>
    public bool ShopInformationExpanded
    {
        get => shopInformationExpanded;
        set
        {
            if (!Set(ref shopInformationExpanded, value))
            {
                return;
            }

            OnPropertyChanged(nameof(ShopInformationToggleText));
        }
    }

    public string ShopInformationToggleText =>
        ShopInformationExpanded ? "▼ Shop Information" : "▶ Shop Information";

    public bool PosTaxModeExpanded
    {
        get => posTaxModeExpanded;
        set
        {
            if (!Set(ref posTaxModeExpanded, value))
            {
                return;
            }

            OnPropertyChanged(nameof(PosTaxModeToggleText));
        }
    }

    public string PosTaxModeToggleText =>
        PosTaxModeExpanded ? "▼ POS & Tax Mode" : "▶ POS & Tax Mode";

    public bool PrefixSettingsExpanded
    {
        get => prefixSettingsExpanded;
        set
        {
            if (!Set(ref prefixSettingsExpanded, value))
            {
                return;
            }

            OnPropertyChanged(nameof(PrefixSettingsToggleText));
        }
    }

    public string PrefixSettingsToggleText =>
        PrefixSettingsExpanded ? "▼ Invoice & Other Prefix Settings" : "▶ Invoice & Other Prefix Settings";

    public bool PreferenceSettingsExpanded
    {
        get => preferenceSettingsExpanded;
        set
        {
            if (!Set(ref preferenceSettingsExpanded, value))
            {
                return;
            }

            OnPropertyChanged(nameof(PreferenceSettingsToggleText));
        }
    }

    public string PreferenceSettingsToggleText =>
        PreferenceSettingsExpanded ? "▼ Preference Settings" : "▶ Preference Settings";

    public bool BackupRestoreExpanded
    {
        get => backupRestoreExpanded;
        set
        {
            if (!Set(ref backupRestoreExpanded, value))
            {
                return;
            }

            OnPropertyChanged(nameof(BackupRestoreToggleText));
        }
    }

    public string BackupRestoreToggleText =>
        BackupRestoreExpanded ? "▼ Data Backup | Restore | Copy" : "▶ Data Backup | Restore | Copy";

    /// <summary>
    /// Read from AppDataPaths on every access, not cached.
    /// </summary>
    public string BackupLocation => AppDataPaths.GetBackupsDirectory();

    public string LatestBackupSummary
    {
        get => latestBackupSummary;
        private set => Set(ref latestBackupSummary, value);
    }

    /// <summary>
    /// Opening the section asks for an Advanced invoice list load; RequestAdvancedInvoiceListReload
    /// ignores the request unless Advanced mode is the selected delete mode.
    /// </summary>
    public bool DeleteOldDataExpanded
    {
        get => deleteOldDataExpanded;
        set
        {
            if (!Set(ref deleteOldDataExpanded, value))
            {
                return;
            }

            OnPropertyChanged(nameof(DeleteOldDataToggleText));
            if (value)
            {
                RequestAdvancedInvoiceListReload();
            }
        }
    }

    public string DeleteOldDataToggleText =>
        DeleteOldDataExpanded ? "▼ Delete Old Data" : "▶ Delete Old Data";

    /// <summary>
    /// A null selection falls back to the Old Data mode. Every property derived from the mode label
    /// is raised here since none raises itself, and switching into Advanced mode with the section
    /// open starts an invoice list load.
    /// </summary>
    public string SelectedDeleteOldDataMode
    {
        get => selectedDeleteOldDataMode;
        set
        {
            if (!Set(ref selectedDeleteOldDataMode, value ?? DeleteModeOldData))
            {
                return;
            }

            OnPropertyChanged(nameof(IsOldDataMode));
            OnPropertyChanged(nameof(IsDeletePurchaseDataMode));
            OnPropertyChanged(nameof(IsAdvancedMode));
            OnPropertyChanged(nameof(DeleteOldDataExecuteButtonText));
            OnPropertyChanged(nameof(ShowDeleteOldDataExecuteButton));
            RequestAdvancedInvoiceListReload();
        }
    }

    public bool IsOldDataMode =>
        string.Equals(SelectedDeleteOldDataMode, DeleteModeOldData, StringComparison.OrdinalIgnoreCase);

    public bool IsDeletePurchaseDataMode =>
        string.Equals(SelectedDeleteOldDataMode, DeleteModeDeletePurchaseData, StringComparison.OrdinalIgnoreCase);

    public bool IsAdvancedMode =>
        string.Equals(SelectedDeleteOldDataMode, DeleteModeAdvanced, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The time of day is dropped so the cutoff handed to the delete is always a whole date.
    /// </summary>
    public DateTime DeleteOldDataCutoffDate
    {
        get => deleteOldDataCutoffDate;
        set => Set(ref deleteOldDataCutoffDate, value.Date);
    }

    /// <summary>
    /// Setting select-all pushes the same value into the three flags under
    /// updatingOldDataSelectAll; the early return at the top ignores any write that arrives while
    /// that push is still in progress.
    /// </summary>
    public bool OldDataSelectAll
    {
        get => oldDataSelectAll;
        set
        {
            if (updatingOldDataSelectAll)
            {
                return;
            }

            if (!Set(ref oldDataSelectAll, value))
            {
                return;
            }

            updatingOldDataSelectAll = true;
            try
            {
                OldDataDeleteTransactions = value;
                OldDataDeleteSales = value;
                OldDataDeleteMiscTransaction = value;
            }
            finally
            {
                updatingOldDataSelectAll = false;
            }
        }
    }

    /// <summary>
    /// After a real change made directly rather than by select-all, select-all is recomputed as the
    /// AND of all three flags; the two setters below follow the same rule.
    /// </summary>
    public bool OldDataDeleteTransactions
    {
        get => oldDataDeleteTransactions;
        set
        {
            if (!Set(ref oldDataDeleteTransactions, value))
            {
                return;
            }

            if (updatingOldDataSelectAll)
            {
                return;
            }

            OldDataSelectAll = value && OldDataDeleteSales && OldDataDeleteMiscTransaction;
        }
    }

    public bool OldDataDeleteSales
    {
        get => oldDataDeleteSales;
        set
        {
            if (!Set(ref oldDataDeleteSales, value))
            {
                return;
            }

            if (updatingOldDataSelectAll)
            {
                return;
            }

            OldDataSelectAll = value && OldDataDeleteTransactions && OldDataDeleteMiscTransaction;
        }
    }

    public bool OldDataDeleteMiscTransaction
    {
        get => oldDataDeleteMiscTransaction;
        set
        {
            if (!Set(ref oldDataDeleteMiscTransaction, value))
            {
                return;
            }

            if (updatingOldDataSelectAll)
            {
                return;
            }

            OldDataSelectAll = value && OldDataDeleteTransactions && OldDataDeleteSales;
        }
    }

    /// <summary>
    /// Same scheme as OldDataSelectAll, driving the two purchase flags.
    /// </summary>
    public bool PurchaseSelectAll
    {
        get => purchaseSelectAll;
        set
        {
            if (updatingPurchaseSelectAll)
            {
                return;
            }

            if (!Set(ref purchaseSelectAll, value))
            {
                return;
            }

            updatingPurchaseSelectAll = true;
            try
            {
                PurchaseDeletePurchases = value;
                PurchaseDeleteCancelledPurchases = value;
            }
            finally
            {
                updatingPurchaseSelectAll = false;
            }
        }
    }

    /// <summary>
    /// After a direct change, purchase select-all is recomputed as the AND of the two purchase
    /// flags; the next setter mirrors this.
    /// </summary>
    public bool PurchaseDeletePurchases
    {
        get => purchaseDeletePurchases;
        set
        {
            if (!Set(ref purchaseDeletePurchases, value))
            {
                return;
            }

            if (updatingPurchaseSelectAll)
            {
                return;
            }

            PurchaseSelectAll = value && PurchaseDeleteCancelledPurchases;
        }
    }

    public bool PurchaseDeleteCancelledPurchases
    {
        get => purchaseDeleteCancelledPurchases;
        set
        {
            if (!Set(ref purchaseDeleteCancelledPurchases, value))
            {
                return;
            }

            if (updatingPurchaseSelectAll)
            {
                return;
            }

            PurchaseSelectAll = value && PurchaseDeletePurchases;
        }
    }

    /// <summary>
    /// A null falls back to Sales; any real change reloads the Advanced list when that list is
    /// visible.
    /// </summary>
    public string AdvancedReceiptType
    {
        get => advancedReceiptType;
        set
        {
            if (!Set(ref advancedReceiptType, value ?? "Sales"))
            {
                return;
            }

            RequestAdvancedInvoiceListReload();
        }
    }

    /// <summary>
    /// A null falls back to the Bill No scope; the two scope flags derived from the label are
    /// raised before the list is reloaded.
    /// </summary>
    public string AdvancedScope
    {
        get => advancedScope;
        set
        {
            if (!Set(ref advancedScope, value ?? AdvancedScopeBillNo))
            {
                return;
            }

            OnPropertyChanged(nameof(IsAdvancedBillNoMode));
            OnPropertyChanged(nameof(IsAdvancedSpecifiedPeriodMode));
            RequestAdvancedInvoiceListReload();
        }
    }

    /// <summary>
    /// Each change to the bill number starts a new background list query while Advanced mode is
    /// open, and a null is stored as empty text.
    /// </summary>
    public string AdvancedBillNo
    {
        get => advancedBillNo;
        set
        {
            if (!Set(ref advancedBillNo, value ?? ""))
            {
                return;
            }

            RequestAdvancedInvoiceListReload();
        }
    }

    /// <summary>
    /// Both period dates drop their time of day before comparison, so picking the same day again
    /// counts as no change and does not reload.
    /// </summary>
    public DateTime AdvancedFromDate
    {
        get => advancedFromDate;
        set
        {
            if (!Set(ref advancedFromDate, value.Date))
            {
                return;
            }

            RequestAdvancedInvoiceListReload();
        }
    }

    public DateTime AdvancedToDate
    {
        get => advancedToDate;
        set
        {
            if (!Set(ref advancedToDate, value.Date))
            {
                return;
            }

            RequestAdvancedInvoiceListReload();
        }
    }

    /// <summary>
    /// A real change re-evaluates DeleteSelectedAdvancedInvoiceCommand, which is enabled only while
    /// an invoice is selected.
    /// </summary>
    public AdvancedInvoiceListItem? SelectedAdvancedInvoice
    {
        get => selectedAdvancedInvoice;
        set
        {
            if (!Set(ref selectedAdvancedInvoice, value))
            {
                return;
            }

            (DeleteSelectedAdvancedInvoiceCommand as Command)?.ChangeCanExecute();
        }
    }

    /// <summary>
    /// True only in Advanced mode after at least one list load has finished with zero rows.
    /// </summary>
    public bool ShowAdvancedNoData =>
        IsAdvancedMode && advancedInvoiceListLoaded && AdvancedInvoiceList.Count == 0;

    /// <summary>
    /// A null is stored as empty text, and a real change raises HasAdvancedDeleteStatus, which is
    /// computed from this message.
    /// </summary>
    public string AdvancedDeleteStatusMessage
    {
        get => advancedDeleteStatusMessage;
        private set
        {
            if (!Set(ref advancedDeleteStatusMessage, value ?? ""))
            {
                return;
            }

            OnPropertyChanged(nameof(HasAdvancedDeleteStatus));
        }
    }

    public bool AdvancedDeleteStatusIsError
    {
        get => advancedDeleteStatusIsError;
        private set => Set(ref advancedDeleteStatusIsError, value);
    }

    public bool HasAdvancedDeleteStatus => !string.IsNullOrWhiteSpace(AdvancedDeleteStatusMessage);

    /// <summary>
    /// Advanced mode deletes through its own per-invoice command, so the shared execute button is
    /// hidden there.
    /// </summary>
    public bool ShowDeleteOldDataExecuteButton => !IsAdvancedMode;

    public bool IsAdvancedBillNoMode =>
        string.Equals(AdvancedScope, AdvancedScopeBillNo, StringComparison.OrdinalIgnoreCase);

    public bool IsAdvancedSpecifiedPeriodMode =>
        string.Equals(AdvancedScope, AdvancedScopeSpecifiedPeriod, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Old Data gives "Delete Old Data", purchase mode gives the purchase mode label itself, and
    /// any other mode gives "Delete Invoice Data".
    /// </summary>
    public string DeleteOldDataExecuteButtonText =>
        IsOldDataMode ? "Delete Old Data"
        : IsDeletePurchaseDataMode ? DeleteModeDeletePurchaseData
        : "Delete Invoice Data";

    public ObservableCollection<string> PaymentMethodOptions { get; }
    public ObservableCollection<string> GstTaxPercentOptions { get; }
    public ObservableCollection<string> DeleteOldDataModeOptions { get; }
    public ObservableCollection<string> AdvancedReceiptTypeOptions { get; }
    public ObservableCollection<string> AdvancedScopeOptions { get; }

    public ICommand SaveCommand { get; }
    public ICommand BackupCommand { get; }
    public ICommand RestoreCommand { get; }
    public ICommand CopyDatabaseCommand { get; }
    public ICommand ReloadCommand { get; }
    public ICommand OpenSetupWizardCommand { get; }
    public ICommand SelectShopLogoCommand { get; }
    public ICommand ClearShopLogoCommand { get; }
    public ICommand AddPaymentMethodCommand { get; }
    public ICommand RemovePaymentMethodCommand { get; }
    public ICommand AddGstTaxPercentCommand { get; }
    public ICommand RemoveGstTaxPercentCommand { get; }
    public ICommand ToggleShopInformationCommand { get; }
    public ICommand TogglePosTaxModeCommand { get; }
    public ICommand TogglePrefixSettingsCommand { get; }
    public ICommand TogglePreferenceSettingsCommand { get; }
    public ICommand ToggleBackupRestoreCommand { get; }
    public ICommand ToggleDeleteOldDataCommand { get; }
    public ICommand ExecuteDeleteOldDataCommand { get; }
    public ICommand DeleteSelectedAdvancedInvoiceCommand { get; }
    public ICommand SelectAdvancedInvoiceCommand { get; }
    public ObservableCollection<AdvancedInvoiceListItem> AdvancedInvoiceList { get; }

    /// <summary>
    /// Public entry point for loading; LoadCoreAsync decides whether a load already in progress
    /// turns this call into a no-op.
    /// </summary>
    public Task LoadFromDatabaseAsync() => LoadCoreAsync();

    public string LastSaveError => lastSaveError;

    /// <summary>Saves the current form without navigating or showing alerts (for page lifecycle).</summary>
    public async Task<bool> TrySaveSettingsAsync()
    {
        // Unlike SaveAsync, this leaves IsBusy and the status line untouched and reports failure
        // only through the return value and LastSaveError, which is cleared first so a successful
        // save leaves it empty.
        lastSaveError = "";
        if (!database.IsReady)
        {
            lastSaveError = "Database not ready.";
            return false;
        }

        try
        {
            // After ConfigureAwait(false) the rest may continue off the UI thread, which is why
            // applying the settings to appState is marshalled back to the main thread below.
            await bootstrap.InitializeAsync().ConfigureAwait(false);

            // BuildSettings also commits the visible tax ID into its backing field before the
            // settings object is assembled.
            var settings = BuildSettings();
            if (!TryParseTopListingNumber(TopListingNumberText, out var topListingNumber))
            {
                lastSaveError = "Enter a valid number of records (1–500).";
                return false;
            }

            if (!settingsBll.Save(settings, database.PosIniPath, out var saveError))
            {
                // A failed save may give no message, in which case a generic one is stored.
                lastSaveError = saveError ?? "Failed to save settings.";
                return false;
            }

            await MainThread.InvokeOnMainThreadAsync(() => appState.ApplyAppSettings(settings));
            return true;
        }
        catch (Exception ex)
        {
            // Any exception from initialisation, building or saving is turned into a false result
            // instead of reaching the page.
            lastSaveError = "Save failed: " + ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Starts a load without awaiting it.
    /// </summary>
    private void LoadFromDatabase() => _ = LoadCoreAsync();

    private async Task LoadCoreAsync()
    {
        // A caller that finds a load running returns at once instead of queueing behind it; a
        // caller that passed this check while another load was starting waits on the gate and
        // checks again once it gets it.
        if (isLoadingFromDatabase)
        {
            return;
        }

        await loadGate.WaitAsync().ConfigureAwait(false);
        if (isLoadingFromDatabase)
        {
            loadGate.Release();
            return;
        }

        // The flag is set while holding the gate and cleared in finally before the gate is
        // released, so a failed load cannot leave it stuck.
        isLoadingFromDatabase = true;
        try
        {
            await bootstrap.InitializeAsync().ConfigureAwait(false);

            // Readiness check, file read and form filling run together on the main thread because
            // ApplyToForm raises property changes and rebuilds bound collections.
            await MainThread.InvokeOnMainThreadAsync(() =>
            {
                if (!database.IsReady)
                {
                    // When the database is not ready the form keeps its current values and only
                    // the error is shown.
                    SetStatus(database.LastError ?? "Database not ready.", true);
                    return;
                }

                var settings = settingsBll.Load(database.PosIniPath);
                ApplyToForm(settings);
                // ApplyToForm has already set SelectedState, so preserving the selection keeps the
                // saved state whenever the list for the loaded tax mode contains it.
                ReloadStateOptions(preserveSelection: true);

                var stateCount = StateOptions.Count;
                // An empty state list is reported as a warning along with the database path, so a
                // missing or empty state table is visible from the status line.
                if (stateCount == 0)
                {
                    SetStatus($"Loaded with warnings — states: {stateCount}. DB: {database.DatabasePath}", true);
                }
                else
                {
                    SetStatus($"Settings loaded — {stateCount} states.", false);
                }
            });
        }
        finally
        {
            isLoadingFromDatabase = false;
            loadGate.Release();
        }
    }

    /// <summary>
    /// A pending request taken from appState sets focusTaxSection, which stays set until
    /// MarkTaxSectionFocused is called; while it is set, each call expands the POS &amp; Tax
    /// section and collapses the others after it, leaving ShopInformationExpanded as it is.
    /// </summary>
    public void OpenTaxSettingsIfRequested()
    {
        if (appState.TryTakePendingOpenTaxSettings())
        {
            focusTaxSection = true;
        }

        if (!focusTaxSection)
        {
            return;
        }

        PosTaxModeExpanded = true;
        PrefixSettingsExpanded = false;
        PreferenceSettingsExpanded = false;
        BackupRestoreExpanded = false;
        DeleteOldDataExpanded = false;
    }

    public bool ShouldScrollToTaxSection => focusTaxSection;

    public void MarkTaxSectionFocused() => focusTaxSection = false;

    /// <summary>
    /// Works like OpenTaxSettingsIfRequested for the data maintenance sections; setting
    /// DeleteOldDataExpanded to true also starts an invoice list load when Advanced mode is
    /// selected.
    /// </summary>
    public void OpenDataMaintenanceIfRequested()
    {
        if (appState.TryTakePendingOpenDataMaintenance())
        {
            focusDataMaintenanceSection = true;
        }

        if (!focusDataMaintenanceSection)
        {
            return;
        }

        ShopInformationExpanded = false;
        PosTaxModeExpanded = false;
        PrefixSettingsExpanded = false;
        PreferenceSettingsExpanded = false;
        BackupRestoreExpanded = true;
        DeleteOldDataExpanded = true;
    }

    public bool ShouldScrollToDataMaintenanceSection => focusDataMaintenanceSection;

    public void MarkDataMaintenanceSectionFocused() => focusDataMaintenanceSection = false;

    /// <summary>
    /// Copies loaded settings into the form. The tax IDs and the bill tax mode are written to their
    /// fields directly: the SelectedBillTaxMode setter would first commit the current ShopTaxId
    /// into the old mode's field and so overwrite a value just loaded.
    /// </summary>
    private void ApplyToForm(AppSettings settings)
    {
        ShopName = settings.ShopName;
        ShopCity = settings.ShopCity;
        ShopAddress = settings.ShopAddress;
        ShopEmail = settings.ShopEmail;
        ShopPhone = settings.ShopPhone;
        SetShopLogo(settings.ShopLogoData);
        OpeningBalanceText = FormatOpeningBalance(settings.OpeningBalance);
        CurrencySymbol = settings.CurrencySymbol;
        // A stored date format outside DateFormats would leave the picker without a matching
        // entry, so the first format is used instead.
        SelectedDateFormat = DateFormats.Contains(settings.DateFormat) ? settings.DateFormat : DateFormats[0];
        ApplyPaymentMethods(settings.PaymentMethods);
        // GST slabs are read from posTaxBll, not from the settings object.
        ReloadGstTaxPercents();
        BypassLogin = settings.BypassLogin;
        TopListingNumberText = settings.TopListingNumber.ToString();
        ReceiptFooterText = settings.ReceiptFooterText;
        gstin = settings.Gstin;
        ShopUpiVpa = settings.ShopUpiVpa;
        tinNo = settings.TinNo;
        cstNo = settings.CstNo;
        SelectedState = settings.State;
        Website = settings.Website;
        MainCurrencyWord = settings.MainCurrencyWord;
        SubCurrencyWord = settings.SubCurrencyWord;
        selectedBillTaxMode = settings.BillTaxMode.ToDisplayLabel();
        // Raised by hand because the field was assigned directly, bypassing the setter's
        // notification.
        OnPropertyChanged(nameof(SelectedBillTaxMode));
        SelectedGeneralBillFormat = GeneralBillFormatOptions.ToLabel(settings.GeneralBillFormat);
        SsiNo = settings.SsiNo;
        SelectedVatBillFormat = settings.VatBillFormat;
        defaultCounter = settings.DefaultCounter;
        InvoicePrefix = settings.InvoicePrefix;
        QuotationPrefix = settings.QuotationPrefix;
        PurchasePrefix = settings.PurchasePrefix;
        ServiceInvoicePrefix = settings.ServiceInvoicePrefix;
        IncludeCustomerDetails = settings.IncludeCustomerDetails;
        AllowDiscount = settings.AllowDiscount;
        AllowHandlingCharge = settings.AllowHandlingCharge;
        // Purchase tax only stays enabled in GST mode; BuildSettings applies the same rule when
        // saving.
        EnablePurchaseTax = settings.BillTaxMode == BillTaxMode.Gst && settings.EnablePurchaseTax;
        // Raises the mode-dependent UI properties, reloading GST slabs in GST mode, and only then
        // shows the loaded mode's tax ID in the shared field.
        NotifyBillModeUiChanged();
        ApplyShopTaxIdForCurrentMode();
    }

    /// <summary>
    /// Rebuilds the state list for the current tax mode. The kept selection wins if the new list
    /// holds it; otherwise "Kerala" is chosen when present, then the first state, and an empty list
    /// leaves SelectedState empty.
    /// </summary>
    private void ReloadStateOptions(bool preserveSelection)
    {
        // The selection is captured before the list is cleared and refilled, so the check further
        // down compares against the value shown before the rebuild.
        var selected = preserveSelection ? SelectedState : "";
        StateOptions.Clear();
        var states = settingsBll.LoadStates(CurrentBillTaxMode, out var error);
        foreach (var state in states)
        {
            StateOptions.Add(state);
        }

        // A load error is shown as an error status, but any states returned alongside it are still
        // listed.
        if (!string.IsNullOrWhiteSpace(error))
        {
            SetStatus("States: " + error, true);
        }

        if (!string.IsNullOrWhiteSpace(selected) && StateOptions.Contains(selected))
        {
            SelectedState = selected;
        }
        else if (StateOptions.Count > 0)
        {
            SelectedState = StateOptions.Contains("Kerala") ? "Kerala" : StateOptions[0];
        }
        else
        {
            SelectedState = "";
        }

        OnPropertyChanged(nameof(ShowNoStatesHint));
    }

    /// <summary>
    /// Any mode other than VAT or GST files the ID under cstNo, matching the CST label that
    /// ShopTaxIdLabel shows for those modes.
    /// </summary>
    private void CommitShopTaxIdForMode(BillTaxMode mode, string value)
    {
        switch (mode)
        {
            case BillTaxMode.Vat:
                tinNo = value;
                break;
            case BillTaxMode.Gst:
                gstin = value;
                break;
            default:
                cstNo = value;
                break;
        }
    }

    private void CommitShopTaxIdToBackingFields()
    {
        CommitShopTaxIdForMode(CurrentBillTaxMode, ShopTaxId);
    }

    /// <summary>
    /// Counterpart of CommitShopTaxIdForMode: reads the backing field of the current mode into the
    /// visible field.
    /// </summary>
    private void ApplyShopTaxIdForCurrentMode()
    {
        ShopTaxId = CurrentBillTaxMode switch
        {
            BillTaxMode.Vat => tinNo,
            BillTaxMode.Gst => gstin,
            _ => cstNo
        };
    }

    /// <summary>
    /// Only GST mode reloads the slab list; the other modes leave GstTaxPercentOptions as it was.
    /// </summary>
    private void NotifyBillModeUiChanged()
    {
        OnPropertyChanged(nameof(ShowGstOrVatBillFormat));
        OnPropertyChanged(nameof(ShowGstBillFormat));
        OnPropertyChanged(nameof(ShowGeneralBillFormat));
        OnPropertyChanged(nameof(BillSubFormatLabel));
        OnPropertyChanged(nameof(ShopTaxIdLabel));

        if (ShowGstBillFormat)
        {
            ReloadGstTaxPercents();
        }
    }

    /// <summary>
    /// The visible tax ID is committed first so gstin, tinNo and cstNo include the latest edit.
    /// Text fields are parsed here: an unparsable opening balance becomes 0 and an invalid top
    /// listing number becomes 15, though both save paths reject the latter after this call.
    /// </summary>
    private AppSettings BuildSettings()
    {
        CommitShopTaxIdToBackingFields();

        return new AppSettings
        {
            ShopName = ShopName,
            ShopCity = ShopCity,
            ShopAddress = ShopAddress,
            ShopEmail = ShopEmail,
            ShopPhone = ShopPhone,
            ShopLogoData = shopLogoData,
            OpeningBalance = ParseOpeningBalance(OpeningBalanceText),
            CurrencySymbol = CurrencySymbol,
            DateFormat = SelectedDateFormat,
            PaymentMethods = PaymentMethods,
            BypassLogin = BypassLogin,
            TopListingNumber = ParseTopListingNumber(TopListingNumberText),
            ReceiptFooterText = ReceiptFooterText,
            Gstin = gstin,
            ShopUpiVpa = shopUpiVpa,
            TinNo = tinNo,
            CstNo = cstNo,
            SsiNo = SsiNo,
            Country = Country,
            State = SelectedState,
            Website = Website,
            MainCurrencyWord = MainCurrencyWord,
            SubCurrencyWord = SubCurrencyWord,
            BillTaxMode = CurrentBillTaxMode,
            GeneralBillFormat = GeneralBillFormatOptions.FromLabel(SelectedGeneralBillFormat),
            VatBillFormat = SelectedVatBillFormat,
            DefaultCounter = defaultCounter,
            InvoicePrefix = InvoicePrefix,
            QuotationPrefix = QuotationPrefix,
            PurchasePrefix = PurchasePrefix,
            ServiceInvoicePrefix = ServiceInvoicePrefix,
            IncludeCustomerDetails = IncludeCustomerDetails,
            AllowDiscount = AllowDiscount,
            AllowHandlingCharge = AllowHandlingCharge,
            EnablePurchaseTax = CurrentBillTaxMode == BillTaxMode.Gst && EnablePurchaseTax
        };
    }

    /// <summary>
    /// A null result means no image was chosen, so the current logo stays; picker or conversion
    /// errors go to the status line.
    /// </summary>
    private async Task SelectShopLogoAsync()
    {
        try
        {
            var base64 = await ImageStorageHelper.PickBase64ImageAsync("Select shop logo");
            if (base64 != null)
            {
                SetShopLogo(base64);
            }
        }
        catch (Exception ex)
        {
            SetStatus(ex.Message, true);
        }
    }

    /// <summary>
    /// Clearing sets empty data, which SetShopLogo turns into the image for empty text and which
    /// BuildSettings then saves as the cleared logo.
    /// </summary>
    private void ClearShopLogo()
    {
        SetShopLogo("");
    }

    /// <summary>
    /// Null and whitespace both end up as empty data; the image built from the trimmed text decides
    /// HasShopLogo.
    /// </summary>
    private void SetShopLogo(string? value)
    {
        shopLogoData = value?.Trim() ?? "";
        ShopLogo = ImageStorageHelper.CreateImageSource(shopLogoData);
    }

    /// <summary>
    /// Zero shows as an empty field, which ParseOpeningBalance reads back as 0. Other values get at
    /// most two decimals in invariant form: 1234.567 becomes "1234.57" and 1500 becomes "1500".
    /// </summary>
    private static string FormatOpeningBalance(double value) =>
        value == 0 ? "" : value.ToString("0.##", CultureInfo.InvariantCulture);

    private static double ParseOpeningBalance(string? text)
    {
        // Blank text means no opening balance and is saved as 0.
        if (string.IsNullOrWhiteSpace(text))
        {
            return 0;
        }

        // Invariant culture is tried before the device culture; it takes no thousands separator,
        // so "1,5" reaches the device culture.
        if (double.TryParse(text.Trim(), NumberStyles.Any & ~NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out var value)
            || double.TryParse(text.Trim(), NumberStyles.Any, CultureInfo.CurrentCulture, out value))
        {
            return value;
        }

        // Text neither culture can parse is saved as 0 rather than rejected.
        return 0;
    }

    /// <summary>
    /// Matches exact, case-sensitive labels; any other text, including null, is treated as General.
    /// </summary>
    private static BillTaxMode ParseBillTaxMode(string? label) =>
        label switch
        {
            "GST" => BillTaxMode.Gst,
            "VAT" => BillTaxMode.Vat,
            _ => BillTaxMode.General
        };

    /// <summary>
    /// Used only while building settings; invalid text gives 15 here, while the save paths check
    /// the same text with TryParseTopListingNumber.
    /// </summary>
    private static int ParseTopListingNumber(string text) =>
        TryParseTopListingNumber(text, out var value) ? value : 15;

    /// <summary>
    /// Trimmed integer text passes and the parsed number is replaced by what
    /// NormalizeTopListingNumber returns; text such as "abc" or "12.5" fails.
    /// </summary>
    private static bool TryParseTopListingNumber(string text, out int value)
    {
        if (!int.TryParse(text.Trim(), out value))
        {
            return false;
        }

        value = SettingsListLimits.NormalizeTopListingNumber(value);
        return true;
    }

    /// <summary>
    /// Command version of saving: it checks database readiness, marks the form busy, and reports
    /// each outcome through the status line on the main thread.
    /// </summary>
    private async Task SaveAsync()
    {
        if (!database.IsReady)
        {
            await SetStatusAsync("Database not ready.", true);
            return;
        }

        // IsBusy is set before the first await so the commands are disabled at once; it is cleared
        // in finally on the main thread because the awaits below use ConfigureAwait(false).
        IsBusy = true;
        try
        {
            await bootstrap.InitializeAsync().ConfigureAwait(false);

            var settings = BuildSettings();
            if (!TryParseTopListingNumber(TopListingNumberText, out var topListingNumber))
            {
                await SetStatusAsync("Enter a valid number of records (1–500).", true);
                return;
            }

            if (!settingsBll.Save(settings, database.PosIniPath, out var saveError))
            {
                await SetStatusAsync(saveError ?? "Failed to save settings.", true);
                return;
            }

            // Settings reach appState only after the file save succeeded, so the running app never
            // uses values that were not stored.
            await MainThread.InvokeOnMainThreadAsync(() => appState.ApplyAppSettings(settings));

            await SetStatusAsync("Settings saved successfully.", false);
        }
        catch (Exception ex)
        {
            await SetStatusAsync("Save failed: " + ex.Message, true);
        }
        finally
        {
            await MainThread.InvokeOnMainThreadAsync(() => IsBusy = false);
        }
    }

    /// <summary>
    /// Marshals SetStatus to the main thread for code that may be running on a worker thread after
    /// ConfigureAwait(false).
    /// </summary>
    private Task SetStatusAsync(string message, bool isError)
    {
        return MainThread.InvokeOnMainThreadAsync(() => SetStatus(message, isError));
    }

    /// <summary>
    /// HasStatusMessage is computed from StatusMessage, so it is raised here after both values are
    /// set.
    /// </summary>
    private void SetStatus(string message, bool isError)
    {
        StatusMessage = message;
        StatusIsError = isError;
        OnPropertyChanged(nameof(HasStatusMessage));
    }

    /// <summary>
    /// Runs the delete for the selected non-Advanced mode, passing the cutoff date and the chosen
    /// date format to OldDataMaintenanceBLL on a worker thread. Old Data asks for confirmation and
    /// may take a backup first; Purchase Data deletes without a prompt.
    /// </summary>
    private async Task ExecuteDeleteOldDataAsync()
    {
        if (!database.IsReady)
        {
            await SetStatusAsync("Database not ready.", true);
            return;
        }

        IsBusy = true;
        try
        {
            await bootstrap.InitializeAsync().ConfigureAwait(false);

            if (IsOldDataMode)
            {
                // Old Data mode needs at least one of its three flags; with none set nothing is
                // deleted.
                if (!OldDataDeleteMiscTransaction && !OldDataDeleteSales && !OldDataDeleteTransactions)
                {
                    await SetStatusAsync("Select at least one Old Data option to delete.", true);
                    return;
                }

                // The sheet offers Yes and No plus Cancel. Cancel, a blank answer, or no page to
                // show it on (null) stops here. Yes takes a safety backup first and stops if that
                // fails; No goes on to the delete without a backup.
                var proceed = await DisplayActionSheetAsync(
                    "Delete old data",
                    "Cancel",
                    new[] { "Yes", "No" });
                if (string.IsNullOrWhiteSpace(proceed) || string.Equals(proceed, "Cancel", StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }

                if (string.Equals(proceed, "Yes", StringComparison.OrdinalIgnoreCase))
                {
                    var safetyBackup = await backupService.CreateBackupAsync().ConfigureAwait(false);
                    if (safetyBackup == null)
                    {
                        await SetStatusAsync(backupService.LastError ?? "Safety backup failed.", true);
                        return;
                    }
                }

                // Declared outside the lambda so the value written by the worker thread call can
                // be read after the await.
                string? error = null;
                var success = await Task.Run(() =>
                    oldDataBll.DeleteOldDataOldTab(
                        DeleteOldDataCutoffDate.Date,
                        SelectedDateFormat,
                        OldDataDeleteMiscTransaction,
                        OldDataDeleteSales,
                        OldDataDeleteTransactions,
                        out error));

                // On failure the BLL's error text is shown, or a generic message when it gave
                // none.
                await SetStatusAsync(success
                    ? "Old data deleted successfully. Database compacted."
                    : error ?? "Old data delete failed.",
                    !success);
                return;
            }

            if (IsDeletePurchaseDataMode)
            {
                // Purchase mode needs at least one purchase flag; PurchaseSelectAll is also passed
                // to the BLL as its own argument next to the two specific flags.
                if (!PurchaseSelectAll && !PurchaseDeletePurchases && !PurchaseDeleteCancelledPurchases)
                {
                    await SetStatusAsync("Select at least one Purchase option to delete.", true);
                    return;
                }

                string? error = null;
                var success = await Task.Run(() =>
                    oldDataBll.DeletePurchaseDataTab(
                        DeleteOldDataCutoffDate.Date,
                        SelectedDateFormat,
                        PurchaseDeletePurchases,
                        PurchaseDeleteCancelledPurchases,
                        PurchaseSelectAll,
                        out error));

                await SetStatusAsync(success
                    ? "Purchase data deleted successfully. Database compacted."
                    : error ?? "Purchase delete failed.",
                    !success);
                return;
            }

            // Nothing runs here for Advanced mode; its delete goes through
            // DeleteSelectedAdvancedInvoiceCommand.
            if (IsAdvancedMode)
            {
                // Advanced mode uses its own delete button (see DeleteSelectedAdvancedInvoiceAsync).
                return;
            }
        }
        catch (Exception ex)
        {
            // Exceptions from initialisation, the confirmation, the backup or the BLL all end up
            // as a "Delete failed" status, and finally still clears IsBusy.
            await SetStatusAsync("Delete failed: " + ex.Message, true);
        }
        finally
        {
            await MainThread.InvokeOnMainThreadAsync(() => IsBusy = false);
        }
    }

    /// <summary>
    /// Creates a backup and refreshes the summary; IsBusy is set on the main thread because the
    /// method may be entered from any thread.
    /// </summary>
    private async Task BackupAsync()
    {
        await MainThread.InvokeOnMainThreadAsync(() => IsBusy = true);
        try
        {
            var path = await backupService.CreateBackupAsync().ConfigureAwait(false);
            await MainThread.InvokeOnMainThreadAsync(() =>
            {
                // The summary is refreshed whether or not the backup worked; the status then shows
                // the new file name, or backupService.LastError on failure.
                RefreshBackupInfo();
                SetStatus(path != null
                    ? "Backup created: " + Path.GetFileName(path)
                    : backupService.LastError ?? "Backup failed.",
                    path == null);
            });
        }
        catch (Exception ex)
        {
            await MainThread.InvokeOnMainThreadAsync(() => SetStatus("Backup failed: " + ex.Message, true));
        }
        finally
        {
            await MainThread.InvokeOnMainThreadAsync(() => IsBusy = false);
        }
    }

    /// <summary>
    /// The folder picker opens at the backups directory. A blank result from a cancelled pick ends
    /// quietly; picker failures and copy failures go to both the status line and an alert.
    /// </summary>
    private async Task CopyDatabaseAsync()
    {
        string? destination;
        try
        {
            // ConfigureAwait(true) keeps the continuation on the calling context after the picker
            // closes.
            destination = await folderPicker.PickFolderAsync(backupService.BackupsDirectory)
                .ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            await ShowCopyResultAsync(null, "Could not open folder picker: " + ex.Message, true);
            return;
        }

        if (string.IsNullOrWhiteSpace(destination))
        {
            return;
        }

        await MainThread.InvokeOnMainThreadAsync(() => IsBusy = true);
        try
        {
            // A null result means the copy failed, and the error comes from
            // backupService.LastError when it has one.
            var copied = await backupService.CopyDatabaseToFolderAsync(destination).ConfigureAwait(false);
            await ShowCopyResultAsync(
                copied,
                copied == null ? backupService.LastError ?? "Copy failed." : null);
        }
        catch (Exception ex)
        {
            await ShowCopyResultAsync(null, "Copy failed: " + ex.Message);
        }
        finally
        {
            await MainThread.InvokeOnMainThreadAsync(() => IsBusy = false);
        }
    }

    /// <summary>
    /// A non-blank resultPath means success whatever errorMessage holds. Otherwise isError picks
    /// between a "Copy Failed" and a "Copy Cancelled" title and the status colour; the calls in
    /// this class leave it true.
    /// </summary>
    private async Task ShowCopyResultAsync(string? resultPath, string? errorMessage, bool isError = true)
    {
        string message;
        bool statusIsError;
        string title;

        if (!string.IsNullOrWhiteSpace(resultPath))
        {
            message = "Database copied to:\n" + resultPath;
            statusIsError = false;
            title = "Copy Complete";
        }
        else
        {
            message = errorMessage ?? "Copy failed.";
            statusIsError = isError;
            title = isError ? "Copy Failed" : "Copy Cancelled";
        }

        // The status line is updated before the alert, so it already shows the result while the
        // alert is waiting to be dismissed.
        await MainThread.InvokeOnMainThreadAsync(() => SetStatus(message, statusIsError));
        await DisplayOkAlertAsync(title, message);
    }

    /// <summary>
    /// Without an active page the alert is skipped; the status line still carries the message.
    /// </summary>
    private static async Task DisplayOkAlertAsync(string title, string message)
    {
        var page = GetActivePage();
        if (page == null)
        {
            return;
        }

        await MainThread.InvokeOnMainThreadAsync(() => page.DisplayAlert(title, message, "OK"));
    }

    /// <summary>
    /// Replaces the database from a user-picked file in a fixed order: pick, confirm, copy the pick
    /// to a readable path, take a safety backup, restore, reload the form, then push the reloaded
    /// settings to appState. A failed safety backup stops before anything is replaced.
    /// </summary>
    private async Task RestoreAsync()
    {
        string? cachePath = null;
        try
        {
            // Each platform describes database files its own way: an extension on Windows and Mac
            // Catalyst, MIME types on Android and a uniform type identifier on iOS.
            var options = new PickOptions
            {
                PickerTitle = "Select MiveZo backup (.db)",
                FileTypes = new FilePickerFileType(new Dictionary<DevicePlatform, IEnumerable<string>>
                {
                    { DevicePlatform.WinUI, new[] { ".db" } },
                    { DevicePlatform.Android, new[] { "application/octet-stream", "application/x-sqlite3" } },
                    { DevicePlatform.iOS, new[] { "public.database" } },
                    { DevicePlatform.MacCatalyst, new[] { "db" } }
                })
            };

            var pick = await FilePicker.PickAsync(options).ConfigureAwait(false);
            if (pick == null)
            {
                return;
            }

            var selectedName = string.IsNullOrWhiteSpace(pick.FileName) ? "selected backup" : pick.FileName;
            // The confirmation comes before IsBusy is set, so declining leaves the commands
            // untouched; with no active page DisplayAlertAsync returns false and the restore
            // stops.
            if (!await DisplayAlertAsync(
                    "Restore database",
                    $"This will replace your current database with \"{selectedName}\". A safety backup will be created first. Continue?",
                    "Restore",
                    "Cancel"))
            {
                return;
            }

            await MainThread.InvokeOnMainThreadAsync(() => IsBusy = true);

            // Set before the backup and restore so the finally block can remove a temporary copy
            // even when a later step fails.
            cachePath = await MaterializePickerFileAsync(pick).ConfigureAwait(false);
            var safetyBackup = await backupService.CreateBackupAsync().ConfigureAwait(false);
            if (safetyBackup == null)
            {
                await MainThread.InvokeOnMainThreadAsync(() =>
                    SetStatus("Restore cancelled because a safety backup could not be created: " +
                              (backupService.LastError ?? "Unknown error."), true));
                return;
            }

            // A failed restore refreshes the backup summary, since the safety backup just taken is
            // now the newest file.
            var success = await backupService.RestoreBackupAsync(cachePath).ConfigureAwait(false);
            if (!success)
            {
                await MainThread.InvokeOnMainThreadAsync(() =>
                {
                    RefreshBackupInfo();
                    SetStatus(backupService.LastError ?? "Restore failed.", true);
                });
                return;
            }

            // The form is reloaded from the restored database before BuildSettings, so appState
            // receives the restored values rather than what the form held before.
            await LoadCoreAsync().ConfigureAwait(false);
            await MainThread.InvokeOnMainThreadAsync(() =>
            {
                RefreshBackupInfo();
                var restored = BuildSettings();
                appState.ApplyAppSettings(restored);
                SetStatus("Database restored from " + selectedName + ". Safety backup: " + Path.GetFileName(safetyBackup),
                    false);
            });
        }
        catch (Exception ex)
        {
            await MainThread.InvokeOnMainThreadAsync(() =>
                SetStatus("Restore failed: " + ex.Message, true));
        }
        finally
        {
            // Only temporary copies made by MaterializePickerFileAsync carry the "restore-pick-"
            // marker; when the picker supplied a direct path the user's own file was used, and
            // this check keeps it from being deleted. Delete failures are ignored so they cannot
            // replace the restore result.
            if (!string.IsNullOrWhiteSpace(cachePath) &&
                cachePath.Contains("restore-pick-", StringComparison.OrdinalIgnoreCase) &&
                File.Exists(cachePath))
            {
                try
                {
                    File.Delete(cachePath);
                }
                catch
                {
                }
            }

            await MainThread.InvokeOnMainThreadAsync(() => IsBusy = false);
        }
    }

    /// <summary>
    /// Returns the picked file's own path when it exists on disk. Otherwise the stream is copied
    /// into a Restores folder in the app cache under a name like "restore-pick-" plus a timestamp
    /// with milliseconds, keeping the original extension or using .db when there is none.
    /// </summary>
    private static async Task<string> MaterializePickerFileAsync(FileResult pick)
    {
        if (!string.IsNullOrWhiteSpace(pick.FullPath) && File.Exists(pick.FullPath))
        {
            return pick.FullPath!;
        }

        var cacheDir = Path.Combine(FileSystem.CacheDirectory, "Restores");
        Directory.CreateDirectory(cacheDir);
        var ext = Path.GetExtension(pick.FileName);
        if (string.IsNullOrWhiteSpace(ext))
        {
            ext = ".db";
        }

        var target = Path.Combine(cacheDir, $"restore-pick-{DateTime.Now:yyyyMMdd_HHmmss_fff}{ext}");
        await using var source = await pick.OpenReadAsync().ConfigureAwait(false);
        await using var destination = File.Create(target);
        await source.CopyToAsync(destination).ConfigureAwait(false);
        return target;
    }

    /// <summary>
    /// Rebuilds the list from the saved comma text, rewrites PaymentMethods from it and selects the
    /// first method, or "Cash" when parsing gave no methods.
    /// </summary>
    private void ApplyPaymentMethods(string paymentMethodsCsv)
    {
        PaymentMethodOptions.Clear();
        foreach (var method in SettingsBLL.ParsePaymentMethods(paymentMethodsCsv))
        {
            PaymentMethodOptions.Add(method);
        }

        SyncPaymentMethodsCsv();

        SelectedPaymentMethod = PaymentMethodOptions.FirstOrDefault() ?? "Cash";
        NewPaymentMethodText = "";
        (RemovePaymentMethodCommand as Command)?.ChangeCanExecute();
    }

    /// <summary>
    /// Joined with a trailing comma: ["Cash", "Card"] gives "Cash,Card,", and an empty list gives
    /// "Cash,".
    /// </summary>
    private void SyncPaymentMethodsCsv()
    {
        PaymentMethods = PaymentMethodOptions.Count == 0
            ? "Cash,"
            : string.Join(",", PaymentMethodOptions) + ",";
    }

    /// <summary>
    /// The trimmed entry must be non-empty and must not match an existing method ignoring case, so
    /// "cash" is refused while "Cash" is listed.
    /// </summary>
    private void AddPaymentMethod()
    {
        var method = NewPaymentMethodText.Trim();
        if (string.IsNullOrWhiteSpace(method))
        {
            SetStatus("Enter a payment method.", true);
            return;
        }

        if (PaymentMethodOptions.Any(existing => string.Equals(existing, method, StringComparison.OrdinalIgnoreCase)))
        {
            SetStatus($"Payment method '{method}' already exists.", true);
            return;
        }

        // Payment method changes stay in memory until settings are saved, unlike GST slabs, which
        // are stored immediately.
        PaymentMethodOptions.Add(method);
        SyncPaymentMethodsCsv();
        SelectedPaymentMethod = method;
        NewPaymentMethodText = "";
        SetStatus($"Added payment method '{method}'.", false);
        (RemovePaymentMethodCommand as Command)?.ChangeCanExecute();
    }

    /// <summary>
    /// Refuses to drop the last method and needs the selection to be in the list; after removal the
    /// first remaining method is selected.
    /// </summary>
    private void RemovePaymentMethod()
    {
        if (PaymentMethodOptions.Count <= 1)
        {
            SetStatus("At least one payment method is required.", true);
            return;
        }

        var selected = SelectedPaymentMethod;
        if (string.IsNullOrWhiteSpace(selected) || !PaymentMethodOptions.Contains(selected))
        {
            SetStatus("Select a payment method to remove.", true);
            return;
        }

        PaymentMethodOptions.Remove(selected);
        SyncPaymentMethodsCsv();
        SelectedPaymentMethod = PaymentMethodOptions.FirstOrDefault() ?? "Cash";
        SetStatus($"Removed payment method '{selected}'.", false);
        (RemovePaymentMethodCommand as Command)?.ChangeCanExecute();
    }

    /// <summary>
    /// Every SlabRate is normalised with FormatGstTaxPercent so that comparisons against
    /// GstTaxPercentOptions, which use the same format, match as plain strings.
    /// </summary>
    private void ReloadGstTaxPercents()
    {
        gstRateSlabs = posTaxBll.LoadGstRateSlabs()
            .Select(slab => new CGstRateSlab
            {
                SlabName = slab.SlabName,
                SlabRate = FormatGstTaxPercent(slab.SlabRate)
            })
            .ToList();

        SyncGstTaxPercentOptions();
        NewGstTaxPercentText = "";
    }

    /// <summary>
    /// Rebuilds the options in ascending RateValue order. The previous selection is kept when still
    /// present, otherwise the first (lowest) rate is chosen, and an empty list gives an empty
    /// selection.
    /// </summary>
    private void SyncGstTaxPercentOptions()
    {
        var selected = SelectedGstTaxPercent;
        GstTaxPercentOptions.Clear();

        foreach (var slab in gstRateSlabs.OrderBy(s => s.RateValue))
        {
            GstTaxPercentOptions.Add(FormatGstTaxPercent(slab.SlabRate));
        }

        SelectedGstTaxPercent = !string.IsNullOrWhiteSpace(selected) && GstTaxPercentOptions.Contains(selected)
            ? selected
            : GstTaxPercentOptions.FirstOrDefault() ?? "";

        (RemoveGstTaxPercentCommand as Command)?.ChangeCanExecute();
    }

    /// <summary>
    /// Accepts a trailing percent sign and normalises the rate: "12.5%" is trimmed to "12.5",
    /// parsed as 12.5 and stored as "12.50".
    /// </summary>
    private void AddGstTaxPercent()
    {
        var raw = NewGstTaxPercentText.Trim().TrimEnd('%');
        if (string.IsNullOrWhiteSpace(raw))
        {
            SetStatus("Please enter GST tax percentage.", true);
            return;
        }

        if (!double.TryParse(raw, NumberStyles.Any & ~NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out var rate)
            && !double.TryParse(raw, NumberStyles.Any, CultureInfo.CurrentCulture, out rate))
        {
            SetStatus("Please enter a valid GST tax percentage.", true);
            return;
        }

        // Zero passes this check; only negative rates are refused.
        if (rate < 0)
        {
            SetStatus("GST tax percentage cannot be negative.", true);
            return;
        }

        var formatted = FormatGstTaxPercent(rate.ToString("0.00", CultureInfo.InvariantCulture));
        // A rate within 0.001 of an existing one, or one that formats to the same text, counts as
        // a duplicate: adding "5" while "5.00" exists is refused.
        if (gstRateSlabs.Any(slab => Math.Abs(slab.RateValue - rate) < 0.001 ||
                                     string.Equals(FormatGstTaxPercent(slab.SlabRate), formatted, StringComparison.Ordinal)))
        {
            SetStatus($"{formatted}% GST tax percentage already exists.", true);
            return;
        }

        // Names follow the current list length: with three slabs the new one is "Slab4".
        gstRateSlabs.Add(new CGstRateSlab
        {
            SlabName = $"Slab{gstRateSlabs.Count + 1}",
            SlabRate = formatted
        });

        // Slabs are saved at once rather than on Save; when the write fails the list is reloaded
        // from storage so the slab just added disappears from the form.
        if (!PersistGstTaxPercents(out var error))
        {
            ReloadGstTaxPercents();
            SetStatus(error ?? "Failed to save GST tax percentage.", true);
            return;
        }

        SyncGstTaxPercentOptions();
        SelectedGstTaxPercent = formatted;
        NewGstTaxPercentText = "";
        SetStatus($"Added GST tax percentage {formatted}%.", false);
    }

    /// <summary>
    /// Refuses to remove the last slab, removes every slab whose formatted rate equals the selected
    /// text, and saves immediately; a failed write reloads the stored slabs.
    /// </summary>
    private void RemoveGstTaxPercent()
    {
        if (gstRateSlabs.Count <= 1)
        {
            SetStatus("At least one GST tax percentage is required.", true);
            return;
        }

        var selected = SelectedGstTaxPercent;
        if (string.IsNullOrWhiteSpace(selected))
        {
            SetStatus("Select a GST tax percentage to remove.", true);
            return;
        }

        var removed = gstRateSlabs.RemoveAll(slab =>
            string.Equals(FormatGstTaxPercent(slab.SlabRate), selected, StringComparison.Ordinal));
        if (removed == 0)
        {
            SetStatus("Select a GST tax percentage to remove.", true);
            return;
        }

        if (!PersistGstTaxPercents(out var error))
        {
            ReloadGstTaxPercents();
            SetStatus(error ?? "Failed to remove GST tax percentage.", true);
            return;
        }

        SyncGstTaxPercentOptions();
        SetStatus($"Removed GST tax percentage {selected}%.", false);
    }

    /// <summary>
    /// Writes the whole in-memory slab list, not only the added or removed entry.
    /// </summary>
    private bool PersistGstTaxPercents(out string? error) =>
        posTaxBll.SaveGstRateSlabs(gstRateSlabs, out error);

    /// <summary>
    /// Parses with the invariant culture first, without thousands grouping, then with the device
    /// culture, and formats with two decimals: "18" becomes "18.00" and "12.5" becomes "12.50".
    /// Unparsable text is returned trimmed and null becomes empty.
    /// </summary>
    private static string FormatGstTaxPercent(string? raw)
    {
        if (double.TryParse(raw, NumberStyles.Any & ~NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out var rate)
            || double.TryParse(raw, NumberStyles.Any, CultureInfo.CurrentCulture, out rate))
        {
            return rate.ToString("0.00", CultureInfo.InvariantCulture);
        }

        return (raw ?? "").Trim();
    }

    private void ToggleDeleteOldDataExpanded()
    {
        DeleteOldDataExpanded = !DeleteOldDataExpanded;
    }

    /// <summary>
    /// Marks only the tapped row as selected, comparing by reference so rows with equal content are
    /// still told apart; a null item is ignored.
    /// </summary>
    private void SelectAdvancedInvoice(AdvancedInvoiceListItem? item)
    {
        if (item == null)
        {
            return;
        }

        foreach (var row in AdvancedInvoiceList)
        {
            row.IsSelected = ReferenceEquals(row, item);
        }

        SelectedAdvancedInvoice = item;
        SetAdvancedDeleteStatus($"Selected: {item.InvoiceNo}", false);
    }

    private void SetAdvancedDeleteStatus(string message, bool isError)
    {
        AdvancedDeleteStatusIsError = isError;
        AdvancedDeleteStatusMessage = message;
    }

    /// <summary>
    /// Starts a background load without awaiting it, and only when Advanced mode is chosen and the
    /// section is open.
    /// </summary>
    private void RequestAdvancedInvoiceListReload()
    {
        if (!IsAdvancedMode || !DeleteOldDataExpanded)
        {
            return;
        }

        _ = LoadAdvancedInvoiceListAsync();
    }

    /// <summary>
    /// Checks again because this method is also awaited directly after an invoice delete, not only
    /// through RequestAdvancedInvoiceListReload.
    /// </summary>
    private async Task LoadAdvancedInvoiceListAsync()
    {
        if (!IsAdvancedMode || !DeleteOldDataExpanded)
        {
            return;
        }

        try
        {
            var receiptType = MapAdvancedReceiptType(AdvancedReceiptType);
            // The trimmed label is compared with exact case; anything other than the period label
            // counts as the Bill No scope, and only the filter arguments of the chosen scope are
            // passed, the rest being null.
            var scope = AdvancedScope.Trim() == AdvancedScopeSpecifiedPeriod ? OldDataMaintenanceBLL.AdvancedScope.SpecifiedPeriod : OldDataMaintenanceBLL.AdvancedScope.BillNo;
            // Form values are read before the worker thread starts, so the query works on the
            // values current at that moment.
            var dateFormat = SelectedDateFormat;
            var rows = await Task.Run(() => oldDataBll.ListAdvancedInvoices(
                receiptType,
                scope,
                scope == OldDataMaintenanceBLL.AdvancedScope.BillNo ? AdvancedBillNo : null,
                scope == OldDataMaintenanceBLL.AdvancedScope.SpecifiedPeriod ? AdvancedFromDate : null,
                scope == OldDataMaintenanceBLL.AdvancedScope.SpecifiedPeriod ? AdvancedToDate : null,
                dateFormat)).ConfigureAwait(false);

            // The bound list is rebuilt on the main thread because the query result arrives on a
            // worker thread.
            await MainThread.InvokeOnMainThreadAsync(() =>
            {
                AdvancedInvoiceList.Clear();
                foreach (var row in rows)
                {
                    AdvancedInvoiceList.Add(row);
                }

                // In Bill No scope the row whose number equals the typed bill number (trimmed,
                // ignoring case) is preferred; otherwise the first row is selected, so a non-empty
                // list always ends with a selection.
                AdvancedInvoiceListItem? selection = null;
                if (IsAdvancedBillNoMode && !string.IsNullOrWhiteSpace(AdvancedBillNo))
                {
                    selection = AdvancedInvoiceList.FirstOrDefault(row =>
                        string.Equals(row.InvoiceNo, AdvancedBillNo.Trim(), StringComparison.OrdinalIgnoreCase));
                }

                SelectedAdvancedInvoice = selection ?? AdvancedInvoiceList.FirstOrDefault();
                if (SelectedAdvancedInvoice != null)
                {
                    foreach (var row in AdvancedInvoiceList)
                    {
                        row.IsSelected = ReferenceEquals(row, SelectedAdvancedInvoice);
                    }
                }

                if (AdvancedInvoiceList.Count == 0)
                {
                    SetAdvancedDeleteStatus("No invoices found for the current filter.", false);
                }
                else if (SelectedAdvancedInvoice != null)
                {
                    SetAdvancedDeleteStatus($"Selected: {SelectedAdvancedInvoice.InvoiceNo}", false);
                }
                else
                {
                    SetAdvancedDeleteStatus("Select an invoice to delete.", false);
                }

                // Marks that a load has finished so ShowAdvancedNoData can report an empty result
                // from now on.
                advancedInvoiceListLoaded = true;
                OnPropertyChanged(nameof(ShowAdvancedNoData));
                (DeleteSelectedAdvancedInvoiceCommand as Command)?.ChangeCanExecute();
            });
        }
        catch (Exception ex)
        {
            // A failed list query is shown on the main status line; the current list is left as it
            // was.
            await SetStatusAsync("Could not load invoice list: " + ex.Message, true);
        }
    }

    /// <summary>
    /// Deletes the selected Advanced invoice after a Yes/No confirmation, passing the current
    /// user's name to the BLL, then reloads the list.
    /// </summary>
    private async Task DeleteSelectedAdvancedInvoiceAsync()
    {
        if (!database.IsReady)
        {
            SetAdvancedDeleteStatus("Database not ready.", true);
            return;
        }

        if (SelectedAdvancedInvoice == null)
        {
            SetAdvancedDeleteStatus("Please select an invoice.", true);
            return;
        }

        // The number is captured before the confirmation, so the delete targets the invoice named
        // in the prompt even if the selection changes meanwhile.
        var invoiceNo = SelectedAdvancedInvoice.InvoiceNo;
        if (!await DisplayAlertAsync("Delete Item", $"Are you sure want to delete invoice {invoiceNo}?", "Yes", "No"))
        {
            SetAdvancedDeleteStatus("Delete cancelled.", false);
            return;
        }

        IsBusy = true;
        SetAdvancedDeleteStatus($"Deleting {invoiceNo}...", false);
        try
        {
            await bootstrap.InitializeAsync().ConfigureAwait(false);

            // The receipt type is read again at delete time from AdvancedReceiptType, so it must
            // still match the list the invoice was picked from.
            var receiptType = MapAdvancedReceiptType(AdvancedReceiptType);
            string? error = null;
            var success = await Task.Run(() =>
                oldDataBll.DeleteAdvancedInvoice(receiptType, invoiceNo, appState.CurrentUserName, out error)).ConfigureAwait(false);

            if (!success)
            {
                // Failures are shown both beside the Advanced list and on the main status line.
                var msg = error ?? "Invoice delete failed.";
                SetAdvancedDeleteStatus(msg, true);
                await SetStatusAsync(msg, true);
                return;
            }

            var msgOk = $"Deleted {invoiceNo} successfully. Database compacted.";
            SetAdvancedDeleteStatus(msgOk, false);
            await SetStatusAsync(msgOk, false);
            // Reloading drops the deleted row and selects again according to the current filter.
            await LoadAdvancedInvoiceListAsync();
        }
        catch (Exception ex)
        {
            var msg = "Delete failed: " + ex.Message;
            SetAdvancedDeleteStatus(msg, true);
            await SetStatusAsync(msg, true);
        }
        finally
        {
            await MainThread.InvokeOnMainThreadAsync(() => IsBusy = false);
        }
    }

    /// <summary>
    /// Trimmed, case-sensitive labels; anything else, including null or empty, maps to Sales.
    /// </summary>
    private static OldDataMaintenanceBLL.AdvancedReceiptType MapAdvancedReceiptType(string receiptTypeLabel) =>
        (receiptTypeLabel ?? "").Trim() switch
        {
            "Quotation" => OldDataMaintenanceBLL.AdvancedReceiptType.Quotation,
            "Purchase" => OldDataMaintenanceBLL.AdvancedReceiptType.Purchase,
            _ => OldDataMaintenanceBLL.AdvancedReceiptType.Sales
        };

    /// <summary>
    /// Re-evaluates every command that has a can-execute test; called whenever IsBusy changes.
    /// </summary>
    private void RefreshCommands()
    {
        (SaveCommand as Command)?.ChangeCanExecute();
        (BackupCommand as Command)?.ChangeCanExecute();
        (RestoreCommand as Command)?.ChangeCanExecute();
        (CopyDatabaseCommand as Command)?.ChangeCanExecute();
        (ReloadCommand as Command)?.ChangeCanExecute();
        (SelectShopLogoCommand as Command)?.ChangeCanExecute();
        (ClearShopLogoCommand as Command)?.ChangeCanExecute();
        (AddPaymentMethodCommand as Command)?.ChangeCanExecute();
        (RemovePaymentMethodCommand as Command)?.ChangeCanExecute();
        (AddGstTaxPercentCommand as Command)?.ChangeCanExecute();
        (RemoveGstTaxPercentCommand as Command)?.ChangeCanExecute();
        (ExecuteDeleteOldDataCommand as Command)?.ChangeCanExecute();
        (DeleteSelectedAdvancedInvoiceCommand as Command)?.ChangeCanExecute();
    }

    /// <summary>
    /// A missing directory and a directory without matching files both read as no backups, and any
    /// IO failure reads as unavailable instead of throwing.
    /// </summary>
    private void RefreshBackupInfo()
    {
        try
        {
            var directory = backupService.BackupsDirectory;
            if (!Directory.Exists(directory))
            {
                LatestBackupSummary = "No backups created yet.";
                return;
            }

            // Only files matching "MiveZo_*.db" count as backups. The newest is chosen by
            // last write time.
            var latest = new DirectoryInfo(directory)
                .EnumerateFiles("MiveZo_*.db")
                .OrderByDescending(file => file.LastWriteTimeUtc)
                .FirstOrDefault();

            // Size is bytes divided by 1024 twice with up to two decimals: 5,242,880 bytes shows
            // as "5 MB" and 1,572,864 as "1.5 MB".
            LatestBackupSummary = latest == null
                ? "No backups created yet."
                : $"Latest backup: {latest.Name} ({latest.Length / 1024d / 1024d:0.##} MB)";
        }
        catch
        {
            LatestBackupSummary = "Backup information unavailable.";
        }
    }
    /// <summary>
    /// Returns true only when the accept button is pressed; with no active page it returns false,
    /// so callers treat that as a refusal.
    /// </summary>
    private static async Task<bool> DisplayAlertAsync(string title, string message, string accept, string cancel)
    {
        var page = GetActivePage();
        if (page == null)
        {
            return false;
        }

        return await MainThread.InvokeOnMainThreadAsync(() => page.DisplayAlert(title, message, accept, cancel));
    }

    /// <summary>
    /// Returns the text of the pressed button or the cancel text, or null when there is no page to
    /// show the sheet on.
    /// </summary>
    private static async Task<string?> DisplayActionSheetAsync(string title, string? cancel, IReadOnlyList<string> buttons)
    {
        var page = GetActivePage();
        if (page == null)
        {
            return null;
        }

        return await MainThread.InvokeOnMainThreadAsync(() =>
            page.DisplayActionSheet(title, cancel, null, buttons.ToArray()));
    }

    /// <summary>
    /// The Shell's current page is preferred; without Shell the first window's root page is used,
    /// and null is returned when neither exists.
    /// </summary>
    private static Page? GetActivePage()
    {
        var shellPage = Shell.Current?.CurrentPage;
        if (shellPage != null)
        {
            return shellPage;
        }

        return Application.Current?.Windows.FirstOrDefault()?.Page;
    }
}
