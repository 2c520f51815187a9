/*
 * Drives customer payments, refunds, service transactions and the Service Master through their
 * views and commands on the app's UI thread, then checks the database rows, balances and shared
 * files they leave. Each test starts its own AppSession and sets up customers, tax mode and
 * services before opening a page. UI changes go through Ui, and the test then waits with
 * HeadlessHost.WaitUntil or WaitForIdle, because commands finish asynchronously on the UI thread.
 * Dialog answers are set with AnswerAlert before the command that raises the confirmation. Amounts
 * are asserted as worked totals, such as 1000 at 18% GST becoming 1180.
 */
using System.Data;
using System.Text;
using MiveZo.BLL.Services;
using MiveZo.Controllers;
using MiveZo.Controls.Billing;
using MiveZo.Controls.Inventory;
using MiveZo.DS;
using MiveZo.DS.Entities;
using MiveZo.Host;
using MiveZo.Views;
using Xunit;
using static MiveZo.Tests.TestSteps;

namespace MiveZo.Tests;

/// <summary>
/// Accept Payment, Refund to Customer and POS Service Transaction on the Billing page, and the
/// Service Master on the Inventory page, driven as a user would on the app's UI thread; results
/// are read from the database or the shared PDF.
/// </summary>
public class AccountsTests
{
    [Fact]
    public async Task AcceptPayment_CustomerPickedFromResults_BalanceDownLedgerRowShopUp()
    {
        using var s = await AppSession.StartAsync();
        // Opening balance 500; paying 200 should leave 300.
        await AddCustomerAsync(s, "C1", "Meera", null, openingBalance: 500);
        // A second name that also starts with "Mee", so the search gives two results and the
        // helper's wait for more than one result is met.
        await AddCustomerAsync(s, "C2", "Meena", null);
        // Read before any payment so the shop cash can be compared as a difference.
        double shopBefore = ShopBalance(s);
        var (state, view) = await OpenModeAsync<AcceptPaymentState, CustomerPaymentView>(s, "Accept Payment");

        await PickPaymentCustomerAsync(s, state, view, "Mee", "C1");
        string status = await Ui(s, () =>
        {
            state.AmountText = "200";
            Run(state.SaveCommand);
            return state.StatusMessage;
        });

        Assert.StartsWith("Payment of", status);
        // 500 opening minus 200 received gives 300.
        Assert.Equal(300d, Number(s, "SELECT Balance FROM SM_CUSTOMER_TB WHERE CustomerId = $id", "C1"));
        DataRow ledger = s.Query("SELECT AmountPaid, EventType FROM SM_CUSTOMER_ACCOUNT_TB WHERE CustomerId = 'C1'").Rows.Cast<DataRow>().Single();
        Assert.Equal(200d, Convert.ToDouble(ledger["AmountPaid"]));
        // EventType 2 marks a received payment; refunds and cancellations are asserted as 3 and a
        // transaction advance as 1.
        Assert.Equal(2L, Convert.ToInt64(ledger["EventType"]));
        Assert.Equal(shopBefore + 200, ShopBalance(s));
    }

    [Fact]
    public async Task RefundToCustomer_CustomerPickedFromResults_BalanceUpLedgerRowShopDown()
    {
        using var s = await AppSession.StartAsync();
        await AddCustomerAsync(s, "C1", "Meera", null, openingBalance: 100);
        await AddCustomerAsync(s, "C2", "Meena", null);
        double shopBefore = ShopBalance(s);
        var (state, view) = await OpenModeAsync<RefundToCustomerState, CustomerPaymentView>(s, "Refund to Customer");

        await PickPaymentCustomerAsync(s, state, view, "Mee", "C1");
        await Ui(s, () =>
        {
            state.AmountText = "40";
            Run(state.SaveCommand);
        });

        // A refund raises what the customer owes: 100 plus 40 gives 140, while the shop cash drops
        // by 40.
        Assert.Equal(140d, Number(s, "SELECT Balance FROM SM_CUSTOMER_TB WHERE CustomerId = $id", "C1"));
        Assert.Equal(3d, Number(s, "SELECT EventType FROM SM_CUSTOMER_ACCOUNT_TB WHERE CustomerId = $id", "C1"));
        Assert.Equal(shopBefore - 40, ShopBalance(s));
    }

