/*
 * Tests that drive the Settings page state and several Billing and Reports modes as a user would,
 * then read the results from SQLite, the ini file, the backup folder, exported CSV files, shared
 * items and an in-process cloud service. Each test starts its own session, resolves a page or mode
 * state, sets fields and runs commands inside a UI-thread callback, then polls with WaitFor,
 * because most commands finish asynchronously and report through IsBusy and StatusMessage. Answers
 * to file pickers, alerts and action sheets are queued on HeadlessHost before the command that
 * shows them runs. The Settings helpers are internal and static so the GST and upload tests reuse
 * them. Some tests change process-wide environment variables (HOME, MIVEZO_CLOUD_URL), which every
 * later test in the process also sees.
 */
using Microsoft.Maui.Controls;
using MiveZo.BLL.Customers;
using MiveZo.BLL.Products;
using MiveZo.BLL.Services;
using MiveZo.Controllers;
using MiveZo.Controls.Billing;
using MiveZo.DS;
using MiveZo.DS.Entities;
using MiveZo.Host;
using MiveZo.Services;
using MiveZo.Views;
using Xunit;
using static MiveZo.Tests.TestSteps;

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

        // All typing and both commands run in one UI callback, so the property changes land in
        // order and SaveCommand runs last, after every field has its new value.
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
            // The typed method is added to the list by its own command before the save. The stored
            // value "Cash,UPI," asserted below shows the existing Cash entry followed by UPI, each
            // ending in a comma.
            Run(settings.AddPaymentMethodCommand);
            settings.ReceiptFooterText = "Thank you";
            Run(settings.SaveCommand);
        });
        // The save finishes in the background. Waiting for both IsBusy to drop and the exact
        // success text keeps the database reads below from running before the write completes.
        WaitFor(() => !settings.IsBusy && settings.StatusMessage == "Settings saved successfully.");

        Assert.Equal("Corner Store", s.Scalar("SELECT StudioName FROM SM_SETTINGS_TB"));
        Assert.Equal("yyyy-MM-dd", s.Scalar("SELECT CurrentDateFormat FROM SM_SETTINGS_TB"));
        Assert.Equal("Cash,UPI,", s.Scalar("SELECT PaymentMethod FROM SM_SETTINGS_TB"));
        // The tax id is stored in a different table from the shop name, and the receipt footer in
        // a third, so one save writes at least three tables.
        Assert.Equal("TIN-77", s.Scalar("SELECT TinNo FROM SM_POS_GENERAL_SETTINGS_TB"));
        Assert.Equal("Thank you", s.Scalar("SELECT ReceiptFooterText FROM SM_DEFAULT_SETTINGS_TB"));
        // The ini path comes from the database service. Only the presence of the key=value lines
        // is checked, not their position.
        string ini = File.ReadAllText(s.Get<IDatabaseService>().PosIniPath);
        Assert.Contains("Default Bill Format=VAT", ini);
        Assert.Contains("Allow Handling Charge=TRUE", ini);

        // AppState is read straight after the save, with no reload, so these asserts show the save
        // pushes values app-wide on its own.
        var app = s.Get<AppState>();
        Assert.Equal("Corner Store", app.ShopName);
        Assert.True(app.IsVatMode);
        Assert.True(app.AllowHandlingCharge);

        // A fresh form (another start of the page) shows what was saved.
        await Ui(s, () =>
        {
            // The form is dirtied with unsaved values so that the reload has to replace them. If
            // the reload kept in-memory values, the asserts that follow would fail.
            settings.ShopName = "typed, not saved";
            settings.InvoicePrefix = "";
        });
        // The load is awaited on the UI thread, so the fields are final when it returns and no
        // WaitFor is needed.
        await s.RunOnUiAsync(() => settings.LoadFromDatabaseAsync());
        Assert.Equal("Corner Store", settings.ShopName);
        Assert.Equal("VAT", settings.SelectedBillTaxMode);
        Assert.Equal("TIN-77", settings.ShopTaxId);
        Assert.Equal("INV-", settings.InvoicePrefix);
        // The stored "Cash,UPI," comes back as exactly two options: the trailing comma yields no
        // empty entry.
        Assert.Equal(new[] { "Cash", "UPI" }, settings.PaymentMethodOptions);
    }

    /// <summary>
    /// Slab changes take effect without SaveCommand. The database is read through PosTaxBLL right
    /// after each command.
    /// </summary>
    [Fact]
    public async Task GstSlabs_AddAndRemove_AreStoredAtOnce()
    {
        using var s = await AppSession.StartAsync();
        var settings = await OpenSettingsAsync(s);
        // The starting count is kept so that the removal can be checked whatever slabs the fresh
        // database already holds.
        int before = settings.GstTaxPercentOptions.Count;

        await Ui(s, () =>
        {
            // The text is typed with a percent sign and one decimal. The asserts expect it listed
            // and stored as "7.50", without the sign and with two decimals.
            settings.NewGstTaxPercentText = "7.5%";
            Run(settings.AddGstTaxPercentCommand);
        });
        Assert.Contains("7.50", settings.GstTaxPercentOptions);
        Assert.Contains("7.50", s.Get<PosTaxBLL>().LoadGstRateSlabs().Select(slab => slab.SlabRate));

        await Ui(s, () =>
        {
            // Removal acts on the selected entry, so the new slab is selected by its normalised
            // text first.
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
        // These bytes are written to a file, and the saved column must equal their Base64 form
        // exactly.
        byte[] image = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 1, 2, 3 };
        string file = Path.Combine(s.DataDirectory, "logo.png");
        File.WriteAllBytes(file, image);

        // PickFile queues the path the headless picker returns. It must be set before the command
        // that opens the picker.
        HeadlessHost.PickFile(file);
        await Ui(s, () => Run(settings.SelectShopLogoCommand));
        // The wait ends on either outcome, so a failed pick shows up as the status message in the
        // next assert instead of as a timeout.
        WaitFor(() => settings.HasShopLogo || settings.StatusIsError);
        Assert.True(!settings.StatusIsError, settings.StatusMessage);
        await SaveAsync(s, settings);
        // The logo is stored in the PictureDirectory column as Base64 of the file's bytes, not as
        // a path.
        Assert.Equal(Convert.ToBase64String(image), s.Scalar("SELECT PictureDirectory FROM SM_SETTINGS_TB"));

        await Ui(s, () => Run(settings.ClearShopLogoCommand));
        Assert.False(settings.HasShopLogo);
        await SaveAsync(s, settings);
        // A cleared logo is saved as an empty string rather than NULL.
        Assert.Equal("", s.Scalar("SELECT PictureDirectory FROM SM_SETTINGS_TB"));
    }

    [Fact]
    public async Task BackupNow_WritesADatabaseFileInTheBackupsFolder()
    {
        using var s = await AppSession.StartAsync();
        var settings = await OpenSettingsAsync(s);

        // BackupCommand writes into settings.BackupLocation and reports the file name in its
        // status text.
        await Ui(s, () => Run(settings.BackupCommand));
        WaitFor(() => !settings.IsBusy && settings.StatusMessage.StartsWith("Backup created: "));

        // Assert.Single proves exactly one file matching the MiveZo_*.db pattern was created in
        // the backup folder.
        string backup = Assert.Single(Directory.GetFiles(settings.BackupLocation, "MiveZo_*.db"));
        Assert.Equal("Backup created: " + Path.GetFileName(backup), settings.StatusMessage);
        // Only the start of the summary is checked; it must name the same file as the status
        // message.
        Assert.StartsWith("Latest backup: " + Path.GetFileName(backup), settings.LatestBackupSummary);
        // The backup is opened read-only through ScalarIn. Its one settings row shows it is a
        // working database, not an empty file.
        Assert.Equal(1L, ScalarIn(backup, "SELECT COUNT(*) FROM SM_SETTINGS_TB"));
    }

    [Fact]
    public async Task Restore_ChosenBackupReplacesTheDatabase_AfterConfirmAndASafetyBackup()
    {
        using var s = await AppSession.StartAsync();
        var settings = await OpenSettingsAsync(s);
        // The shop name is saved as "Before", backed up, then saved as "After", so the backup and
        // the live database differ in one known value.
        await Ui(s, () => settings.ShopName = "Before");
        await SaveAsync(s, settings);
        string backup = await BackupAsync(s, settings);
        await Ui(s, () => settings.ShopName = "After");
        await SaveAsync(s, settings);

        // Both answers are queued before the command runs: first the file the picker returns, then
        // Yes for the confirmation alert.
        HeadlessHost.PickFile(backup);
        HeadlessHost.AnswerAlert(true);
        await Ui(s, () => Run(settings.RestoreCommand));
        WaitFor(() => !settings.IsBusy && settings.StatusMessage.StartsWith("Database restored from "));

        // The restored value must appear in the database, in the open form and in AppState, so the
        // restore also reloads the page and the app-wide state.
        Assert.Equal("Before", s.Scalar("SELECT StudioName FROM SM_SETTINGS_TB"));
        Assert.Equal("Before", settings.ShopName);
        Assert.Equal("Before", s.Get<AppState>().ShopName);
        // Exactly one alert was shown, and its title identifies the restore confirmation.
        var dialog = HeadlessHost.Dialogs.Single(d => d.Kind == DialogKind.Alert);
        Assert.Equal("Restore database", dialog.Title);
        // The safety backup holds the database as it was before the restore.
        string safety = Directory.GetFiles(settings.BackupLocation, "MiveZo_*.db").Single(f => f != backup);
        // The safety backup is the only MiveZo_*.db file other than the one that was picked, and
        // it still holds the "After" name.
        Assert.Equal("After", ScalarIn(safety, "SELECT StudioName FROM SM_SETTINGS_TB"));
    }

    [Fact]
    public async Task CopyDatabase_PutsACopyInTheFolderTheDialogOpensAt()
    {
        using var s = await AppSession.StartAsync();
        var settings = await OpenSettingsAsync(s);
        await Ui(s, () => settings.ShopName = "Copied Shop");
        await SaveAsync(s, settings);
        // The original HOME is kept and put back in the finally block, because environment
        // variables are process-wide and later tests would otherwise see the changed value.
        string? home = Environment.GetEnvironmentVariable("HOME");
        string documents = Directory.CreateDirectory(Path.Combine(s.DataDirectory, "home", "Documents")).FullName;
        // HOME points at the parent of the test's Documents folder. The first copy is then
        // expected in that Documents folder while no backups folder exists.
        Environment.SetEnvironmentVariable("HOME", Path.GetDirectoryName(documents));
        try
        {
            // A fresh install has no backups folder yet: the dialog opens at My Documents.
            Assert.False(Directory.Exists(settings.BackupLocation));
            // CopyAsync returns the path of the new copy. Reading StudioName from it shows the
            // copy holds the data saved just before.
            Assert.Equal("Copied Shop", ScalarIn(await CopyAsync(s, settings, documents), "SELECT StudioName FROM SM_SETTINGS_TB"));

            // Once a backup has made the backups folder, the dialog opens there.
            await BackupAsync(s, settings);
            // After BackupAsync has created the backups folder, the next copy is expected there
            // instead of in Documents.
            await CopyAsync(s, settings, settings.BackupLocation);
        }
        finally
        {
            Environment.SetEnvironmentVariable("HOME", home);
        }
    }

    /// <summary>
    /// Lists the MiveZo_*.db files in the folder, runs CopyDatabaseCommand, waits for a status
    /// naming that folder, and returns the one file that was not there before. Except plus Single
    /// fails if the copy made no file or more than one.
    /// </summary>
    private static async Task<string> CopyAsync(AppSession s, SettingsState settings, string folder)
    {
        var before = Directory.GetFiles(folder, "MiveZo_*.db");
        await Ui(s, () => Run(settings.CopyDatabaseCommand));
        // The status is "Database copied to:", a newline, then the full path. Matching on the
        // folder as a prefix checks where the copy went before the exact path is known.
        WaitFor(() => !settings.IsBusy && settings.StatusMessage.StartsWith("Database copied to:" + "\n" + folder));
        string copy = Directory.GetFiles(folder, "MiveZo_*.db").Except(before).Single();
        Assert.Equal("Database copied to:\n" + copy, settings.StatusMessage);
        // The last dialog recorded by the headless host must be the completion notice.
        Assert.Equal("Copy Complete", HeadlessHost.Dialogs.Last().Title);
        return copy;
    }

    [Fact]
    public async Task OpenSetupWizard_ByHand_IsRefusedBehindTheLicenceGate()
    {
        using var s = await AppSession.StartAsync();
        var settings = await OpenSettingsAsync(s);
        var app = s.Get<AppState>();
        // A fresh session shows the licence gate. This precondition is what makes the wizard
        // request below be refused.
        Assert.True(app.ShowLicenseGate);

        await Ui(s, () => Run(settings.OpenSetupWizardCommand));

        // Both flags stay false: the command neither marks the wizard as opened by hand nor shows
        // its overlay.
        Assert.False(app.IsSetupWizardManuallyOpen);
        Assert.False(app.ShowSetupWizardOverlay);
    }

    [Fact]
    public async Task DeleteOldData_AfterASafetyBackup_RemovesSalesUpToTheDate_LaterBillsKeepTheirReturns()
    {
        using var s = await AppSession.StartAsync();
        AddProduct(s, "P1", "Soap", 100, 50);
        string sale = await SaveSaleAsync(s, "P1");
        // The first sale is moved to a fixed date far in the past so that it falls before the
        // cutoff, while the later sale keeps today's date.
        s.Query("UPDATE SM_SALES_TB SET SalesDate = '01/01/2020' WHERE SalesId = $id", ("$id", sale));
        string later = await SaveSaleAsync(s, "P1");
        // The later bill gets a return through Cancel Sales. This puts a row for it in
        // SM_ROLLBACK_TB, which must survive the delete.
        var cancel = await OpenModeAsync<CancelSalesState>(s, "Cancel Sales");
        var view = ModeView<CancelSalesView>(s);
        await Ui(s, () =>
        {
            Run(cancel.OpenFindInvoiceCommand);
            // Tap selects the result through the view's list, as a user tap would, before the
            // return quantities are entered.
            Tap(view, cancel.FindInvoiceResults, cancel.FindInvoiceResults.Single(r => r.SalesId == later));
            cancel.QtyReturnedText = "1";
            cancel.QtyUpdatedText = "1";
            Run(cancel.RollBackCommand);
            Run(cancel.SaveCancelCommand);
        });
        var settings = await OpenSettingsAsync(s);

        // Yes is queued for the action sheet. Compared with the No and Cancel answers in a later
        // test, Yes is the answer that makes a safety backup before deleting.
        HeadlessHost.AnswerActionSheet("Yes");
        await Ui(s, () =>
        {
            settings.DeleteOldDataExpanded = true;
            settings.SelectedDeleteOldDataMode = "Old Data";
            // With the cutoff at yesterday, the 2020 sale is on or before it and today's sale is
            // after it. Example: a cutoff of yesterday keeps only today's later bill.
            settings.DeleteOldDataCutoffDate = DateTime.Today.AddDays(-1);
            settings.OldDataDeleteSales = true;
            Run(settings.ExecuteDeleteOldDataCommand);
        });
        WaitFor(() => !settings.IsBusy && settings.StatusMessage == "Old data deleted successfully. Database compacted.");

        // One sale row remains, and it is the later one.
        Assert.Equal(later, s.Scalar("SELECT SalesId FROM SM_SALES_TB"));
        Assert.Equal(0L, s.Scalar("SELECT COUNT(*) FROM SM_SALES_TRANSACTION_TB WHERE SalesId = $id", ("$id", sale)));
        // The later bill's return row is kept even though the delete ran over sales.
        Assert.Equal(later, s.Scalar("SELECT BillNo FROM SM_ROLLBACK_TB"));
        // The safety backup is the only file in the folder and still holds the deleted old sale.
        string safety = Assert.Single(Directory.GetFiles(settings.BackupLocation, "MiveZo_*.db"));
        Assert.Equal(sale, ScalarIn(safety, "SELECT SalesId FROM SM_SALES_TB"));
    }

    [Fact]
    public async Task DeletePurchaseData_PurchasesAloneKeepCancelledRows_SelectAllDeletesBoth()
    {
        using var s = await AppSession.StartAsync();
        AddProduct(s, "P1", "Rice Bag", 100, 50);
        AddSupplier(s, "S1", "Agro Traders", 0);
        // The first purchase is cancelled later; the second stays active.
        string cancelled = await SavePurchaseAsync(s, "S1", ("P1", 2, 60));
        await SavePurchaseAsync(s, "S1", ("P1", 1, 60));
        var cancel = await OpenModeAsync<CancelPurchaseState>(s, "Cancel Purchase");
        await Ui(s, () =>
        {
            // The purchase is loaded by its id directly, without going through the search list.
            cancel.LoadPurchaseFromSearch(cancelled);
            Run(cancel.CancelPurchaseCommand);
        });
        var settings = await OpenSettingsAsync(s);

        await Ui(s, () =>
        {
            settings.DeleteOldDataExpanded = true;
            settings.SelectedDeleteOldDataMode = "Delete Purchase Data";
            // A cutoff of today still deletes both of today's purchases, so purchases dated on the
            // cutoff day are included.
            settings.DeleteOldDataCutoffDate = DateTime.Today;
            settings.PurchaseDeletePurchases = true;
            Run(settings.ExecuteDeleteOldDataCommand);
        });
        WaitFor(() => !settings.IsBusy && settings.StatusMessage == "Purchase data deleted successfully. Database compacted.");

        // With only Purchases ticked, purchase headers and lines are gone but the cancelled
        // purchase's rollback row stays.
        Assert.Equal(0L, s.Scalar("SELECT COUNT(*) FROM SM_POS_PURCHASE_TB"));
        Assert.Equal(0L, s.Scalar("SELECT COUNT(*) FROM SM_POS_PURCHASE_TRANSACTION_TB"));
        Assert.Equal(1L, s.Scalar("SELECT COUNT(*) FROM SM_POS_ROLLBACK_PURCHASE_TB"));

        await Ui(s, () =>
        {
            // Select all also covers the rollback table. The count check sits inside the wait so
            // it is polled until the background delete removes the row.
            settings.PurchaseSelectAll = true;
            Run(settings.ExecuteDeleteOldDataCommand);
        });
        WaitFor(() => !settings.IsBusy && settings.StatusMessage == "Purchase data deleted successfully. Database compacted."
            && (long)s.Scalar("SELECT COUNT(*) FROM SM_POS_ROLLBACK_PURCHASE_TB")! == 0L);
    }

    [Fact]
    public async Task AdvancedDelete_InvoicePickedFromTheListIsDeletedAndLogged()
    {
        using var s = await AppSession.StartAsync();
        AddProduct(s, "P1", "Soap", 100, 50);
        string first = await SaveSaleAsync(s, "P1");
        string second = await SaveSaleAsync(s, "P1");
        // The page is resolved on the UI thread because it builds controls. Tap below goes through
        // this page's list.
        var page = await s.RunOnUiAsync(() => Task.FromResult(s.Get<SettingsPage>()));
        var settings = await OpenSettingsAsync(s);

        await Ui(s, () =>
        {
            // The filters are set before the mode, so that only one list load runs.
            settings.AdvancedReceiptType = "Sales";
            settings.AdvancedScope = "Specified Period";
            settings.DeleteOldDataExpanded = true;
            settings.SelectedDeleteOldDataMode = "Advanced";
        });
        // The list is read off the UI thread.
        WaitFor(() => settings.AdvancedInvoiceList.Count == 2);
        // The list is in saving order: first bill, then second.
        Assert.Equal(new[] { first, second }, settings.AdvancedInvoiceList.Select(i => i.InvoiceNo));

        // The user taps the second invoice's row in the list.
        await Ui(s, () => Tap(page, settings.AdvancedInvoiceList, settings.AdvancedInvoiceList.Single(i => i.InvoiceNo == second)));
        Assert.Equal(second, settings.SelectedAdvancedInvoice?.InvoiceNo);
        // Yes is queued for the delete confirmation before the command shows it.
        HeadlessHost.AnswerAlert(true);
        await Ui(s, () => Run(settings.DeleteSelectedAdvancedInvoiceCommand));
        // The status names the deleted invoice, and the delete ends with a compaction, as for the
        // bulk deletes.
        WaitFor(() => !settings.IsBusy && settings.StatusMessage == $"Deleted {second} successfully. Database compacted.");

        Assert.Equal(first, s.Scalar("SELECT SalesId FROM SM_SALES_TB"));
        Assert.Equal(0L, s.Scalar("SELECT COUNT(*) FROM SM_SALES_TRANSACTION_TB WHERE SalesId = $id", ("$id", second)));
        // The log row's message must contain the deleted invoice number.
        Assert.Contains(second, Convert.ToString(s.Scalar("SELECT Message FROM SM_POS_LOG_TB")));
        // The list reloads in the background after the delete, so the wait covers the refresh
        // before its content is checked.
        WaitFor(() => settings.AdvancedInvoiceList.Count == 1);
        Assert.Equal(new[] { first }, settings.AdvancedInvoiceList.Select(i => i.InvoiceNo));
    }

    [Fact]
    public async Task Restore_CancelledOrOfAFileThatIsNoShopDatabase_LeavesTheDatabaseAsItWas()
    {
        using var s = await AppSession.StartAsync();
        var settings = await OpenSettingsAsync(s);
        await Ui(s, () => settings.ShopName = "Kept");
        await SaveAsync(s, settings);
        string backup = await BackupAsync(s, settings);

        // The user answers Cancel: no safety backup, nothing replaced.
        HeadlessHost.PickFile(backup);
        // Cancel is queued for the confirmation alert.
        HeadlessHost.AnswerAlert(false);
        await Ui(s, () => Run(settings.RestoreCommand));
        // After a cancel there is no status to wait on, so the test waits for the host to be idle
        // and then counts the files.
        Assert.True(HeadlessHost.WaitForIdle());
        // Still only the backup made above: a cancelled restore makes no safety backup.
        Assert.Single(Directory.GetFiles(settings.BackupLocation, "MiveZo_*.db"));

        // A SQLite file without the shop's tables is refused after the safety backup.
        string other = Path.Combine(s.DataDirectory, "other.db");
        // Pooling=False lets disposal close the file handle, so the app can open the file
        // afterwards.
        using (var connection = new Microsoft.Data.Sqlite.SqliteConnection("Data Source=" + other + ";Pooling=False"))
        {
            connection.Open();
            using var command = connection.CreateCommand();
            command.CommandText = "CREATE TABLE NOTES (Text TEXT)";
            command.ExecuteNonQuery();
        }

        HeadlessHost.PickFile(other);
        HeadlessHost.AnswerAlert(true);
        await Ui(s, () => Run(settings.RestoreCommand));
        // The refusal is reported as an error status once the restore has finished.
        WaitFor(() => !settings.IsBusy && settings.StatusIsError);
        Assert.Equal("Kept", s.Scalar("SELECT StudioName FROM SM_SETTINGS_TB"));
        // Two files now exist, the earlier backup and the safety backup taken before the file was
        // refused, while the live shop name is unchanged.
        Assert.Equal(2, Directory.GetFiles(settings.BackupLocation, "MiveZo_*.db").Length);
    }

    [Fact]
    public async Task DeleteOldData_NothingTickedOrCancelledDeletesNothing_NoDeletesWithoutABackup()
    {
        using var s = await AppSession.StartAsync();
        AddProduct(s, "P1", "Soap", 100, 50);
        await SaveSaleAsync(s, "P1");
        var settings = await OpenSettingsAsync(s);
        await Ui(s, () =>
        {
            settings.DeleteOldDataExpanded = true;
            settings.DeleteOldDataCutoffDate = DateTime.Today;
            // No delete option is ticked yet, so the command stops with a prompt and deletes
            // nothing.
            Run(settings.ExecuteDeleteOldDataCommand);
        });
        WaitFor(() => !settings.IsBusy && settings.StatusMessage == "Select at least one Old Data option to delete.");

        // Cancel is queued for the backup question, so this run must leave the sale in place.
        HeadlessHost.AnswerActionSheet("Cancel");
        await Ui(s, () =>
        {
            settings.OldDataSelectAll = true;
            Run(settings.ExecuteDeleteOldDataCommand);
        });
        // Idle is awaited first, then IsBusy, so that the count below is read after any background
        // work has ended.
        Assert.True(HeadlessHost.WaitForIdle());
        WaitFor(() => !settings.IsBusy);
        Assert.Equal(1L, s.Scalar("SELECT COUNT(*) FROM SM_SALES_TB"));

        // No is queued: the delete runs without a safety backup.
        HeadlessHost.AnswerActionSheet("No");
        await Ui(s, () => Run(settings.ExecuteDeleteOldDataCommand));
        WaitFor(() => !settings.IsBusy && settings.StatusMessage == "Old data deleted successfully. Database compacted.");
        Assert.Equal(0L, s.Scalar("SELECT COUNT(*) FROM SM_SALES_TB"));
        // After a delete without a backup, the backups folder either does not exist or is empty.
        Assert.False(Directory.Exists(settings.BackupLocation) && Directory.GetFiles(settings.BackupLocation).Length > 0);
    }

    [Fact]
    public async Task TaxMode_EachModeKeepsItsOwnTaxIdAndTheChosenState_AndABadListingNumberIsNotSaved()
    {
        using var s = await AppSession.StartAsync();
        var settings = await OpenSettingsAsync(s);
        await Ui(s, () =>
        {
            // The GSTIN is typed while in GST mode, then the mode is switched to VAT. The label
            // becomes TIN and the field is blank, so each mode keeps its own id.
            settings.SelectedBillTaxMode = "GST";
            settings.ShopTaxId = "32AAAAA0000A1Z5";
            settings.SelectedBillTaxMode = "VAT";
        });
        Assert.Equal(("TIN", ""), (settings.ShopTaxIdLabel, settings.ShopTaxId));
        await Ui(s, () =>
        {
            // A VAT id and a state are entered, then the mode goes back to GST. The earlier GSTIN
            // returns and the state stays as chosen.
            settings.ShopTaxId = "TIN-1";
            settings.SelectedState = "Tamil Nadu";
            settings.SelectedBillTaxMode = "GST";
        });
        Assert.Equal(("GSTIN", "32AAAAA0000A1Z5", "Tamil Nadu"), (settings.ShopTaxIdLabel, settings.ShopTaxId, settings.SelectedState));
        await SaveAsync(s, settings);
        // Saving in GST mode still stores the VAT id in TinNo. The GSTIN is only checked as
        // contained in Reserved1.
        Assert.Equal("TIN-1", s.Scalar("SELECT TinNo FROM SM_POS_GENERAL_SETTINGS_TB"));
        Assert.Equal("Tamil Nadu", s.Scalar("SELECT State FROM SM_POS_GENERAL_SETTINGS_TB"));
        Assert.Contains("32AAAAA0000A1Z5", Convert.ToString(s.Scalar("SELECT Reserved1 FROM SM_POS_GENERAL_SETTINGS_TB")));

        await Ui(s, () =>
        {
            settings.ShopName = "Not saved";
            // A non-numeric listing count fails validation on save.
            settings.TopListingNumberText = "many";
            Run(settings.SaveCommand);
        });
        WaitFor(() => !settings.IsBusy && settings.StatusIsError);
        Assert.Equal("Enter a valid number of records (1–500).", settings.StatusMessage);
        // The name typed in the same form is not written, so validation runs before any database
        // write.
        Assert.NotEqual("Not saved", s.Scalar("SELECT StudioName FROM SM_SETTINGS_TB"));
    }

    // ----- helpers -----

    /// <summary>Creates the Settings page as MainPage does for the route, and loads it as its Loaded does.</summary>
    internal static async Task<SettingsState> OpenSettingsAsync(AppSession s)
    {
        // The page is resolved on the UI thread because building it creates controls.
        var page = await s.RunOnUiAsync(() => Task.FromResult(s.Get<SettingsPage>()));
        // The state is taken from the page's BindingContext, so tests drive the same object the
        // page's bindings use.
        var settings = (SettingsState)page.BindingContext;
        await s.RunOnUiAsync(() => settings.LoadFromDatabaseAsync());
        // A status starting with "Settings loaded" is the precondition that the load succeeded
        // before any test changes fields.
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
        // Directory.GetFiles throws on a missing directory, so an absent backup folder counts as
        // no earlier files.
        var before = Directory.Exists(settings.BackupLocation)
            ? Directory.GetFiles(settings.BackupLocation, "MiveZo_*.db")
            : Array.Empty<string>();
        await Ui(s, () => Run(settings.BackupCommand));
        WaitFor(() => !settings.IsBusy && settings.StatusMessage.StartsWith("Backup created: "));
        // Except plus Single returns the one new backup and fails if the command made none or
        // several.
        return Directory.GetFiles(settings.BackupLocation, "MiveZo_*.db").Except(before).Single();
    }

    /// <summary>A sale of one unit of the product, made at the Billing page's POS checkout.</summary>
    internal static async Task<string> SaveSaleAsync(AppSession s, string itemId) =>
        await SaveBillAsync(s, await OpenModeAsync<PosSalesCheckoutState>(s, "POS Sales Checkout"), itemId);

    /// <summary>
    /// Opens the given file read-only with pooling off, so the file is neither changed nor held
    /// open afterwards. SQLite integer results come back as long, which is why the asserts compare
    /// with 1L and 0L.
    /// </summary>
    internal static object? ScalarIn(string databaseFile, string sql)
    {
        using var connection = new Microsoft.Data.Sqlite.SqliteConnection("Data Source=" + databaseFile + ";Pooling=False;Mode=ReadOnly");
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        return command.ExecuteScalar();
    }

    /// <summary>
    /// Polls the condition through HeadlessHost.WaitUntil with its default timeout, and fails with
    /// a fixed message if the condition never holds.
    /// </summary>
    internal static void WaitFor(Func<bool> condition) =>
        Assert.True(HeadlessHost.WaitUntil(condition), "timed out waiting");
}

