/*
 * Configures the shared customer payment flow for a refund by supplying its page texts, event type
 * 3 and a balance rule that adds the amount to the customer's previous balance.
 */
using MiveZo.BLL.Accounts;
using MiveZo.BLL.Customers;
using MiveZo.BLL.Settings;
using MiveZo.Services;

namespace MiveZo.Controllers;

public sealed class RefundToCustomerState : CustomerPaymentStateBase
{
    public RefundToCustomerState(
        IDatabaseService database,
        IAppBootstrapService bootstrap,
        CustomersBLL customersBll,
        AccountsBLL accountsBll,
        SettingsBLL settingsBll,
        AppState appState)
        : base(database, bootstrap, customersBll, accountsBll, settingsBll, appState)
    {
    }

    public override string Title => "Refund to Customer";
    public override string Description => "Return money to a customer. The amount is added to the customer balance and deducted from the shop balance.";
    public override string AmountLabel => "Amount Returned";
    public override string ActionText => "Refund";
    public override int EventType => 3;

    /// <summary>
    /// Adding the amount raises the customer balance, so a previous balance of 100 and a refund of
    /// 40 give 140.
    /// </summary>
    protected override double ComputeNewBalance(double previousBalance, double amount) => previousBalance + amount;

}