    [Fact]
    public async Task CustomerPayment_EmptyOrZeroAmountIsRefused_AndExactIdSelectsWithoutAList()
    {
        using var s = await AppSession.StartAsync();
        await AddCustomerAsync(s, "C1", "Meera", null, openingBalance: 100);
        var (state, view) = await OpenModeAsync<AcceptPaymentState, CustomerPaymentView>(s, "Accept Payment");

        // Typing the exact id in a different case selects C1 directly, with no result list shown.
        await Ui(s, () => view.FindByName<Entry>("EntCustomerSearch").Text = "c1");
        Assert.True(HeadlessHost.WaitUntil(() => state.SelectedCustomerId == "C1"));
        Assert.False(await Ui(s, () => state.HasSearchResults));

        // An empty, a zero and a non-numeric amount are each refused: the command cannot execute,
        // and executing it anyway only sets the error message.
        foreach (string amount in new[] { "", "0", "abc" })
        {
            var (canSave, status) = await Ui(s, () =>
            {
                state.AmountText = amount;
                bool can = state.SaveCommand.CanExecute(null);
                state.SaveCommand.Execute(null);
                return (can, state.StatusMessage);
            });
            Assert.False(canSave);
            Assert.Equal("Enter a valid payment received.", status);
        }

        // Nothing was written for any of the three tries, and the balance stays at the opening
        // 100.
        Assert.Equal(0d, Number(s, "SELECT COUNT(*) FROM SM_CUSTOMER_ACCOUNT_TB"));
        Assert.Equal(100d, Number(s, "SELECT Balance FROM SM_CUSTOMER_TB WHERE CustomerId = $id", "C1"));
    }

