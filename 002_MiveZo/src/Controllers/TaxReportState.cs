/*
 * Backs a tax report screen with four sub-types: tax payable, e-filing sales, e-filing summary and
 * a GSTR-1 wizard, each read for a start/end date range. Changing the sub-type, either date or a
 * GSTR-1 section filter starts LoadAsync. LoadAsync waits for app bootstrap, then on the main
 * thread reloads settings (date format, shop state) and runs the one loader that matches
 * SelectedSubType. Each loader fills observable collections and formatted text properties, sets a
 * status line and raises export-state notifications. BuildReportDocument turns the visible
 * sub-type into an exportable document, and two commands build a GSTR-1 CSV for sharing. The
 * isLoading flag stops overlapping loads, and IsBusy drives command availability and empty-state
 * visibility.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Windows.Input;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Storage;
using MiveZo.BLL.Reports;
using MiveZo.BLL.Settings;
using MiveZo.Constants;
using MiveZo.DS;
using MiveZo.DS.Entities;
using MiveZo.Services;

namespace MiveZo.Controllers;

public sealed class TaxReportState : ReportStateBase
{
    /// <summary>
    /// Supplies IsReady and LastError for the readiness check at the start of each load, and
    /// PosIniPath, from which every settings read is made.
    /// </summary>
    private readonly IDatabaseService database;

    /// <summary>
    /// Its InitializeAsync is awaited at the start of every load, before any database access.
    /// </summary>
    private readonly IAppBootstrapService bootstrap;

    /// <summary>
    /// Source of the tax payable report, the e-filing sales list and the e-filing summary.
    /// </summary>
    private readonly ReportsBLL reportsBll;
    /// <summary>
    /// Source of the GSTR-1 lines; its DefaultB2ClThreshold is passed through unchanged.
    /// </summary>
    private readonly Gstr1ExportBLL gstr1ExportBll;

    /// <summary>
    /// Settings are read again on every load and on every GSTR-1 export or share, so a changed date
    /// format or GSTIN takes effect without rebuilding this object.
    /// </summary>
    private readonly SettingsBLL settingsBll;

    /// <summary>
    /// Supplies GST mode, the purchase-tax switch, the list display limit and any pending sub-type
    /// request.
    /// </summary>
    private readonly AppState appState;

    /// <summary>
    /// Used for handing the GSTR-1 CSV to the share sheet and for opening WhatsApp with a summary
    /// message.
    /// </summary>
    private readonly IBillActionService billActions;

    /// <summary>
    /// The default must equal the literal that ShowTaxPayable compares against, or no loader would
    /// run on the first load. Description and phase hint below start from the same string so they
    /// agree before any setter runs.
    /// </summary>
    private string selectedSubType =
        "Tax Payable";

    private string description =
        TaxSubTypes.GetDescription(
            "Tax Payable");

    private string phaseHint =
        TaxSubTypes.GetPhaseHint(
            "Tax Payable");

    /// <summary>
    /// Replaced by settings.DateFormat on each load. It feeds FormatDate, the date pickers through
    /// DatePickerFormat, and every BLL query.
    /// </summary>
    private string dateFormat =
        "dd/MM/yyyy";

    /// <summary>
    /// Rebuilt by UpdateReportPeriodText and exposed as ReportSubtitle.
    /// </summary>
    private string reportPeriodText = "";

    /// <summary>
    /// Both dates start on today, so the first load covers a single day.
    /// </summary>
    private DateTime startDate =
        DateTime.Today;

    private DateTime endDate =
        DateTime.Today;

    /// <summary>
    /// These four flags are written only by ApplyTotals and control which total rows appear on
    /// screen and in the export.
    /// </summary>
    private bool showSectionTotals;

    private bool showGrandTotal;

    private bool hasItemSales;

    private bool hasServiceLines;

    /// <summary>
    /// Copy of appState.EnablePurchaseTax taken at the start of each tax payable load. Export
    /// headers and rows follow this copy, so they match the data that was loaded even if the app
    /// setting changes later.
    /// </summary>
    private bool enablePurchaseTax;

    /// <summary>
    /// The total, item-sales, service and grand text fields below hold money already formatted by
    /// FormatMoney. ApplyTotals writes all of them in one pass.
    /// </summary>
    private string totalBillText = "";

    private string totalTaxText = "";

    private string totalPurchaseTaxText = "";

    private string totalTaxPayableText = "";

    private string itemSalesTotalLabel = "";

    private string itemSalesBillText = "";

    private string itemSalesTaxText = "";

    private string itemSalesPurchaseTaxText = "";

    private string itemSalesPayableText = "";

    private string serviceTotalLabel = "";

    private string serviceBillText = "";

    private string serviceTaxText = "";

    private string servicePurchaseTaxText = "";

    private string servicePayableText = "";

    private string grandTotalLabel = "";

    private string grandBillText = "";

    private string grandTaxText = "";

    private string grandPurchaseTaxText = "";

    private string grandPayableText = "";

    /// <summary>
    /// Non-empty only while purchase tax offset is enabled. It is exported as the first summary
    /// line in that mode.
    /// </summary>
    private string purchaseTaxModeText = "";

    /// <summary>
    /// E-filing sales figures are sums over every bill returned for the range, not only over the
    /// rows kept in EFilingSalesLines.
    /// </summary>
    private string eFilingSalesTaxableText = "";

    private string eFilingSalesTaxText = "";

    private string eFilingSalesGrandText = "";

    /// <summary>
    /// Counts are kept as invariant-culture strings so they can go straight into report lines and
    /// messages.
    /// </summary>
    private string eFilingSalesBillCount = "0";

    /// <summary>
    /// The summary fields are written only when GetEFilingSummaryByDateRange returns a report. On
    /// failure they keep their last values, and HasEFilingSummary is set false instead.
    /// </summary>
    private string eFilingSummarySalesTaxableText = "";

    private string eFilingSummarySalesTaxText = "";

    private string eFilingSummarySalesGrandText = "";

    private string eFilingSummarySalesBillCount = "0";

    private string eFilingSummaryPurchaseTaxableText = "";

    private string eFilingSummaryPurchaseTaxText = "";

    private string eFilingSummaryPurchaseGrandText = "";

    private string eFilingSummaryPurchaseBillCount = "0";

    private string eFilingSummaryServiceBillCount = "0";

    private string eFilingSummaryServiceTaxableText = "";

    private string eFilingSummaryServiceTaxText = "";

    private string eFilingSummaryServiceGrandText = "";

    /// <summary>
    /// All three GSTR-1 sections start included. Toggling any of them reloads unless a load is
    /// already running.
    /// </summary>
    private bool includeGstr1B2B = true;

    private bool includeGstr1B2CL = true;

    private bool includeGstr1B2CS = true;

    /// <summary>
    /// Counts of loaded GSTR-1 lines whose Section equals the matching literal exactly.
    /// </summary>
    private string gstr1B2BCount = "0";

    private string gstr1B2CLCount = "0";

    private string gstr1B2CSCount = "0";

    private string gstr1TaxableText = "";

    private string gstr1TaxText = "";

    /// <summary>
    /// Taken from settings.State, with null turned into "". It is passed to the e-filing and GSTR-1
    /// queries.
    /// </summary>
    private string shopState = "";

    /// <summary>
    /// Changing this re-evaluates command availability. See the IsBusy setter.
    /// </summary>
    private bool isBusy;

    private string statusMessage = "";

    private bool statusIsError;

    /// <summary>
    /// Guards against re-entry into LoadCoreAsync. It is set before bootstrap starts and cleared on
    /// each exit path: the database-not-ready branch, the finally after a loader runs, and the
    /// catch.
    /// </summary>
    private bool isLoading;

    /// <summary>
    /// Only stores dependencies and builds collections and commands; nothing is loaded here. A
    /// caller must call LoadAsync or change a property to fill the report.
    /// </summary>
    public TaxReportState(
        IDatabaseService database,
        IAppBootstrapService bootstrap,
        ReportsBLL reportsBll,
        Gstr1ExportBLL gstr1ExportBll,
        SettingsBLL settingsBll,
        AppState appState,
        IBillActionService billActions)
        : base(appState, billActions, settingsBll, database)
    {
        this.database = database;
        this.bootstrap = bootstrap;
        this.reportsBll = reportsBll;
        this.gstr1ExportBll = gstr1ExportBll;
        this.settingsBll = settingsBll;
        this.appState = appState;
        this.billActions = billActions;
        // The picker list is a copy of TaxSubTypes.All, which ApplyPendingSubType uses to reject
        // unknown names.
        SubTypes =
            new ObservableCollection<string>(
                TaxSubTypes.All);

        ItemSalesLines =
            new ObservableCollection<TaxPayableLine>();

        ServiceLines =
            new ObservableCollection<TaxPayableLine>();

        EFilingSalesLines =
            new ObservableCollection<EFilingSalesLine>();

        Gstr1Lines =
            new ObservableCollection<Gstr1Line>();

        // Refresh is disabled while busy. LoadCoreAsync catches its own exceptions, so the async
        // lambda does not throw from the command.
        RefreshCommand =
            new Command(
                async () =>
                    await LoadAsync(),
                () =>
                    !IsBusy);

        // Export and share need GSTR-1 lines and an idle state. Their availability is re-queried
        // only when IsBusy changes, which happens at the end of each load, after the lines are
        // filled.
        ExportGstr1CsvCommand =
            new Command(
                async () =>
                await ExportGstr1CsvAsync(),
                () =>
                !IsBusy && HasGstr1Lines);

        ShareGstr1WhatsAppCommand =
            new Command(
                async () =>
                await ShareGstr1WhatsAppAsync(),
                () =>
                !IsBusy && HasGstr1Lines);

        // Runs with the default date format, because settings are not read until the first load
        // rebuilds this text.
        UpdateReportPeriodText();
    }

    public ObservableCollection<string> SubTypes
    {
        get;
    }

    public ObservableCollection<TaxPayableLine> ItemSalesLines
    {
        get;
    }

    public ObservableCollection<TaxPayableLine> ServiceLines
    {
        get;
    }

    public ObservableCollection<EFilingSalesLine> EFilingSalesLines
    {
        get;
    }

    public ObservableCollection<Gstr1Line> Gstr1Lines
    {
        get;
    }

    public ICommand ExportGstr1CsvCommand
    {
        get;
    }

    public ICommand ShareGstr1WhatsAppCommand
    {
        get;
    }

    /// <summary>
    /// The report heading is the sub-type name itself.
    /// </summary>
    public override string ReportTitle =>
        SelectedSubType;

    public override string ReportSubtitle =>
        reportPeriodText;

    /// <summary>
    /// Tax payable is exportable when either line list has rows, and needs no GST mode. The other
    /// three sub-types also need GST mode and their own data. Example: E-filing Sales with rows but
    /// GST mode off gives false, so BuildReportDocument returns null.
    /// </summary>
    public override bool CanExportReport =>
        (ShowTaxPayable && HasAnyLines)
        || (ShowEFilingSales && HasEFilingLines && ShowGstMode)
        || (ShowEFilingSummary && HasEFilingSummary && ShowGstMode)
        || (ShowGstr1Wizard && HasGstr1Lines && ShowGstMode);

    /// <summary>
    /// Blank values are ignored, and setting the current value again returns before any reload. A
    /// new value refreshes the text and visibility flags, then starts a load without awaiting it.
    /// That load returns at once if another is already running.
    /// </summary>
    public string SelectedSubType
    {
        get =>
            selectedSubType;

        set
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return;
            }

            if (!Set(
                    ref selectedSubType,
                    value))
            {
                return;
            }

            // Description and phase hint are private-set and change only through this setter.
            Description =
                TaxSubTypes.GetDescription(
                    value);

            PhaseHint =
                TaxSubTypes.GetPhaseHint(
                    value);

            NotifySubTypeUiChanged();
            NotifyReportHeadingChanged();
            UpdateReportPeriodText();
            NotifyExportStateChanged();
            // Discarded task: LoadCoreAsync reports failures through the status line rather than
            // by throwing.
            _ = LoadAsync();
        }
    }

    /// <summary>
    /// The subtitle is rebuilt on every change, even during a load.
    /// </summary>
    public DateTime StartDate
    {
        get =>
            startDate;

        set
        {
            if (!Set(
                    ref startDate,
                    value))
            {
                return;
            }

            UpdateReportPeriodText();

            // No reload while isLoading is set, because LoadCoreAsync would return at once anyway.
            // UsesDateRange is true for all four known sub-types.
            if (!isLoading && UsesDateRange)
            {
                _ =
                    LoadAsync();
            }
        }
    }

    public DateTime EndDate
    {
        get =>
            endDate;

        set
        {
            if (!Set(
                    ref endDate,
                    value))
            {
                return;
            }

            UpdateReportPeriodText();

            // Same rule as StartDate: the subtitle always updates, and a reload starts only when
            // idle and the sub-type uses a date range.
            if (!isLoading && UsesDateRange)
            {
                _ =
                    LoadAsync();
            }
        }
    }

    /// <summary>
    /// Set by the SelectedSubType setter from TaxSubTypes.
    /// </summary>
    public string Description
    {
        get =>
            description;

        private set =>
            Set(
                ref description,
                value);
    }

    public string PhaseHint
    {
        get =>
            phaseHint;

        private set =>
            Set(
                ref phaseHint,
                value);
    }

    public string TotalBillText
    {
        get =>
            totalBillText;

        private set =>
            Set(
                ref totalBillText,
                value);
    }

    public string TotalTaxText
    {
        get =>
            totalTaxText;

        private set =>
            Set(
                ref totalTaxText,
                value);
    }

    public string TotalPurchaseTaxText
    {
        get =>
            totalPurchaseTaxText;

        private set =>
            Set(
                ref totalPurchaseTaxText,
                value);
    }

    public string TotalTaxPayableText
    {
        get =>
            totalTaxPayableText;

        private set =>
            Set(
                ref totalTaxPayableText,
                value);
    }

    public string ItemSalesTotalLabel
    {
        get =>
            itemSalesTotalLabel;

        private set =>
            Set(
                ref itemSalesTotalLabel,
                value);
    }

    public string ItemSalesBillText
    {
        get =>
            itemSalesBillText;

        private set =>
            Set(
                ref itemSalesBillText,
                value);
    }

    public string ItemSalesTaxText
    {
        get =>
            itemSalesTaxText;

        private set =>
            Set(
                ref itemSalesTaxText,
                value);
    }

    public string ItemSalesPurchaseTaxText
    {
        get =>
            itemSalesPurchaseTaxText;

        private set =>
            Set(
                ref itemSalesPurchaseTaxText,
                value);
    }

    public string ItemSalesPayableText
    {
        get =>
            itemSalesPayableText;

        private set =>
            Set(
                ref itemSalesPayableText,
                value);
    }

    public string ServiceTotalLabel
    {
        get =>
            serviceTotalLabel;

        private set =>
            Set(
                ref serviceTotalLabel,
                value);
    }

    public string ServiceBillText
    {
        get =>
            serviceBillText;

        private set =>
            Set(
                ref serviceBillText,
                value);
    }

    public string ServiceTaxText
    {
        get =>
            serviceTaxText;

        private set =>
            Set(
                ref serviceTaxText,
                value);
    }

    public string ServicePurchaseTaxText
    {
        get =>
            servicePurchaseTaxText;

        private set =>
            Set(
                ref servicePurchaseTaxText,
                value);
    }

    public string ServicePayableText
    {
        get =>
            servicePayableText;

        private set =>
            Set(
                ref servicePayableText,
                value);
    }

    public string GrandTotalLabel
    {
        get =>
            grandTotalLabel;

        private set =>
            Set(
                ref grandTotalLabel,
                value);
    }

    public string GrandBillText
    {
        get =>
            grandBillText;

        private set =>
            Set(
                ref grandBillText,
                value);
    }

    public string GrandTaxText
    {
        get =>
            grandTaxText;

        private set =>
            Set(
                ref grandTaxText,
                value);
    }

    public string GrandPurchaseTaxText
    {
        get =>
            grandPurchaseTaxText;

        private set =>
            Set(
                ref grandPurchaseTaxText,
                value);
    }

    public string GrandPayableText
    {
        get =>
            grandPayableText;

        private set =>
            Set(
                ref grandPayableText,
                value);
    }

    /// <summary>
    /// True only when the loaded report asked for section totals. Each section row also needs that
    /// section to have lines.
    /// </summary>
    public bool ShowSectionTotals
    {
        get =>
            showSectionTotals;

        private set =>
            Set(
                ref showSectionTotals,
                value);
    }

    /// <summary>
    /// ApplyTotals sets this only when section totals are on and both item sales and service lines
    /// exist.
    /// </summary>
    public bool ShowGrandTotal
    {
        get =>
            showGrandTotal;

        private set =>
            Set(
                ref showGrandTotal,
                value);
    }

    public bool HasItemSales
    {
        get =>
            hasItemSales;

        private set =>
            Set(
                ref hasItemSales,
                value);
    }

    public bool HasServiceLines
    {
        get =>
            hasServiceLines;

        private set =>
            Set(
                ref hasServiceLines,
                value);
    }

    /// <summary>
    /// Private setter. It reflects the copy taken in LoadTaxPayable, not a live view of appState.
    /// </summary>
    public bool EnablePurchaseTax
    {
        get =>
            enablePurchaseTax;

        private set =>
            Set(
                ref enablePurchaseTax,
                value);
    }

    /// <summary>
    /// These two are computed from EnablePurchaseTax and always opposite. LoadTaxPayable raises
    /// their change notifications right after assigning EnablePurchaseTax.
    /// </summary>
    public bool ShowPurchaseTaxBreakdown =>
        EnablePurchaseTax;

    public bool ShowSimpleTaxPayable =>
        !EnablePurchaseTax;

    public string PurchaseTaxModeText
    {
        get =>
            purchaseTaxModeText;

        private set =>
            Set(
                ref purchaseTaxModeText,
                value);
    }

    public string EFilingSalesTaxableText
    {
        get =>
            eFilingSalesTaxableText;

        private set =>
            Set(
                ref eFilingSalesTaxableText,
                value);
    }

    public string EFilingSalesTaxText
    {
        get =>
            eFilingSalesTaxText;

        private set =>
            Set(
                ref eFilingSalesTaxText,
                value);
    }

    public string EFilingSalesGrandText
    {
        get =>
            eFilingSalesGrandText;

        private set =>
            Set(
                ref eFilingSalesGrandText,
                value);
    }

    public string EFilingSalesBillCount
    {
        get =>
            eFilingSalesBillCount;

        private set =>
            Set(
                ref eFilingSalesBillCount,
                value);
    }

    public string EFilingSummarySalesTaxableText
    {
        get =>
            eFilingSummarySalesTaxableText;

        private set =>
            Set(
                ref eFilingSummarySalesTaxableText,
                value);
    }

    public string EFilingSummarySalesTaxText
    {
        get =>
            eFilingSummarySalesTaxText;

        private set =>
            Set(
                ref eFilingSummarySalesTaxText,
                value);
    }

    public string EFilingSummarySalesGrandText
    {
        get =>
            eFilingSummarySalesGrandText;

        private set =>
            Set(
                ref eFilingSummarySalesGrandText,
                value);
    }

    public string EFilingSummarySalesBillCount
    {
        get =>
            eFilingSummarySalesBillCount;

        private set =>
            Set(
                ref eFilingSummarySalesBillCount,
                value);
    }

    public string EFilingSummaryPurchaseTaxableText
    {
        get =>
            eFilingSummaryPurchaseTaxableText;

        private set =>
            Set(
                ref eFilingSummaryPurchaseTaxableText,
                value);
    }

    public string EFilingSummaryPurchaseTaxText
    {
        get =>
            eFilingSummaryPurchaseTaxText;

        private set =>
            Set(
                ref eFilingSummaryPurchaseTaxText,
                value);
    }

    public string EFilingSummaryPurchaseGrandText
    {
        get =>
            eFilingSummaryPurchaseGrandText;

        private set =>
            Set(
                ref eFilingSummaryPurchaseGrandText,
                value);
    }

    public string EFilingSummaryPurchaseBillCount
    {
        get =>
            eFilingSummaryPurchaseBillCount;

        private set =>
            Set(
                ref eFilingSummaryPurchaseBillCount,
                value);
    }

    public string EFilingSummaryServiceBillCount
    {
        get =>
            eFilingSummaryServiceBillCount;

        private set =>
            Set(
                ref eFilingSummaryServiceBillCount,
                value);
    }

    public string EFilingSummaryServiceTaxableText
    {
        get =>
            eFilingSummaryServiceTaxableText;

        private set =>
            Set(
                ref eFilingSummaryServiceTaxableText,
                value);
    }

    public string EFilingSummaryServiceTaxText
    {
        get =>
            eFilingSummaryServiceTaxText;

        private set =>
            Set(
                ref eFilingSummaryServiceTaxText,
                value);
    }

    public string EFilingSummaryServiceGrandText
    {
        get =>
            eFilingSummaryServiceGrandText;

        private set =>
            Set(
                ref eFilingSummaryServiceGrandText,
                value);
    }

    /// <summary>
    /// Plain auto-property whose setter raises no change notification. LoadEFilingSummary raises
    /// one explicitly after each assignment.
    /// </summary>
    public bool HasEFilingSummary
    {
        get;
        private set;
    }

    /// <summary>
    /// Unlike the other GST flags, this reads appState.IsGstMode live each time it is evaluated.
    /// </summary>
    public bool ShowServiceTaxGstBreakdown =>
        ShowTaxPayable && appState.IsGstMode;

    /// <summary>
    /// The four Show* flags compare SelectedSubType ordinally with fixed literals. A name in
    /// TaxSubTypes.All that matches none of them gets no loader, no export branch and no visible
    /// section.
    /// </summary>
    public bool ShowTaxPayable =>
        string.Equals(
            SelectedSubType,
            "Tax Payable",
            StringComparison.Ordinal);

    public bool ShowEFilingSales =>
        string.Equals(
            SelectedSubType,
            "E-filing Sales",
            StringComparison.Ordinal);

    public bool ShowEFilingSummary =>
        string.Equals(
            SelectedSubType,
            "E-filing Summary",
            StringComparison.Ordinal);

    public bool ShowGstr1Wizard =>
        string.Equals(
            SelectedSubType,
            "GSTR-1 Wizard",
            StringComparison.Ordinal);

    /// <summary>
    /// True for every one of the four known sub-types, so date changes reload each of them. For any
    /// other name it is false.
    /// </summary>
    public bool UsesDateRange =>
        ShowTaxPayable || ShowEFilingSales || ShowEFilingSummary || ShowGstr1Wizard;

    /// <summary>
    /// Re-raised after each load, because the format can change when settings are re-read.
    /// </summary>
    public string DatePickerFormat =>
        dateFormat;

    public bool ShowGstMode =>
        appState.IsGstMode;

    /// <summary>
    /// Shown only for the three GST-only sub-types when GST mode is off.
    /// </summary>
    public bool ShowNonGstMessage =>
        (ShowEFilingSales || ShowEFilingSummary || ShowGstr1Wizard) && !appState.IsGstMode;

    /// <summary>
    /// Computed from collection counts, so changes to the collections do not notify it. It is
    /// raised explicitly after each load and in NotifySubTypeUiChanged.
    /// </summary>
    public bool HasAnyLines =>
        ItemSalesLines.Count > 0
        || ServiceLines.Count > 0;

    public bool HasEFilingLines =>
        EFilingSalesLines.Count > 0;

    public bool HasGstr1Lines =>
        Gstr1Lines.Count > 0;

    /// <summary>
    /// Hidden while busy, so the empty message does not show during a load before the lists are
    /// filled.
    /// </summary>
    public bool ShowEmptyState =>
        ShowTaxPayable
        && !IsBusy
        && !HasAnyLines;

    /// <summary>
    /// Needs GST mode too, because outside GST mode the non-GST message is shown instead of an
    /// empty list.
    /// </summary>
    public bool ShowEFilingEmptyState =>
        ShowEFilingSales
        && ShowGstMode
        && !IsBusy
        && !HasEFilingLines;

    public bool ShowGstr1EmptyState =>
        ShowGstr1Wizard
        && ShowGstMode
        && !IsBusy
        && !HasGstr1Lines;

    /// <summary>
    /// The reload is not gated on the GSTR-1 wizard being selected, so toggling this while another
    /// sub-type is showing reloads that sub-type.
    /// </summary>
    public bool IncludeGstr1B2B
    {
        get =>
            includeGstr1B2B;

        set
        {
            if (!Set(
                    ref includeGstr1B2B,
                    value))
            {
                return;
            }

            if (!isLoading)
            {
                _ = LoadAsync();
            }
        }
    }

    public bool IncludeGstr1B2CL
    {
        get =>
            includeGstr1B2CL;

        set
        {
            if (!Set(
                    ref includeGstr1B2CL,
                    value))
            {
                return;
            }

            if (!isLoading)
            {
                _ = LoadAsync();
            }
        }
    }

    public bool IncludeGstr1B2CS
    {
        get =>
            includeGstr1B2CS;

        set
        {
            if (!Set(
                    ref includeGstr1B2CS,
                    value))
            {
                return;
            }

            if (!isLoading)
            {
                _ = LoadAsync();
            }
        }
    }

    /// <summary>
    /// Private-set. LoadGstr1Wizard writes the three counts from the lines returned by the query.
    /// </summary>
    public string Gstr1B2BCount
    {
        get =>
            gstr1B2BCount;

        private set =>
            Set(
                ref gstr1B2BCount,
                value);
    }

    public string Gstr1B2CLCount
    {
        get =>
            gstr1B2CLCount;

        private set =>
            Set(
                ref gstr1B2CLCount,
                value);
    }

    public string Gstr1B2CSCount
    {
        get =>
            gstr1B2CSCount;

        private set =>
            Set(
                ref gstr1B2CSCount,
                value);
    }

    public string Gstr1TaxableText
    {
        get =>
            gstr1TaxableText;

        private set =>
            Set(
                ref gstr1TaxableText,
                value);
    }

    public string Gstr1TaxText
    {
        get =>
            gstr1TaxText;

        private set =>
            Set(
                ref gstr1TaxText,
                value);
    }

    /// <summary>
    /// The setter returns early when the value is unchanged. Otherwise it re-queries all three
    /// commands' can-execute and re-raises the three empty-state flags, since each of them reads
    /// IsBusy.
    /// </summary>
    public bool IsBusy
    {
        get =>
            isBusy;

        private set
        {
            if (!Set(
                    ref isBusy,
                    value))
            {
                return;
            }

            (RefreshCommand as Command)
                ?.ChangeCanExecute();

            (ExportGstr1CsvCommand as Command)
                ?.ChangeCanExecute();
            (ShareGstr1WhatsAppCommand as Command)
                ?.ChangeCanExecute();

            OnPropertyChanged(
                nameof(ShowEmptyState));

            OnPropertyChanged(
                nameof(ShowEFilingEmptyState));

            OnPropertyChanged(
                nameof(ShowGstr1EmptyState));
        }
    }

    /// <summary>
    /// SetStatus writes this together with StatusIsError and raises HasStatusMessage, which is
    /// derived from it.
    /// </summary>
    public string StatusMessage
    {
        get =>
            statusMessage;

        private set =>
            Set(
                ref statusMessage,
                value);
    }

    public bool StatusIsError
    {
        get =>
            statusIsError;

        private set =>
            Set(
                ref statusIsError,
                value);
    }

    /// <summary>
    /// Derived from StatusMessage. Only SetStatus raises its change notification.
    /// </summary>
    public bool HasStatusMessage =>
        !string.IsNullOrWhiteSpace(
            StatusMessage);

    public ICommand RefreshCommand
    {
        get;
    }

    /// <summary>
    /// Public entry point shared by the refresh command and the property setters.
    /// </summary>
    public Task LoadAsync()
    {
        return LoadCoreAsync();
    }

    /// <summary>
    /// Consumes a sub-type request left in AppState. A name not in SubTypes is taken and dropped. A
    /// name equal to the current selection causes no reload, because the setter's Set call returns
    /// false.
    /// </summary>
    public void ApplyPendingSubType()
    {
        if (!appState.TryTakePendingTaxReportSubType(
                out string subType))
        {
            return;
        }

        if (SubTypes.Contains(subType))
        {
            SelectedSubType =
                subType;
        }
    }

    /// <summary>
    /// Re-raises the picker's bindings without changing any value, so a rebuilt picker can show the
    /// current selection again.
    /// </summary>
    public void RefreshSubTypePickerBindings()
    {
        OnPropertyChanged(
            nameof(SubTypes));

        OnPropertyChanged(
            nameof(SelectedSubType));
    }

    /// <summary>
    /// Returns null when nothing is exportable. Otherwise it takes the shop header from
    /// CreateBaseDocument and copies it into a new document whose lines and tables depend on the
    /// sub-type. The three GST branches are checked first, and tax payable is the fallthrough case.
    /// </summary>
    protected override ReportDocument?
        BuildReportDocument()
    {
        if (!CanExportReport)
        {
            return null;
        }

        ReportDocument baseDoc =
            CreateBaseDocument(
                ReportTitle,
                ReportSubtitle);

        // The table uses EFilingSalesLines, which holds at most the display limit of rows, while
        // the summary lines carry counts and totals for the whole range. Example: 120 bills with a
        // limit of 50 export 50 table rows under a "Bills" value of 120.
        if (ShowEFilingSales)
        {
            return new ReportDocument
            {
                ShopName =
                    baseDoc.ShopName,
                ShopAddress =
                    baseDoc.ShopAddress,
                ShopPhone =
                    baseDoc.ShopPhone,
                ShopLogoData =
                    baseDoc.ShopLogoData,
                ShopTaxLine =
                    baseDoc.ShopTaxLine,
                ShopRegLine =
                    baseDoc.ShopRegLine,
                ReportTitle =
                    baseDoc.ReportTitle,
                Subtitle =
                    baseDoc.Subtitle,
                Lines =
                [
                    new ReportLine
                    {
                        Label = "Bills",
                        Value =
                            EFilingSalesBillCount
                    },
                    new ReportLine
                    {
                        Label =
                            "Taxable value",
                        Value =
                            EFilingSalesTaxableText
                    },
                    new ReportLine
                    {
                        Label =
                            "Tax amount",
                        Value =
                            EFilingSalesTaxText
                    },
                    new ReportLine
                    {
                        Label =
                            "Grand total",
                        Value =
                            EFilingSalesGrandText
                    }
                ],
                Tables =
                [
                    new ReportTableSection
                    {
                        // Ten headers in the same order as the row built below. Money columns go
                        // through PdfMoney, not FormatMoney.
                        Title =
                            "E-filing sales",
                        Headers =
                        [
                            "Section",
                            "Bill no.",
                            "Bill date",
                            "Customer",
                            "Buyer GSTIN",
                            "State",
                            "Supply",
                            "Taxable value",
                            "Tax",
                            "Grand total"
                        ],
                        Rows =
                        EFilingSalesLines
                            .Select(
                                line =>
                                (IReadOnlyList<string>)
                                [
                                    line.Section,
                                    line.BillNo,
                                    line.BillDate,
                                    line.CustomerName,
                                    line.BuyerGstin,
                                    line.BuyerState,
                                    line.SupplyType,
                                    PdfMoney(
                                        line.TaxableValue),
                                    PdfMoney(
                                        line.TaxAmount),
                                    PdfMoney(
                                        line.GrandTotal)
                                ])
                            .ToList()
                    }
                ]
            };
        }

        // The summary export has labelled lines only and no table, in the order sales, service,
        // purchase.
        if (ShowEFilingSummary)
        {
            return new ReportDocument
            {
                ShopName =
                    baseDoc.ShopName,
                ShopAddress =
                    baseDoc.ShopAddress,
                ShopPhone =
                    baseDoc.ShopPhone,
                ShopLogoData =
                    baseDoc.ShopLogoData,
                ShopTaxLine =
                    baseDoc.ShopTaxLine,
                ShopRegLine =
                    baseDoc.ShopRegLine,
                ReportTitle =
                    baseDoc.ReportTitle,
                Subtitle =
                    baseDoc.Subtitle,
                Lines =
                [
                    new ReportLine
                    {
                        Label =
                            "Sales bills",
                        Value =
                            EFilingSummarySalesBillCount
                    },
                    new ReportLine
                    {
                        Label =
                            "Sales taxable value",
                        Value =
                            EFilingSummarySalesTaxableText
                    },
                    new ReportLine
                    {
                        Label =
                            "Sales tax",
                        Value =
                            EFilingSummarySalesTaxText
                    },
                    new ReportLine
                    {
                        Label =
                            "Sales grand total",
                        Value =
                            EFilingSummarySalesGrandText
                    },
                    new ReportLine
                    {
                        Label =
                            "Service bills",
                        Value =
                            EFilingSummaryServiceBillCount
                    },
                    new ReportLine
                    {
                        Label =
                            "Service taxable value",
                        Value =
                            EFilingSummaryServiceTaxableText
                    },
                    new ReportLine
                    {
                        Label =
                            "Service tax",
                        Value =
                            EFilingSummaryServiceTaxText
                    },
                    new ReportLine
                    {
                        Label =
                            "Service grand total",
                        Value =
                            EFilingSummaryServiceGrandText
                    },
                    new ReportLine
                    {
                        Label =
                            "Purchase bills",
                        Value =
                            EFilingSummaryPurchaseBillCount
                    },
                    new ReportLine
                    {
                        Label =
                            "Purchase taxable value",
                        Value =
                            EFilingSummaryPurchaseTaxableText
                    },
                    new ReportLine
                    {
                        Label =
                            "Purchase tax",
                        Value =
                            EFilingSummaryPurchaseTaxText
                    },
                    new ReportLine
                    {
                        Label =
                            "Purchase grand total",
                        Value =
                            EFilingSummaryPurchaseGrandText
                    }
                ]
            };
        }

        // The GSTR-1 export lists the section counts and totals, then one table row per loaded
        // line.
        if (ShowGstr1Wizard)
        {
            return new ReportDocument
            {
                ShopName =
                    baseDoc.ShopName,
                ShopAddress =
                    baseDoc.ShopAddress,
                ShopPhone =
                    baseDoc.ShopPhone,
                ShopLogoData =
                    baseDoc.ShopLogoData,
                ShopTaxLine =
                    baseDoc.ShopTaxLine,
                ShopRegLine =
                    baseDoc.ShopRegLine,
                ReportTitle =
                    baseDoc.ReportTitle,
                Subtitle =
                    baseDoc.Subtitle,
                Lines =
                [
                    new ReportLine
                    {
                        Label = "B2B lines",
                        Value =
                            Gstr1B2BCount
                    },
                    new ReportLine
                    {
                        Label = "B2CL lines",
                        Value =
                            Gstr1B2CLCount
                    },
                    new ReportLine
                    {
                        Label = "B2CS lines",
                        Value =
                            Gstr1B2CSCount
                    },
                    new ReportLine
                    {
                        Label =
                            "Taxable value",
                        Value =
                            Gstr1TaxableText
                    },
                    new ReportLine
                    {
                        Label =
                            "Tax amount",
                        Value =
                            Gstr1TaxText
                    }
                ],
                Tables =
                [
                    new ReportTableSection
                    {
                        // Eleven headers matching the row below. The tax rate is also formatted
                        // through PdfMoney.
                        Title =
                            "GSTR-1 lines",
                        Headers =
                        [
                            "Section",
                            "Invoice",
                            "Date",
                            "Buyer",
                            "GSTIN",
                            "HSN",
                            "Rate",
                            "Taxable",
                            "CGST",
                            "SGST",
                            "IGST"
                        ],
                        Rows =
                        Gstr1Lines
                            .Select(
                                line =>
                                (IReadOnlyList<string>)
                                [
                                    line.Section,
                                    line.InvoiceNo,
                                    line.InvoiceDate,
                                    line.BuyerName,
                                    line.BuyerGstin,
                                    line.HsnOrSac,
                                    PdfMoney(
                                        line.TaxRate),
                                    PdfMoney(
                                        line.TaxableValue),
                                    PdfMoney(
                                        line.CgstAmount),
                                    PdfMoney(
                                        line.SgstAmount),
                                    PdfMoney(
                                        line.IgstAmount)
                                ])
                            .ToList()
                    }
                ]
            };
        }

        // Tax payable is the remaining case. Each section table is added only when its collection
        // has rows.
        var sections =
            new List<ReportTableSection>();

        if (ItemSalesLines.Count > 0)
        {
            // Header count must match ToExportRow: six columns with purchase tax enabled, four
            // without.
            sections.Add(
                new ReportTableSection
                {
                    Title =
                        "ITEM SALES",
                    Headers = EnablePurchaseTax
                        ? [
                            "Bill no.",
                            "Bill date",
                            "Bill amount",
                            "Tax amount",
                            "Purchase tax",
                            "Tax payable"
                        ]
                        : [
                            "Bill no.",
                            "Bill date",
                            "Bill amount",
                            "Tax payable"
                        ],
                    Rows =
                    ItemSalesLines
                        .Select(
                            line =>
                            ToExportRow(
                                line))
                        .ToList()
                });
        }

        if (ServiceLines.Count > 0)
        {
            sections.Add(
                new ReportTableSection
                {
                    Title =
                        "SERVICE",
                    Headers = EnablePurchaseTax
                        ? [
                            "Bill no.",
                            "Bill date",
                            "Bill amount",
                            "Tax amount",
                            "Purchase tax",
                            "Tax payable"
                        ]
                        : [
                            "Bill no.",
                            "Bill date",
                            "Bill amount",
                            "Tax payable"
                        ],
                    Rows =
                    ServiceLines
                        .Select(
                            line =>
                            ToExportRow(
                                line))
                        .ToList()
                });
        }

        // With purchase tax enabled, four lines (mode text, bill, tax and purchase tax totals)
        // come before the payable total. Without it, the payable total is the first line.
        var summaryLines =
            new List<ReportLine>();

        if (EnablePurchaseTax)
        {
            summaryLines.Add(
                new ReportLine
                {
                    Label =
                        "Enable purchase tax",
                    Value =
                        PurchaseTaxModeText
                });

            summaryLines.Add(
                new ReportLine
                {
                    Label =
                        "Total bill amount",
                    Value =
                        TotalBillText
                });

            summaryLines.Add(
                new ReportLine
                {
                    Label =
                        "Total tax amount",
                    Value =
                        TotalTaxText
                });

            summaryLines.Add(
                new ReportLine
                {
                    Label =
                        "Total purchase tax",
                    Value =
                        TotalPurchaseTaxText
                });
        }

        summaryLines.Add(
            new ReportLine
            {
                Label =
                    "Total tax payable",
                Value =
                    TotalTaxPayableText
            });

        // A section total is exported only when the report asked for section totals and that
        // section has lines, which matches the on-screen rule.
        if (ShowSectionTotals && HasItemSales)
        {
            summaryLines.Add(
                new ReportLine
                {
                    Label =
                        ItemSalesTotalLabel,
                    Value =
                        ItemSalesPayableText
                });
        }

        if (ShowSectionTotals && HasServiceLines)
        {
            summaryLines.Add(
                new ReportLine
                {
                    Label =
                        ServiceTotalLabel,
                    Value =
                        ServicePayableText
                });
        }

        // ShowGrandTotal already requires both sections to have lines, so no further check is
        // needed here.
        if (ShowGrandTotal)
        {
            summaryLines.Add(
                new ReportLine
                {
                    Label =
                        GrandTotalLabel,
                    Value =
                        GrandPayableText
                });
        }

        return new ReportDocument
        {
            ShopName =
                baseDoc.ShopName,
            ShopAddress =
                baseDoc.ShopAddress,
            ShopPhone =
                baseDoc.ShopPhone,
            ShopLogoData =
                baseDoc.ShopLogoData,
            ShopTaxLine =
                baseDoc.ShopTaxLine,
            ShopRegLine =
                baseDoc.ShopRegLine,
            ReportTitle =
                baseDoc.ReportTitle,
            Subtitle =
                baseDoc.Subtitle,
            Lines =
                summaryLines,
            Tables =
                sections
        };
    }

    /// <summary>
    /// Runs one load at a time: a call made while another is running returns immediately and is not
    /// queued. After bootstrap, all state and UI work happens inside a main-thread callback. That
    /// callback re-reads settings and runs the matching loader inside a try/finally that clears
    /// IsBusy and isLoading.
    /// </summary>
    private async Task LoadCoreAsync()
    {
        if (isLoading)
        {
            return;
        }

        isLoading = true;

        try
        {
            // ConfigureAwait(false) means the code after this may run off the UI thread, which is
            // why everything that touches bound properties is marshalled below.
            await bootstrap.InitializeAsync()
                .ConfigureAwait(false);

            await MainThread.InvokeOnMainThreadAsync(() =>
            {
                // This exit comes before the inner try, so its finally does not run. isLoading has
                // to be cleared here or later loads would be refused.
                if (!database.IsReady)
                {
                    isLoading = false;

                    SetStatus(
                        database.LastError
                        ?? "Database not ready.",
                        true);

                    return;
                }

                // Set before any loader runs, so commands are disabled and empty-state messages
                // are hidden for the whole load.
                IsBusy = true;

                try
                {
                    // Date format and shop state are refreshed before the loaders use them for
                    // queries and messages.
                    AppSettings settings =
                        settingsBll.Load(
                            database.PosIniPath);

                    dateFormat =
                        settings.DateFormat;

                    shopState =
                        settings.State ?? "";

                    OnPropertyChanged(
                        nameof(DatePickerFormat));

                    // Raised after the new format is stored, so the flags and subtitle reflect
                    // current settings and GST mode.
                    NotifySubTypeUiChanged();
                    UpdateReportPeriodText();

                    // A return inside the try still runs the finally, so each loader path ends
                    // with IsBusy and isLoading cleared.
                    if (ShowTaxPayable)
                    {
                        LoadTaxPayable();
                        return;
                    }

                    if (ShowEFilingSales)
                    {
                        LoadEFilingSales();
                        return;
                    }

                    if (ShowEFilingSummary)
                    {
                        LoadEFilingSummary();
                        return;
                    }

                    if (ShowGstr1Wizard)
                    {
                        LoadGstr1Wizard();
                    }
                }
                finally
                {
                    // IsBusy goes false first, which re-queries the commands while the freshly
                    // loaded collections are in place. The derived Has* and empty-state flags are
                    // then raised, because collection changes do not notify them.
                    IsBusy = false;

                    isLoading = false;

                    OnPropertyChanged(
                        nameof(HasAnyLines));

                    OnPropertyChanged(
                        nameof(HasEFilingLines));

                    OnPropertyChanged(
                        nameof(HasGstr1Lines));

                    OnPropertyChanged(
                        nameof(ShowEmptyState));

                    OnPropertyChanged(
                        nameof(
                            ShowEFilingEmptyState));

                    OnPropertyChanged(
                        nameof(
                            ShowGstr1EmptyState));
                }
            });
        }
        catch (Exception ex)
        {
            // Reached when bootstrap or the main-thread work throws. The busy state and status are
            // reset on the main thread, because this handler may be running off it after
            // ConfigureAwait(false).
            isLoading = false;

            await MainThread.InvokeOnMainThreadAsync(() =>
            {
                IsBusy = false;

                SetStatus(
                    ex.Message,
                    true);
            });
        }
    }

    /// <summary>
    /// Clears both line lists, queries the range, copies the returned lines in, formats all totals
    /// and then sets a status line. The purchase-tax switch is copied first, so headers, rows and
    /// total rows all agree with the query.
    /// </summary>
    private void LoadTaxPayable()
    {
        EnablePurchaseTax =
            appState.EnablePurchaseTax;

        OnPropertyChanged(
            nameof(
                ShowPurchaseTaxBreakdown));

        OnPropertyChanged(
            nameof(
                ShowSimpleTaxPayable));

        // Left empty when the offset is off, so nothing stale carries over from an earlier load.
        PurchaseTaxModeText =
            EnablePurchaseTax
                ? "Purchase tax offset is enabled"
                : "";

        // Cleared before the query, so a failed query leaves empty lists rather than the previous
        // range's rows.
        ItemSalesLines.Clear();
        ServiceLines.Clear();

        // Passes the display limit and the GST and purchase-tax switches through. The lists come
        // back ready to show, and the BLL decides section totals.
        TaxPayableReport? result =
            reportsBll.GetTaxPayableByDateRange(
                StartDate,
                EndDate,
                dateFormat,
                appState.EnablePurchaseTax,
                appState.IsGstMode,
                appState.ListDisplayLimit,
                out string errorMessage);

        // On failure the totals are reset with the lists.
        if (result == null)
        {
            // A fresh report object is formatted so that every total text is overwritten, not left
            // at the previous run's figures.
            ApplyTotals(new TaxPayableReport());

            SetStatus(
                errorMessage
                ?? "Failed to load tax payable report.",
                true);

            NotifyExportStateChanged();

            return;
        }

        // Lines are added one at a time to the existing collections, which stay the same objects
        // that the UI is bound to.
        foreach (
            TaxPayableLine line
            in result.ItemSalesLines)
        {
            ItemSalesLines.Add(
                line);
        }

        foreach (
            TaxPayableLine line
            in result.ServiceLines)
        {
            ServiceLines.Add(
                line);
        }

        ApplyTotals(result);

        // The status uses the report's TotalLineCount rather than the collection counts. Example:
        // three bills give "3 bill(s); tax payable" followed by the formatted total.
        if (result.TotalLineCount == 0)
        {
            SetStatus(
                $"No records found between "
                + $"{FormatDate(StartDate)} and "
                + $"{FormatDate(EndDate)}.",
                false);
        }
        else
        {
            SetStatus(
                $"{result.TotalLineCount} bill(s); tax payable {TotalTaxPayableText}.",
                false);
        }

        NotifyExportStateChanged();
    }

    /// <summary>
    /// Lists sales lines for e-filing. The query asks for every row in the range, and only the
    /// display copy is trimmed, so the count and totals cover the full range.
    /// </summary>
    private void LoadEFilingSales()
    {
        EFilingSalesLines.Clear();

        // Outside GST mode the list stays cleared and the query is skipped. The status is set as
        // an error, and export is re-evaluated so it turns off.
        if (!ShowGstMode)
        {
            HasEFilingSummary = false;
            SetStatus(
                "E-filing reports require GST tax mode.",
                true);

            NotifyExportStateChanged();

            return;
        }

        // int.MaxValue asks for every row, so the sums below see the whole range regardless of the
        // display limit.
        IReadOnlyList<EFilingSalesLine> lines =
            reportsBll.ListEFilingSalesByDateRange(
                StartDate,
                EndDate,
                dateFormat,
                shopState,
                int.MaxValue,
                out string errorMessage);

        // Math.Max keeps at least one row visible when the display limit is zero or negative.
        // Example: a limit of 0 with 8 lines shows 1 row, while the count stays "8".
        foreach (
            EFilingSalesLine line
            in lines.Take(Math.Max(1, appState.ListDisplayLimit)))
        {
            EFilingSalesLines.Add(
                line);
        }

        // Totals cover every bill in the range; only the list shown is cut to the display limit.
        double taxableTotal =
            lines.Sum(
                line =>
                line.TaxableValue);

        double taxTotal =
            lines.Sum(
                line =>
                line.TaxAmount);

        double grandTotal =
            lines.Sum(
                line =>
                line.GrandTotal);

        // Count and totals are written before the error check, so any lines that did come back are
        // still summarised alongside an error message.
        EFilingSalesBillCount =
            lines.Count.ToString(
                CultureInfo.InvariantCulture);

        EFilingSalesTaxableText =
            FormatMoney(taxableTotal);

        EFilingSalesTaxText =
            FormatMoney(taxTotal);

        EFilingSalesGrandText =
            FormatMoney(grandTotal);

        // A non-empty error message wins over the normal status, even when some lines were
        // returned.
        if (!string.IsNullOrWhiteSpace(
                errorMessage))
        {
            SetStatus(
                errorMessage,
                true);

            NotifyExportStateChanged();

            return;
        }

        if (lines.Count == 0)
        {
            SetStatus(
                $"No e-filing sales found between "
                + $"{FormatDate(StartDate)} and "
                + $"{FormatDate(EndDate)}.",
                false);
        }
        else
        {
            SetStatus(
                $"{lines.Count} bill(s); tax {EFilingSalesTaxText}.",
                false);
        }

        NotifyExportStateChanged();
    }

    /// <summary>
    /// Fills scalar text fields only, with no collection. On failure or outside GST mode,
    /// HasEFilingSummary goes false and the old texts stay but are not exportable.
    /// </summary>
    private void LoadEFilingSummary()
    {
        if (!ShowGstMode)
        {
            HasEFilingSummary = false;
            OnPropertyChanged(
                nameof(HasEFilingSummary));
            SetStatus(
                "E-filing reports require GST tax mode.",
                true);

            NotifyExportStateChanged();

            return;
        }

        // The same "start - end" string goes to the BLL and into the success message.
        string range =
            FormatDate(StartDate)
            + " - "
            + FormatDate(EndDate);

        EFilingSummaryReport? report =
            reportsBll.GetEFilingSummaryByDateRange(
                StartDate,
                EndDate,
                dateFormat,
                range,
                shopState,
                out string errorMessage);

        if (report == null)
        {
            HasEFilingSummary = false;
            OnPropertyChanged(
                nameof(HasEFilingSummary));

            SetStatus(
                errorMessage
                ?? "Failed to load e-filing summary.",
                true);

            NotifyExportStateChanged();

            return;
        }

        EFilingSummarySalesBillCount =
            report.SalesBillCount.ToString(
                CultureInfo.InvariantCulture);

        EFilingSummarySalesTaxableText =
            FormatMoney(
                report.SalesTaxableValue);

        EFilingSummarySalesTaxText =
            FormatMoney(
                report.SalesTaxAmount);

        EFilingSummarySalesGrandText =
            FormatMoney(
                report.SalesGrandTotal);

        EFilingSummaryServiceBillCount =
            report.ServiceBillCount.ToString(
                CultureInfo.InvariantCulture);

        EFilingSummaryServiceTaxableText =
            FormatMoney(
                report.ServiceTaxableValue);

        EFilingSummaryServiceTaxText =
            FormatMoney(
                report.ServiceTaxAmount);

        EFilingSummaryServiceGrandText =
            FormatMoney(
                report.ServiceGrandTotal);

        EFilingSummaryPurchaseBillCount =
            report.PurchaseBillCount.ToString(
                CultureInfo.InvariantCulture);

        EFilingSummaryPurchaseTaxableText =
            FormatMoney(
                report.PurchaseTaxableValue);

        EFilingSummaryPurchaseTaxText =
            FormatMoney(
                report.PurchaseTaxAmount);

        EFilingSummaryPurchaseGrandText =
            FormatMoney(
                report.PurchaseGrandTotal);

        // Set only after every field has been written, so export never sees a mix of old and new
        // figures.
        HasEFilingSummary = true;

        OnPropertyChanged(
            nameof(HasEFilingSummary));

        // Activity counts as none only when sales, service and purchase counts are all zero.
        // Example: 0 sales, 2 service and 0 purchase bills give the "E-filing summary for"
        // message.
        SetStatus(
            report.SalesBillCount == 0
            && report.ServiceBillCount == 0
            && report.PurchaseBillCount == 0
                ? $"No e-filing activity between {FormatDate(StartDate)} and {FormatDate(EndDate)}."
                : "E-filing summary for " + range + ".",
            false);

        NotifyExportStateChanged();
    }

    /// <summary>
    /// Clears the lines, queries GSTR-1 rows with the shop's GSTIN and the three section switches,
    /// and derives per-section counts and totals from the same returned list. The CSV export later
    /// uses exactly these lines.
    /// </summary>
    private void LoadGstr1Wizard()
    {
        Gstr1Lines.Clear();

        if (!ShowGstMode)
        {
            SetStatus(
                "GSTR-1 export requires GST tax mode.",
                true);

            NotifyExportStateChanged();

            return;
        }

        // Settings are read again here for the GSTIN, although LoadCoreAsync has just read them
        // for format and state.
        AppSettings settings =
            settingsBll.Load(
                database.PosIniPath);

        // Unlike e-filing sales, the display limit is passed to the query itself. The counts,
        // totals and later CSV all cover only the lines returned.
        IReadOnlyList<Gstr1Line> lines =
            gstr1ExportBll.ListGstr1LinesByDateRange(
                StartDate,
                EndDate,
                dateFormat,
                shopState,
                settings.Gstin,
                IncludeGstr1B2B,
                IncludeGstr1B2CL,
                IncludeGstr1B2CS,
                Gstr1ExportBLL.DefaultB2ClThreshold,
                appState.ListDisplayLimit,
                out string errorMessage);

        foreach (Gstr1Line line in lines)
        {
            Gstr1Lines.Add(line);
        }

        // Section matching is exact and case-sensitive, so a line whose Section is not one of the
        // three literals is in no count but still in the totals.
        Gstr1B2BCount =
            lines.Count(
                    l => l.Section == "B2B")
                .ToString(
                    CultureInfo.InvariantCulture);

        Gstr1B2CLCount =
            lines.Count(
                    l => l.Section == "B2CL")
                .ToString(
                    CultureInfo.InvariantCulture);

        Gstr1B2CSCount =
            lines.Count(
                    l => l.Section == "B2CS")
                .ToString(
                    CultureInfo.InvariantCulture);

        double taxable =
            lines.Sum(
                l => l.TaxableValue);

        // Total tax adds all three components per line. Example: a line with CGST 9, SGST 9 and
        // IGST 0 adds 18.
        double tax =
            lines.Sum(
                l =>
                l.CgstAmount
                + l.SgstAmount
                + l.IgstAmount);

        Gstr1TaxableText =
            FormatMoney(taxable);

        Gstr1TaxText =
            FormatMoney(tax);

        // Raised here because Gstr1Lines count changes do not notify these derived flags. The
        // load's finally raises them again.
        OnPropertyChanged(
            nameof(HasGstr1Lines));

        OnPropertyChanged(
            nameof(ShowGstr1EmptyState));

        // On error the returned lines are kept and counted, but the status shows the error
        // message.
        if (!string.IsNullOrWhiteSpace(
                errorMessage))
        {
            SetStatus(
                errorMessage,
                true);

            NotifyExportStateChanged();

            return;
        }

        SetStatus(
            lines.Count == 0
                ? $"No GSTR-1 lines found between {FormatDate(StartDate)} and {FormatDate(EndDate)}."
                : $"{lines.Count} GSTR-1 line(s) ready — export CSV for portal upload or share via WhatsApp.",
            false);

        NotifyExportStateChanged();
    }

    /// <summary>
    /// Builds one combined CSV from the loaded lines and the GSTIN, then hands it to the share
    /// sheet. IsBusy disables the refresh, export and share commands until it finishes, and
    /// failures become an error status.
    /// </summary>
    private async Task ExportGstr1CsvAsync()
    {
        if (!HasGstr1Lines)
        {
            return;
        }

        IsBusy = true;

        try
        {
            AppSettings settings =
                settingsBll.Load(
                    database.PosIniPath);

            // The range joins the two formatted dates with an underscore and is used both inside
            // the CSV and in the file name.
            string range =
                FormatDate(StartDate)
                + "_"
                + FormatDate(EndDate);

            byte[] csv =
                Gstr1CsvExporter.BuildCombinedCsv(
                    Gstr1Lines.ToList(),
                    settings.Gstin,
                    range);

            await billActions.ShareDataFileAsync(
                "GSTR-1 export",
                csv,
                $"GSTR1_{range}.csv");

            SetStatus(
                "GSTR-1 CSV ready — save to files or upload to the GST portal.",
                false);
        }
        catch (Exception ex)
        {
            SetStatus(ex.Message, true);
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Builds the same CSV as the export, writes it to the app cache directory and opens WhatsApp
    /// with a text summary of the counts and taxable total.
    /// </summary>
    private async Task ShareGstr1WhatsAppAsync()
    {
        if (!HasGstr1Lines)
        {
            return;
        }

        IsBusy = true;

        try
        {
            AppSettings settings =
                settingsBll.Load(
                    database.PosIniPath);

            string range =
                FormatDate(StartDate)
                + "_"
                + FormatDate(EndDate);

            byte[] csv =
                Gstr1CsvExporter.BuildCombinedCsv(
                    Gstr1Lines.ToList(),
                    settings.Gstin,
                    range);

            // Every character invalid in file names is replaced with a hyphen. With the dd/MM/yyyy
            // format, each slash in the range becomes "-".
            string cachePath =
                Path.Combine(
                    FileSystem.CacheDirectory,
                    $"GSTR1_{string.Join("-", range.Split(Path.GetInvalidFileNameChars()))}.csv");

            await File.WriteAllBytesAsync(
                cachePath,
                csv);

            // The message repeats the formatted dates, the three section counts and the taxable
            // total already shown on screen.
            string message =
                $"GSTR-1 export {FormatDate(StartDate)} to {FormatDate(EndDate)} — "
                + $"B2B {Gstr1B2BCount}, B2CL {Gstr1B2CLCount}, B2CS {Gstr1B2CSCount}. "
                + $"Taxable {Gstr1TaxableText}. "
                + "Attach the CSV file from your device if needed.";

            await billActions.ShareWhatsAppAsync(
                message);

            SetStatus(
                "WhatsApp opened with GSTR-1 summary. Share the CSV from your files if the portal needs the file.",
                false);
        }
        catch (Exception ex)
        {
            SetStatus(ex.Message, true);
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Re-raises every flag derived from SelectedSubType, GST mode or collection counts, none of
    /// which notify on their own. Called on sub-type changes and at the start of each load.
    /// </summary>
    private void NotifySubTypeUiChanged()
    {
        OnPropertyChanged(
            nameof(ShowTaxPayable));

        OnPropertyChanged(
            nameof(ShowEFilingSales));

        OnPropertyChanged(
            nameof(
                ShowServiceTaxGstBreakdown));

        OnPropertyChanged(
            nameof(ShowEFilingSummary));

        OnPropertyChanged(
            nameof(ShowGstr1Wizard));

        OnPropertyChanged(
            nameof(UsesDateRange));

        OnPropertyChanged(
            nameof(ShowGstMode));

        OnPropertyChanged(
            nameof(
                ShowNonGstMessage));

        OnPropertyChanged(
            nameof(HasAnyLines));

        OnPropertyChanged(
            nameof(HasEFilingLines));

        OnPropertyChanged(
            nameof(HasGstr1Lines));

        OnPropertyChanged(
            nameof(ShowEmptyState));

        OnPropertyChanged(
            nameof(
                ShowEFilingEmptyState));

        OnPropertyChanged(
            nameof(
                ShowGstr1EmptyState));
    }

    /// <summary>
    /// Formats every total in the report into the bound text fields and sets the visibility flags.
    /// Example: section totals on, 3 item lines and 0 service lines give an item section total with
    /// HasServiceLines false and ShowGrandTotal false.
    /// </summary>
    private void ApplyTotals(
        TaxPayableReport report)
    {
        TaxPayableTotals overall =
            report.OverallTotals;

        TotalBillText =
            FormatMoney(
                overall.BillAmount);

        TotalTaxText =
            FormatMoney(
                overall.TaxAmount);

        TotalPurchaseTaxText =
            FormatMoney(
                overall.PurchaseTax);

        TotalTaxPayableText =
            FormatMoney(
                overall.TaxPayable);

        ShowSectionTotals =
            report
                .ShowSectionTotals;

        // Computed from the report's own lists, which LoadTaxPayable has just copied into the
        // bound collections.
        HasItemSales =
            report
                .ItemSalesLines
                .Count
            > 0;

        HasServiceLines =
            report
                .ServiceLines
                .Count
            > 0;

        ShowGrandTotal =
            report
                .ShowSectionTotals
            && HasItemSales
            && HasServiceLines;

        // Labels come from the report with ":-" appended for display and export.
        ItemSalesTotalLabel =
            report
                .ItemSalesTotals
                .Label
            + ":-";

        ItemSalesBillText =
            FormatMoney(
                report
                    .ItemSalesTotals
                    .BillAmount);

        ItemSalesTaxText =
            FormatMoney(
                report
                    .ItemSalesTotals
                    .TaxAmount);

        ItemSalesPurchaseTaxText =
            FormatMoney(
                report
                    .ItemSalesTotals
                    .PurchaseTax);

        ItemSalesPayableText =
            FormatMoney(
                report
                    .ItemSalesTotals
                    .TaxPayable);

        ServiceTotalLabel =
            report
                .ServiceTotals
                .Label
            + ":-";

        ServiceBillText =
            FormatMoney(
                report
                    .ServiceTotals
                    .BillAmount);

        ServiceTaxText =
            FormatMoney(
                report
                    .ServiceTotals
                    .TaxAmount);

        ServicePurchaseTaxText =
            FormatMoney(
                report
                    .ServiceTotals
                    .PurchaseTax);

        ServicePayableText =
            FormatMoney(
                report
                    .ServiceTotals
                    .TaxPayable);

        GrandTotalLabel =
            report
                .GrandTotals
                .Label
            + ":-";

        GrandBillText =
            FormatMoney(
                report
                    .GrandTotals
                    .BillAmount);

        GrandTaxText =
            FormatMoney(
                report
                    .GrandTotals
                    .TaxAmount);

        GrandPurchaseTaxText =
            FormatMoney(
                report
                    .GrandTotals
                    .PurchaseTax);

        GrandPayableText =
            FormatMoney(
                report
                    .GrandTotals
                    .TaxPayable);
    }

    /// <summary>
    /// Builds one export row, with the column count matching the headers chosen in
    /// BuildReportDocument: six values with purchase tax enabled, four without.
    /// </summary>
    private IReadOnlyList<string>
        ToExportRow(
            TaxPayableLine line)
    {
        if (EnablePurchaseTax)
        {
            return
            [
                line.BillNo,
                line.BillDate,
                PdfMoney(
                    line.BillAmount),
                PdfMoney(
                    line.TaxAmount),
                PdfMoney(
                    line.PurchaseTax),
                PdfMoney(
                    line.TaxPayable)
            ];
        }

        return
        [
            line.BillNo,
            line.BillDate,
            PdfMoney(
                line.BillAmount),
            PdfMoney(
                line.TaxPayable)
        ];
    }

    /// <summary>
    /// Screen formatting goes through CurrencyFormatter, while export tables use the base class's
    /// PdfMoney.
    /// </summary>
    private string FormatMoney(
        double amount)
    {
        return
            CurrencyFormatter.Format(
                amount);
    }

    /// <summary>
    /// Uses the settings date format with invariant culture, so the output does not depend on the
    /// device locale.
    /// </summary>
    private string FormatDate(
        DateTime date)
    {
        return
            date.ToString(
                dateFormat,
                CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Reads the backing fields, not the properties, so it can run from the date setters before any
    /// reload. It notifies the heading because ReportSubtitle reads this text.
    /// </summary>
    private void UpdateReportPeriodText()
    {
        reportPeriodText =
            FormatDate(startDate)
            + " - "
            + FormatDate(endDate);

        NotifyReportHeadingChanged();
    }

    /// <summary>
    /// Message and error flag are always set together. HasStatusMessage is raised by hand because
    /// it is derived from StatusMessage.
    /// </summary>
    private void SetStatus(
        string message,
        bool isError)
    {
        StatusMessage =
            message;

        StatusIsError =
            isError;

        OnPropertyChanged(
            nameof(HasStatusMessage));
    }
}
