/*
 * Converts a decimal amount into English words for printed bills, and builds a one-line summary of
 * tax amounts grouped by rate. Format rounds the amount, splits it into a whole part and a
 * two-digit fraction, and spells each part with the recursive Convert helper. Convert groups
 * digits in the Indian way: hundreds, thousands, lakhs and crores. TaxDescription is independent
 * of the other two methods and shares no state with them.
 */
using System.Globalization;
using System.Text;

namespace MiveZo.BLL.Billing
{
    public static class AmountInWords
    {
        /// <summary>
        /// Indexed directly by values 0 to 19. Entry 0 is empty so that a zero remainder adds no
        /// word.
        /// </summary>
        private static readonly string[] Ones =
        {
            "", "One", "Two", "Three", "Four", "Five", "Six", "Seven", "Eight", "Nine", "Ten",
            "Eleven", "Twelve", "Thirteen", "Fourteen", "Fifteen", "Sixteen", "Seventeen", "Eighteen", "Nineteen"
        };

        /// <summary>
        /// Indexed by the tens digit. Entries 0 and 1 are empty because values below 20 are spelled
        /// from Ones.
        /// </summary>
        private static readonly string[] Tens =
        {
            "", "", "Twenty", "Thirty", "Forty", "Fifty", "Sixty", "Seventy", "Eighty", "Ninety"
        };

        /// <summary>
        /// Example: 1234.567 rounds to 1234.57 and gives "Rupees One Thousand Two Hundred Thirty
        /// Four and Fifty Seven Paise Only".
        /// </summary>
        public static string Format(decimal amount, string mainWord = "Rupees", string subWord = "Paise")
        {
            // A negative amount is clamped to zero, so it prints as "Zero" instead of failing on a
            // negative index in Convert.
            if (amount < 0)
            {
                amount = 0;
            }

            decimal rounded = Math.Round(amount, 2, MidpointRounding.AwayFromZero);
            long integerPart = (long)Math.Floor(rounded);
            // The fraction is turned into whole hundredths, so 1234.57 gives integerPart 1234 and
            // decimalPart 57.
            int decimalPart = (int)Math.Round((rounded - integerPart) * 100m, MidpointRounding.AwayFromZero);
            // If the fraction rounds up to a full hundredth count, the extra unit is carried into
            // the whole part.
            if (decimalPart == 100)
            {
                integerPart++;
                decimalPart = 0;
            }

            string main = string.IsNullOrWhiteSpace(mainWord) ? "Rupees" : mainWord.Trim();
            string sub = string.IsNullOrWhiteSpace(subWord) ? "Paise" : subWord.Trim();
            var sb = new StringBuilder();
            // Convert(0) returns an empty string, so zero is spelled out here.
            sb.Append(main).Append(' ').Append(integerPart == 0 ? "Zero" : Convert(integerPart));
            // The "and … Paise" clause appears only when there is a non-zero fraction.
            if (decimalPart > 0)
            {
                sb.Append(" and ").Append(Convert(decimalPart)).Append(' ').Append(sub);
            }

            sb.Append(" Only");
            return sb.ToString();
        }

        /// <summary>
        /// Takes a non-negative value. Example: 150000 is at least 100000, so it becomes Convert(1)
        /// + " Lakh " + Convert(50000), which is "One Lakh Fifty Thousand".
        /// </summary>
        private static string Convert(long value)
        {
            if (value < 20)
            {
                return Ones[value];
            }

            if (value < 100)
            {
                return Tens[value / 10] + (value % 10 == 0 ? "" : " " + Ones[value % 10]);
            }

            if (value < 1000)
            {
                return Ones[value / 100] + " Hundred" + (value % 100 == 0 ? "" : " " + Convert(value % 100));
            }

            if (value < 100000)
            {
                return Convert(value / 1000) + " Thousand" + (value % 1000 == 0 ? "" : " " + Convert(value % 1000));
            }

            if (value < 10000000)
            {
                return Convert(value / 100000) + " Lakh" + (value % 100000 == 0 ? "" : " " + Convert(value % 100000));
            }

            // Values of ten million and above become crores, and the crore count can itself
            // recurse into lakhs and thousands.
            return Convert(value / 10000000) + " Crore" + (value % 10000000 == 0 ? "" : " " + Convert(value % 10000000));
        }

        /// <summary>
        /// Skips entries whose rate or amount is not positive, sums the amounts per rate and lists
        /// the rates in ascending order. Example: (5, 10), (5, 2.5), (12, 6) gives "Gen.Tax @
        /// 5.00=12.50, Gen.Tax @ 12.00=6.00". If nothing qualifies, the result is an empty string.
        /// </summary>
        public static string TaxDescription(IEnumerable<(decimal RatePercent, decimal TaxAmount)> rates)
        {
            var parts = rates
                .Where(item => item.RatePercent > 0 && item.TaxAmount > 0)
                .GroupBy(item => item.RatePercent)
                .OrderBy(group => group.Key)
                .Select(group =>
                    "Gen.Tax @ " + group.Key.ToString("0.00", CultureInfo.InvariantCulture) +
                    "=" + group.Sum(item => item.TaxAmount).ToString("0.00", CultureInfo.InvariantCulture))
                .ToList();
            return parts.Count == 0 ? "" : string.Join(", ", parts);
        }
    }
}