    [Fact]
    public async Task ServiceTransaction_SavedWithGstSplitAndAdvance_PrintAndPdf_FoundAndEdited()
    {
        using var s = await AppSession.StartAsync();
        await UseGstShopAsync(s, "Kerala");
        // Shop and customer are both in Kerala, so the 18% GST on 1000 splits into CGST 90 and
        // SGST 90.
        AddGstService(s, "S1", "Catering", 1000, 18);
        await AddCustomerAsync(s, "C1", "Meera", "Kerala");
        double shopBefore = ShopBalance(s);
        var (state, view) = await OpenModeAsync<TransactionMasterState, TransactionMasterView>(s, "POS Service Transaction | Checkout");

        await PickTransactionCustomerAsync(s, state, view, "Meera", "C1");
        string id = await Ui(s, () =>
        {
            state.ServiceSearchText = "S1";
            Run(state.AddLineCommand);
            state.FunctionVenue = "Town Hall";
            state.AdvanceText = "500";
            return state.TransactionId;
        });
        await SaveTransactionAsync(s, state, "saved");

        // 1000 plus 180 tax gives a grand total of 1180; with 500 advance the transaction balance
        // is 680.
        Assert.Equal(1180d, Number(s, "SELECT GrandTotal FROM SM_TRANSACTION_TB WHERE TransactionId = $id", id));
        Assert.Equal(680d, Number(s, "SELECT Balance FROM SM_TRANSACTION_TB WHERE TransactionId = $id", id));
        Assert.Equal("Town Hall", s.Scalar("SELECT Venue FROM SM_TRANSACTION_SERVICE_TB WHERE TransactionID = $id", ("$id", id)));
        Assert.Equal(new[] { "CGST 90", "SGST 90" }, TaxRows(s, id));
        // The customer had no opening balance, so the 680 outstanding is now their whole balance.
        Assert.Equal(680d, Number(s, "SELECT Balance FROM SM_CUSTOMER_TB WHERE CustomerId = $id", "C1"));
        Assert.Equal(500d, Number(s, "SELECT AmountPaid FROM SM_CUSTOMER_ACCOUNT_TB WHERE EventId = $id AND EventType = 1", id));
        Assert.Equal(shopBefore + 500, ShopBalance(s));

        // The PDF of the saved transaction.
        await Ui(s, () => Run(state.PdfCommand));
        // Each share adds one entry to SharedItems, so counts of 1, 2 and 3 mark the PDF, the
        // printed receipt and the detailed receipt.
        Assert.True(HeadlessHost.WaitUntil(() => HeadlessHost.SharedItems.Count == 1 && !state.IsBusy));
        string pdfPath = HeadlessHost.SharedItems[0].SharedPath!;
        Assert.Contains("Receipt_" + id + "_", Path.GetFileName(pdfPath));
        // A PDF file begins with the ASCII bytes "%PDF".
        Assert.Equal("%PDF", Encoding.ASCII.GetString(File.ReadAllBytes(pdfPath), 0, 4));
        await Ui(s, () => Run(state.PrintCommand));
        Assert.True(HeadlessHost.WaitUntil(() => HeadlessHost.SharedItems.Count == 2 && !state.IsBusy));
        string receipt = File.ReadAllText(HeadlessHost.SharedItems[1].SharedPath!);
        Assert.Contains(id, receipt);
        Assert.Contains("Catering", receipt);
        // The default receipt prints no HSN/SAC column; the detailed receipt saved later prints
        // it.
        Assert.Contains("Service  Qty  Rate  Amount", receipt);
        Assert.DoesNotContain("HSN/SAC", receipt);

        // Edit: found by its id in the find list, two of the service instead of one, saved as a
        // Detailed Receipt, which prints the per-line table.
        await LoadTransactionAsync(s, state, view, "Edit", id);
        await Ui(s, () =>
        {
            state.Lines.Single().QtyText = "2";
            state.ReceiptType = PosReceiptTypeExtensions.DetailedLabel;
        });
        await SaveTransactionAsync(s, state, "updated");
        await LoadTransactionAsync(s, state, view, "Edit", id);
        await Ui(s, () => Run(state.PrintCommand));
        Assert.True(HeadlessHost.WaitUntil(() => HeadlessHost.SharedItems.Count == 3 && !state.IsBusy));
        Assert.Contains("Service  HSN/SAC  Qty  Rate  Amount", File.ReadAllText(HeadlessHost.SharedItems[2].SharedPath!));

        // Two of the service give 2000 plus 360 tax, which is 2360; the venue is kept and the tax
        // rows double to 180 each.
        Assert.Equal(2360d, Number(s, "SELECT GrandTotal FROM SM_TRANSACTION_TB WHERE TransactionId = $id", id));
        Assert.Equal(2d, Number(s, "SELECT Quantity FROM SM_TRANSACTION_SERVICE_TB WHERE TransactionID = $id", id));
        Assert.Equal("Town Hall", s.Scalar("SELECT Venue FROM SM_TRANSACTION_SERVICE_TB WHERE TransactionID = $id", ("$id", id)));
        Assert.Equal(new[] { "CGST 180", "SGST 180" }, TaxRows(s, id));
        // The customer owes the new total 2360 less the unchanged 500 advance, which is 1860.
        Assert.Equal(1860d, Number(s, "SELECT Balance FROM SM_CUSTOMER_TB WHERE CustomerId = $id", "C1"));
    }

