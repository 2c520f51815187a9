/*
 * Base for report screens that supplies the shared header (shop name, title, subtitle) and four
 * export commands: print, PDF, WhatsApp and Telegram. Derived states override CanExportReport and
 * either BuildBillReceiptDocument or BuildReportDocument; each command first tries the bill
 * receipt and falls back to the report document. Both export paths format the document as text,
 * pass it to the IBillActionService share methods and hold the exportBusy flag while doing so,
 * which disables every command through CanExport. CreateBaseDocument builds the header from saved
 * settings and also sets the global currency symbol that PdfMoney relies on, so it must run before
 * amounts are formatted.
 */
using System.Windows.Input;
using Microsoft.Maui.Controls;
using MiveZo.DS;
using MiveZo.BLL.Billing;
using MiveZo.DS.Entities;
using MiveZo.BLL.Reports;
using MiveZo.Services;
using MiveZo.BLL.Settings;

namespace MiveZo.Controllers;

public abstract class ReportStateBase : NotifyBase
{
    private readonly AppState appState;
    private readonly IBillActionService billActions;
    private readonly SettingsBLL settingsBll;
    private readonly IDatabaseService database;
    /// <summary>
    /// True while a share or PDF export is running; CanExport reads it so a second export cannot
    /// start during the first.
    /// </summary>
    private bool exportBusy;

