/*
 * Holds four string constants naming document types, such as quotation, stock transfer and held
 * bill.
 */
namespace MiveZo.DS;

public static class QuotationDocumentTypes
{
    public const string Quotation = "QUOTATION_TYPE";
    public const string QuotationWithItem = "QUOTATION_WITH_ITEM_TYPE";
    public const string StockTransfer = "STOCK_TRANSFER_TYPE";
    public const string HoldBill = "HOLD_BILL";
}
