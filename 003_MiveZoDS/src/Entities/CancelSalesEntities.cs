/*
 * Data carried into and out of a sale cancellation. The request holds per-item return lines and
 * the balance changes to apply. The result reports either the cancelled sale's id or an error
 * message.
 */
using System;
using System.Collections.Generic;

namespace MiveZo.DS.Entities
{
    public sealed class CancelSalesResult
    {
        public bool Success { get; init; }

        public string? SalesId { get; init; }

        public string? ErrorMessage { get; init; }

        /// <summary>
        /// Ok sets only SalesId and Fail sets only ErrorMessage, so the other property stays null.
        /// </summary>
        public static CancelSalesResult Ok(string salesId) =>
            new() { Success = true, SalesId = salesId };

        public static CancelSalesResult Fail(string message) =>
            new() { Success = false, ErrorMessage = message };
    }

    /// <summary>A sale cancel (rollback) with its lines and the balance moves it makes.</summary>
    public sealed class SalesCancelRequest
    {
        public string SalesId { get; init; } = "";
        public string RollbackDate { get; init; } = "";
        public string UserName { get; init; } = "";
        public bool ReturnMoney { get; init; }
        public bool AdjustWithCustomerBalance { get; init; }
        public double CustomerNewBalance { get; init; }
        public double ShopBalanceDelta { get; init; }
        /// <summary>
        /// Lines defaults to an empty array, so a request built without lines can still be
        /// enumerated.
        /// </summary>
        public IReadOnlyList<SalesCancelLineRequest> Lines { get; init; } = Array.Empty<SalesCancelLineRequest>();
    }

    public sealed class SalesCancelLineRequest
    {
        public string ItemId { get; init; } = "";
        public string CauseOfReturn { get; init; } = "";
        public double QtyReturned { get; init; }
        public double QtyUpdatedToStock { get; init; }
        public double QtyReplaced { get; init; }
        public double TotalAmount { get; init; }
        public double AmountReturned { get; init; }
        public double Deduction { get; init; }
    }
}
