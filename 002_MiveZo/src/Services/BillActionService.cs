/*
 * Writes receipts, PDFs and data exports into the app cache directory and hands them to the
 * platform share sheet, and builds deep links for messaging apps and UPI payment. Each
 * file-sharing method first writes bytes under FileSystem.CacheDirectory and then passes the
 * resulting path to Share.Default, so the write must finish before the share request is made.
 * Names supplied by callers pass through SanitizeFileName, and a timestamp or counter fills in
 * when a name is blank. The text and payment methods try Launcher.Default with a custom URI
 * scheme; the text methods fall back to the share sheet when no app claims the scheme.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Maui.Storage;
using Microsoft.Maui.ApplicationModel;


namespace MiveZo.Services
{
    public sealed class BillActionService : IBillActionService
    {
        /// <summary>
        /// Each call writes a new file named from the local clock to the second, as
        /// Receipt_yyyyMMdd_HHmmss.txt. Two calls within the same second write to the same path,
        /// and the second replaces the first.
        /// </summary>
        public async Task ShareReceiptAsync(string title, string receiptText, CancellationToken cancellationToken = default)
        {
            var fileName = $"Receipt_{DateTime.Now:yyyyMMdd_HHmmss}.txt";
            var path = Path.Combine(FileSystem.CacheDirectory, fileName);
            await File.WriteAllTextAsync(path, receiptText, cancellationToken).ConfigureAwait(false);

            await Share.Default.RequestAsync(new ShareFileRequest
            {
                Title = title,
                File = new ShareFile(path)
            });
        }

        /// <summary>
        /// Shares the PDF through the generic share sheet, using the file name that
        /// WritePdfToCacheAsync builds.
        /// </summary>
        public async Task ShareReceiptPdfAsync(string title, byte[] pdfBytes, string documentNo, CancellationToken cancellationToken = default)
        {
            var path = await WritePdfToCacheAsync(pdfBytes, documentNo, cancellationToken).ConfigureAwait(false);
            await Share.Default.RequestAsync(new ShareFileRequest
            {
                Title = title,
                File = new ShareFile(path)
            });
        }

        /// <summary>
        /// Differs from ShareReceiptPdfAsync only in the default title used when title is null or
        /// whitespace. The receiving app is still picked by the user in the share sheet.
        /// </summary>
        public async Task ShareWhatsAppPdfAsync(string title, byte[] pdfBytes, string documentNo, CancellationToken cancellationToken = default)
        {
            var path = await WritePdfToCacheAsync(pdfBytes, documentNo, cancellationToken).ConfigureAwait(false);
            await Share.Default.RequestAsync(new ShareFileRequest
            {
                Title = string.IsNullOrWhiteSpace(title) ? "Share PDF via WhatsApp" : title,
                File = new ShareFile(path)
            });
        }

        /// <summary>
        /// Builds Receipt_{documentNo}_{timestamp}.pdf. For example, document number "INV/12"
        /// becomes Receipt_INV_12_&lt;stamp&gt;.pdf because '/' is an invalid file-name character,
        /// and a blank or null number drops that segment. Returns the full cache path so the caller
        /// can share it.
        /// </summary>
        private static async Task<string> WritePdfToCacheAsync(
            byte[] pdfBytes,
            string documentNo,
            CancellationToken cancellationToken)
        {
            var safeNo = SanitizeFileName(documentNo);
            var fileName = string.IsNullOrWhiteSpace(safeNo)
                ? $"Receipt_{DateTime.Now:yyyyMMdd_HHmmss}.pdf"
                : $"Receipt_{safeNo}_{DateTime.Now:yyyyMMdd_HHmmss}.pdf";
            var path = Path.Combine(FileSystem.CacheDirectory, fileName);
            await File.WriteAllBytesAsync(path, pdfBytes, cancellationToken).ConfigureAwait(false);
            return path;
        }

        /// <summary>
        /// A name that is blank after sanitizing falls back to Export_&lt;stamp&gt;.csv whatever
        /// the content is. Otherwise the caller's name is used with its own extension, and a cache
        /// file of the same name is overwritten.
        /// </summary>
        public async Task ShareDataFileAsync(
            string title,
            byte[] fileBytes,
            string fileName,
            CancellationToken cancellationToken = default)
        {
            var safeName = SanitizeFileName(fileName);
            if (string.IsNullOrWhiteSpace(safeName))
            {
                safeName = $"Export_{DateTime.Now:yyyyMMdd_HHmmss}.csv";
            }

            var path = Path.Combine(FileSystem.CacheDirectory, safeName);
            await File.WriteAllBytesAsync(path, fileBytes, cancellationToken).ConfigureAwait(false);
            await Share.Default.RequestAsync(new ShareFileRequest
            {
                Title = title,
                File = new ShareFile(path)
            });
        }

        /// <summary>
        /// An empty list returns without touching the file system or showing a share sheet. Files
        /// go into a fresh Share_&lt;stamp with milliseconds&gt; subdirectory, so names from
        /// different calls don't collide.
        /// </summary>
        public async Task ShareDataFilesAsync(
            string title,
            IReadOnlyList<(string FileName, byte[] Content)> files,
            CancellationToken cancellationToken = default)
        {
            if (files.Count == 0)
            {
                return;
            }

            var shareDirectory = Path.Combine(FileSystem.CacheDirectory, $"Share_{DateTime.Now:yyyyMMdd_HHmmssfff}");
            Directory.CreateDirectory(shareDirectory);

            var shareFiles = new List<ShareFile>(files.Count);
            foreach (var file in files)
            {
                var safeName = SanitizeFileName(file.FileName);
                if (string.IsNullOrWhiteSpace(safeName))
                {
                    // Count is the number of files already written, so the third entry with a
                    // blank name becomes Export_3.dat. Two entries whose sanitized names match
                    // write to the same path, and the later content replaces the earlier.
                    safeName = $"Export_{shareFiles.Count + 1}.dat";
                }

                var path = Path.Combine(shareDirectory, safeName);
                await File.WriteAllBytesAsync(path, file.Content, cancellationToken).ConfigureAwait(false);
                shareFiles.Add(new ShareFile(path));
            }

            await Share.Default.RequestAsync(new ShareMultipleFilesRequest
            {
                Title = title,
                Files = shareFiles
            });
        }

        /// <summary>
        /// The whole text is percent-encoded for the query string, so a space becomes %20 and a
        /// newline becomes %0A. If no installed app accepts the whatsapp scheme, the plain text
        /// goes to the share sheet instead.
        /// </summary>
        public async Task ShareWhatsAppAsync(string receiptText, CancellationToken cancellationToken = default)
        {
            var encoded = Uri.EscapeDataString(receiptText);
            var whatsAppUri = new Uri($"whatsapp://send?text={encoded}");

            if (await Launcher.Default.CanOpenAsync(whatsAppUri))
            {
                await Launcher.Default.OpenAsync(whatsAppUri);
                return;
            }

            await Share.Default.RequestAsync(new ShareTextRequest
            {
                Title = "Share bill via WhatsApp",
                Text = receiptText
            });
        }

        /// <summary>
        /// Tries three routes in order and stops at the first that can be opened: the tg scheme,
        /// then the t.me web share URL, then the share sheet with the raw text.
        /// </summary>
        public async Task ShareTelegramAsync(string receiptText, CancellationToken cancellationToken = default)
        {
            var encoded = Uri.EscapeDataString(receiptText);
            var telegramUri = new Uri($"tg://msg?text={encoded}");

            if (await Launcher.Default.CanOpenAsync(telegramUri))
            {
                await Launcher.Default.OpenAsync(telegramUri);
                return;
            }

            var telegramWebUri = new Uri($"https://t.me/share/url?url=&text={encoded}");
            if (await Launcher.Default.CanOpenAsync(telegramWebUri))
            {
                await Launcher.Default.OpenAsync(telegramWebUri);
                return;
            }

            await Share.Default.RequestAsync(new ShareTextRequest
            {
                Title = "Share report via Telegram",
                Text = receiptText
            });
        }

        public async Task<bool> TryOpenUpiPaymentAsync(
            decimal amount,
            string invoiceNo,
            string payeeVpa = null,
            CancellationToken cancellationToken = default)
        {
            if (amount <= 0m)
            {
                return false;
            }

            // Invariant culture keeps the decimal separator a dot whatever the device locale. The
            // format always shows two places, so 7 becomes 7.00.
            var amountText = amount.ToString("0.00", CultureInfo.InvariantCulture);
            var noteText = Uri.EscapeDataString(string.IsNullOrWhiteSpace(invoiceNo)
                ? "SelleVex+ Bill"
                : invoiceNo);

            var upiBuilder = $"am={amountText}&cu=INR&tn={noteText}";
            var payee = payeeVpa?.Trim();
            if (!string.IsNullOrWhiteSpace(payee))
            {
                upiBuilder = $"pa={Uri.EscapeDataString(payee)}&{upiBuilder}";
            }

            var upiUri = new Uri($"upi://pay?{upiBuilder}");
            if (!await Launcher.Default.CanOpenAsync(upiUri))
            {
                return false;
            }

            await Launcher.Default.OpenAsync(upiUri);
            return true;
        }

        /// <summary>
        /// Trims the input, then replaces each character that Path.GetInvalidFileNameChars reports
        /// for the current platform with '_', keeping the length unchanged. Null or whitespace-only
        /// input returns an empty string, which every caller treats as a signal to generate a name.
        /// </summary>
        private static string SanitizeFileName(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return string.Empty;
            }

            var invalidChars = Path.GetInvalidFileNameChars();
            var builder = new System.Text.StringBuilder(value.Length);
            var trimmed = value.Trim();
            for (int i = 0; i < trimmed.Length; i++)
            {
                var ch = trimmed[i];
                builder.Append(invalidChars.Contains(ch) ? '_' : ch);
            }

            return builder.ToString();
        }
    }
}