    [Fact]
    public async Task ServiceTransaction_OutOfStateIgst_OpenOneNotDeleted_CancelRefunds_ThenDeleted()
    {
        using var s = await AppSession.StartAsync();
        await UseGstShopAsync(s, "Kerala");
        AddGstService(s, "S1", "Catering", 1000, 18);
        // A customer outside the shop's state, so the whole 180 tax is one IGST row.
        await AddCustomerAsync(s, "C2", "Ravi", "Tamil Nadu");
        double shopBefore = ShopBalance(s);
        var (state, view) = await OpenModeAsync<TransactionMasterState, TransactionMasterView>(s, "POS Service Transaction | Checkout");

        await PickTransactionCustomerAsync(s, state, view, "Ravi", "C2");
        string id = await Ui(s, () =>
        {
            state.ServiceSearchText = "S1";
            Run(state.AddLineCommand);
            state.AdvanceText = "300";
            return state.TransactionId;
        });
        await SaveTransactionAsync(s, state, "saved");
        Assert.Equal(new[] { "IGST 180" }, TaxRows(s, id));
        // 1180 less the 300 advance gives 880.
        Assert.Equal(880d, Number(s, "SELECT Balance FROM SM_CUSTOMER_TB WHERE CustomerId = $id", "C2"));

        // An open transaction is not deleted.
        await LoadTransactionAsync(s, state, view, "Delete", id);
        var (canDelete, refused) = await Ui(s, () =>
        {
            bool can = state.SaveCommand.CanExecute(null);
            state.SaveCommand.Execute(null);
            return (can, state.StatusMessage);
        });
        // In Delete mode an open transaction cannot be saved, and executing the command anyway
        // only sets the refusal message.
        Assert.False(canDelete);
        Assert.Equal("The Status of the Transaction is Open.\nYou cannot delete the Transaction.", refused);
        Assert.Equal(1d, Number(s, "SELECT COUNT(*) FROM SM_TRANSACTION_TB WHERE TransactionId = $id", id));

        // Cancel, returning the advance: status 2, a type-3 ledger row, the outstanding and the
        // advance off the customer, the refund back on it and out of the shop cash.
        await LoadTransactionAsync(s, state, view, "Cancel", id);
        await Ui(s, () =>
        {
            // The amount to return is filled with the 300 advance when the transaction is loaded
            // for Cancel.
            Assert.Equal("300", state.AmountReturnedText);
            Run(state.SaveCommand);
        });
        Assert.True(HeadlessHost.WaitUntil(() => !state.IsBusy));
        Assert.Equal(2d, Number(s, "SELECT Status FROM SM_TRANSACTION_TB WHERE TransactionId = $id", id));
        Assert.Equal(300d, Number(s, "SELECT AmountPaid FROM SM_CUSTOMER_ACCOUNT_TB WHERE EventId = $id AND EventType = 3", id));
        // The 880 outstanding and the 300 advance leave the customer and the 300 refund comes back
        // on, so the balance ends at 0.
        Assert.Equal(0d, Number(s, "SELECT Balance FROM SM_CUSTOMER_TB WHERE CustomerId = $id", "C2"));
        // The 300 taken in as advance went back out, so the shop cash is where it started.
        Assert.Equal(shopBefore, ShopBalance(s));

        // A cancelled transaction is deleted once the user confirms; the cancel settled its balances.
        await LoadTransactionAsync(s, state, view, "Delete", id);
        // Set before the command so the delete confirmation it raises is answered yes.
        HeadlessHost.AnswerAlert(true);
        await Ui(s, () => Run(state.SaveCommand));
        // A finished delete clears the form's transaction id.
        Assert.True(HeadlessHost.WaitUntil(() => !state.IsBusy && state.TransactionId == ""));
        Assert.Equal(0d, Number(s, "SELECT COUNT(*) FROM SM_TRANSACTION_TB WHERE TransactionId = $id", id));
        Assert.Equal(0d, Number(s, "SELECT COUNT(*) FROM SM_TRANSACTION_SERVICE_TB WHERE TransactionID = $id", id));
        Assert.Equal(0d, Number(s, "SELECT COUNT(*) FROM SM_POS_SERVICE_TAX_DESCRIPTION_TB WHERE TransactionId = $id", id));
        // The delete moves no money, because the cancel had already settled the balances.
        Assert.Equal(0d, Number(s, "SELECT Balance FROM SM_CUSTOMER_TB WHERE CustomerId = $id", "C2"));
        Assert.Equal(shopBefore, ShopBalance(s));
    }

