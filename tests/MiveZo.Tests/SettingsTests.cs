using System.Windows.Input;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using MiveZo.BLL.Products;
using MiveZo.BLL.Suppliers;
using MiveZo.Controllers;
using MiveZo.DS.Entities;
using MiveZo.Host;
using MiveZo.Services;
using MiveZo.Views;
using Xunit;

namespace MiveZo.Tests;

/// <summary>
/// The Settings page (route Settings -> SettingsPage -> SettingsState), driven as a user would:
/// fields typed and commands run on the app's UI thread; results read from the database, the ini or
/// the backup folder.
/// </summary>
public class SettingsTests
{
    [Fact]
    public async Task SaveSettings_WritesDatabaseAndIni_AppliesAppWide_AndComesBackOnReload()
    {
        using var s = await AppSession.StartAsync();
        var settings = await OpenSettingsAsync(s);

        await Ui(s, () =>
        {
            settings.ShopName = "Corner Store";
            settings.ShopCity = "Kochi";
            settings.SelectedBillTaxMode = "VAT";
            settings.ShopTaxId = "TIN-77";
            settings.InvoicePrefix = "INV-";
            settings.AllowHandlingCharge = true;
            settings.SelectedDateFormat = "yyyy-MM-dd";
            settings.NewPaymentMethodText = "UPI";
            Run(settings.AddPaymentMethodCommand);
            settings.ReceiptFooterText = "Thank you";
            Run(settings.SaveCommand);
        });
        WaitFor(() => !settings.IsBusy && settings.StatusMessage == "Settings saved successfully.");

        Assert.Equal("Corner Store", s.Scalar("SELECT StudioName FROM SM_SETTINGS_TB"));
        Assert.Equal("yyyy-MM-dd", s.Scalar("SELECT CurrentDateFormat FROM SM_SETTINGS_TB"));
        Assert.Equal("Cash,UPI,", s.Scalar("SELECT PaymentMethod FROM SM_SETTINGS_TB"));
        Assert.Equal("TIN-77", s.Scalar("SELECT TinNo FROM SM_POS_GENERAL_SETTINGS_TB"));
        Assert.Equal("Thank you", s.Scalar("SELECT ReceiptFooterText FROM SM_DEFAULT_SETTINGS_TB"));
        string ini = File.ReadAllText(s.Get<IDatabaseService>().PosIniPath);
        Assert.Contains("Default Bill Format=VAT", ini);
        Assert.Contains("Allow Handling Charge=TRUE", ini);

        var app = s.Get<AppState>();
        Assert.Equal("Corner Store", app.ShopName);
        Assert.True(app.IsVatMode);
        Assert.True(app.AllowHandlingCharge);

        // A fresh form (another start of the page) shows what was saved.
        await Ui(s, () =>
        {
            settings.ShopName = "typed, not saved";
            settings.InvoicePrefix = "";
        });
        await s.RunOnUiAsync(() => settings.LoadFromDatabaseAsync());
        Assert.Equal("Corner Store", settings.ShopName);
        Assert.Equal("VAT", settings.SelectedBillTaxMode);
        Assert.Equal("TIN-77", settings.ShopTaxId);
        Assert.Equal("INV-", settings.InvoicePrefix);
        Assert.Equal(new[] { "Cash", "UPI" }, settings.PaymentMethodOptions);
    }

    [Fact]
    public async Task GstSlabs_AddAndRemove_AreStoredAtOnce()
    {
        using var s = await AppSession.StartAsync();
        var settings = await OpenSettingsAsync(s);
        int before = settings.GstTaxPercentOptions.Count;

        await Ui(s, () =>
        {
            settings.NewGstTaxPercentText = "7.5%";
            Run(settings.AddGstTaxPercentCommand);
        });
        Assert.Contains("7.50", settings.GstTaxPercentOptions);
        Assert.Contains("7.50", s.Get<PosTaxBLL>().LoadGstRateSlabs().Select(slab => slab.SlabRate));

        await Ui(s, () =>
        {
            settings.SelectedGstTaxPercent = "7.50";
            Run(settings.RemoveGstTaxPercentCommand);
        });
        Assert.Equal(before, settings.GstTaxPercentOptions.Count);
        Assert.DoesNotContain("7.50", s.Get<PosTaxBLL>().LoadGstRateSlabs().Select(slab => slab.SlabRate));
    }

