/*
 * Renders a report document as plain text 40 columns wide. The header comes first: shop details,
 * title and optional subtitle, each centered, with blank fields skipped. A rule of equals signs
 * follows. Then come label/value lines with each value pushed to the right edge. Each table
 * follows as its title, then header and rows joined by two spaces. Trailing whitespace is trimmed
 * from the result.
 */
using System.Text;
using MiveZo.DS.Entities;

namespace MiveZo.BLL.Reports;

public static class ReportFormatter
{
    private const int Width = 40;

    public static string FormatText(ReportDocument document)
    {
        var b = new StringBuilder();
        AppendCentered(b, document.ShopName);
        if (!string.IsNullOrWhiteSpace(document.ShopAddress))
        {
            AppendCentered(b, document.ShopAddress);
        }

        if (!string.IsNullOrWhiteSpace(document.ShopPhone))
        {
            AppendCentered(b, "Ph: " + document.ShopPhone);
        }

        if (!string.IsNullOrWhiteSpace(document.ShopTaxLine))
        {
            AppendCentered(b, document.ShopTaxLine);
        }

        if (!string.IsNullOrWhiteSpace(document.ShopRegLine))
        {
            AppendCentered(b, document.ShopRegLine);
        }

        b.AppendLine();
        AppendCentered(b, document.ReportTitle);
        if (!string.IsNullOrWhiteSpace(document.Subtitle))
        {
            AppendCentered(b, document.Subtitle);
        }

        b.AppendLine(new string('=', Width));

        foreach (var line in document.Lines)
        {
            AppendLabelValue(b, line.Label, line.Value);
        }

        foreach (var table in document.Tables)
        {
            if (!string.IsNullOrWhiteSpace(table.Title))
            {
                b.AppendLine();
                b.AppendLine(table.Title);
            }

            if (table.Headers.Count > 0)
            {
                b.AppendLine(string.Join("  ", table.Headers));
            }

            foreach (var row in table.Rows)
            {
                b.AppendLine(string.Join("  ", row));
            }
        }

        // TrimEnd drops the newline left by the final AppendLine, so the text never ends in a
        // blank line.
        return b.ToString().TrimEnd();
    }

    private static void AppendCentered(StringBuilder sb, string text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return;
        }

        text = text.Trim();
        // Only left padding is added, and odd leftovers fall on the right: a 9-character text gets
        // (40 - 9) / 2 = 15 spaces, and text of 40 or more characters gets none.
        var pad = Math.Max(0, (Width - text.Length) / 2);
        sb.AppendLine(new string(' ', pad) + text);
    }

    private static void AppendLabelValue(StringBuilder sb, string label, string value)
    {
        label = label.Trim();
        value = value.Trim();
        // A label of 38 or more characters would leave no room for the value, so the label and
        // value each take their own line.
        if (label.Length >= Width - 2)
        {
            sb.AppendLine(label);
            sb.AppendLine(value);
            return;
        }

        sb.Append(label);
        // Right-aligns the value at column 40: label "Total" (5) and value "12.50" (5) get 30
        // spaces between them, and at least one space is kept when the pair is too long.
        sb.Append(' ', Math.Max(1, Width - label.Length - value.Length));
        sb.AppendLine(value);
    }
}
