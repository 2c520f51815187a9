/*
 * Drives the purchase, cancel purchase, misc income and expense, misc type and supplier settlement
 * screens end to end. Each test starts its own AppSession and seeds products and suppliers through
 * the TestSteps helpers. It then opens a mode and sets state properties and runs commands inside
 * Ui, so they happen on the app's UI thread. Results are checked by SQL against the session
 * database, by the state's status text, or by the files HeadlessHost records as shared. Work that
 * finishes after a command returns, such as searches, deletes behind confirm alerts and PDF
 * output, is awaited with HeadlessHost.WaitUntil. Alert answers are queued with AnswerAlert before
 * the command that raises the alerts runs.
 */
using System.Text;
using Microsoft.Maui.Controls;
using MiveZo.BLL.Misc;
using MiveZo.BLL.Purchases;
using MiveZo.BLL.Reports;
using MiveZo.BLL.Settings;
using MiveZo.Controllers;
using MiveZo.Controls.Billing;
using MiveZo.Controls.Inventory;
using MiveZo.DS;
using MiveZo.DS.Entities;
using MiveZo.Host;
using MiveZo.Services;
using MiveZo.Views;
using Xunit;
using static MiveZo.Tests.TestSteps;

namespace MiveZo.Tests;

/// <summary>
/// The Billing page's purchase, cancel purchase, misc and supplier settlement modes and the
/// Inventory page's misc transaction types, driven as a user would on the app's UI thread; results
/// are read from the database or the shared PDF.
/// </summary>
public class PurchasesTests
{
    /// <summary>
    /// Worked numbers: stock of 10 plus 3 bought gives 13. Three at 100 is a total of 300, of which
    /// 200 is paid, so the unpaid 100 lifts the supplier from 500 to 600 and shop cash falls by the
    /// 200 paid.
    /// </summary>
    [Fact]
    public async Task PurchaseBill_SavesLinesStockAndBalances_ThenPrintAndPdf()
    {
        using var s = await AppSession.StartAsync();
        AddProduct(s, "P1", "Rice Bag", 120, 10, purchasePrice: 80);
        AddSupplier(s, "S1", "Agro Traders", 500);
        double shopBefore = ShopBalance(s);
        var purchase = await OpenModeAsync<PurchaseCheckoutState>(s, "POS Purchase Checkout");

        string id = await Ui(s, () =>
        {
            // The supplier is looked up after its registration number is set, because a typed
            // number alone leaves Save disabled, as the refusal test shows.
            purchase.SupplierRegNo = "S1";
            Run(purchase.LookupSupplierCommand);
            purchase.ProductSearchText = "P1";
            Run(purchase.AddItemCommand);
            // The added line starts from the product's own figures, so quantity and unit price are
            // overwritten here to make the totals below known.
            purchase.LineItems[0].Qty = 3;
            purchase.LineItems[0].UnitPrice = 100;
            purchase.AmountPaidText = "200";
            // The id is read before Save runs, so it is the number the bill was stored under.
            var purchaseId = purchase.PurchaseId;
            Run(purchase.SaveCommand);
            return purchaseId;
        });

        Assert.Equal(300d, Number(s, "SELECT TotalPrice FROM SM_POS_PURCHASE_TB WHERE PurchaseId = $id", id));
        Assert.Equal("S1", s.Scalar("SELECT SupplierId FROM SM_POS_PURCHASE_TB WHERE PurchaseId = $id", ("$id", id)));
        Assert.Equal(3d, Number(s, "SELECT Qty FROM SM_POS_PURCHASE_TRANSACTION_TB WHERE PurchaseId = $id", id));
        Assert.Equal(13d, Number(s, "SELECT Quantity FROM SM_STOCK_TB WHERE ItemId = $id", "P1"));
        Assert.Equal(600d, SupplierBalance(s, "S1"));
        Assert.Equal(shopBefore - 200, ShopBalance(s));

        // Print and PDF each go through sharing, and each is expected to add one shared PDF whose
        // file name carries the purchase id.
        foreach (var command in new[] { purchase.PrintCommand, purchase.PdfCommand })
        {
            // Counting before each command lets the wait below tell this command's file apart from
            // the one the previous command shared.
            int before = HeadlessHost.SharedItems.Count;
            await Ui(s, () => Run(command));
            // Output finishes after the command returns, so the test waits for the new shared item
            // and for IsBusy to clear, and reports the status message on failure.
            Assert.True(HeadlessHost.WaitUntil(() => HeadlessHost.SharedItems.Count == before + 1 && !purchase.IsBusy), purchase.StatusMessage);
            var shared = HeadlessHost.SharedItems[^1];
            Assert.Contains(id, Path.GetFileName(shared.SharedPath));
            // A PDF file begins with the ASCII bytes %PDF, so the first four bytes show that a PDF
            // was written.
            Assert.Equal("%PDF", Encoding.ASCII.GetString(File.ReadAllBytes(shared.SharedPath!), 0, 4));
        }
    }