    [Fact]
    public async Task ServiceTransaction_EditedToAnotherCustomer_ThenAdvanceLowered_BalancesMove()
    {
        using var s = await AppSession.StartAsync();
        await UseGstShopAsync(s, "Kerala");
        AddGstService(s, "S1", "Catering", 1000, 18);
        // Opening balances of 100 and 120, so moving the 680 outstanding shows up as clear
        // differences on both customers.
        await AddCustomerAsync(s, "K10", "Meera", "Kerala", openingBalance: 100);
        await AddCustomerAsync(s, "T20", "Ravi", "Kerala", openingBalance: 120);
        double shopBefore = ShopBalance(s);
        var (state, view) = await OpenModeAsync<TransactionMasterState, TransactionMasterView>(s, "POS Service Transaction | Checkout");

        await PickTransactionCustomerAsync(s, state, view, "Meera", "K10");
        string id = await Ui(s, () =>
        {
            state.ServiceSearchText = "S1";
            Run(state.AddLineCommand);
            state.AdvanceText = "500";
            return state.TransactionId;
        });
        await SaveTransactionAsync(s, state, "saved");
        // 100 opening plus 1180 less 500 advance gives 780.
        Assert.Equal(780d, Number(s, "SELECT Balance FROM SM_CUSTOMER_TB WHERE CustomerId = $id", "K10"));

        // Moved to another customer: the outstanding 680 leaves K10 and goes on T20.
        await LoadTransactionAsync(s, state, view, "Edit", id);
        // The customer details are toggled before searching for the other customer.
        await Ui(s, () => Run(state.ToggleCustomerDetailsCommand));
        await PickTransactionCustomerAsync(s, state, view, "Ravi", "T20");
        await SaveTransactionAsync(s, state, "updated");
        Assert.Equal("T20", s.Scalar("SELECT CustomerID FROM SM_TRANSACTION_TB WHERE TransactionId = $id", ("$id", id)));
        Assert.Equal(100d, Number(s, "SELECT Balance FROM SM_CUSTOMER_TB WHERE CustomerId = $id", "K10"));
        // K10 is back to its opening 100, and T20 carries 120 plus 680, which is 800; the shop
        // cash is unchanged because the advance stays.
        Assert.Equal(800d, Number(s, "SELECT Balance FROM SM_CUSTOMER_TB WHERE CustomerId = $id", "T20"));
        Assert.Equal(shopBefore + 500, ShopBalance(s));

        // Advance lowered from 500 to 200: 300 handed back, so T20 owes 300 more and the shop
        // cash is 300 down, with a money-returned ledger row.
        await LoadTransactionAsync(s, state, view, "Edit", id);
        await Ui(s, () => state.AdvanceText = "200");
        await SaveTransactionAsync(s, state, "updated");
        // 300 more owed: 800 plus 300 gives 1100.
        Assert.Equal(1100d, Number(s, "SELECT Balance FROM SM_CUSTOMER_TB WHERE CustomerId = $id", "T20"));
        Assert.Equal(shopBefore + 200, ShopBalance(s));
        Assert.Equal(300d, Number(s, "SELECT AmountPaid FROM SM_CUSTOMER_ACCOUNT_TB WHERE EventId = $id AND EventType = 3", id));
    }