    [Fact]
    public async Task ShopLogo_PickedIsSavedAndClearedIsRemoved()
    {
        using var s = await AppSession.StartAsync();
        var settings = await OpenSettingsAsync(s);
        byte[] image = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 1, 2, 3 };
        string file = Path.Combine(s.DataDirectory, "logo.png");
        File.WriteAllBytes(file, image);

        HeadlessHost.PickFile(file);
        await Ui(s, () => Run(settings.SelectShopLogoCommand));
        WaitFor(() => settings.HasShopLogo || settings.StatusIsError);
        Assert.True(!settings.StatusIsError, settings.StatusMessage);
        await SaveAsync(s, settings);
        Assert.Equal(Convert.ToBase64String(image), s.Scalar("SELECT PictureDirectory FROM SM_SETTINGS_TB"));

        await Ui(s, () => Run(settings.ClearShopLogoCommand));
        Assert.False(settings.HasShopLogo);
        await SaveAsync(s, settings);
        Assert.Equal("", s.Scalar("SELECT PictureDirectory FROM SM_SETTINGS_TB"));
    }

    [Fact]
    public async Task BackupNow_WritesADatabaseFileInTheBackupsFolder()
    {
        using var s = await AppSession.StartAsync();
        var settings = await OpenSettingsAsync(s);

        await Ui(s, () => Run(settings.BackupCommand));
        WaitFor(() => !settings.IsBusy && settings.StatusMessage.StartsWith("Backup created: "));

        string backup = Assert.Single(Directory.GetFiles(settings.BackupLocation, "MiveZo_*.db"));
        Assert.Equal("Backup created: " + Path.GetFileName(backup), settings.StatusMessage);
        Assert.StartsWith("Latest backup: " + Path.GetFileName(backup), settings.LatestBackupSummary);
        Assert.Equal(1L, ScalarIn(backup, "SELECT COUNT(*) FROM SM_SETTINGS_TB"));
    }

    [Fact]
    public async Task Restore_ChosenBackupReplacesTheDatabase_AfterConfirmAndASafetyBackup()
    {
        using var s = await AppSession.StartAsync();
        var settings = await OpenSettingsAsync(s);
        await Ui(s, () => settings.ShopName = "Before");
        await SaveAsync(s, settings);
        string backup = await BackupAsync(s, settings);
        await Ui(s, () => settings.ShopName = "After");
        await SaveAsync(s, settings);

        HeadlessHost.PickFile(backup);
        HeadlessHost.AnswerAlert(true);
        await Ui(s, () => Run(settings.RestoreCommand));
        WaitFor(() => !settings.IsBusy && settings.StatusMessage.StartsWith("Database restored from "));

        Assert.Equal("Before", s.Scalar("SELECT StudioName FROM SM_SETTINGS_TB"));
        Assert.Equal("Before", settings.ShopName);
        Assert.Equal("Before", s.Get<AppState>().ShopName);
        var dialog = HeadlessHost.Dialogs.Single(d => d.Kind == DialogKind.Alert);
        Assert.Equal("Restore database", dialog.Title);
        // The safety backup holds the database as it was before the restore.
        string safety = Directory.GetFiles(settings.BackupLocation, "MiveZo_*.db").Single(f => f != backup);
        Assert.Equal("After", ScalarIn(safety, "SELECT StudioName FROM SM_SETTINGS_TB"));
    }

    [Fact]
    public async Task CopyDatabase_PutsACopyInTheFolderTheDialogOpensAt()
    {
        using var s = await AppSession.StartAsync();
        var settings = await OpenSettingsAsync(s);
        await Ui(s, () => settings.ShopName = "Copied Shop");
        await SaveAsync(s, settings);
        await BackupAsync(s, settings);
        var before = Directory.GetFiles(settings.BackupLocation, "MiveZo_*.db");

        await Ui(s, () => Run(settings.CopyDatabaseCommand));
        WaitFor(() => !settings.IsBusy && settings.StatusMessage.StartsWith("Database copied to:"));

        string copy = Directory.GetFiles(settings.BackupLocation, "MiveZo_*.db").Except(before).Single();
        Assert.Equal("Database copied to:\n" + copy, settings.StatusMessage);
        Assert.Equal("Copied Shop", ScalarIn(copy, "SELECT StudioName FROM SM_SETTINGS_TB"));
        Assert.Equal("Copy Complete", HeadlessHost.Dialogs.Last().Title);
    }

    [Fact]
    public async Task OpenSetupWizard_ByHand_IsRefusedBehindTheLicenceGate()
    {
        using var s = await AppSession.StartAsync();
        var settings = await OpenSettingsAsync(s);
        var app = s.Get<AppState>();
        Assert.True(app.ShowLicenseGate);

        await Ui(s, () => Run(settings.OpenSetupWizardCommand));

        Assert.False(app.IsSetupWizardManuallyOpen);
        Assert.False(app.ShowSetupWizardOverlay);
    }

    [Fact]
    public async Task DeleteOldData_AfterASafetyBackup_RemovesSalesUpToTheDate()
    {
        using var s = await AppSession.StartAsync();
        AddProduct(s, "P1", "Soap", 100);
        string sale = await SaveSaleAsync(s, "P1");
        var settings = await OpenSettingsAsync(s);

        HeadlessHost.AnswerActionSheet("Yes");
        await Ui(s, () =>
        {
            settings.DeleteOldDataExpanded = true;
            settings.SelectedDeleteOldDataMode = "Old Data";
            settings.DeleteOldDataCutoffDate = DateTime.Today;
            settings.OldDataDeleteSales = true;
            Run(settings.ExecuteDeleteOldDataCommand);
        });
        WaitFor(() => !settings.IsBusy && settings.StatusMessage == "Old data deleted successfully. Database compacted.");

        Assert.Equal(0L, s.Scalar("SELECT COUNT(*) FROM SM_SALES_TB"));
        Assert.Equal(0L, s.Scalar("SELECT COUNT(*) FROM SM_SALES_TRANSACTION_TB"));
        string safety = Assert.Single(Directory.GetFiles(settings.BackupLocation, "MiveZo_*.db"));
        Assert.Equal(sale, ScalarIn(safety, "SELECT SalesId FROM SM_SALES_TB"));
    }

    [Fact]
    public async Task DeletePurchaseData_RemovesPurchasesUpToTheDate()
    {
        using var s = await AppSession.StartAsync();
        AddProduct(s, "P1", "Rice Bag", 100);
        await SavePurchaseAsync(s, "P1");
        var settings = await OpenSettingsAsync(s);

        await Ui(s, () =>
        {
            settings.DeleteOldDataExpanded = true;
            settings.SelectedDeleteOldDataMode = "Delete Purchase Data";
            settings.DeleteOldDataCutoffDate = DateTime.Today;
            settings.PurchaseDeletePurchases = true;
            Run(settings.ExecuteDeleteOldDataCommand);
        });
        WaitFor(() => !settings.IsBusy && settings.StatusMessage == "Purchase data deleted successfully. Database compacted.");

        Assert.Equal(0L, s.Scalar("SELECT COUNT(*) FROM SM_POS_PURCHASE_TB"));
        Assert.Equal(0L, s.Scalar("SELECT COUNT(*) FROM SM_POS_PURCHASE_TRANSACTION_TB"));
    }

    [Fact]
    public async Task AdvancedDelete_InvoicePickedFromTheListIsDeletedAndLogged()
    {
        using var s = await AppSession.StartAsync();
        AddProduct(s, "P1", "Soap", 100);
        string first = await SaveSaleAsync(s, "P1");
        string second = await SaveSaleAsync(s, "P1");
        var page = await s.RunOnUiAsync(() => Task.FromResult(s.Get<SettingsPage>()));
        var settings = await OpenSettingsAsync(s);

        await Ui(s, () =>
        {
            settings.DeleteOldDataExpanded = true;
            settings.SelectedDeleteOldDataMode = "Advanced";
            settings.AdvancedReceiptType = "Sales";
            settings.AdvancedScope = "Specified Period";
        });
        Assert.True(HeadlessHost.WaitForIdle());
        Assert.Equal(new[] { first, second }, settings.AdvancedInvoiceList.Select(i => i.InvoiceNo));

        // The user taps the second invoice's row in the list.
        await Ui(s, () => Tap(page, settings.AdvancedInvoiceList, settings.AdvancedInvoiceList.Single(i => i.InvoiceNo == second)));
        Assert.Equal(second, settings.SelectedAdvancedInvoice?.InvoiceNo);
        HeadlessHost.AnswerAlert(true);
        await Ui(s, () => Run(settings.DeleteSelectedAdvancedInvoiceCommand));
        WaitFor(() => !settings.IsBusy && settings.StatusMessage == $"Deleted {second} successfully. Database compacted.");

        Assert.Equal(first, s.Scalar("SELECT SalesId FROM SM_SALES_TB"));
        Assert.Equal(0L, s.Scalar("SELECT COUNT(*) FROM SM_SALES_TRANSACTION_TB WHERE SalesId = $id", ("$id", second)));
        Assert.Contains(second, Convert.ToString(s.Scalar("SELECT Message FROM SM_POS_LOG_TB")));
        Assert.True(HeadlessHost.WaitForIdle());
        Assert.Equal(new[] { first }, settings.AdvancedInvoiceList.Select(i => i.InvoiceNo));
    }

    // ----- helpers -----

    /// <summary>Creates the Settings page as MainPage does for the route, and loads it as its Loaded does.</summary>
    internal static async Task<SettingsState> OpenSettingsAsync(AppSession s)
    {
        var page = await s.RunOnUiAsync(() => Task.FromResult(s.Get<SettingsPage>()));
        var settings = (SettingsState)page.BindingContext;
        await s.RunOnUiAsync(() => settings.LoadFromDatabaseAsync());
        Assert.StartsWith("Settings loaded", settings.StatusMessage);
        return settings;
    }

    internal static async Task SaveAsync(AppSession s, SettingsState settings)
    {
        await Ui(s, () => Run(settings.SaveCommand));
        WaitFor(() => !settings.IsBusy && settings.StatusMessage == "Settings saved successfully.");
    }

    internal static async Task<string> BackupAsync(AppSession s, SettingsState settings)
    {
        var before = Directory.Exists(settings.BackupLocation)
            ? Directory.GetFiles(settings.BackupLocation, "MiveZo_*.db")
            : Array.Empty<string>();
        await Ui(s, () => Run(settings.BackupCommand));
        WaitFor(() => !settings.IsBusy && settings.StatusMessage.StartsWith("Backup created: "));
        return Directory.GetFiles(settings.BackupLocation, "MiveZo_*.db").Except(before).Single();
    }

    /// <summary>A sale of one unit of the product, made at the Billing page's POS checkout.</summary>
    internal static async Task<string> SaveSaleAsync(AppSession s, string itemId)
    {
        var pos = await OpenModeAsync<PosSalesCheckoutState>(s, "POS Sales Checkout");
        string id = await s.RunOnUiAsync(() =>
        {
            pos.BarcodeOrSearchText = itemId;
            Run(pos.AddItemCommand);
            var salesId = pos.InvoiceNo;
            Run(pos.SaveCommand);
            return Task.FromResult(salesId);
        });
        Assert.Equal(1L, s.Scalar("SELECT COUNT(*) FROM SM_SALES_TB WHERE SalesId = $id", ("$id", id)));
        return id;
    }

    /// <summary>A purchase of two units of the product, made at the Billing page's purchase checkout.</summary>
    private static async Task SavePurchaseAsync(AppSession s, string itemId)
    {
        var supplier = new SupplierRecord("S1", "Agro Traders", "Market Road", "0484222333", "", 0, "", "Kerala");
        Assert.True(s.Get<SuppliersBLL>().SaveSupplier(supplier, true, out var error), error);
        var purchase = await OpenModeAsync<PurchaseCheckoutState>(s, "POS Purchase Checkout");
        string id = await s.RunOnUiAsync(() =>
        {
            purchase.SupplierRegNo = "S1";
            Run(purchase.LookupSupplierCommand);
            purchase.ProductSearchText = itemId;
            Run(purchase.AddItemCommand);
            purchase.LineItems[0].Qty = 2;
            purchase.LineItems[0].UnitPrice = 60;
            purchase.AmountPaidText = "0";
            var purchaseId = purchase.PurchaseId;
            Run(purchase.SaveCommand);
            return Task.FromResult(purchaseId);
        });
        Assert.Equal(1L, s.Scalar("SELECT COUNT(*) FROM SM_POS_PURCHASE_TB WHERE PurchaseId = $id", ("$id", id)));
    }

    internal static void AddProduct(AppSession s, string id, string name, double price)
    {
        var item = new StockItem { ItemId = id, ItemName = name, StockTypeId = "2", SellingPrice = price, TrackQuantity = true, Quantity = 50 };
        Assert.True(s.Get<ProductsBLL>().SaveProduct(item, true, out var error), error);
    }

    /// <summary>Shows the Billing page (as MainPage does for the route) and picks the mode in its picker.</summary>
    internal static async Task<T> OpenModeAsync<T>(AppSession s, string mode) where T : notnull
    {
        await Ui(s, () =>
        {
            s.Get<BillingPage>().OnPageShown();
            s.Get<BillingPageState>().SelectedMode = mode;
        });
        Assert.True(HeadlessHost.WaitForIdle());
        return s.Get<T>();
    }

    /// <summary>
    /// A tap on the row of <paramref name="item"/> in the view's list bound to <paramref name="items"/>:
    /// the row is built from the list's own template and its tap recognizer fires.
    /// </summary>
    private static void Tap(View view, object items, object item)
    {
        var list = view.GetVisualTreeDescendants().OfType<CollectionView>().Single(c => ReferenceEquals(c.ItemsSource, items));
        var row = (View)list.ItemTemplate.CreateContent();
        row.BindingContext = item;
        var tap = ((IVisualTreeElement)row).GetVisualTreeDescendants().OfType<View>()
            .SelectMany(v => v.GestureRecognizers).OfType<TapGestureRecognizer>().Single();
        Run(tap.Command, tap.CommandParameter);
    }

    internal static object? ScalarIn(string databaseFile, string sql)
    {
        using var connection = new Microsoft.Data.Sqlite.SqliteConnection("Data Source=" + databaseFile + ";Pooling=False;Mode=ReadOnly");
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        return command.ExecuteScalar();
    }

    internal static void Run(ICommand command, object? parameter = null)
    {
        Assert.True(command.CanExecute(parameter), "command can not run");
        command.Execute(parameter);
    }

    internal static Task Ui(AppSession s, Action action) =>
        s.RunOnUiAsync(() =>
        {
            action();
            return Task.CompletedTask;
        });

    internal static void WaitFor(Func<bool> condition) =>
        Assert.True(HeadlessHost.WaitUntil(condition), "timed out waiting");
}
