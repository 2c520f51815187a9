using MigraDocCore.DocumentObjectModel;
using MigraDocCore.DocumentObjectModel.Tables;
using MigraDocCore.Rendering;
using PdfSharpCore.Drawing;
using MiveZo.BLL.Billing;
using MiveZo.DS.Entities;

namespace MiveZo.BLL.Reports;

public static class ReportPdfGenerator
{
    private const string FontName = "Receipt";

    public static byte[] Generate(ReportDocument document)
    {
        // Called before any rendering, since every paragraph below uses the custom font name
        // Receipt.
        ReceiptPdfFontResolver.EnsureInitialized();
        var migra = BuildDocument(document);
        // The true argument asks the renderer for Unicode text encoding.
        var renderer = new PdfDocumentRenderer(true) { Document = migra };
        renderer.RenderDocument();
        // The logo goes onto the rendered PDF page, not into the MigraDoc model, so this must
        // follow RenderDocument.
        AddShopLogo(renderer.PdfDocument, document.ShopLogoData);

        using var ms = new MemoryStream();
        // Passing false keeps the memory stream open so ToArray can read it afterwards.
        renderer.PdfDocument.Save(ms, false);
        return ms.ToArray();
    }

    private static Document BuildDocument(ReportDocument document)
    {
        var doc = new Document();
        doc.Info.Title = document.ReportTitle;
        var style = doc.Styles["Normal"];
        style.Font.Name = FontName;
        style.Font.Size = Unit.FromPoint(9);

        var section = doc.AddSection();
        section.PageSetup.PageFormat = PageFormat.A4;
        section.PageSetup.LeftMargin = Unit.FromCentimeter(1.5);
        section.PageSetup.RightMargin = Unit.FromCentimeter(1.5);
        section.PageSetup.TopMargin = Unit.FromCentimeter(1.5);
        section.PageSetup.BottomMargin = Unit.FromCentimeter(1.5);

        if (TryDecodeImage(document.ShopLogoData, out _))
        {
            // Reserve vertical space so large/wide logos do not overlap shop details.
            AddSpacer(section, 48);
        }

        AddCentered(section, document.ShopName, 14, bold: true);
        if (!string.IsNullOrWhiteSpace(document.ShopAddress))
        {
            AddCentered(section, document.ShopAddress, 9);
        }

        if (!string.IsNullOrWhiteSpace(document.ShopPhone))
        {
            AddCentered(section, "Ph: " + document.ShopPhone, 9);
        }

        if (!string.IsNullOrWhiteSpace(document.ShopTaxLine))
        {
            AddCentered(section, document.ShopTaxLine, 9);
        }

        if (!string.IsNullOrWhiteSpace(document.ShopRegLine))
        {
            AddCentered(section, document.ShopRegLine, 9);
        }

        AddSpacer(section, 4);
        AddCentered(section, document.ReportTitle, 12, bold: true);
        if (!string.IsNullOrWhiteSpace(document.Subtitle))
        {
            AddCentered(section, document.Subtitle, 10);
        }

        AddSpacer(section, 8);

        // The two columns total 16 cm, which fits inside the 18 cm left between the 1.5 cm margins
        // of a 21 cm wide A4 page.
        if (document.Lines.Count > 0)
        {
            var table = section.AddTable();
            table.AddColumn(Unit.FromCentimeter(10));
            table.AddColumn(Unit.FromCentimeter(6));
            foreach (var line in document.Lines)
            {
                var row = table.AddRow();
                AddCellText(row.Cells[0], line.Label, bold: true);
                AddCellText(row.Cells[1], line.Value).Format.Alignment = ParagraphAlignment.Right;
            }

            StyleTable(table);
        }

        foreach (var tableSection in document.Tables)
        {
            AddSpacer(section, 8);
            if (!string.IsNullOrWhiteSpace(tableSection.Title))
            {
                var title = section.AddParagraph(PdfText.Sanitize(tableSection.Title));
                title.Format.Font.Name = FontName;
                title.Format.Font.Size = Unit.FromPoint(9);
                title.Format.Font.Bold = true;
            }

            // A section with neither headers nor rows still prints its title but gets no table.
            if (tableSection.Headers.Count == 0 && tableSection.Rows.Count == 0)
            {
                continue;
            }

            var table = section.AddTable();
            // Column count is the larger of the header count and the first row's length; later
            // rows that are longer are cut to it in the loop below.
            var colCount = Math.Max(tableSection.Headers.Count, tableSection.Rows.FirstOrDefault()?.Count ?? 0);
            if (colCount <= 0)
            {
                continue;
            }

            // The same 16 cm is split evenly, so 5 columns give 3.2 cm each.
            var width = 16.0 / colCount;
            for (var i = 0; i < colCount; i++)
            {
                table.AddColumn(Unit.FromCentimeter(width));
            }

            if (tableSection.Headers.Count > 0)
            {
                var headerRow = table.AddRow();
                headerRow.Shading.Color = Colors.LightGray;
                // HeadingFormat repeats this row at the top of each page when the table breaks
                // across pages.
                headerRow.HeadingFormat = true;
                for (var i = 0; i < tableSection.Headers.Count; i++)
                {
                    AddCellText(headerRow.Cells[i], tableSection.Headers[i], bold: true);
                }
            }

            for (var r = 0; r < tableSection.Rows.Count; r++)
            {
                var rowData = tableSection.Rows[r];
                var row = table.AddRow();
                for (var i = 0; i < rowData.Count && i < colCount; i++)
                {
                    AddCellText(row.Cells[i], rowData[i]);
                }

                // RowDetails is matched to rows by index, and a missing entry counts as no detail.
                var detail = r < tableSection.RowDetails.Count ? tableSection.RowDetails[r] : "";
                if (!string.IsNullOrWhiteSpace(detail))
                {
                    var detailRow = table.AddRow();
                    // Merging colCount - 1 cells to the right makes the detail span every column,
                    // so with 4 columns cell 0 absorbs the next 3.
                    detailRow.Cells[0].MergeRight = colCount - 1;
                    AddCellText(detailRow.Cells[0], detail).Format.Font.Size = Unit.FromPoint(7);
                }
            }

            StyleTable(table);
        }

        return doc;
    }