    protected ReportStateBase(
        AppState appState,
        IBillActionService billActions,
        SettingsBLL settingsBll,
        IDatabaseService database)
    {
        this.appState = appState;
        this.billActions = billActions;
        this.settingsBll = settingsBll;
        this.database = database;

        // Forwards shop name changes from the app state so the bound ShopName header refreshes.
        appState.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(AppState.ShopName))
            {
                OnPropertyChanged(nameof(ShopName));
            }
        };

        // Every command shares the CanExport predicate, so they are enabled and disabled together.
        PrintCommand = new Command(async () => await PrintAsync(), CanExport);
        PdfCommand = new Command(async () => await PdfAsync(), CanExport);
        WhatsAppCommand = new Command(async () => await WhatsAppAsync(), CanExport);
        TelegramCommand = new Command(async () => await TelegramAsync(), CanExport);
    }

    /// <summary>
    /// A blank shop name in the app state shows the fixed fallback text instead.
    /// </summary>
    public string ShopName =>
        !string.IsNullOrWhiteSpace(appState.ShopName) ? appState.ShopName! : "SelleVex Plus";

    public abstract string ReportTitle { get; }

    /// <summary>Title, date, or account — shown under the shop name.</summary>
    public virtual string ReportSubtitle => "";

    public bool HasReportSubtitle => !string.IsNullOrWhiteSpace(ReportSubtitle);

    public virtual bool ShowReportHeader => true;

    /// <summary>
    /// False by default, which leaves every export command disabled until a derived state overrides
    /// it.
    /// </summary>
    public virtual bool CanExportReport => false;

    public ICommand PrintCommand { get; }
    public ICommand PdfCommand { get; }
    public ICommand WhatsAppCommand { get; }
    public ICommand TelegramCommand { get; }

    protected void NotifyReportHeadingChanged()
    {
        OnPropertyChanged(nameof(ReportTitle));
        OnPropertyChanged(nameof(ReportSubtitle));
        OnPropertyChanged(nameof(HasReportSubtitle));
    }

    /// <summary>
    /// Raising CanExecuteChanged on each command makes bound buttons re-read CanExport after the
    /// busy flag or export state changes.
    /// </summary>
    protected void NotifyExportStateChanged()
    {
        OnPropertyChanged(nameof(CanExportReport));
        (PrintCommand as Microsoft.Maui.Controls.Command)?.ChangeCanExecute();
        (PdfCommand as Microsoft.Maui.Controls.Command)?.ChangeCanExecute();
        (WhatsAppCommand as Microsoft.Maui.Controls.Command)?.ChangeCanExecute();
        (TelegramCommand as Microsoft.Maui.Controls.Command)?.ChangeCanExecute();
    }

    protected ReportDocument CreateBaseDocument(string reportTitle, string? subtitle = null)
    {
        // Settings are read from the POS ini file only once the database is ready; before that,
        // default AppSettings are used.
        var settings = database.IsReady
            ? settingsBll.Load(database.PosIniPath)
            : new AppSettings();

        // This sets the symbol globally, so PdfMoney and any later CurrencyFormatter calls use the
        // same symbol as this document.
        CurrencyFormatter.SetSymbol(settings.CurrencySymbol);
        var taxHeader = ShopHeaderLines.ForMode(appState.BillTaxMode, settings);

        return new ReportDocument
        {
            ShopName = string.IsNullOrWhiteSpace(settings.ShopName) ? ShopName : settings.ShopName,
            ShopAddress = settings.ShopAddress,
            ShopPhone = settings.ShopPhone,
            ShopLogoData = settings.ShopLogoData,
            ShopTaxLine = taxHeader.Item1,
            ShopRegLine = taxHeader.Item2,
            ReportTitle = reportTitle,
            Subtitle = subtitle ?? ""
        };
    }

    /// <summary>
    /// Gives a new document with only the header fields of the source, so a derived state can fill
    /// it with different body content.
    /// </summary>
    protected static ReportDocument CopyDocumentHeader(ReportDocument document) =>
        new()
        {
            ShopName = document.ShopName,
            ShopAddress = document.ShopAddress,
            ShopPhone = document.ShopPhone,
            ShopLogoData = document.ShopLogoData,
            ShopTaxLine = document.ShopTaxLine,
            ShopRegLine = document.ShopRegLine,
            ReportTitle = document.ReportTitle,
            Subtitle = document.Subtitle
        };

    protected static string PdfMoney(double amount) => CurrencyFormatter.Format(amount);

    /// <summary>
    /// Returning null, as here by default, makes the report exports do nothing.
    /// </summary>
    protected virtual ReportDocument? BuildReportDocument() => null;

    protected virtual BillReceiptDraft? BuildBillReceiptDocument() => null;

    private bool CanExport() => !exportBusy && CanExportReport;

    /// <summary>
    /// A bill receipt, when a derived state provides one, takes precedence over the report
    /// document.
    /// </summary>
    private async Task PrintAsync()
    {
        var bill = BuildBillReceiptDocument();
        if (bill is not null)
        {
            await ExportBillReceiptAsync(async text =>
                await billActions.ShareReceiptAsync($"Service Transaction {bill.DocumentNo}", text));
            return;
        }

        await ExportAsync(async (document, text) =>
            await billActions.ShareReceiptAsync($"{document.ReportTitle} report", text));
    }

    private async Task PdfAsync()
    {
        var bill = BuildBillReceiptDocument();
        if (bill is not null)
        {
            await ExportBillReceiptAsync(async _ =>
            {
                var pdf = await Task.Run(() => BillReceiptPdfGenerator.Generate(bill));
                await billActions.ShareReceiptPdfAsync($"Service Transaction {bill.DocumentNo}", pdf, bill.DocumentNo);
            });
            return;
        }

        await ExportAsync(async (document, _) =>
        {
            var pdf = await Task.Run(() => ReportPdfGenerator.Generate(document));
            // The shared file's base name is the report title, with "_" and the subtitle appended
            // when a subtitle exists.
            var baseName = string.IsNullOrWhiteSpace(document.Subtitle)
                ? document.ReportTitle
                : $"{document.ReportTitle}_{document.Subtitle}";
            await billActions.ShareReceiptPdfAsync($"{document.ReportTitle} report", pdf, baseName);
        });
    }

    private async Task WhatsAppAsync()
    {
        // The receipt is built here only to choose the path; ExportBillReceiptAsync builds it
        // again before formatting.
        if (BuildBillReceiptDocument() is not null)
        {
            await ExportBillReceiptAsync(text => billActions.ShareWhatsAppAsync(text));
            return;
        }

        await ExportAsync(async (_, text) => await billActions.ShareWhatsAppAsync(text));
    }

    private async Task TelegramAsync()
    {
        if (BuildBillReceiptDocument() is not null)
        {
            await ExportBillReceiptAsync(text => billActions.ShareTelegramAsync(text));
            return;
        }

        await ExportAsync(async (_, text) => await billActions.ShareTelegramAsync(text));
    }

    /// <summary>
    /// Returns without touching the busy flag when there is no receipt; otherwise the finally block
    /// clears the flag and re-enables the commands even if sharing throws.
    /// </summary>
    private async Task ExportBillReceiptAsync(Func<string, Task> shareAsync)
    {
        var bill = BuildBillReceiptDocument();
        if (bill is null)
        {
            return;
        }

        exportBusy = true;
        NotifyExportStateChanged();
        try
        {
            var text = BillReceiptFormatter.FormatText(bill);
            await shareAsync(text);
        }
        finally
        {
            exportBusy = false;
            NotifyExportStateChanged();
        }
    }

    /// <summary>
    /// Same busy-flag pattern as the receipt path, but the share callback also gets the document so
    /// it can read its title and subtitle.
    /// </summary>
    private async Task ExportAsync(Func<ReportDocument, string, Task> shareAsync)
    {
        var document = BuildReportDocument();
        if (document is null)
        {
            return;
        }

        exportBusy = true;
        NotifyExportStateChanged();
        try
        {
            var text = ReportFormatter.FormatText(document);
            await shareAsync(document, text);
        }
        finally
        {
            exportBusy = false;
            NotifyExportStateChanged();
        }
    }
}