    /// <summary>
    /// Add Product on the purchase screen hands over to the Inventory page, and saving the new
    /// product there returns to Billing with that product already on the bill.
    /// </summary>
    [Fact]
    public async Task NewProductFromPurchase_IsALineOfTheBillOnReturn()
    {
        using var s = await AppSession.StartAsync();
        AddSupplier(s, "S1", "Agro Traders", 0);
        var purchase = await OpenModeAsync<PurchaseCheckoutState>(s, "POS Purchase Checkout");
        await Ui(s, () => Run(purchase.AddProductCommand));

        // Inventory is shown (Loaded as the platform raises it) with the new product form open.
        var products = s.Get<ProductsState>();
        var inventory = ShowLoaded<InventoryPage>(s);
        // The product form opens after the page has loaded, so IsEditing is awaited rather than
        // read straight away.
        Assert.True(HeadlessHost.WaitUntil(() => products.IsEditing), products.StatusMessage);
        string itemId = await Ui(s, () =>
        {
            products.ItemName = "Brown Sugar";
            products.PurchasePriceText = "40";
            products.SellingPriceText = "50";
            products.TrackQuantity = true;
            // Stock is saved as 0, so the quantity of 1 read after the purchase comes only from
            // the bill line.
            products.QuantityText = "0";
            products.ReorderLevelText = "0";
            var newId = products.ItemId;
            Run(products.SaveCommand);
            return newId;
        });
        // The new line reaches the purchase state after the product save, so it is waited for; the
        // route check shows navigation went back to Billing.
        Assert.True(HeadlessHost.WaitUntil(() => purchase.LineItems.Any(l => l.ItemId == itemId)), purchase.StatusMessage);
        Assert.Equal("Billing", s.Get<INavigationService>().CurrentRoute);

        string id = await Ui(s, () =>
        {
            purchase.SupplierRegNo = "S1";
            Run(purchase.LookupSupplierCommand);
            var purchaseId = purchase.PurchaseId;
            Run(purchase.SaveCommand);
            return purchaseId;
        });
        Assert.Equal(itemId, s.Scalar("SELECT ItemId FROM SM_POS_PURCHASE_TRANSACTION_TB WHERE PurchaseId = $id", ("$id", id)));
        // Zero in stock plus the line's starting quantity of 1 gives 1.
        Assert.Equal(1d, Number(s, "SELECT Quantity FROM SM_STOCK_TB WHERE ItemId = $id", itemId));
        // Keeps the shown inventory page object reachable for the whole test.
        GC.KeepAlive(inventory);
    }

