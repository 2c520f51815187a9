using System.Globalization;
using MiveZo.DS;

namespace MiveZo.BLL.Reports
{
    /// <summary>
    /// Text helpers for PdfSharpCore output (WinAnsi encoding; Rupee sign not available in default fonts).
    /// </summary>
    public static partial class PdfText
    {
        /// <summary>
        /// Always two decimals with comma grouping, e.g. 1234.5 gives the symbol plus " 1,234.50".
        /// </summary>
        public static string FormatMoney(double amount)
        {
            return Sanitize(PdfSafeCurrencySymbol + " " + amount.ToString("N2", CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Converted to double, so values beyond double precision can lose digits.
        /// </summary>
        public static string FormatMoney(decimal amount)
        {
            return FormatMoney((double)amount);
        }

        /// <summary>Replaces characters PDFsharp WinAnsi cannot encode.</summary>
        public static string Sanitize(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return "";
            }

            // The Rupee sign is replaced by the PDF-safe symbol because WinAnsi fonts cannot draw
            // it; dashes, ellipsis and middle dot are mapped to ASCII equivalents.
            string symbol = PdfSafeCurrencySymbol;
            return text
                .Replace("₹", symbol)
                .Replace("·", " | ")
                .Replace("…", "...")
                .Replace("–", "-")
                .Replace("—", "-");
        }

        /// <summary>
        /// True only for printable ASCII, space through tilde.
        /// </summary>
        private static bool IsPdfSafeChar(char c)
        {
            return c >= ' ' && c <= '~';
        }

        /// <summary>
        /// The POS currency symbol when every character of it is PDF-safe, else "Rs.".
        /// </summary>
        public static string PdfSafeCurrencySymbol =>
            CurrencyFormatter.Symbol.All(IsPdfSafeChar) ? CurrencyFormatter.Symbol : CurrencyFormatter.DefaultSymbol;
    }
}