/// <summary>
/// The Billing page's GSTR | E-Filing Wizard and Upload Summary Reports to Server modes and the
/// periodic upload, against the local replacement of the cloud service (stubs/CloudService) started
/// here; results read from the CSV files, the shared files or what the server kept.
/// </summary>
public class GstrAndUploadTests
{
    /// <summary>
    /// The shop's GSTIN, saved through the Settings form; the buyer's GSTIN is given to the B2B
    /// customer and expected in the first column of b2b.csv.
    /// </summary>
    private const string ShopGstin = "32AAAAA0000A1Z5";
    private const string BuyerGstin = "32BBBBB1111B1Z6";

    [Fact]
    public async Task Gstr1_ShowsTheMonthsLines_ExportsB2bAndB2csCsv_AndSharesThem()
    {
        using var s = await AppSession.StartAsync();
        await UseGstShopAsync(s);
        AddOldSales(s);
        AddGstProduct(s, "G1", "Table Fan", 118);
        await AddCustomerAsync(s, "B1", "Biz Traders", "Kerala", gstin: BuyerGstin);
        var pos = await OpenModeAsync<PosSalesCheckoutState>(s, "POS Sales Checkout");
        // Typing a search fills Customers in the background, so the test waits for B1 before
        // selecting it. With a customer holding a GSTIN, the next bill is B2B.
        await Ui(s, () => pos.CustomerSearchText = "Biz");
        SettingsTests.WaitFor(() => pos.Customers.Any(c => c.Id == "B1"));
        await Ui(s, () => Run(pos.SelectCustomerCommand, pos.Customers.First(c => c.Id == "B1")));
        string b2b = await SaveBillAsync(s, pos, "G1");
        // Clearing the customer makes the second bill a walk-in sale, which lands in B2CS.
        await Ui(s, () => Run(pos.ClearCustomerCommand));
        await SaveBillAsync(s, pos, "G1");

        var wizard = await OpenModeAsync<Gstr1WizardState>(s, "GSTR | E-Filing Wizard");
        string output = Path.Combine(s.DataDirectory, "gstr-out");
        await Ui(s, () =>
        {
            wizard.SelectedPeriod = "E-Filing month";
            wizard.OutputPath = output;
            Run(wizard.ShowCommand);
        });
        SettingsTests.WaitFor(() => !wizard.IsBusy && wizard.HasLines);
        // One B2B line, no B2CL line and one B2CS line, for two lines in all.
        Assert.Equal(("1", "0", "1"), (wizard.B2BCount, wizard.B2CLCount, wizard.B2CSCount));
        Assert.Equal("2 GSTR-1 line(s) ready for export.", wizard.StatusMessage);

        await Ui(s, () => Run(wizard.ExportCommand));
        // The export folder is named after today's year and month under the chosen output path.
        string folder = Path.Combine(output, "GSTR1_CSV_Files_" + DateTime.Today.ToString("yyyy-MM"));
        SettingsTests.WaitFor(() => !wizard.IsBusy && wizard.StatusMessage == $"3 CSV file(s) exported to {folder}.");
        string[] b2bRows = File.ReadAllLines(Path.Combine(folder, "b2b.csv"));
        Assert.Equal(2, b2bRows.Length);
        string[] row = b2bRows[1].Split(',');
        // Columns checked: buyer GSTIN, invoice number, place of supply, an empty column and the
        // rate. With a price of 118 the rate is 18.00.
        Assert.Equal((BuyerGstin, b2b, "32-Kerala", "", "18.00"), (row[0], row[1], row[4], row[7], row[8]));
        // b2cl.csv is written even with no B2CL lines and then holds only its header.
        Assert.Single(File.ReadAllLines(Path.Combine(folder, "b2cl.csv")));
        string[] b2csRows = File.ReadAllLines(Path.Combine(folder, "b2cs.csv"));
        Assert.Equal(2, b2csRows.Length);
        Assert.StartsWith("OE,32-Kerala,18.00,", b2csRows[1]);

        await Ui(s, () => Run(wizard.ShareWhatsAppCommand));
        // Sharing sends four items, a summary text file and the three CSV files, in the order
        // asserted next.
        SettingsTests.WaitFor(() => !wizard.IsBusy && HeadlessHost.SharedItems.Count == 4);
        Assert.Equal(new[] { "GSTR1_Summary.txt", "b2b.csv", "b2cl.csv", "b2cs.csv" },
            HeadlessHost.SharedItems.Select(i => Path.GetFileName(i.SharedPath)));
        // The shared b2b file has the same lines as the exported one.
        Assert.Equal(File.ReadAllLines(Path.Combine(folder, "b2b.csv")),
            File.ReadAllLines(HeadlessHost.SharedItems[1].SharedPath!));

        // Lists show one record; the files still hold every line of the month.
        await UseShopSettingsAsync(s, settings => settings with { TopListingNumber = 1 });
        // The folder is deleted so the second export has to write every file again.
        Directory.Delete(folder, true);
        await Ui(s, () => Run(wizard.ShowCommand));
        SettingsTests.WaitFor(() => !wizard.IsBusy && wizard.Lines.Count == 1);
        await Ui(s, () => Run(wizard.ExportCommand));
        SettingsTests.WaitFor(() => !wizard.IsBusy && wizard.StatusMessage == $"3 CSV file(s) exported to {folder}.");
        // Both files again hold a header plus one row, although only one line is listed.
        Assert.Equal(2, File.ReadAllLines(Path.Combine(folder, "b2b.csv")).Length);
        Assert.Equal(2, File.ReadAllLines(Path.Combine(folder, "b2cs.csv")).Length);
    }