    /// <summary>
    /// Worked numbers: P1 2 at 100 and P2 4 at 50 make 400 on credit, raising stock to 12 and 14.
    /// Cancelling the P2 line takes 4 off (14 to 10) and 200 off the supplier. Cancelling the rest
    /// takes P1 from 12 to 10 and the supplier to 0.
    /// </summary>
    [Fact]
    public async Task CancelPurchase_FoundAndTappedLineThenRemaining_RollsStockAndBalancesBack()
    {
        using var s = await AppSession.StartAsync();
        AddProduct(s, "P1", "Rice Bag", 120, 10, purchasePrice: 80);
        AddProduct(s, "P2", "Oil Tin", 120, 10, purchasePrice: 80);
        AddSupplier(s, "S1", "Agro Traders", 0);
        double shopBefore = ShopBalance(s);
        // Bought on credit (nothing paid): it goes on the supplier and no cash leaves the shop.
        string id = await SavePurchaseAsync(s, "S1", ("P1", 2, 100), ("P2", 4, 50));
        Assert.Equal(400d, SupplierBalance(s, "S1"));
        Assert.Equal(shopBefore, ShopBalance(s));

        var cancel = await OpenModeAsync<CancelPurchaseState>(s, "Cancel Purchase");
        // Tap is given the mode's view so that selection goes through its list controls, as a
        // user's tap would.
        var view = ModeView<CancelPurchaseView>(s);
        await Ui(s, () => Run(cancel.OpenFindPurchaseCommand));
        // Picking the saved bill from the Find Purchase results loads its two lines.
        await Ui(s, () => Tap(view, cancel.FindPurchaseResults, cancel.FindPurchaseResults.Single(p => p.PurchaseId == id)));
        Assert.Equal(2, cancel.BillLines.Count);

        // The Oil Tin line is tapped and cancelled alone.
        await Ui(s, () =>
        {
            Tap(view, cancel.BillLines, cancel.BillLines.Single(l => l.ItemId == "P2"));
            cancel.CancelReason = "Damaged";
            Run(cancel.CancelSelectedLineCommand);
        });
        Assert.Equal("Cancel", s.Scalar("SELECT Status FROM SM_POS_PURCHASE_TRANSACTION_TB WHERE PurchaseId = $id AND ItemId = 'P2'", ("$id", id)));
        Assert.Equal("Open", s.Scalar("SELECT Status FROM SM_POS_PURCHASE_TRANSACTION_TB WHERE PurchaseId = $id AND ItemId = 'P1'", ("$id", id)));
        Assert.Equal(10d, Number(s, "SELECT Quantity FROM SM_STOCK_TB WHERE ItemId = $id", "P2"));
        Assert.Equal(12d, Number(s, "SELECT Quantity FROM SM_STOCK_TB WHERE ItemId = $id", "P1"));
        // A cancelled line comes off what is owed to the supplier; shop cash stays as it was.
        Assert.Equal(200d, SupplierBalance(s, "S1"));
        Assert.Equal(shopBefore, ShopBalance(s));

        // Then the remaining items.
        await Ui(s, () => Run(cancel.CancelPurchaseCommand));
        Assert.Equal(10d, Number(s, "SELECT Quantity FROM SM_STOCK_TB WHERE ItemId = $id", "P1"));
        Assert.Equal(0d, SupplierBalance(s, "S1"));
        Assert.Equal(shopBefore, ShopBalance(s));
        // Two cancel actions on the two lines leave two rollback rows for the bill.
        Assert.Equal(2d, Number(s, "SELECT COUNT(*) FROM SM_POS_ROLLBACK_PURCHASE_TB WHERE PurchaseId = $id", id));
        // With every line cancelled there is nothing left for the remaining-items cancel to act
        // on.
        Assert.False(cancel.CanCancelRemaining);
    }

