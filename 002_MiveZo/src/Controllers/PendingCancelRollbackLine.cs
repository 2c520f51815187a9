/*
 * Holds one line of a pending cancellation as init-only values, plus a one-line text summary for
 * display.
 */
using MiveZo.DS;

namespace MiveZo.Controllers;

public sealed class PendingCancelRollbackLine
{
    public string ItemId { get; init; } = "";

    public string ItemName { get; init; } = "";

    public double QtyReturned { get; init; }

    public double QtyUpdatedToStock { get; init; }

    public double QtyReplaced { get; init; }

    public double TotalAmount { get; init; }

    public double AmountReturned { get; init; }

    public double Deduction { get; init; }

    public string CauseOfReturn { get; init; } = "";

    public bool CountedTowardCustomerBalance { get; init; }

    public bool CountedTowardShopBalance { get; init; }

    /// <summary>
    /// The "0.##" format shows up to two decimals, so 2.5 prints as "2.5" and 3 as "3". The amount
    /// goes through CurrencyFormatter.
    /// </summary>
    public string DisplayLine =>
        $"{ItemName}  ·  qty {QtyReturned:0.##}  ·  stock+{QtyUpdatedToStock:0.##}  ·  repl {QtyReplaced:0.##}  ·  return {CurrencyFormatter.Format(AmountReturned)}";
}
