/*
 * Turns GSTR-1 lines into UTF-8 CSV bytes in two layouts. The Windows layout writes one section,
 * with a header and row shape chosen per section: values are joined without quoting, a trailing
 * comma ends each row and amounts always have two decimals. The other layout writes a title line,
 * the shop GSTIN and the shared fifteen-column header, quotes text through Escape and trims
 * amounts to at most two decimals. Both layouts keep only the lines whose Section matches the
 * section being written.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using MiveZo.DS.Entities;

namespace MiveZo.BLL.Reports
{
    /// <summary>
    /// Portal-aligned GSTR-1 Excel import files (MSME offline tool).
    /// Windows upload uses CSV with trailing comma per row.
    /// Sections: B2B, B2CL, B2CS only.
    /// </summary>
    public static class Gstr1CsvExporter
    {
        /// <summary>
        /// Shared header for the combined and single-section layouts; its fifteen columns line up
        /// one to one, in order, with the values FormatRow joins.
        /// </summary>
        private const string SectionHeader =
            "GSTIN/UIN of Recipient,Receiver Name,Invoice Number,Invoice date,Invoice Value,Place Of Supply,Reverse Charge,Invoice Type,Rate,Taxable Value,CESS Amount,CGST Amount,SGST Amount,IGST Amount,HSN/SAC";

        /// <summary>
        /// The section name is matched without regard to case, so "b2b" works; anything other than
        /// B2B, B2CL or B2CS throws ArgumentOutOfRangeException from GetWindowsHeader before any
        /// row is read.
        /// </summary>
        public static byte[] BuildWindowsSectionCsv(
            IReadOnlyList<Gstr1Line> lines,
            string section,
            string shopGstin)
        {
            var sb = new StringBuilder();
            sb.AppendLine(GetWindowsHeader(section));

            foreach (var line in lines.Where(line =>
                         string.Equals(line.Section, section, StringComparison.OrdinalIgnoreCase)))
            {
                sb.AppendLine(FormatWindowsRow(line, section, shopGstin));
            }

            // Encoding.UTF8.GetBytes emits no byte-order mark, so the returned bytes start
            // directly with the header text.
            return Encoding.UTF8.GetBytes(sb.ToString());
        }

        public static byte[] BuildCombinedCsv(IReadOnlyList<Gstr1Line> lines, string shopGstin, string periodLabel)
        {
            var sb = new StringBuilder();
            sb.AppendLine($"GSTR-1 Export — {periodLabel}");
            sb.AppendLine($"Shop GSTIN,{Escape(shopGstin)}");
            sb.AppendLine();

            // All three sections are written with their bracketed label and header even when they
            // have no lines, each followed by a blank line; the Section match here is exact and
            // case-sensitive, unlike the Windows export.
            foreach (var section in new[] { "B2B", "B2CL", "B2CS" })
            {
                var sectionLines = lines.Where(l => l.Section == section).ToList();
                sb.AppendLine($"[{section}]");
                sb.AppendLine(SectionHeader);
                foreach (var line in sectionLines)
                    sb.AppendLine(FormatRow(line));
                sb.AppendLine();
            }

            return Encoding.UTF8.GetBytes(sb.ToString());
        }

        /// <summary>Single section export with a title line and the shop GSTIN.</summary>
        public static byte[] BuildSectionCsv(
            IReadOnlyList<Gstr1Line> lines,
            string section,
            string shopGstin,
            string periodLabel)
        {
            var sb = new StringBuilder();
            sb.AppendLine($"GSTR-1 {section} — {periodLabel}");
            sb.AppendLine($"Shop GSTIN,{Escape(shopGstin)}");
            sb.AppendLine(SectionHeader);
            // Exact, case-sensitive match; an unknown section still yields the title, GSTIN and
            // header lines with no rows instead of throwing.
            foreach (var line in lines.Where(l => l.Section == section))
                sb.AppendLine(FormatRow(line));
            return Encoding.UTF8.GetBytes(sb.ToString());
        }

        private static string GetWindowsHeader(string section)
        {
            // Column order in each header must match the value order in the same case of
            // FormatWindowsRow, since rows are positional.
            return section.ToUpperInvariant() switch
            {
                "B2B" =>
                    "GSTIN/UIN of Recipient,Invoice Number,Invoice date,Invoice Value,Place Of Supply,Reverse Charge,Invoice Type,E-Commerce GSTIN,Rate,Taxable Value,Cess Amount",
                "B2CL" =>
                    "Invoice Number,Invoice date,Invoice Value,Place Of Supply,Rate,Taxable Value,Cess Amount,E-Commerce GSTIN",
                "B2CS" =>
                    "Type,Place Of Supply,Rate,Taxable Value,Cess Amount,E-Commerce GSTIN",
                _ => throw new ArgumentOutOfRangeException(nameof(section), section,
                    "Unsupported GSTR-1 section.")
            };
        }

        private static string FormatWindowsRow(Gstr1Line line, string section, string shopGstin)
        {
            return section.ToUpperInvariant() switch
            {
                "B2B" => JoinWindowsRaw(
                    line.BuyerGstin,
                    line.InvoiceNo,
                    line.InvoiceDate,
                    FormatWindowsAmount(line.InvoiceValue),
                    line.PlaceOfSupply,
                    line.ReverseCharge,
                    line.InvoiceType,
                    "",
                    FormatWindowsAmount(line.TaxRate),
                    FormatWindowsAmount(line.TaxableValue),
                    FormatWindowsAmount(line.CessAmount)),
                "B2CL" => JoinWindowsRaw(
                    line.InvoiceNo,
                    line.InvoiceDate,
                    FormatWindowsAmount(line.InvoiceValue),
                    line.PlaceOfSupply,
                    FormatWindowsAmount(line.TaxRate),
                    FormatWindowsAmount(line.TaxableValue),
                    FormatWindowsAmount(line.CessAmount),
                    ""),
                "B2CS" => JoinWindowsRaw(
                    "OE",
                    line.PlaceOfSupply,
                    FormatWindowsAmount(line.TaxRate),
                    FormatWindowsAmount(line.TaxableValue),
                    FormatWindowsAmount(line.CessAmount),
                    ""),
                _ => throw new ArgumentOutOfRangeException(nameof(section), section,
                    "Unsupported GSTR-1 section.")
            };
        }

        private static string JoinWindowsRaw(params string[] values)
        {
            // Values are written as-is with no quoting; null becomes empty and a comma follows the
            // last value, so ("A", null) gives "A,,".
            return string.Join(",", values.Select(value => value ?? "")) + ",";
        }

        private static string FormatWindowsAmount(double value)
        {
            // Invariant culture keeps '.' as the decimal point; 5 becomes "5.00" and 12.5 becomes
            // "12.50".
            return value.ToString("0.00", CultureInfo.InvariantCulture);
        }

        private static string FormatRow(Gstr1Line line)
        {
            return string.Join(",",
                Escape(line.BuyerGstin),
                Escape(line.BuyerName),
                Escape(line.InvoiceNo),
                Escape(line.InvoiceDate),
                FormatAmount(line.InvoiceValue),
                Escape(line.PlaceOfSupply),
                Escape(line.ReverseCharge),
                Escape(line.InvoiceType),
                FormatAmount(line.TaxRate),
                FormatAmount(line.TaxableValue),
                FormatAmount(line.CessAmount),
                FormatAmount(line.CgstAmount),
                FormatAmount(line.SgstAmount),
                FormatAmount(line.IgstAmount),
                Escape(line.HsnOrSac));
        }

        private static string FormatAmount(double value)
        {
            // The "0.##" format drops trailing zeros, so 100 becomes "100" and 12.5 becomes
            // "12.5"; longer fractions are rounded to two places.
            return value.ToString("0.##", CultureInfo.InvariantCulture);
        }

        private static string Escape(string value)
        {
            string text = value ?? "";
            // Only fields with a double quote, comma or line feed are wrapped in quotes, with
            // inner quotes doubled: say "hi" becomes "say ""hi""". Null is written as empty.
            if (text.Contains('"') || text.Contains(',') || text.Contains('\n'))
                return "\"" + text.Replace("\"", "\"\"") + "\"";
            return text;
        }
    }
}