    /// <summary>
    /// The receipt keeps the stored tax of 18 while its taxable amount is 90; recomputing 18
    /// percent of 90 would give 16.2 instead.
    /// </summary>
    [Fact]
    public async Task PurchaseReceipt_OfADiscountedPurchase_PrintsItsStoredTaxAndTheSupplierPhone()
    {
        using var s = await AppSession.StartAsync();
        // UseGstShopAsync switches the shop to GST with its state set, and the tax on this bill
        // then appears under IGST.
        await UseGstShopAsync(s, "Tamil Nadu");
        AddGstProduct(s, "G1", "Table Fan", 118);
        AddSupplier(s, "S1", "Agro Traders", 0);
        var purchase = await OpenModeAsync<PurchaseCheckoutState>(s, "POS Purchase Checkout");

        // 100 + IGST 18, less a discount of 10, is 108.
        string id = await Ui(s, () =>
        {
            purchase.SupplierRegNo = "S1";
            Run(purchase.LookupSupplierCommand);
            // With IncludeTax false the 100 entered is before tax, so the 18 is added on top.
            purchase.IncludeTax = false;
            purchase.ProductSearchText = "G1";
            Run(purchase.AddItemCommand);
            purchase.LineItems[0].UnitPrice = 100;
            purchase.DiscountText = "10";
            var purchaseId = purchase.PurchaseId;
            Run(purchase.SaveCommand);
            return purchaseId;
        });
        Assert.Equal(108d, Number(s, "SELECT TotalPrice FROM SM_POS_PURCHASE_TB WHERE PurchaseId = $id", id));
        Assert.Equal(18d, Number(s, "SELECT PurchaseTaxAmount FROM SM_POS_PURCHASE_TB WHERE PurchaseId = $id", id));

        // The receipt Print and PDF build from the stored purchase.
        var receipt = s.Get<PurchaseBLL>().GetPurchaseReceipt(id, out _);
        Assert.NotNull(receipt);
        // On a purchase receipt the CustomerPhone slot carries the supplier's phone.
        Assert.Equal("0484222333", receipt.CustomerPhone);
        var settings = s.Get<SettingsBLL>().Load(s.Get<IDatabaseService>().PosIniPath);
        // Builds the report with the Purchase No label and the Basic layout, then takes the rows
        // of its Totals table, where each row is a label followed by an amount.
        var totals = PosReceiptReportBuilder.Build(receipt, settings, BillTaxMode.Gst, null, "Purchase No", PosReceiptType.Basic)
            .Tables.Single(t => t.Title == "Totals").Rows;
        Assert.Equal(PdfText.FormatMoney(18d), totals.Single(r => r[0] == "IGST")[1]);
        // The taxable amount is the 100 price less the 10 discount.
        Assert.Equal(PdfText.FormatMoney(90d), totals.Single(r => r[0] == "Taxable amount")[1]);
    }