    [Fact]
    public async Task ServiceMaster_GstServiceAddedEditedAndDeleted()
    {
        using var s = await AppSession.StartAsync();
        await UseGstShopAsync(s, "Kerala");
        var (state, view) = await OpenServiceMasterAsync(s);

        await Ui(s, () =>
        {
            Run(state.NewCommand);
            state.ServiceName = "Catering";
            state.ServiceDescription = "Per plate";
            state.RateText = "1000";
            state.HsnCode = "9963";
            state.GstRateText = "18";
            // Away to Products and back: the section reloads under the open form.
            s.Get<InventoryPageState>().SelectedType = "Products";
            s.Get<InventoryPageState>().SelectedType = "Service Master";
        });
        // Lets the reload queued by the switch finish before reading the id and saving.
        Assert.True(HeadlessHost.WaitForIdle());
        string id = await Ui(s, () =>
        {
            // The id is read before saving, from what NewCommand put in the form.
            var serviceId = state.ServiceId;
            Run(state.SaveCommand);
            return serviceId;
        });

        Assert.True(HeadlessHost.WaitUntil(() => state.StatusMessage == "Service \"Catering\" added."));
        Assert.Equal(1000d, Number(s, "SELECT Rate FROM SM_SERVICES_TB WHERE ServiceTypeId = $id", id));
        Assert.Equal(18d, Number(s, "SELECT TaxPercentage FROM SM_SERVICES_TB WHERE ServiceTypeId = $id", id));
        // One row per tax category: 1 and 2 each get half of the 18% (9) and 3 gets all of it,
        // each with HSN code 9963 in Reserved1.
        Assert.Equal(new[] { "1 9 9963", "2 9 9963", "3 18 9963" }, ServiceTaxRows(s, id));

        await Ui(s, () =>
        {
            // Tapping the row in the view loads the service into the form, including its 18% GST
            // rate.
            Tap(view, state.FilteredServices, state.FilteredServices.Single());
            Assert.Equal(18d, double.Parse(state.GstRateText, System.Globalization.CultureInfo.InvariantCulture));
            state.RateText = "1200";
            state.GstRateText = "5";
            Run(state.SaveCommand);
        });
        Assert.True(HeadlessHost.WaitUntil(() => state.StatusMessage == "Service \"Catering\" updated."));
        Assert.Equal(1200d, Number(s, "SELECT Rate FROM SM_SERVICES_TB WHERE ServiceTypeId = $id", id));
        // Lowering to 5% rewrites the rows as 2.5, 2.5 and 5.
        Assert.Equal(new[] { "1 2.5 9963", "2 2.5 9963", "3 5 9963" }, ServiceTaxRows(s, id));

        // Answers yes to the delete confirmation before the command asks.
        HeadlessHost.AnswerAlert(true);
        await Ui(s, () =>
        {
            Run(state.SelectServiceCommand, state.FilteredServices.Single());
            Run(state.DeleteCommand);
        });
        Assert.True(HeadlessHost.WaitUntil(() => state.StatusMessage == "Service \"Catering\" deleted."));
        Assert.Equal(0d, Number(s, "SELECT COUNT(*) FROM SM_SERVICES_TB"));
        // Deleting the service also removes its tax rows.
        Assert.Equal(0d, Number(s, "SELECT COUNT(*) FROM SM_POS_SERVICE_TAX_TB"));
    }

    [Fact]
    public async Task ServiceMaster_VatOneRow_GeneralNone_UsedServiceNotDeleted()
    {
        using var s = await AppSession.StartAsync();
        await UseTaxModeAsync(s, BillTaxMode.Vat);
        var (state, _) = await OpenServiceMasterAsync(s);
        string vatId = await AddServiceAsync(s, state, "Cleaning", "200", st => st.VatRateText = "5");
        // In VAT mode a single row is kept for category 1 with no HSN code, so the formatted row
        // ends in a space.
        Assert.Equal(new[] { "1 5 " }, ServiceTaxRows(s, vatId));

        await UseTaxModeAsync(s, BillTaxMode.General);
        string generalId = await AddServiceAsync(s, state, "Delivery", "50", st => st.TaxPercentText = "12");
        Assert.Equal(12d, Number(s, "SELECT TaxPercentage FROM SM_SERVICES_TB WHERE ServiceTypeId = $id", generalId));
        // In General mode the 12% stays on the service itself and no tax rows are written.
        Assert.Empty(ServiceTaxRows(s, generalId));

        // A service on a saved transaction stays.
        await AddCustomerAsync(s, "C1", "Meera", null);
        // Saved straight through TransactionsBLL rather than the UI, only so that the service is
        // in use by a transaction.
        var draft = new ServiceTransactionDraft
        {
            TransactionId = "T1",
            TransactionDate = "01/01/2025",
            CustomerId = "C1",
            Lines = { new ServiceTransactionLine { ServiceTypeId = generalId, ServiceName = "Delivery", Quantity = 1, Rate = 50 } },
        };
        Assert.True(s.Get<MiveZo.BLL.Transactions.TransactionsBLL>().SaveTransaction(draft, out var saveError), saveError);
        HeadlessHost.AnswerAlert(true);
        await Ui(s, () =>
        {
            Run(state.SelectServiceCommand, state.FilteredServices.Single(x => x.ServiceTypeId == generalId));
            Run(state.DeleteCommand);
        });
        // The refusal is shown as an error status and the service row stays.
        Assert.True(HeadlessHost.WaitUntil(() => state.StatusIsError && !state.IsBusy));
        Assert.Equal("Cannot delete a service that is used in transactions.", await Ui(s, () => state.StatusMessage));
        Assert.Equal(1d, Number(s, "SELECT COUNT(*) FROM SM_SERVICES_TB WHERE ServiceTypeId = $id", generalId));
    }

