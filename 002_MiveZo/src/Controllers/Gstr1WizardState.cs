/*
 * Holds the bindable state behind a GSTR-1 export screen: the chosen period sets a start and end
 * date, Show loads a capped preview of lines with per-section counts and totals, Export writes one
 * CSV file per included section to a folder, and Share hands a text summary plus the same CSVs to
 * a share dialog. Changing any filter, or the app settings it watches, clears the preview, so the
 * user must Show again before exporting or sharing. IsBusy and HasLines decide which commands can
 * run. LoadAsync or Show must run first, since they initialize the app and read the shop's date
 * format, state and GSTIN from settings.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows.Input;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Storage;
using MiveZo.BLL.Reports;
using MiveZo.BLL.Settings;
using MiveZo.DS;
using MiveZo.DS.Entities;
using MiveZo.Services;

namespace MiveZo.Controllers;

public sealed class Gstr1WizardState : NotifyBase
{
    /// <summary>
    /// The OutputPath setter writes the last non-blank output folder under this key, and
    /// LoadCoreAsync reads it back when the path is empty.
    /// </summary>
    private const string OutputPathPreferenceKey = "Gstr1.OutputPath";
    /// <summary>
    /// These labels are both the PeriodOptions shown to the user and the values the Show*
    /// properties compare against, case-insensitively.
    /// </summary>
    private const string SelectPeriod = "Select period";
    private const string FilingMonthPeriod = "E-Filing month";
    private const string FilingYearPeriod = "E-Filing year";
    private const string CustomPeriod = "Custom";
    private const string Gstr1SubCategory = "GSTR-1";

    private readonly IDatabaseService database;
    private readonly IAppBootstrapService bootstrap;
    private readonly Gstr1ExportBLL gstr1ExportBll;
    private readonly SettingsBLL settingsBll;
    private readonly AppState appState;
    private readonly IBillActionService billActions;
    private readonly IFolderPickerService folderPicker;
    private bool isBusy;
    private bool isLoading;
    /// <summary>
    /// True only while ApplyFilingMonthRange or ApplyFilingYearRange writes the range, so that
    /// StartDate or EndDate setters reached during that window do not clear the preview.
    /// </summary>
    private bool isApplyingPeriod;
    /// <summary>
    /// Set by LoadLines once a period is selected, and cleared by InvalidatePreview; ShowEmptyState
    /// stays false until a Show has run.
    /// </summary>
    private bool hasShownRecords;
    private bool statusIsError;
    /// <summary>
    /// Used until settings load; it drives the date pickers, the dates in status text and the
    /// summary, and is passed to the line query.
    /// </summary>
    private string dateFormat = "dd/MM/yyyy";
    private string shopState = "";
    private string shopGstin = "";
    private string selectedPeriod = SelectPeriod;
    private string selectedSubCategory = Gstr1SubCategory;
    /// <summary>
    /// The initial range is the whole current month, from the 1st to its last day as given by
    /// DaysInMonth.
    /// </summary>
    private DateTime filingMonth = DateTime.Today;
    private string selectedMonthName = CultureInfo.CurrentCulture.DateTimeFormat.GetMonthName(DateTime.Today.Month);
    private int selectedYear = DateTime.Today.Year;
    private DateTime startDate = new(DateTime.Today.Year, DateTime.Today.Month, 1);
    private DateTime endDate = new(DateTime.Today.Year, DateTime.Today.Month, DateTime.DaysInMonth(DateTime.Today.Year, DateTime.Today.Month));
    private string outputPath = "";
    private bool includeB2B = true;
    private bool includeB2CL = true;
    private bool includeB2CS = true;
    private string b2BCount = "0";
    private string b2CLCount = "0";
    private string b2CSCount = "0";
    private string taxableText = "";
    private string taxText = "";
    private string statusMessage = "";

    public Gstr1WizardState(
        IDatabaseService database,
        IAppBootstrapService bootstrap,
        Gstr1ExportBLL gstr1ExportBll,
        SettingsBLL settingsBll,
        AppState appState,
        IBillActionService billActions,
        IFolderPickerService folderPicker)
    {
        this.database = database;
        this.bootstrap = bootstrap;
        this.gstr1ExportBll = gstr1ExportBll;
        this.settingsBll = settingsBll;
        this.appState = appState;
        this.billActions = billActions;
        this.folderPicker = folderPicker;

        Lines = [];
        SubCategoryOptions = [Gstr1SubCategory];
        PeriodOptions = [SelectPeriod, FilingMonthPeriod, FilingYearPeriod, CustomPeriod];
        MonthOptions = CultureInfo.CurrentCulture.DateTimeFormat.MonthNames.Take(12).ToList();
        // Covers 21 years, from ten before the current year to ten after it.
        YearOptions = Enumerable.Range(DateTime.Today.Year - 10, 21).ToList();

        // CanExecute depends on IsBusy and, for Export and Share, on HasLines; the IsBusy setter
        // and NotifyLineStateChanged re-evaluate it.
        ShowCommand = new Command(async () => await ShowAsync(), () => !IsBusy);
        BrowseOutputPathCommand = new Command(async () => await BrowseOutputPathAsync(), () => !IsBusy);
        ExportCommand = new Command(async () => await ExportAsync(), () => !IsBusy && HasLines);
        ShareWhatsAppCommand = new Command(async () => await ShareWhatsAppAsync(), () => !IsBusy && HasLines);

        // Only these four app-state properties matter here, because they change the GST mode, the
        // currency text or the settings the lines are built from.
        appState.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName is not (
                nameof(AppState.SettingsRevision) or
                nameof(AppState.BillTaxMode) or
                nameof(AppState.IsGstMode) or
                nameof(AppState.CurrencySymbol)))
            {
                return;
            }

            // Settings cannot be read before the database is ready, but the GST-mode flags are
            // still refreshed and the stale preview is cleared.
            if (!database.IsReady)
            {
                OnPropertyChanged(nameof(IsGstMode));
                OnPropertyChanged(nameof(ShowNonGstMessage));
                InvalidatePreview();
                return;
            }

            // The settings are reloaded so the next Show uses the current date format, shop state
            // and GSTIN.
            var settings = settingsBll.Load(database.PosIniPath);
            dateFormat = settings.DateFormat;
            shopState = settings.State ?? "";
            shopGstin = settings.Gstin ?? "";
            OnPropertyChanged(nameof(DatePickerFormat));
            OnPropertyChanged(nameof(IsGstMode));
            OnPropertyChanged(nameof(ShowNonGstMessage));
            InvalidatePreview();
        };
    }

    public ObservableCollection<Gstr1Line> Lines { get; }
    public IReadOnlyList<string> SubCategoryOptions { get; }
    public IReadOnlyList<string> PeriodOptions { get; }
    public IReadOnlyList<string> MonthOptions { get; }
    public IReadOnlyList<int> YearOptions { get; }
    public ICommand ShowCommand { get; }
    public ICommand BrowseOutputPathCommand { get; }
    public ICommand ExportCommand { get; }
    public ICommand ShareWhatsAppCommand { get; }

    public string SelectedSubCategory
    {
        get => selectedSubCategory;
        // A blank value falls back to GSTR-1, the only sub-category offered.
        set => Set(ref selectedSubCategory, string.IsNullOrWhiteSpace(value) ? Gstr1SubCategory : value);
    }

    public string SelectedPeriod
    {
        get => selectedPeriod;
        set
        {
            // A blank value means no period; when Set reports no change, nothing is refreshed.
            var normalized = string.IsNullOrWhiteSpace(value) ? SelectPeriod : value;
            if (!Set(ref selectedPeriod, normalized))
            {
                return;
            }

            OnPropertyChanged(nameof(ShowFilingMonth));
            OnPropertyChanged(nameof(ShowFilingYear));
            OnPropertyChanged(nameof(ShowCustomPeriod));
            OnPropertyChanged(nameof(HasSelectedPeriod));
            OnPropertyChanged(nameof(ShowEmptyState));
            // Month and year modes recompute the range; Custom keeps whatever StartDate and
            // EndDate already hold.
            if (ShowFilingMonth)
            {
                ApplyFilingMonthRange();
            }
            else if (ShowFilingYear)
            {
                ApplyFilingYearRange();
            }
            // Any change of period clears the preview, since its lines belong to the old range.
            InvalidatePreview();
        }
    }

    public DateTime FilingMonth
    {
        get => filingMonth;
        set
        {
            if (!Set(ref filingMonth, value))
            {
                return;
            }

            // ApplyFilingMonthRange rebuilds filingMonth from SelectedMonthName and SelectedYear,
            // so FilingMonth ends up following those two selections.
            ApplyFilingMonthRange();
            InvalidatePreview();
        }
    }

    public string SelectedMonthName
    {
        get => selectedMonthName;
        set
        {
            if (!Set(ref selectedMonthName, value))
            {
                return;
            }

            // This goes through the FilingMonth setter, which recomputes the range in month mode.
            ApplySelectedMonthAndYear();
            InvalidatePreview();
        }
    }

    public int SelectedYear
    {
        get => selectedYear;
        set
        {
            if (!Set(ref selectedYear, value))
            {
                return;
            }

            // In year mode the year alone fixes the range; otherwise it is combined with the
            // selected month.
            if (ShowFilingYear)
            {
                ApplyFilingYearRange();
            }
            else
            {
                ApplySelectedMonthAndYear();
            }
            InvalidatePreview();
        }
    }

    public bool ShowFilingMonth => string.Equals(SelectedPeriod, FilingMonthPeriod, StringComparison.OrdinalIgnoreCase);
    public bool ShowFilingYear => string.Equals(SelectedPeriod, FilingYearPeriod, StringComparison.OrdinalIgnoreCase);
    public bool ShowCustomPeriod => string.Equals(SelectedPeriod, CustomPeriod, StringComparison.OrdinalIgnoreCase);
    public bool HasSelectedPeriod => !string.Equals(SelectedPeriod, SelectPeriod, StringComparison.OrdinalIgnoreCase);

    public DateTime StartDate
    {
        get => startDate;
        set
        {
            if (!Set(ref startDate, value))
            {
                return;
            }

            // Edits made by the user, as in Custom mode, clear the preview; writes made while a
            // period is being applied do not.
            if (!isApplyingPeriod)
            {
                InvalidatePreview();
            }
        }
    }

    public DateTime EndDate
    {
        get => endDate;
        set
        {
            if (!Set(ref endDate, value))
            {
                return;
            }

            if (!isApplyingPeriod)
            {
                InvalidatePreview();
            }
        }
    }

    public string OutputPath
    {
        get => outputPath;
        set
        {
            // The path is trimmed, and null becomes an empty string.
            var normalized = value?.Trim() ?? "";
            if (!Set(ref outputPath, normalized))
            {
                return;
            }

            // A blank path is not stored, so the saved folder survives clearing the field.
            if (!string.IsNullOrWhiteSpace(normalized))
            {
                Preferences.Default.Set(OutputPathPreferenceKey, normalized);
            }
        }
    }

    public bool IncludeB2B
    {
        get => includeB2B;
        set
        {
            if (!Set(ref includeB2B, value))
            {
                return;
            }
            InvalidatePreview();
        }
    }

    public bool IncludeB2CL
    {
        get => includeB2CL;
        set
        {
            if (!Set(ref includeB2CL, value))
            {
                return;
            }
            InvalidatePreview();
        }
    }

    public bool IncludeB2CS
    {
        get => includeB2CS;
        set
        {
            if (!Set(ref includeB2CS, value))
            {
                return;
            }
            InvalidatePreview();
        }
    }

    public string DatePickerFormat => dateFormat;
    public string FilingMonthFormat => "MMM-yyyy";
    public bool IsGstMode => appState.IsGstMode;
    public bool ShowNonGstMessage => !IsGstMode;
    public bool HasLines => Lines.Count > 0;
    /// <summary>
    /// The empty message shows only after a Show in GST mode has finished and returned no lines.
    /// </summary>
    public bool ShowEmptyState => hasShownRecords && IsGstMode && !IsBusy && !HasLines;
    public string B2BCount { get => b2BCount; private set => Set(ref b2BCount, value); }
    public string B2CLCount { get => b2CLCount; private set => Set(ref b2CLCount, value); }
    public string B2CSCount { get => b2CSCount; private set => Set(ref b2CSCount, value); }
    public string TaxableText { get => taxableText; private set => Set(ref taxableText, value); }
    public string TaxText { get => taxText; private set => Set(ref taxText, value); }

    public bool IsBusy
    {
        get => isBusy;
        private set
        {
            if (!Set(ref isBusy, value))
            {
                return;
            }

            (ShowCommand as Command)?.ChangeCanExecute();
            (BrowseOutputPathCommand as Command)?.ChangeCanExecute();
            (ExportCommand as Command)?.ChangeCanExecute();
            (ShareWhatsAppCommand as Command)?.ChangeCanExecute();
            // ShowEmptyState reads IsBusy, so it is raised again together with the commands'
            // CanExecute.
            OnPropertyChanged(nameof(ShowEmptyState));
        }
    }

    public string StatusMessage { get => statusMessage; private set => Set(ref statusMessage, value); }
    public bool StatusIsError { get => statusIsError; private set => Set(ref statusIsError, value); }
    public bool HasStatusMessage => !string.IsNullOrWhiteSpace(StatusMessage);

    /// <summary>
    /// The first load fills in the settings and the default output path without fetching lines, and
    /// keeps any lines already shown.
    /// </summary>
    public Task LoadAsync() => LoadCoreAsync(showRecords: false);

    private async Task ShowAsync()
    {
        // This text stays up until LoadLines or an error replaces it.
        SetStatus("Loading GSTR-1 records...", false);
        await Task.Delay(150);
        await LoadCoreAsync(showRecords: true);
    }

    private async Task LoadCoreAsync(bool showRecords)
    {
        // A call made while a load is running returns at once, without waiting for that load.
        if (isLoading)
        {
            return;
        }

        isLoading = true;
        try
        {
            // Because of ConfigureAwait(false) the rest may run off the UI thread, so everything
            // that touches bound state is run on the main thread.
            await bootstrap.InitializeAsync().ConfigureAwait(false);
            await MainThread.InvokeOnMainThreadAsync(() =>
            {
                if (!database.IsReady)
                {
                    // When the database is not ready, only an error status is set, and lines and
                    // settings are left as they were.
                    SetStatus(database.LastError ?? "Database not ready.", true);
                    return;
                }

                var settings = settingsBll.Load(database.PosIniPath);
                dateFormat = settings.DateFormat;
                shopState = settings.State ?? "";
                shopGstin = settings.Gstin ?? "";
                // The output path is filled only when empty, from the saved preference or else a
                // GSTR-1 folder under the data directory.
                if (string.IsNullOrWhiteSpace(OutputPath))
                {
                    OutputPath = Preferences.Default.Get(
                        OutputPathPreferenceKey,
                        Path.Combine(database.DataDirectory, "GSTR-1"));
                }
                OnPropertyChanged(nameof(DatePickerFormat));
                OnPropertyChanged(nameof(IsGstMode));
                OnPropertyChanged(nameof(ShowNonGstMessage));
                IsBusy = true;
                try
                {
                    // Show fetches lines. A plain load clears the preview only when there are no
                    // lines, so earlier results survive a reload.
                    if (showRecords)
                    {
                        LoadLines();
                    }
                    else if (!HasLines)
                    {
                        InvalidatePreview();
                    }
                }
                finally
                {
                    IsBusy = false;
                }
            });
        }
        catch (Exception ex)
        {
            // Errors from initialization or loading become an error status, and the finally block
            // resets isLoading so later loads can run.
            SetStatus(ex.Message, true);
        }
        finally
        {
            isLoading = false;
        }
    }

    private void LoadLines()
    {
        // Clearing first means the no-period and non-GST paths both end with an empty list.
        Lines.Clear();

        if (!HasSelectedPeriod)
        {
            InvalidatePreview();
            return;
        }

        // This is set before the GST check, so ShowEmptyState reflects that a Show was attempted
        // even when no lines are loaded.
        hasShownRecords = true;
        if (!IsGstMode)
        {
            SetStatus("GSTR-1 export requires GST tax mode.", true);
            NotifyLineStateChanged();
            return;
        }

        // The preview is capped at the app's display limit, and any warning from the query comes
        // back through the out parameter.
        var lines = gstr1ExportBll.ListGstr1LinesByDateRange(
            StartDate,
            EndDate,
            dateFormat,
            shopState,
            shopGstin,
            IncludeB2B,
            IncludeB2CL,
            IncludeB2CS,
            Gstr1ExportBLL.DefaultB2ClThreshold,
            appState.ListDisplayLimit,
            out var warning);

        foreach (var line in lines)
        {
            Lines.Add(line);
        }

        // Counts and totals come from the returned, capped lines, and the section names must match
        // exactly; for example, lines of B2B, B2B and B2CS give "2", "0" and "1".
        B2BCount = lines.Count(line => line.Section == "B2B").ToString(CultureInfo.InvariantCulture);
        B2CLCount = lines.Count(line => line.Section == "B2CL").ToString(CultureInfo.InvariantCulture);
        B2CSCount = lines.Count(line => line.Section == "B2CS").ToString(CultureInfo.InvariantCulture);
        TaxableText = CurrencyFormatter.Format(lines.Sum(line => line.TaxableValue));
        // The tax figure per line is CGST plus SGST plus IGST, summed over all lines.
        TaxText = CurrencyFormatter.Format(lines.Sum(line => line.CgstAmount + line.SgstAmount + line.IgstAmount));
        // A warning takes precedence and is shown as an error; otherwise the text reports either
        // no lines in the range or the number of lines ready.
        SetStatus(
            !string.IsNullOrWhiteSpace(warning)
                ? warning
                : lines.Count == 0
                    ? $"No GSTR-1 lines found between {FormatDate(StartDate)} and {FormatDate(EndDate)}."
                    : $"{lines.Count} GSTR-1 line(s) ready for export.",
            !string.IsNullOrWhiteSpace(warning));
        NotifyLineStateChanged();
    }

    private async Task BrowseOutputPathAsync()
    {
        // The picker opens at the current path, and a blank result such as a cancel keeps that
        // path.
        var selected = await folderPicker.PickFolderAsync(OutputPath);
        if (!string.IsNullOrWhiteSpace(selected))
        {
            OutputPath = selected;
        }
    }

    private async Task ExportAsync()
    {
        if (!HasLines)
        {
            return;
        }
        if (string.IsNullOrWhiteSpace(OutputPath))
        {
            SetStatus("Select an output path.", true);
            return;
        }

        IsBusy = true;
        try
        {
            // The folder suffix is yyyy-MM in month mode, the four-digit year in year mode, and
            // startyyyyMMdd-endyyyyMMdd for any other period.
            var filingMonth = ShowFilingMonth
                ? FilingMonth.ToString("yyyy-MM", CultureInfo.InvariantCulture)
                : ShowFilingYear
                    ? SelectedYear.ToString(CultureInfo.InvariantCulture)
                    : $"{StartDate:yyyyMMdd}-{EndDate:yyyyMMdd}";
            var exportDirectory = Path.Combine(OutputPath, "GSTR1_CSV_Files_" + filingMonth);
            // CreateDirectory succeeds when the folder already exists, and WriteAllBytesAsync
            // replaces earlier files of the same name, so exporting the same period again
            // overwrites them.
            Directory.CreateDirectory(exportDirectory);
            // Only checked sections get a file; with none checked, nothing is written and the
            // status reports 0 files.
            var sections = new List<string>();
            if (IncludeB2B) sections.Add("B2B");
            if (IncludeB2CL) sections.Add("B2CL");
            if (IncludeB2CS) sections.Add("B2CS");

            // The files use every line in the period, not only the lines capped for display.
            var exportLines = ListAllLines();

            foreach (var section in sections)
            {
                // Each file is named after its section in lower case, such as b2cl.csv, and is
                // built from the full line list.
                var bytes = Gstr1CsvExporter.BuildWindowsSectionCsv(exportLines, section, shopGstin);
                await File.WriteAllBytesAsync(Path.Combine(exportDirectory, $"{section.ToLowerInvariant()}.csv"), bytes);
            }

            SetStatus($"{sections.Count} CSV file(s) exported to {exportDirectory}.", false);
        }
        catch (Exception ex)
        {
            // If a write fails, files written before the failure remain and the error is shown as
            // status.
            SetStatus(ex.Message, true);
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>Every line of the period, for the files; the preview Lines are capped for display.</summary>
    private IReadOnlyList<Gstr1Line> ListAllLines() =>
        gstr1ExportBll.ListGstr1LinesByDateRange(
            StartDate,
            EndDate,
            dateFormat,
            shopState,
            shopGstin,
            IncludeB2B,
            IncludeB2CL,
            IncludeB2CS,
            Gstr1ExportBLL.DefaultB2ClThreshold,
            int.MaxValue,
            out _);

    private async Task ShareWhatsAppAsync()
    {
        if (!HasLines)
        {
            return;
        }

        IsBusy = true;
        try
        {
            // The summary uses the preview's counts and totals and formats the dates with the
            // shop's date format.
            var summary = $"GSTR-1 {FormatDate(StartDate)} to {FormatDate(EndDate)}{Environment.NewLine}"
                          + $"B2B: {B2BCount}{Environment.NewLine}"
                          + $"B2CL: {B2CLCount}{Environment.NewLine}"
                          + $"B2CS: {B2CSCount}{Environment.NewLine}"
                          + $"Taxable: {TaxableText}{Environment.NewLine}"
                          + $"Tax: {TaxText}";
            // Each entry pairs a file name with its bytes; the summary comes first and is UTF-8
            // encoded.
            var files = new List<(string FileName, byte[] Data)>
            {
                ("GSTR1_Summary.txt", System.Text.Encoding.UTF8.GetBytes(summary))
            };
            // The files hold every line in the period, as Export writes them, not only the lines
            // capped for display.
            var shareLines = ListAllLines();
            if (IncludeB2B)
            {
                files.Add(("b2b.csv", Gstr1CsvExporter.BuildWindowsSectionCsv(shareLines, "B2B", shopGstin)));
            }
            if (IncludeB2CL)
            {
                files.Add(("b2cl.csv", Gstr1CsvExporter.BuildWindowsSectionCsv(shareLines, "B2CL", shopGstin)));
            }
            if (IncludeB2CS)
            {
                files.Add(("b2cs.csv", Gstr1CsvExporter.BuildWindowsSectionCsv(shareLines, "B2CS", shopGstin)));
            }

            // The status below is set only after the share call returns without throwing.
            await billActions.ShareDataFilesAsync("Share GSTR-1 via WhatsApp", files);
            SetStatus("Summary and selected CSV files are ready. Select WhatsApp in the share dialog.", false);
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

    private void NotifyLineStateChanged()
    {
        // HasLines is computed from Lines.Count and is not raised by the collection, so it is
        // raised here together with the command states that depend on it.
        OnPropertyChanged(nameof(HasLines));
        OnPropertyChanged(nameof(ShowEmptyState));
        (ExportCommand as Command)?.ChangeCanExecute();
        (ShareWhatsAppCommand as Command)?.ChangeCanExecute();
    }

    private void InvalidatePreview()
    {
        // Resets the preview to empty, with zero counts and zero amounts in currency format, so
        // nothing from an old filter remains.
        hasShownRecords = false;
        Lines.Clear();
        B2BCount = "0";
        B2CLCount = "0";
        B2CSCount = "0";
        TaxableText = CurrencyFormatter.Format(0d);
        TaxText = CurrencyFormatter.Format(0d);
        // The prompt depends on whether a period has been chosen.
        SetStatus(HasSelectedPeriod ? "Click Show to display GSTR-1 records." : "Select a period.", false);
        NotifyLineStateChanged();
    }

    /// <summary>
    /// Invariant culture keeps the separators of the shop's format string as written.
    /// </summary>
    private string FormatDate(DateTime date) =>
        date.ToString(dateFormat, CultureInfo.InvariantCulture);

    private void ApplyFilingMonthRange()
    {
        if (!ShowFilingMonth)
        {
            return;
        }

        // The month number is its position in MonthOptions plus one, matched without regard to
        // case; for example "March" at index 2 gives 3, and an unmatched name falls back to the
        // current month.
        var selected = MonthOptions
            .Select((name, index) => new { name, month = index + 1 })
            .FirstOrDefault(item => string.Equals(item.name, SelectedMonthName, StringComparison.CurrentCultureIgnoreCase))
            ?.month ?? DateTime.Today.Month;
        var monthStart = new DateTime(SelectedYear, selected, 1);
        // The backing field is written directly because the FilingMonth setter would call this
        // method again and clear the preview.
        if (filingMonth != monthStart)
        {
            filingMonth = monthStart;
            OnPropertyChanged(nameof(FilingMonth));
        }
        // The last day comes from DaysInMonth; for example, February of a leap year ends on the
        // 29th.
        var monthEnd = new DateTime(monthStart.Year, monthStart.Month, DateTime.DaysInMonth(monthStart.Year, monthStart.Month));

        isApplyingPeriod = true;
        try
        {
            if (startDate != monthStart)
            {
                startDate = monthStart;
                OnPropertyChanged(nameof(StartDate));
            }
            if (endDate != monthEnd)
            {
                endDate = monthEnd;
                OnPropertyChanged(nameof(EndDate));
            }
        }
        finally
        {
            isApplyingPeriod = false;
        }
    }

    private void ApplyFilingYearRange()
    {
        if (!ShowFilingYear)
        {
            return;
        }

        // Year mode uses the calendar year, from 1 January to 31 December.
        var yearStart = new DateTime(SelectedYear, 1, 1);
        var yearEnd = new DateTime(SelectedYear, 12, 31);
        isApplyingPeriod = true;
        try
        {
            if (startDate != yearStart)
            {
                startDate = yearStart;
                OnPropertyChanged(nameof(StartDate));
            }
            if (endDate != yearEnd)
            {
                endDate = yearEnd;
                OnPropertyChanged(nameof(EndDate));
            }
        }
        finally
        {
            isApplyingPeriod = false;
        }
    }

    private void ApplySelectedMonthAndYear()
    {
        var selected = MonthOptions
            .Select((name, index) => new { name, month = index + 1 })
            .FirstOrDefault(item => string.Equals(item.name, SelectedMonthName, StringComparison.CurrentCultureIgnoreCase))
            ?.month ?? DateTime.Today.Month;

        // The FilingMonth setter applies the month range only in month mode, and it clears the
        // preview when the value changes.
        FilingMonth = new DateTime(SelectedYear, selected, 1);
    }

    private void SetStatus(string message, bool isError)
    {
        StatusMessage = message;
        StatusIsError = isError;
        // HasStatusMessage is derived from StatusMessage, so it has to be raised by hand.
        OnPropertyChanged(nameof(HasStatusMessage));
    }
}