    /// <summary>
    /// Worked balance: +250; the edit to 300 moves it by the 50 difference; the 120 expense leaves
    /// +180; and deleting the income with the balance update gives −120.
    /// </summary>
    [Fact]
    public async Task MiscIncomeAndExpense_RecordEditDelete_MoveTheShopBalance()
    {
        using var s = await AppSession.StartAsync();
        await AddMiscTypeAsync(s, "Income", "Commission");
        await AddMiscTypeAsync(s, "Expense", "Electricity");
        double shopBefore = ShopBalance(s);
        var misc = await OpenModeAsync<MiscTransactionState>(s, "Misc Income / Expense");
        var view = ModeView<MiscTransactionView>(s);

        // The user picks Income, adds an entry, then edits its amount.
        string incomeId = await Ui(s, () =>
        {
            // The Income radio sets the type that New uses, and the check below reads that type
            // back through the joined misc item.
            Radio(view, "Income").IsChecked = true;
            Run(misc.NewCommand);
            misc.AmountText = "250";
            misc.Description = "Agent fee";
            var transactionId = misc.TransactionId;
            Run(misc.SaveCommand);
            return transactionId;
        });
        Assert.Equal("Income", s.Scalar(
            "SELECT i.Type FROM SM_MISC_TRANSACTION_TB t JOIN SM_MISC_ITEM_TB i ON i.MiscItemId = t.MiscItemId WHERE t.MiscTransactionId = $id",
            ("$id", incomeId)));
        Assert.Equal(shopBefore + 250, ShopBalance(s));

        await Ui(s, () =>
        {
            // Selecting the row before Edit loads it into the form, so Save updates it; had it
            // added a new entry, the balance would be +550, not +300.
            misc.SelectedTransaction = misc.Transactions.Single(t => t.TransactionId == incomeId);
            Run(misc.EditCommand);
            misc.AmountText = "300";
            Run(misc.SaveCommand);
        });
        Assert.Equal(300d, Number(s, "SELECT Amount FROM SM_MISC_TRANSACTION_TB WHERE MiscTransactionId = $id", incomeId));
        Assert.Equal(shopBefore + 300, ShopBalance(s));

        // An expense takes its amount off.
        await Ui(s, () =>
        {
            Radio(view, "Expense").IsChecked = true;
            Run(misc.NewCommand);
            misc.AmountText = "120";
            Run(misc.SaveCommand);
        });
        Assert.Equal(shopBefore + 180, ShopBalance(s));

        // Deleting the income entry, confirmed and with the balance updated, undoes it.
        await Ui(s, () => Radio(view, "Income").IsChecked = true);
        // Two answers are queued before Delete runs: the first confirms the delete and the second
        // agrees to update the shop balance.
        HeadlessHost.AnswerAlert(true);
        HeadlessHost.AnswerAlert(true);
        await Ui(s, () =>
        {
            misc.SelectedTransaction = misc.Transactions.Single(t => t.TransactionId == incomeId);
            Run(misc.DeleteCommand);
        });
        // The delete completes after the alerts are answered, so the empty list and the cleared
        // IsBusy are awaited.
        Assert.True(HeadlessHost.WaitUntil(() => misc.Transactions.Count == 0 && !misc.IsBusy), misc.StatusMessage);
        Assert.Equal(0d, Number(s, "SELECT COUNT(*) FROM SM_MISC_TRANSACTION_TB WHERE MiscTransactionId = $id", incomeId));
        Assert.Equal(shopBefore - 120, ShopBalance(s));
    }

    /// <summary>
    /// Tea is unused and deletes. Rent gets a transaction through MiscTransactionBLL, so its delete
    /// is refused with a count of the transactions that reference it, and the row stays.
    /// </summary>
    [Fact]
    public async Task MiscTransactionTypes_AddEditDelete_DeleteOfATypeInUseIsRefused()
    {
        using var s = await AppSession.StartAsync();
        var types = s.Get<MiscTransactionTypeState>();
        string rent = await AddMiscTypeAsync(s, "Expense", "Rent");
        string tea = await AddMiscTypeAsync(s, "Expense", "Tea");
        var view = await OpenMiscTypesAsync(s);

        await Ui(s, () =>
        {
            Tap(view, types.Items, types.Items.Single(i => i.MiscItemId == rent));
            Run(types.EditCommand);
            types.Name = "Shop Rent";
            Run(types.SaveCommand);
        });
        Assert.Equal("Shop Rent", s.Scalar("SELECT Name FROM SM_MISC_ITEM_TB WHERE MiscItemId = $id", ("$id", rent)));

        var misc = s.Get<MiscTransactionBLL>();
        // The transaction is saved through the business layer with a freshly generated id and
        // true; false is passed where an existing id is re-filed.
        Assert.True(misc.SaveTransaction(new MiscTransactionRecord(misc.GenerateNextTransactionId(), rent, "Shop Rent", "Expense", 900,
            Today(s), ""), true, out var error), error);

        // One confirm answer is queued for each delete, since a type delete raises a single alert.
        HeadlessHost.AnswerAlert(true);
        await Ui(s, () =>
        {
            types.SelectedItem = types.Items.Single(i => i.MiscItemId == tea);
            Run(types.DeleteCommand);
        });
        Assert.True(HeadlessHost.WaitUntil(() => types.Items.All(i => i.MiscItemId != tea) && !types.IsBusy), types.StatusMessage);
        Assert.Equal(0d, Number(s, "SELECT COUNT(*) FROM SM_MISC_ITEM_TB WHERE MiscItemId = $id", tea));

        HeadlessHost.AnswerAlert(true);
        await Ui(s, () =>
        {
            types.SelectedItem = types.Items.Single(i => i.MiscItemId == rent);
            Run(types.DeleteCommand);
        });
        // A refused delete shows as an error status rather than as a removed item.
        Assert.True(HeadlessHost.WaitUntil(() => types.StatusIsError && !types.IsBusy));
        Assert.Contains("1 transaction(s) reference it", types.StatusMessage);
        Assert.Equal(1d, Number(s, "SELECT COUNT(*) FROM SM_MISC_ITEM_TB WHERE MiscItemId = $id", rent));
    }