    // ----- helpers -----

    /// <summary>Shows the Billing page, picks the mode in its picker and returns the mode's state and shown view.</summary>
    private static async Task<(TState, TView)> OpenModeAsync<TState, TView>(AppSession s, string mode)
        where TState : notnull where TView : View
    {
        // The mode's state comes first, then the view shown for that mode.
        var state = await OpenModeAsync<TState>(s, mode);
        return (state, ModeView<TView>(s));
    }

    /// <summary>Shows the Inventory page (Loaded as the platform raises it) and picks its Service Master section.</summary>
    private static async Task<(ServiceMasterState, ServiceMasterView)> OpenServiceMasterAsync(AppSession s)
    {
        var state = s.Get<ServiceMasterState>();
        // Shows the page and raises Loaded on it, as the platform does.
        var page = ShowLoaded<InventoryPage>(s);
        await Ui(s, () => s.Get<InventoryPageState>().SelectedType = "Service Master");
        // Waits first for the section switch queued on the UI thread, then for the state's load to
        // finish.
        Assert.True(HeadlessHost.WaitForIdle());
        Assert.True(HeadlessHost.WaitUntil(() => !state.IsBusy));
        // Fails the test if the section host does not hold a ServiceMasterView.
        var view = await Ui(s, () => Assert.IsType<ServiceMasterView>(page.FindByName<ContentView>("TypeHost").Content));
        return (state, view);
    }

    private static async Task<string> AddServiceAsync(AppSession s, ServiceMasterState state, string name, string rate, Action<ServiceMasterState> tax)
    {
        string id = await Ui(s, () =>
        {
            Run(state.NewCommand);
            state.ServiceName = name;
            state.RateText = rate;
            // The caller fills the tax fields that fit the current tax mode.
            tax(state);
            var serviceId = state.ServiceId;
            Run(state.SaveCommand);
            return serviceId;
        });
        // Waits for the success message, because saving finishes after the command returns.
        Assert.True(HeadlessHost.WaitUntil(() => state.StatusMessage == $"Service \"{name}\" added."));
        return id;
    }

    /// <summary>Types in the payment view's search box and taps the customer in the result list.</summary>
    private static async Task PickPaymentCustomerAsync(AppSession s, CustomerPaymentStateBase state, CustomerPaymentView view, string text, string customerId)
    {
        await Ui(s, () => view.FindByName<Entry>("EntCustomerSearch").Text = text);
        // More than one result means a list is shown, so the customer is picked by tapping rather
        // than chosen on typing.
        Assert.True(HeadlessHost.WaitUntil(() => state.SearchResults.Count > 1));
        await Ui(s, () => view.FindByName<CollectionView>("LstSearchResults").SelectedItem =
            state.SearchResults.Single(c => c.CustomerId == customerId));
        Assert.Equal(customerId, await Ui(s, () => state.SelectedCustomerId));
    }

