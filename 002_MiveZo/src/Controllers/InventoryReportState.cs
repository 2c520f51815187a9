/*
 * Backs the inventory report screen, which shows either a reorder list or a stock list depending
 * on the selected subtype. Changing the subtype updates its description and hint, raises the
 * visibility flags and starts a load. LoadCoreAsync waits for bootstrap, then fills the matching
 * collection from stockBll on the main thread. isLoading prevents overlapping loads, and IsBusy
 * drives the refresh command and the empty-state flags. BuildReportDocument exports whichever list
 * is showing, with shop details taken from the base shell.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows.Input;
using MiveZo.BLL.Settings;
using MiveZo.BLL.Stock;
using MiveZo.Constants;
using MiveZo.DS.Entities;
using MiveZo.Services;

namespace MiveZo.Controllers;

public sealed class InventoryReportState : ReportStateBase
{
    private readonly IDatabaseService database;
    private readonly IAppBootstrapService bootstrap;
    private readonly StockBLL stockBll;
    private readonly AppState appState;

    /// <summary>
    /// isBusy is the visible busy flag; isLoading is the re-entry guard and also covers the
    /// bootstrap wait, before isBusy is set.
    /// </summary>
    private bool isBusy;
    private bool isLoading;
    private string selectedSubType = "Stock List";
    /// <summary>
    /// Initial text matches the default "Stock List" subtype, so the description and hint are
    /// correct before any selection.
    /// </summary>
    private string description = InventorySubTypes.GetDescription("Stock List");
    private string phaseHint = InventorySubTypes.GetPhaseHint("Stock List");
    private string totalStockValueText = "";
    private string statusMessage = "";
    private bool statusIsError;

    public InventoryReportState(
        IDatabaseService database,
        IAppBootstrapService bootstrap,
        StockBLL stockBll,
        AppState appState,
        IBillActionService billActions,
        SettingsBLL settingsBll)
        : base(appState, billActions, settingsBll, database)
    {
        this.database = database;
        this.bootstrap = bootstrap;
        this.stockBll = stockBll;
        this.appState = appState;

        SubTypes = new ObservableCollection<string>(InventorySubTypes.All);
        ReorderItems = new ObservableCollection<ProductListItem>();
        StockItems = new ObservableCollection<StockListItem>();

        // Disabled while busy; a refresh during the bootstrap wait still returns early through the
        // isLoading guard.
        RefreshCommand = new Command(
            async () => await LoadAsync(),
            () => !IsBusy);
    }

    public ObservableCollection<string> SubTypes { get; }

    public ObservableCollection<ProductListItem> ReorderItems { get; }

    public ObservableCollection<StockListItem> StockItems { get; }

    public override string ReportTitle => SelectedSubType;

    public override string ReportSubtitle => "";

    /// <summary>
    /// Export is possible only when the visible list has rows; &amp;&amp; binds tighter than ||.
    /// </summary>
    public override bool CanExportReport =>
        ShowReorderList && HasReorderItems
        || ShowStockList && HasStockItems;

    public string SelectedSubType
    {
        get => selectedSubType;
        set
        {
            // Blank or null values are ignored, so the current subtype stays, and an unchanged
            // value returns before any reload.
            if (string.IsNullOrWhiteSpace(value)) return;
            if (!Set(ref selectedSubType, value)) return;
            Description = InventorySubTypes.GetDescription(value);
            PhaseHint = InventorySubTypes.GetPhaseHint(value);
            OnPropertyChanged(nameof(ShowReorderList));
            OnPropertyChanged(nameof(ShowStockList));
            OnPropertyChanged(nameof(HasReorderItems));
            OnPropertyChanged(nameof(HasStockItems));
            OnPropertyChanged(nameof(ShowReorderEmptyState));
            OnPropertyChanged(nameof(ShowStockEmptyState));
            NotifyReportHeadingChanged();
            NotifyExportStateChanged();
            // The load is not awaited; its failures are reported through the status text inside
            // LoadCoreAsync.
            _ = LoadAsync();
        }
    }

    public string Description
    {
        get => description;
        private set => Set(ref description, value);
    }

    public string PhaseHint
    {
        get => phaseHint;
        private set => Set(ref phaseHint, value);
    }

    public string TotalStockValueText
    {
        get => totalStockValueText;
        private set => Set(ref totalStockValueText, value);
    }

    public bool ShowReorderList => string.Equals(SelectedSubType, "Reorder List", StringComparison.Ordinal);

    public bool ShowStockList => string.Equals(SelectedSubType, "Stock List", StringComparison.Ordinal);

    public bool HasReorderItems => ReorderItems.Count > 0;

    public bool HasStockItems => StockItems.Count > 0;

    /// <summary>
    /// Empty states are hidden while busy, so the empty message does not show during a load.
    /// </summary>
    public bool ShowReorderEmptyState => ShowReorderList && !IsBusy && !HasReorderItems;

    public bool ShowStockEmptyState => ShowStockList && !IsBusy && !HasStockItems;

    public bool IsBusy
    {
        get => isBusy;
        private set
        {
            // On a real change, the refresh command and both empty-state flags are re-evaluated.
            if (!Set(ref isBusy, value)) return;
            (RefreshCommand as Command)?.ChangeCanExecute();
            OnPropertyChanged(nameof(ShowReorderEmptyState));
            OnPropertyChanged(nameof(ShowStockEmptyState));
        }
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

    public bool HasStatusMessage => !string.IsNullOrWhiteSpace(StatusMessage);

    public ICommand RefreshCommand { get; }

    public Task LoadAsync() => LoadCoreAsync();

    public void ApplyPendingSubType()
    {
        // Taking the pending subtype consumes it. It is applied only if it is a known subtype, and
        // if it matches the current one, no reload happens.
        if (!appState.TryTakePendingInventoryReportSubType(out string? pending)) return;
        if (SubTypes.Contains(pending)) SelectedSubType = pending;
    }

    public void RefreshSubTypePickerBindings()
    {
        // Raises both changes so a bound picker reads its items and its selection again.
        OnPropertyChanged(nameof(SubTypes));
        OnPropertyChanged(nameof(SelectedSubType));
    }

    protected override ReportDocument? BuildReportDocument()
    {
        // Returns null when there is nothing to export; otherwise the shop fields from the base
        // shell are copied into a document holding the visible list.
        if (!CanExportReport) return null;

        ReportDocument shell = CreateBaseDocument(ReportTitle, ReportSubtitle);
        if (ShowReorderList)
        {
            return new ReportDocument
            {
                ShopName = shell.ShopName,
                ShopAddress = shell.ShopAddress,
                ShopPhone = shell.ShopPhone,
                ShopLogoData = shell.ShopLogoData,
                ShopTaxLine = shell.ShopTaxLine,
                ShopRegLine = shell.ShopRegLine,
                ReportTitle = shell.ReportTitle,
                Subtitle = shell.Subtitle,
                Tables =
                [
                    new ReportTableSection
                    {
                        Title = "Items below reorder level",
                        Headers = ["Item", "Qty", "Reorder", "Price"],
                        Rows = ReorderItems.Select(item => (IReadOnlyList<string>)
                        [
                            item.ItemName,
                            item.Quantity.ToString("0.##", CultureInfo.InvariantCulture),
                            item.ReorderLevel.ToString("0.##", CultureInfo.InvariantCulture),
                            PdfMoney(item.SellingPrice),
                        ]).ToList(),
                    },
                ],
            };
        }

        return new ReportDocument
        {
            ShopName = shell.ShopName,
            ShopAddress = shell.ShopAddress,
            ShopPhone = shell.ShopPhone,
            ShopLogoData = shell.ShopLogoData,
            ShopTaxLine = shell.ShopTaxLine,
            ShopRegLine = shell.ShopRegLine,
            ReportTitle = shell.ReportTitle,
            Subtitle = shell.Subtitle,
            Lines =
            [
                new ReportLine { Label = "Total stock value (tracked items)", Value = TotalStockValueText },
            ],
            Tables =
            [
                new ReportTableSection
                {
                    Title = "Stock list",
                    Headers = ["Item", "Type", "Qty", "Purchase", "Selling", "Value"],
                    Rows = StockItems.Select(item => (IReadOnlyList<string>)
                    [
                        item.ItemName,
                        item.StockTypeName,
                        item.TrackQuantity ? item.Quantity.ToString("0.##", CultureInfo.InvariantCulture) : "—",
                        PdfMoney(item.PurchasePrice),
                        PdfMoney(item.SellingPrice),
                        item.TrackQuantity ? PdfMoney(item.StockValue) : "-",
                    ]).ToList(),
                },
            ],
        };
    }

    private async Task LoadCoreAsync()
    {
        // A call made while a load is running returns at once and is not queued.
        if (isLoading) return;
        isLoading = true;

        try
        {
            // ConfigureAwait(false) means the rest may run off the UI thread, so every state and
            // collection change below is marshalled back to the main thread.
            await bootstrap.InitializeAsync().ConfigureAwait(false);

            await MainThread.InvokeOnMainThreadAsync(() =>
            {
                // When the database is not ready, the guard is released and an error status is
                // shown; the lists keep their previous rows.
                if (!database.IsReady)
                {
                    isLoading = false;
                    SetStatus(database.LastError ?? "Database not ready.", isError: true);
                    return;
                }

                IsBusy = true;
                try
                {
                    // A subtype other than these two loads nothing, but the finally block still
                    // clears the busy state.
                    if (ShowReorderList)
                    {
                        LoadReorderList();
                    }
                    else if (ShowStockList)
                    {
                        LoadStockList();
                    }
                }
                finally
                {
                    // The computed flags are raised by hand here because adding to the collections
                    // does not raise them.
                    IsBusy = false;
                    isLoading = false;
                    OnPropertyChanged(nameof(HasReorderItems));
                    OnPropertyChanged(nameof(HasStockItems));
                    OnPropertyChanged(nameof(ShowReorderEmptyState));
                    OnPropertyChanged(nameof(ShowStockEmptyState));
                    NotifyExportStateChanged();
                }
            });
        }
        catch (Exception ex)
        {
            // Covers a failing bootstrap or an exception thrown from the main-thread block;
            // releasing the guard lets a later refresh run.
            isLoading = false;
            await MainThread.InvokeOnMainThreadAsync(() =>
            {
                IsBusy = false;
                SetStatus(ex.Message, isError: true);
            });
        }
    }

    private void LoadReorderList()
    {
        ReorderItems.Clear();
        string? error;
        // Rows returned before an error are kept, but the status then shows the error instead of a
        // count; for example, 3 rows give "3 item(s) below reorder level."
        foreach (ProductListItem item in stockBll.GetLowStockItems(out error))
            ReorderItems.Add(item);

        if (!string.IsNullOrWhiteSpace(error))
        {
            SetStatus(error, isError: true);
            return;
        }

        SetStatus(
            ReorderItems.Count == 0
                ? "No items below reorder level."
                : $"{ReorderItems.Count} item(s) below reorder level.",
            isError: false);
    }

    private void LoadStockList()
    {
        StockItems.Clear();
        string? error;
        foreach (StockListItem item in stockBll.GetStockListItems(out error))
            StockItems.Add(item);

        (double totalValue, int trackedCount) = stockBll.GetStockValuation(out string? valuationError);
        // ??= keeps the stock list error when both calls fail. The total value text is updated
        // even when there is an error.
        error ??= valuationError;
        TotalStockValueText = ReportDisplayHelper.FormatMoney(totalValue, appState.CurrencySymbol);

        if (!string.IsNullOrWhiteSpace(error))
        {
            SetStatus(error, isError: true);
            return;
        }

        // For example, 10 items with 4 tracked give "10 item(s); 4 tracked; total value" followed
        // by the formatted total.
        SetStatus(
            StockItems.Count == 0
                ? "No stock items found."
                : $"{StockItems.Count} item(s); {trackedCount} tracked; total value {TotalStockValueText}.",
            isError: false);
    }

    private void SetStatus(string message, bool isError)
    {
        StatusMessage = message;
        StatusIsError = isError;
        // HasStatusMessage is computed from StatusMessage, so it is raised with every status
        // update.
        OnPropertyChanged(nameof(HasStatusMessage));
    }
}