    /// <summary>
    /// Searching for Agro matches both suppliers. Paying 120 to S2 takes it from 300 to 180 and
    /// records 120 on its account row; S1 stays at 500 and 120 comes off the shop.
    /// </summary>
    [Fact]
    public async Task SupplierSettlement_SearchPickFromResultsAndPay()
    {
        using var s = await AppSession.StartAsync();
        AddSupplier(s, "S1", "Agro Traders", 500);
        AddSupplier(s, "S2", "Agro Mills", 300);
        double shopBefore = ShopBalance(s);
        var settle = await OpenModeAsync<SupplierSettlementState>(s, "Supplier Payment Settlements");
        var view = ModeView<SupplierSettlementView>(s);

        // Typing into the search entry starts the search, and its results arrive later, hence the
        // wait for two.
        await Ui(s, () => view.FindByName<Entry>("EntSupplierSearch").Text = "Agro");
        Assert.True(HeadlessHost.WaitUntil(() => settle.SearchResults.Count == 2), settle.StatusMessage);
        await Ui(s, () =>
        {
            Tap(view, settle.SearchResults, settle.SearchResults.Single(r => r.RegNo == "S2"));
            settle.AmountText = "120";
            Run(settle.SaveCommand);
        });

        Assert.Equal(180d, SupplierBalance(s, "S2"));
        Assert.Equal(500d, SupplierBalance(s, "S1"));
        Assert.Equal(120d, Number(s, "SELECT AmountPaid FROM SM_POS_SUPPLIER_ACCOUNT_TB WHERE SupplierRegNo = $id", "S2"));
        Assert.Equal(shopBefore - 120, ShopBalance(s));
    }

    // ----- rules and error paths the jobs rest on -----

    [Fact]
    public async Task PurchaseSave_RefusedWithoutSupplierOrItemsOrWhenPaidExceedsTotalOrTheSupplierIsNotLookedUp()
    {
        using var s = await AppSession.StartAsync();
        AddProduct(s, "P1", "Rice Bag", 120, 10, purchasePrice: 80);
        AddSupplier(s, "S1", "Agro Traders", 0);
        var purchase = await OpenModeAsync<PurchaseCheckoutState>(s, "POS Purchase Checkout");

        await Ui(s, () =>
        {
            purchase.ProductSearchText = "P1";
            Run(purchase.AddItemCommand);
            // Items without a looked-up supplier leave Save disabled.
            Assert.False(purchase.SaveCommand.CanExecute(null));

            // RemoveItem takes the line as its parameter; with the bill empty, a looked-up
            // supplier alone still leaves Save disabled.
            Run(purchase.RemoveItemCommand, purchase.LineItems[0]);
            purchase.SupplierRegNo = "S1";
            Run(purchase.LookupSupplierCommand);
            Assert.False(purchase.SaveCommand.CanExecute(null));

            purchase.ProductSearchText = "P1";
            Run(purchase.AddItemCommand);
            purchase.LineItems[0].UnitPrice = 100;
            // A new line has quantity 1, so at 100 the grand total is 100, and 100.01 paid is over
            // it by 0.01.
            purchase.AmountPaidText = "100.01";
            Run(purchase.SaveCommand);
        });

        // This refusal comes from Save running rather than from CanExecute, so it is carried by
        // the status text.
        Assert.Equal("Amount paid cannot exceed grand total.", purchase.StatusMessage);
        // A registration number typed over the looked-up supplier needs its own lookup first.
        await Ui(s, () => purchase.SupplierRegNo = "S2");
        Assert.False(purchase.SaveCommand.CanExecute(null));
        // No purchase row and unchanged stock show that none of the attempts wrote anything.
        Assert.Equal(0d, Number(s, "SELECT COUNT(*) FROM SM_POS_PURCHASE_TB"));
        Assert.Equal(10d, Number(s, "SELECT Quantity FROM SM_STOCK_TB WHERE ItemId = $id", "P1"));
    }