    private static async Task PickTransactionCustomerAsync(AppSession s, TransactionMasterState state, TransactionMasterView view, string text, string customerId)
    {
        await Ui(s, () => view.FindByName<Entry>("EntCustomerSearch").Text = text);
        // Waits only until the wanted customer is among the results, however many there are.
        Assert.True(HeadlessHost.WaitUntil(() => state.CustomerResults.Any(c => c.CustomerId == customerId)));
        await Ui(s, () => view.FindByName<CollectionView>("LstCustomers").SelectedItem =
            state.CustomerResults.Single(c => c.CustomerId == customerId));
        Assert.Equal(customerId, await Ui(s, () => state.SelectedCustomerId));
    }

    /// <summary>Switches the mode, types the id in the find box and taps the transaction found.</summary>
    private static async Task LoadTransactionAsync(AppSession s, TransactionMasterState state, TransactionMasterView view, string mode, string id)
    {
        // A mode change is processed before the find box is used.
        await Ui(s, () => view.FindByName<Picker>("PckMode").SelectedItem = mode);
        Assert.True(HeadlessHost.WaitForIdle());
        await Ui(s, () => view.FindByName<Entry>("EntFindTransaction").Text = id);
        // The id must find exactly this one transaction.
        Assert.True(HeadlessHost.WaitUntil(() => state.TransactionResults.Count == 1 && state.TransactionResults[0].TransactionId == id));
        await Ui(s, () => view.FindByName<CollectionView>("LstTransactions").SelectedItem = state.TransactionResults[0]);
        // Loading is done once the id and at least one line are in the form.
        Assert.True(HeadlessHost.WaitUntil(() => state.TransactionId == id && state.Lines.Count > 0));
    }

    private static async Task SaveTransactionAsync(AppSession s, TransactionMasterState state, string done)
    {
        await Ui(s, () => Run(state.SaveCommand));
        // The status message is read after the wait, so a failed wait reports the message the save
        // left.
        Assert.True(HeadlessHost.WaitUntil(() => !state.IsBusy && state.StatusMessage.EndsWith(done + ".")), await Ui(s, () => state.StatusMessage));
    }

    private static void AddGstService(AppSession s, string id, string name, double rate, double gstPercent)
    {
        // The tax row uses half the GST rate for each of the first two components and the full
        // rate for the third, as the Service Master form writes it.
        Assert.True(s.Get<ServicesBLL>().SaveService(new ServiceItem { ServiceTypeId = id, ServiceType = name, Rate = rate, TaxPercentage = gstPercent }, true, out var error), error);
        var taxBll = s.Get<ServiceTaxBLL>();
        Assert.True(taxBll.SaveGstTaxSettings(id, rate, "9963", gstPercent / 2, gstPercent / 2, gstPercent,
            taxBll.LoadTaxCategories(BillTaxMode.Gst, out _), out var taxError), taxError);
        // Raised on the UI thread because the service was written outside the UI.
        HeadlessHost.RunOnUi(() => s.Get<AppState>().NotifyInventoryChanged());
    }

    /// <summary>
    /// Formats each tax line as "category amount", ordered by category; the amount goes through a
    /// double, so 90 prints as "90".
    /// </summary>
    private static string[] TaxRows(AppSession s, string transactionId) =>
        s.Query("SELECT TaxCategoryId, TotalTaxAmount FROM SM_POS_SERVICE_TAX_DESCRIPTION_TB WHERE TransactionId = $id ORDER BY TaxCategoryId", ("$id", transactionId))
            .Rows.Cast<DataRow>().Select(r => $"{r[0]} {Convert.ToDouble(r[1])}").ToArray();

    /// <summary>
    /// Formats each row as "category rate code", with the HSN code from Reserved1; an empty code
    /// leaves a trailing space.
    /// </summary>
    private static string[] ServiceTaxRows(AppSession s, string serviceId) =>
        s.Query("SELECT TaxCategoryId, TaxRate, Reserved1 FROM SM_POS_SERVICE_TAX_TB WHERE ServiceTypeId = $id ORDER BY TaxCategoryId", ("$id", serviceId))
            .Rows.Cast<DataRow>().Select(r => $"{r[0]} {Convert.ToDouble(r[1])} {r[2]}").ToArray();
}