    private static void AddShopLogo(PdfSharpCore.Pdf.PdfDocument pdf, string? storedValue)
    {
        // Nothing is drawn when rendering produced no pages or the stored value does not decode.
        if (pdf.PageCount == 0 || !TryDecodeImage(storedValue, out var bytes))
        {
            return;
        }

        try
        {
            using var image = XImage.FromStream(() => new MemoryStream(bytes, writable: false));
            var page = pdf.Pages[0];
            // Prepend draws the logo beneath the page content already rendered.
            using var gfx = XGraphics.FromPdfPage(page, XGraphicsPdfPageOptions.Prepend);
            const double maxWidth = 150;
            const double maxHeight = 42;
            // Fits the image inside a 150 x 42 point box and keeps its aspect ratio, enlarging
            // small images too: a 600 x 200 pixel logo gives min(0.25, 0.21) = 0.21 and is drawn
            // 126 x 42.
            var scale = Math.Min(maxWidth / image.PixelWidth, maxHeight / image.PixelHeight);
            var w = image.PixelWidth * scale;
            var h = image.PixelHeight * scale;
            var x = (page.Width.Point - w) / 2;
            // The logo's top edge sits on the 1.5 cm top margin, inside the space held by the 48
            // point spacer.
            var topMargin = Unit.FromCentimeter(1.5).Point;
            gfx.DrawImage(image, x, topMargin, w, h);
        }
        catch
        {
            // Invalid stored image: continue without logo.
        }
    }

    private static bool TryDecodeImage(string? storedValue, out byte[] bytes)
    {
        bytes = Array.Empty<byte>();
        if (string.IsNullOrWhiteSpace(storedValue))
        {
            return false;
        }

        var value = storedValue.Trim();
        // A value naming an existing file is read from disk before any base64 decoding is tried.
        if (File.Exists(value))
        {
            bytes = File.ReadAllBytes(value);
            return bytes.Length > 0;
        }

        // A data URL prefix such as data:image/png;base64, is cut off at the first comma; any
        // other text is decoded as plain base64.
        var comma = value.IndexOf(',');
        if (value.StartsWith("data:image/", StringComparison.OrdinalIgnoreCase) && comma >= 0)
        {
            value = value[(comma + 1)..];
        }

        try
        {
            // Malformed base64 returns false instead of throwing, and an empty decode also counts
            // as failure.
            bytes = Convert.FromBase64String(value);
            return bytes.Length > 0;
        }
        catch (FormatException)
        {
            return false;
        }
    }

    private static Paragraph AddCellText(Cell cell, string text, bool bold = false)
    {
        var p = cell.AddParagraph(PdfText.Sanitize(text));
        p.Format.Font.Name = FontName;
        p.Format.Font.Size = Unit.FromPoint(9);
        p.Format.Font.Bold = bold;
        return p;
    }

    private static void StyleTable(Table table)
    {
        foreach (Row row in table.Rows)
        {
            row.TopPadding = Unit.FromPoint(4);
            row.BottomPadding = Unit.FromPoint(4);
            foreach (Cell cell in row.Cells)
            {
                cell.Format.Font.Name = FontName;
                // The cell format gets 9 point only when it has no size; AddCellText sets sizes on
                // the paragraphs, such as 7 point detail text, not on the cell.
                if (cell.Format.Font.Size == Unit.FromPoint(0))
                {
                    cell.Format.Font.Size = Unit.FromPoint(9);
                }

                cell.Format.LeftIndent = Unit.FromPoint(2);
                cell.Format.RightIndent = Unit.FromPoint(2);
            }
        }

        if (table.Rows.Count > 0 && table.Columns.Count > 0)
        {
            // Draws a thin gray border around and between every cell of the whole grid.
            table.SetEdge(0, 0, table.Columns.Count, table.Rows.Count, Edge.Box | Edge.Interior, BorderStyle.Single, Unit.FromPoint(0.25), Colors.Gray);
        }
    }

    private static void AddCentered(Section section, string text, int fontSize, bool bold = false)
    {
        var p = section.AddParagraph(PdfText.Sanitize(text));
        p.Format.Alignment = ParagraphAlignment.Center;
        p.Format.Font.Name = FontName;
        p.Format.Font.Size = Unit.FromPoint(fontSize);
        p.Format.Font.Bold = bold;
    }

    private static void AddSpacer(Section section, int points)
    {
        var p = section.AddParagraph();
        // An empty paragraph whose space-after gives the vertical gap in points.
        p.Format.SpaceAfter = Unit.FromPoint(points);
    }
}