    /// <summary>
    /// The whole bill is cancelled first, taking stock from 12 back to 10. Cancelling its only line
    /// again must then leave stock, supplier, shop and the single rollback row unchanged.
    /// </summary>
    [Fact]
    public async Task CancelPurchase_ACancelledLineIsNotReversedTwice()
    {
        using var s = await AppSession.StartAsync();
        AddProduct(s, "P1", "Rice Bag", 120, 10, purchasePrice: 80);
        AddSupplier(s, "S1", "Agro Traders", 0);
        string id = await SavePurchaseAsync(s, "S1", ("P1", 2, 100));
        var cancel = await OpenModeAsync<CancelPurchaseState>(s, "Cancel Purchase");

        await Ui(s, () =>
        {
            // LoadPurchaseFromSearch loads the bill by id without going through the Find Purchase
            // list.
            cancel.LoadPurchaseFromSearch(id);
            Run(cancel.CancelPurchaseCommand);
        });
        double shop = ShopBalance(s);
        Assert.Equal(10d, Number(s, "SELECT Quantity FROM SM_STOCK_TB WHERE ItemId = $id", "P1"));

        string status = await Ui(s, () =>
        {
            // The commands are executed directly so that the status text can be read within the
            // same UI call.
            cancel.SelectBillLineCommand.Execute(cancel.BillLines[0]);
            cancel.CancelSelectedLineCommand.Execute(null);
            return cancel.StatusMessage;
        });
        Assert.Equal("This item is already cancelled.", status);
        Assert.Equal(10d, Number(s, "SELECT Quantity FROM SM_STOCK_TB WHERE ItemId = $id", "P1"));
        Assert.Equal(0d, SupplierBalance(s, "S1"));
        Assert.Equal(shop, ShopBalance(s));
        Assert.Equal(1d, Number(s, "SELECT COUNT(*) FROM SM_POS_ROLLBACK_PURCHASE_TB WHERE PurchaseId = $id", id));
    }

    /// <summary>
    /// Worked balance: the 50 expense takes 50 off; re-filing it as a 30 income adds 30 and removes
    /// the −50, a move of +80 to shopBefore + 30. Deleting with the balance update declined leaves
    /// that +30 standing.
    /// </summary>
    [Fact]
    public async Task MiscEntry_TypeChangedOnEditMovesBalanceByBothEffects_DeleteWithoutBalanceUpdateKeepsIt()
    {
        using var s = await AppSession.StartAsync();
        await AddMiscTypeAsync(s, "Income", "Commission");
        await AddMiscTypeAsync(s, "Expense", "Electricity");
        double shopBefore = ShopBalance(s);
        var misc = await OpenModeAsync<MiscTransactionState>(s, "Misc Income / Expense");

        string id = await Ui(s, () =>
        {
            // Sets the type on the state directly instead of through the radio button.
            misc.IsExpense = true;
            Run(misc.NewCommand);
            misc.AmountText = "50";
            var transactionId = misc.TransactionId;
            Run(misc.SaveCommand);
            return transactionId;
        });
        Assert.Equal(shopBefore - 50, ShopBalance(s));

        // Re-filed as an income of 30: +30 - (-50).
        string itemId = s.Get<MiscItemBLL>().ListByType("Income", out _).Single().MiscItemId;
        // Saving with the existing id and false re-files the same entry as an income of 30.
        Assert.True(s.Get<MiscTransactionBLL>().SaveTransaction(
            new MiscTransactionRecord(id, itemId, "Commission", "Income", 30, Today(s), ""), false, out var error), error);
        Assert.Equal(shopBefore + 30, ShopBalance(s));

        // The first answer confirms the delete and the second declines the balance update.
        HeadlessHost.AnswerAlert(true);
        HeadlessHost.AnswerAlert(false);
        await Ui(s, () =>
        {
            // IsIncome makes the list show the re-filed entry, which is now an income.
            misc.IsIncome = true;
            misc.SelectedTransaction = misc.Transactions.Single(t => t.TransactionId == id);
            Run(misc.DeleteCommand);
        });
        Assert.True(HeadlessHost.WaitUntil(() => misc.Transactions.Count == 0 && !misc.IsBusy), misc.StatusMessage);
        Assert.Equal(0d, Number(s, "SELECT COUNT(*) FROM SM_MISC_TRANSACTION_TB"));
        Assert.Equal(shopBefore + 30, ShopBalance(s));
    }

