namespace MiveZo.Services;

/// <summary>
/// Every share method takes an optional cancellation token. PDF and file shares take raw bytes plus
/// a document number or file name.
/// </summary>
public interface IBillActionService
{
    /// <summary>Share plain receipt text via the native share sheet.</summary>
    Task ShareReceiptAsync(string title, string receiptText, CancellationToken cancellationToken = default);

    /// <summary>Share a receipt as a PDF file.</summary>
    Task ShareReceiptPdfAsync(
        string title,
        byte[] pdfBytes,
        string documentNo,
        CancellationToken cancellationToken = default);

    /// <summary>WhatsApp — send PDF as attachment.</summary>
    Task ShareWhatsAppPdfAsync(
        string title,
        byte[] pdfBytes,
        string documentNo,
        CancellationToken cancellationToken = default);

    /// <summary>Share a single data file.</summary>
    Task ShareDataFileAsync(
        string title,
        byte[] fileBytes,
        string fileName,
        CancellationToken cancellationToken = default);

    /// <summary>Share receipt text via WhatsApp.</summary>
    Task ShareWhatsAppAsync(string receiptText, CancellationToken cancellationToken = default);

    /// <summary>Share receipt text via Telegram.</summary>
    Task ShareTelegramAsync(string receiptText, CancellationToken cancellationToken = default);

    /// <summary>
    /// Opens a UPI payment request for the amount and invoice. The bool tells whether it opened,
    /// and payeeVpa may be left null.
    /// </summary>
    Task<bool> TryOpenUpiPaymentAsync(
        decimal amount,
        string invoiceNo,
        string? payeeVpa = null,
        CancellationToken cancellationToken = default);

    /// <summary>Share multiple named files in one native share sheet.</summary>
    Task ShareDataFilesAsync(
        string title,
        IReadOnlyList<(string FileName, byte[] Content)> files,
        CancellationToken cancellationToken = default);
}