    [Fact]
    public async Task UploadSummary_VerifiedUserPicksALocation_AndTheDaysSummaryReachesTheService()
    {
        // The server is created before the session and, by using order, disposed after it.
        // StartServer also sets the environment variable the client reads.
        using var server = StartServer();
        using var s = await AppSession.StartAsync();
        AddProduct(s, "P1", "Soap", 100, 50);
        await SettingsTests.SaveSaleAsync(s, "P1");
        var upload = await OpenModeAsync<UploadDailySummaryState>(s, "Upload Summary Reports to Server");

        await VerifyAsync(s, upload, "shop1", "secret1");
        // After verification the picker lists the placeholder, then the account's two locations.
        Assert.Equal(new[] { UploadDailySummaryState.SelectLocationPlaceholder, "Main Shop", "Branch" }, upload.Locations);
        // The location is chosen through the Picker control, so the view's binding carries the
        // choice into the state.
        await Ui(s, () => LocationPicker(s).SelectedItem = "Branch");
        await Ui(s, () => Run(upload.UploadCommand));
        SettingsTests.WaitFor(() => !upload.IsBusy && upload.StatusMessage == "Successfully uploaded.");

        var kept = Assert.Single(server.Uploads);
        Assert.Equal(("shop1", "Branch"), (kept.UserId, kept.Location));
        // The service receives the date as month, day and year separated by a slash and a space,
        // formatted with the invariant culture.
        Assert.Equal(DateTime.Today.ToString("MM/ dd/ yyyy", System.Globalization.CultureInfo.InvariantCulture), kept.Date);
        // The one sale saved above appears as NoOfSales "1" in the uploaded summary.
        Assert.Equal("1", kept.Field("NoOfSales"));
    }