    // ----- helpers -----

    private static RadioButton Radio(View view, string content) =>
        view.GetVisualTreeDescendants().OfType<RadioButton>().First(r => Equals(r.Content, content));

    /// <summary>Shows the Inventory page (Loaded as the platform raises it) and picks its Misc Transaction Type section.</summary>
    private static async Task<MiscTransactionTypeView> OpenMiscTypesAsync(AppSession s)
    {
        // ShowLoaded raises Loaded on the Inventory page before its section is picked.
        var page = ShowLoaded<InventoryPage>(s);
        // Choosing the section swaps the view hosted in TypeHost; the waits let that swap and the
        // type list's load finish before the view is returned.
        await Ui(s, () => s.Get<InventoryPageState>().SelectedType = "Misc Transaction Type");
        Assert.True(HeadlessHost.WaitForIdle());
        Assert.True(HeadlessHost.WaitUntil(() => !s.Get<MiscTransactionTypeState>().IsBusy));
        // The hosted view is read on the UI thread, and the assert both checks its type and casts
        // it.
        return await Ui(s, () => Assert.IsType<MiscTransactionTypeView>(page.FindByName<ContentView>("TypeHost").Content));
    }

    /// <summary>Adds a misc transaction type through the Inventory page's Misc Transaction Type section.</summary>
    private static async Task<string> AddMiscTypeAsync(AppSession s, string type, string name)
    {
        var types = s.Get<MiscTransactionTypeState>();
        // The type section is opened again for each type added, so callers need no page to be
        // shown first.
        var view = await OpenMiscTypesAsync(s);
        await Ui(s, () =>
        {
            Radio(view, type).IsChecked = true;
            Run(types.NewCommand);
            types.Name = name;
            Run(types.SaveCommand);
        });
        // IsEditing cleared means Save accepted the entry; if it did not, the status message
        // becomes the failure text.
        Assert.False(types.IsEditing, types.StatusMessage);
        // After Save the new type is the selected item, and its id is returned.
        return types.SelectedItem!.MiscItemId;
    }

    /// <summary>Today in the shop's date format, as the app writes dates.</summary>
    private static string Today(AppSession s) =>
        DateTime.Today.ToString(s.Get<SettingsBLL>().Load(s.Get<IDatabaseService>().PosIniPath).DateFormat, System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Reserved1 on the supplier row holds the balance these tests check, converted with the
    /// invariant culture.
    /// </summary>
    private static double SupplierBalance(AppSession s, string regNo) =>
        Convert.ToDouble(s.Scalar("SELECT Reserved1 FROM SM_POS_SUPPLIER_INFO_TB WHERE RegNo = $id", ("$id", regNo)), System.Globalization.CultureInfo.InvariantCulture);
}