    [Fact]
    public async Task UploadSummary_WrongTokenIsRefusedWithTheServicesMessage_AndNothingIsKept()
    {
        using var server = StartServer();
        using var s = await AppSession.StartAsync();
        var upload = await OpenModeAsync<UploadDailySummaryState>(s, "Upload Summary Reports to Server");

        await Ui(s, () =>
        {
            upload.UserId = "shop1";
            upload.AuthToken = "wrong";
            Run(upload.VerifyCommand);
        });
        SettingsTests.WaitFor(() => !upload.IsBusy && upload.StatusIsError);

        // The service's own refusal text is shown unchanged as the status.
        Assert.Equal(MiveZo.CloudService.CloudServiceServer.InvalidCredentialsMessage, upload.StatusMessage);
        Assert.Equal(new[] { UploadDailySummaryState.SelectLocationPlaceholder }, upload.Locations);
        // A refused token is not stored: the saved settings keep an empty AuthToken.
        Assert.Equal("", s.Get<IUploadDailySummarySettingsStore>().Load().AuthToken);
        Assert.Empty(server.Uploads);
    }

    [Fact]
    public async Task PeriodicUpload_SavedWithALocation_GoesUpAfterARestart()
    {
        using var server = StartServer();
        // One folder under the temp path serves both starts, so settings saved in the first start
        // are read by the second.
        string root = Path.Combine(Path.GetTempPath(), "mivezo-test-" + Guid.NewGuid().ToString("N"));
        try
        {
            // First start: the user verifies, picks a location and ticks "upload periodically"; the
            // mode is opened again before the app is closed (the location list reloads).
            using (var first = await StartHostAsync(root))
            {
                var page = first.GetRequiredService<BillingPage>();
                var upload = first.GetRequiredService<UploadDailySummaryState>();
                await ShowModeAsync(first, "Upload Summary Reports to Server");
                await VerifyAsync(upload, "shop1", "secret1");
                await HeadlessHost.RunOnUiAsync(() =>
                {
                    LocationPicker(page).SelectedItem = "Main Shop";
                    upload.UploadPeriodically = true;
                    upload.IntervalHoursText = "1";
                    return Task.CompletedTask;
                });
                // Switching to another mode and back reloads the location list. The chosen
                // location must survive that reload.
                await ShowModeAsync(first, "POS Sales Checkout");
                await ShowModeAsync(first, "Upload Summary Reports to Server");
                Assert.Equal("Main Shop", upload.SelectedLocation);
            }

            // Nothing is uploaded during the first start.
            Assert.Empty(server.Uploads);

            // Second start: nothing is clicked; the saved periodic upload runs on its own.
            using var second = await StartHostAsync(root);
            // The periodic upload runs on its own after the restart, so the wait allows up to 45
            // seconds.
            Assert.True(HeadlessHost.WaitUntil(() => server.Uploads.Count == 1, TimeSpan.FromSeconds(45)), "no periodic upload");
            var kept = server.Uploads[0];
            Assert.Equal(("shop1", "Main Shop"), (kept.UserId, kept.Location));
            // After the upload, the time of the last periodic upload is written to the saved
            // settings.
            Assert.True(HeadlessHost.WaitUntil(() =>
                second.GetRequiredService<IUploadDailySummarySettingsStore>().Load().LastPeriodicUploadUtc != null));
        }
        finally
        {
            // Pooled SQLite connections are released so the folder's files can be deleted. Cleanup
            // errors are swallowed so they do not fail the test.
            Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
            try { Directory.Delete(root, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
    }

    [Fact]
    public async Task Gstr1_AServiceLineCarriesItsSacCode_AnEmptyPeriodSaysSo_OtherTaxModesAreRefused()
    {
        using var s = await AppSession.StartAsync();
        await UseGstShopAsync(s);
        // The error text from SaveService becomes the assert message if the save fails.
        Assert.True(s.Get<ServicesBLL>().SaveService(new ServiceItem { ServiceTypeId = "S1", ServiceType = "Catering", Rate = 1000, TaxPercentage = 18 }, true, out var error), error);
        var serviceTax = s.Get<ServiceTaxBLL>();
        // The service's GST settings carry the SAC code "996334", which is later expected on the
        // GSTR-1 line.
        Assert.True(serviceTax.SaveGstTaxSettings("S1", 1000, "996334", 9, 9, 18, serviceTax.LoadTaxCategories(BillTaxMode.Gst, out _), out error), error);
        await AddCustomerAsync(s, "C1", "Meera", "Kerala");
        await Ui(s, () => s.Get<AppState>().NotifyInventoryChanged());
        var transaction = await OpenModeAsync<TransactionMasterState>(s, "POS Service Transaction | Checkout");
        // The mode's view is the content of the Billing page's ModeHost; the customer search and
        // list are driven through its named controls.
        var view = HeadlessHost.RunOnUi(() => (View)s.Get<BillingPage>().FindByName<ContentView>("ModeHost").Content);
        await Ui(s, () => view.FindByName<Entry>("EntCustomerSearch").Text = "Meera");
        SettingsTests.WaitFor(() => transaction.CustomerResults.Any(c => c.CustomerId == "C1"));
        // Setting SelectedItem on the named CollectionView picks the customer as a tap would.
        await Ui(s, () => view.FindByName<CollectionView>("LstCustomers").SelectedItem = transaction.CustomerResults.Single(c => c.CustomerId == "C1"));
        await Ui(s, () =>
        {
            transaction.ServiceSearchText = "S1";
            Run(transaction.AddLineCommand);
            Run(transaction.SaveCommand);
        });
        // The transaction status ends with "saved." once the bill is written.
        SettingsTests.WaitFor(() => !transaction.IsBusy && transaction.StatusMessage.EndsWith("saved."));

        var wizard = await OpenModeAsync<Gstr1WizardState>(s, "GSTR | E-Filing Wizard");
        await Ui(s, () =>
        {
            wizard.SelectedPeriod = "E-Filing month";
            Run(wizard.ShowCommand);
        });
        SettingsTests.WaitFor(() => !wizard.IsBusy && wizard.HasLines);
        // The only line of the month is the service bill, and it carries the SAC code in HsnOrSac.
        Assert.Equal("996334", Assert.Single(wizard.Lines).HsnOrSac);

        await Ui(s, () =>
        {
            wizard.SelectedPeriod = "Custom";
            // A custom period in 2001 holds no sales, so the wizard shows its empty state.
            wizard.StartDate = new DateTime(2001, 1, 1);
            wizard.EndDate = new DateTime(2001, 1, 31);
            Run(wizard.ShowCommand);
        });
        SettingsTests.WaitFor(() => !wizard.IsBusy && wizard.ShowEmptyState);
        Assert.Equal("No GSTR-1 lines found between 01/01/2001 and 31/01/2001.", wizard.StatusMessage);
        // With no lines, the export command cannot run.
        Assert.False(wizard.ExportCommand.CanExecute(null));

        var settings = await SettingsTests.OpenSettingsAsync(s);
        // The tax mode is switched to VAT and saved. The wizard then refuses to list lines and
        // clears what it showed.
        await Ui(s, () => settings.SelectedBillTaxMode = "VAT");
        await SettingsTests.SaveAsync(s, settings);
        await Ui(s, () => Run(wizard.ShowCommand));
        SettingsTests.WaitFor(() => !wizard.IsBusy && wizard.StatusIsError);
        Assert.Equal("GSTR-1 export requires GST tax mode.", wizard.StatusMessage);
        Assert.True(wizard.ShowNonGstMessage);
        Assert.Empty(wizard.Lines);
    }

    [Fact]
    public async Task UploadSummary_WithoutAChosenLocationIsNotSent()
    {
        using var server = StartServer();
        using var s = await AppSession.StartAsync();
        var upload = await OpenModeAsync<UploadDailySummaryState>(s, "Upload Summary Reports to Server");
        await VerifyAsync(s, upload, "shop1", "secret1");

        await Ui(s, () => Run(upload.UploadCommand));
        SettingsTests.WaitFor(() => !upload.IsBusy && upload.StatusIsError);

        // Upload stops with this prompt while the picker still shows the placeholder, and the
        // service receives nothing.
        Assert.Equal("Please Select Your Shop Location.", upload.StatusMessage);
        Assert.Empty(server.Uploads);
    }

    // ----- helpers -----

    /// <summary>The replacement cloud service with one user and two locations; the client is pointed at it.</summary>
    private static MiveZo.CloudService.CloudServiceServer StartServer()
    {
        // Each server gets its own temp folder for what it keeps.
        string dir = Path.Combine(Path.GetTempPath(), "mivezo-cloud-" + Guid.NewGuid().ToString("N"));
        var server = MiveZo.CloudService.CloudServiceServer.Start(0,
            new[] { new MiveZo.CloudService.CloudAccount("shop1", "secret1", "Main Shop", "Branch") }, dir);
        // The client finds the service through this process-wide variable, so it stays set for
        // later tests too.
        Environment.SetEnvironmentVariable("MIVEZO_CLOUD_URL", server.BaseUrl);
        return server;
    }

    /// <summary>Starts the app as the host does in the given data folder (kept across starts).</summary>
    private static async Task<HostSession> StartHostAsync(string root)
    {
        // TextWriter.Null discards the host's text output.
        var host = HeadlessHost.Start(new HostOptions { DataDirectory = root, Output = TextWriter.Null });
        // Initialization runs on the UI thread and is awaited, then the host is left to go idle
        // before the session is used.
        await HeadlessHost.RunOnUiAsync(() => host.GetRequiredService<IAppBootstrapService>().InitializeAsync());
        Assert.True(HeadlessHost.WaitForIdle());
        return host;
    }

    /// <summary>
    /// Calls OnPageShown, then sets the mode, as the page does when it appears and the user picks a
    /// mode, and then waits for the host to go idle.
    /// </summary>
    private static async Task ShowModeAsync(HostSession host, string mode)
    {
        await HeadlessHost.RunOnUiAsync(() =>
        {
            host.GetRequiredService<BillingPage>().OnPageShown();
            host.GetRequiredService<BillingPageState>().SelectedMode = mode;
            return Task.CompletedTask;
        });
        Assert.True(HeadlessHost.WaitForIdle());
    }

    /// <summary>
    /// The session is not used; this overload keeps call sites that pass one uniform.
    /// </summary>
    private static Task VerifyAsync(AppSession s, UploadDailySummaryState upload, string user, string token) =>
        VerifyAsync(upload, user, token);

    /// <summary>
    /// Fills the user id and token, runs VerifyCommand on the UI thread, and waits for the success
    /// text.
    /// </summary>
    private static async Task VerifyAsync(UploadDailySummaryState upload, string user, string token)
    {
        await HeadlessHost.RunOnUiAsync(() =>
        {
            upload.UserId = user;
            upload.AuthToken = token;
            Run(upload.VerifyCommand);
            return Task.CompletedTask;
        });
        SettingsTests.WaitFor(() => !upload.IsBusy && upload.StatusMessage == "Successfully validated.");
    }

    /// <summary>The location picker of the upload view the Billing page shows.</summary>
    private static Picker LocationPicker(AppSession s) => LocationPicker(s.Get<BillingPage>());

    /// <summary>
    /// Searches the visual tree of the ModeHost content for the one Picker whose string items
    /// include the placeholder. Single fails if no picker matches or more than one does.
    /// </summary>
    private static Picker LocationPicker(BillingPage page) =>
        page.FindByName<ContentView>("ModeHost").Content.GetVisualTreeDescendants().OfType<Picker>()
            .Single(p => p.ItemsSource is IEnumerable<string> items && items.Contains(UploadDailySummaryState.SelectLocationPlaceholder));

    /// <summary>
    /// Saves a GST shop through the Settings form: GST mode, Kerala and the shop GSTIN.
    /// </summary>
    private static async Task UseGstShopAsync(AppSession s)
    {
        var settings = await SettingsTests.OpenSettingsAsync(s);
        await Ui(s, () =>
        {
            settings.ShopName = "Corner Store";
            settings.SelectedBillTaxMode = "GST";
            settings.SelectedState = "Kerala";
            settings.ShopTaxId = ShopGstin;
        });
        await SettingsTests.SaveAsync(s, settings);
    }

    [Fact]
    public async Task Gstr1_TaxInclusiveB2bInvoiceOfTwoRates_AndANullStatusSale_InTheExportedAndSharedFiles()
    {
        using var s = await AppSession.StartAsync();
        await UseGstShopAsync(s);
        AddGstProduct(s, "G1", "Table Fan", 1180);
        AddGstProduct(s, "G2", "Iron Box", 1680, 12);
        await AddCustomerAsync(s, "B1", "Biz Traders", "Kerala", gstin: BuyerGstin);
        var pos = await OpenModeAsync<PosSalesCheckoutState>(s, "POS Sales Checkout");
        await SelectCustomerAsync(s, pos, "Biz", "B1");
        // One invoice of 4040: 2 x 1180 at 18 % (taxable 2000) and 1680 at 12 % (taxable 1500).
        string b2b = await Ui(s, () =>
        {
            pos.BarcodeOrSearchText = "G1";
            Run(pos.AddItemCommand);
            // The quantity is set on the first invoice line after it is added, making 2 x 1180.
            pos.InvoiceItems[0].Qty = 2;
            pos.BarcodeOrSearchText = "G2";
            Run(pos.AddItemCommand);
            // The invoice number is read before SaveCommand runs, so it is the number of the bill
            // being saved.
            var id = pos.InvoiceNo;
            Run(pos.SaveCommand);
            return id;
        });
        await Ui(s, () => Run(pos.ClearCustomerCommand));
        // A walk-in sale whose Status is NULL, as a row written by an older version looks.
        string walkIn = await SaveBillAsync(s, pos, "G1");
        // A sale with a NULL Status must still count in the export.
        s.Query("UPDATE SM_SALES_TB SET Status = NULL WHERE SalesId = $id", ("$id", walkIn));
        // Only one line is listed, while the files must hold every line.
        await UseShopSettingsAsync(s, settings => settings with { TopListingNumber = 1 });

        var wizard = await OpenModeAsync<Gstr1WizardState>(s, "GSTR | E-Filing Wizard");
        string output = Path.Combine(s.DataDirectory, "gstr-out");
        await Ui(s, () =>
        {
            wizard.SelectedPeriod = "E-Filing month";
            wizard.OutputPath = output;
            Run(wizard.ShowCommand);
        });
        SettingsTests.WaitFor(() => !wizard.IsBusy && wizard.Lines.Count == 1);
        await Ui(s, () => Run(wizard.ExportCommand));
        string folder = Path.Combine(output, "GSTR1_CSV_Files_" + DateTime.Today.ToString("yyyy-MM"));
        SettingsTests.WaitFor(() => !wizard.IsBusy && wizard.StatusMessage == $"3 CSV file(s) exported to {folder}.");
        string[] b2bRows = File.ReadAllLines(Path.Combine(folder, "b2b.csv"));
        // Two rows for the same invoice, one per rate. Traced: 2 x 1180 = 2360 including 18 %
        // gives a taxable 2000.00, and 1680 including 12 % gives 1500.00. The value column holds
        // the whole invoice, 2360 + 1680 = 4040.00.
        Assert.Equal(new[] { (b2b, "4040.00", "18.00", "2000.00"), (b2b, "4040.00", "12.00", "1500.00") },
            b2bRows.Skip(1).Select(r => r.Split(',')).Select(r => (r[1], r[3], r[8], r[9])).ToArray());
        string[] b2csRows = File.ReadAllLines(Path.Combine(folder, "b2cs.csv"));
        // The NULL-status walk-in sale of 1180 at 18 % gives a taxable 1000.00 in the single B2CS
        // row.
        Assert.Equal("OE,32-Kerala,18.00,1000.00,0.00,,", Assert.Single(b2csRows.Skip(1)));

        // The shared files hold every line of the month too, not only the one listed.
        await Ui(s, () => Run(wizard.ShareWhatsAppCommand));
        SettingsTests.WaitFor(() => !wizard.IsBusy && HeadlessHost.SharedItems.Count == 4);
        // The shared items come in summary, b2b, b2cl, b2cs order, so indexes 1 and 3 are b2b and
        // b2cs.
        Assert.Equal(b2bRows, File.ReadAllLines(HeadlessHost.SharedItems[1].SharedPath!));
        Assert.Equal(b2csRows, File.ReadAllLines(HeadlessHost.SharedItems[3].SharedPath!));
    }

    [Fact]
    public async Task TaxReport_TotalsCoverEveryActiveBillPastTheListLimit_AndAFailedLoadResetsThem()
    {
        using var s = await AppSession.StartAsync();
        await UseGstShopAsync(s);
        AddGstProduct(s, "G1", "Table Fan", 118);
        // The list limit of 2 is below the three active bills, so the totals must count past it.
        await UseShopSettingsAsync(s, settings => settings with { TopListingNumber = 2 });
        var pos = await OpenModeAsync<PosSalesCheckoutState>(s, "POS Sales Checkout");
        string cancelled = await SaveBillAsync(s, pos, "G1");
        for (int i = 0; i < 3; i++)
            await SaveBillAsync(s, pos, "G1");
        var cancel = await OpenModeAsync<CancelSalesState>(s, "Cancel Sales");
        var cancelView = ModeView<MiveZo.Controls.Billing.CancelSalesView>(s);
        await Ui(s, () =>
        {
            Run(cancel.OpenFindInvoiceCommand);
            Tap(cancelView, cancel.FindInvoiceResults, cancel.FindInvoiceResults.Single(r => r.SalesId == cancelled));
            cancel.QtyReturnedText = "1";
            cancel.QtyUpdatedText = "1";
            cancel.CancelReason = "Damaged";
            Run(cancel.RollBackCommand);
            Run(cancel.SaveCancelCommand);
        });
        // The cancelled bill's Status is 0 in the database.
        Assert.Equal(0d, Number(s, "SELECT Status FROM SM_SALES_TB WHERE SalesId = $id", cancelled));

        // Three active bills of 118 with tax 18 each; the cancelled one adds nothing, and two are listed.
        var tax = await ShowTaxReportAsync(s);
        Assert.Equal(2, tax.ItemSalesLines.Count);
        Assert.DoesNotContain(tax.ItemSalesLines, l => l.BillNo == cancelled);
        // Worked totals: three active bills of 118 give 354, and tax of 18 each gives 54. The
        // cancelled bill is left out of both.
        Assert.Equal((Money(354), Money(54), Money(54)), (tax.TotalBillText, tax.TotalTaxText, tax.TotalTaxPayableText));

        // The E-Filing subtype also lists two lines but counts three bills and totals the same 54
        // and 354.
        await Ui(s, () => tax.SelectedSubType = MiveZo.Constants.TaxSubTypes.EFilingSales);
        Assert.True(HeadlessHost.WaitUntil(() => !tax.IsBusy && tax.HasEFilingLines), tax.StatusMessage);
        Assert.Equal(2, tax.EFilingSalesLines.Count);
        Assert.Equal(("3", Money(54), Money(354)), (tax.EFilingSalesBillCount, tax.EFilingSalesTaxText, tax.EFilingSalesGrandText));

        // An end date before the start date fails to load: the lists and the totals are cleared.
        await Ui(s, () => tax.SelectedSubType = MiveZo.Constants.TaxSubTypes.TaxPayable);
        // Back on Tax Payable, the test waits for the two listed lines before breaking the date
        // range.
        Assert.True(HeadlessHost.WaitUntil(() => !tax.IsBusy && tax.ItemSalesLines.Count == 2), tax.StatusMessage);
        // An end date one day before the start makes the load fail. The lists are emptied and
        // every total reads as zero.
        await Ui(s, () => tax.EndDate = tax.StartDate.AddDays(-1));
        Assert.True(HeadlessHost.WaitUntil(() => !tax.IsBusy && tax.StatusIsError), tax.StatusMessage);
        Assert.Empty(tax.ItemSalesLines);
        Assert.Equal((Money(0), Money(0), Money(0)), (tax.TotalBillText, tax.TotalTaxText, tax.TotalTaxPayableText));
    }

    /// <summary>The Reports page with Tax picked in its Type drop-down, as ReportsTests shows a report.</summary>
    private static async Task<TaxReportState> ShowTaxReportAsync(AppSession s)
    {
        // The Reports page is resolved on the UI thread. Its state is then used to pick the report
        // type.
        var page = await Ui(s, () => s.Get<ReportsPage>());
        var pageState = s.Get<ReportsPageState>();
        await Ui(s, () =>
        {
            // If Tax is already selected, another type is picked first so that setting Tax is a
            // real change of value.
            if (pageState.SelectedType == "Tax")
                pageState.SelectedType = pageState.Types.First(t => t != "Tax");
            pageState.SelectedType = "Tax";
        });
        // The report's state is the BindingContext of the TypeHost content, and it must be a
        // TaxReportState.
        var tax = Assert.IsType<TaxReportState>(await Ui(s, () => page.FindByName<ContentView>("TypeHost").Content.BindingContext));
        Assert.True(HeadlessHost.WaitForIdle());
        Assert.True(HeadlessHost.WaitUntil(() => !tax.IsBusy));
        return tax;
    }

    /// <summary>
    /// Formats with the invariant culture and two decimals after "Rs. ". Example: 354 becomes "Rs.
    /// 354.00" and 1234.5 becomes "Rs. 1,234.50".
    /// </summary>
    private static string Money(double amount) => "Rs. " + amount.ToString("N2", System.Globalization.CultureInfo.InvariantCulture);
}
