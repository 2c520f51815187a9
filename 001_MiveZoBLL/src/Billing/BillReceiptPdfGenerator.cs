/*
 * Turns a BillReceiptDraft into the bytes of a one-section A4 PDF bill, using MigraDoc to lay out
 * the document and then render it. Generate picks one of two builders from IsGstMode.
 * BuildDocument prints GST bills, with either a compact or a bordered item table.
 * BuildNonGstDocument gets a BillPrintLayout from the draft's tax mode and formats, and uses it to
 * choose the header fields, one of five item tables and the totals rows. Both builders share the
 * small helpers below, which pass every piece of text through PdfText.Sanitize and set the same
 * font family on it.
 */
using System.IO;
using System.Linq;
using MigraDocCore.DocumentObjectModel;
using MigraDocCore.DocumentObjectModel.Tables;
using MigraDocCore.Rendering;
using MiveZo.BLL.Reports;
using MiveZo.DS;
using MiveZo.DS.Entities;

namespace MiveZo.BLL.Billing;

public static class BillReceiptPdfGenerator
{
    /// <summary>
    /// Width of the label column in the totals table. AddBasicLines also uses it for the item text.
    /// Together with the 4 cm value column this gives 16 cm, which fits inside the 18 cm left
    /// between the 1.5 cm A4 margins.
    /// </summary>
    private static readonly MigraDocCore.DocumentObjectModel.Unit TotalLabelColumn = MigraDocCore.DocumentObjectModel.Unit.FromCentimeter(12);
    private static readonly MigraDocCore.DocumentObjectModel.Unit TotalValueColumn = MigraDocCore.DocumentObjectModel.Unit.FromCentimeter(4);

    /// <summary>
    /// This family name is set on the Normal style, on each paragraph the helpers create, and again
    /// on every table cell in StyleTable.
    /// </summary>
    private const string FontName = "Receipt";

    /// <summary>
    /// Both builders return a finished Document, and the rendering and byte copy below are the same
    /// for either one.
    /// </summary>
    public static byte[] Generate(BillReceiptDraft draft)
    {
        // Runs before any document is built, so its setup is in place before rendering starts.
        ReceiptPdfFontResolver.EnsureInitialized();

        var document = draft.IsGstMode
            ? BuildDocument(draft)
            : BuildNonGstDocument(draft);

        // The true argument to the MigraDoc renderer asks for Unicode text encoding.
        // RenderDocument must run before PdfDocument holds any pages to save.
        var renderer = new PdfDocumentRenderer(true) { Document = document };
        renderer.RenderDocument();
        using var stream = new MemoryStream();
        // Passing false leaves the stream open so ToArray can copy it. The using declaration
        // disposes the stream after the return value has been taken.
        renderer.PdfDocument.Save(stream, false);
        return stream.ToArray();
    }

    /// <summary>
    /// Builds the GST layout. The shop header and the title are centred, then label/value meta
    /// lines follow, then the items, then the totals. Optional fields that are blank or whitespace
    /// are left out entirely, with no empty label.
    /// </summary>
    private static Document BuildDocument(BillReceiptDraft draft)
    {
        var document = new Document { Info = { Title = draft.DocumentTitle + " " + draft.DocumentNo } };
        var style = document.Styles["Normal"];
        style.Font.Name = FontName;
        style.Font.Size = 9;

        var section = document.AddSection();
        section.PageSetup.PageFormat = PageFormat.A4;
        section.PageSetup.LeftMargin = Unit.FromCentimeter(1.5);
        section.PageSetup.RightMargin = Unit.FromCentimeter(1.5);
        section.PageSetup.TopMargin = Unit.FromCentimeter(1.5);
        section.PageSetup.BottomMargin = Unit.FromCentimeter(1.5);

        AddCentered(section, draft.ShopName, 14, bold: true);
        if (!string.IsNullOrWhiteSpace(draft.ShopAddress))
        {
            AddCentered(section, draft.ShopAddress, 9);
        }

        if (!string.IsNullOrWhiteSpace(draft.ShopPhone))
        {
            AddCentered(section, $"Ph: {draft.ShopPhone}", 9);
        }

        if (!string.IsNullOrWhiteSpace(draft.ShopGstin))
        {
            AddCentered(section, $"GSTIN: {draft.ShopGstin}", 9);
        }

        if (!string.IsNullOrWhiteSpace(draft.ShopSsi))
        {
            AddCentered(section, $"Reg No: {draft.ShopSsi}", 9);
        }

        AddSpacer(section, 4);
        AddCentered(section, draft.DocumentTitle, 12, bold: true);
        AddSpacer(section, 6);

        AddMetaLine(section, "No.", draft.DocumentNo);
        AddMetaLine(section, "Date", draft.DocumentDate);
        if (!string.IsNullOrWhiteSpace(draft.CustomerName))
        {
            AddMetaLine(section, "Customer", draft.CustomerName);
        }

        if (!string.IsNullOrWhiteSpace(draft.CustomerPhone))
        {
            AddMetaLine(section, "Phone", draft.CustomerPhone);
        }

        if (!string.IsNullOrWhiteSpace(draft.CustomerState))
        {
            AddMetaLine(section, "State", draft.CustomerState);
        }

        AddMetaLine(section, "Payment", draft.PaymentType);
        if (!string.IsNullOrWhiteSpace(draft.SalesPerson))
        {
            AddMetaLine(section, "Sales", draft.SalesPerson);
        }

        AddSpacer(section, 8);

        // Any receipt type other than Detailed falls through to the compact two-column list.
        if (draft.ReceiptType == PosReceiptType.Detailed)
        {
            AddDetailedLines(section, draft);
        }
        else
        {
            AddBasicLines(section, draft);
        }

        AddTotals(section, draft);

        if (!string.IsNullOrWhiteSpace(draft.AmountInWords))
        {
            AddSpacer(section, 4);
            AddCentered(section, draft.AmountInWords, 9);
        }

        if (!string.IsNullOrWhiteSpace(draft.FooterText))
        {
            AddSpacer(section, 8);
            AddCentered(section, draft.FooterText, 9);
        }

        return document;
    }

    /// <summary>
    /// Lists items in the same 12 cm + 4 cm two-column table that the totals use, so the line
    /// amounts line up with the totals column below. The left cell stacks the bold item name, a
    /// meta line and an optional tax line. The right cell holds the line amount.
    /// </summary>
    private static void AddBasicLines(Section section, BillReceiptDraft draft)
    {
        var table = CreateTotalsTable(section);

        foreach (var line in draft.Lines)
        {
            var row = table.AddRow();
            row.TopPadding = Unit.FromPoint(2);
            row.BottomPadding = Unit.FromPoint(4);

            var left = row.Cells[0];
            AddCellParagraph(left, line.ItemName, 9).Format.Font.Bold = true;

            // Quantity uses "0.##", so 2 prints as "2", 2.5 as "2.5" and 1.257 as "1.26". A line
            // might read "2 kg x 40.00   Disc 5.00".
            var meta = $"{line.Qty:0.##} {line.Unit} x {FormatCurrency(line.Price)}";
            if (line.Discount > 0)
            {
                meta += $"   Disc {line.Discount:N2}";
            }

            // In non-GST mode the tax percent is added to the meta line. In GST mode it appears
            // only on the separate line below, and only when ShowDetailedTaxInfo is set.
            if (!draft.IsGstMode && line.TaxPercent > 0)
            {
                meta += $"   Tax {line.TaxPercent:N0}%";
            }

            AddCellParagraph(left, meta, 8);
            if (draft.IsGstMode && draft.ShowDetailedTaxInfo && line.TaxPercent > 0)
            {
                AddCellParagraph(left, $"Tax {line.TaxPercent:N0}%   Taxable {FormatCurrency(line.TaxableAmount)}   Tax {FormatCurrency(line.TaxAmount)}", 8);
            }

            var right = row.Cells[1];
            // The left cell can hold up to three paragraphs, so the amount is pinned to the top to
            // sit level with the item name.
            right.VerticalAlignment = VerticalAlignment.Top;
            var amount = AddCellParagraph(right, FormatCurrency(line.Amount), 9);
            amount.Format.Alignment = ParagraphAlignment.Right;
        }

        StyleTable(table);
    }

    /// <summary>
    /// Bordered item table with a header row. GST mode uses five columns totalling 14 cm, with an
    /// extra full-width detail row under any line that has a discount or tax. Non-GST mode uses six
    /// columns totalling 15 cm, with a Tax% column instead.
    /// </summary>
    private static void AddDetailedLines(Section section, BillReceiptDraft draft)
    {
        var table = section.AddTable();
        table.Borders.Width = 0.25;

        if (draft.IsGstMode)
        {
            table.AddColumn(Unit.FromCentimeter(5.5));
            table.AddColumn(Unit.FromCentimeter(2.0));
            table.AddColumn(Unit.FromCentimeter(1.5));
            table.AddColumn(Unit.FromCentimeter(2.5));
            table.AddColumn(Unit.FromCentimeter(2.5));

            AddHeaderRow(table, "Item", "HSN/SAC", "Qty", "Rate", "Amount");
            foreach (var line in draft.Lines)
            {
                var row = table.AddRow();
                AddCellParagraph(row.Cells[0], line.ItemName, 9);
                AddCellParagraph(row.Cells[1], line.HsnOrSac, 9);
                AddCellParagraph(row.Cells[2], $"{line.Qty:0.##}", 9).Format.Alignment = ParagraphAlignment.Right;
                AddCellParagraph(row.Cells[3], FormatCurrency(line.Price), 9).Format.Alignment = ParagraphAlignment.Right;
                AddCellParagraph(row.Cells[4], FormatCurrency(line.Amount), 9).Format.Alignment = ParagraphAlignment.Right;

                if (line.Discount > 0 || line.TaxPercent > 0)
                {
                    var detail = table.AddRow();
                    // MergeRight = 4 makes the first cell span all five columns, so the detail
                    // text takes the whole row width.
                    detail.Cells[0].MergeRight = 4;
                    // Starting from an empty string when there is no discount means the tax text
                    // begins with two spaces. The Trim below removes them, so a tax-only line
                    // starts with "Taxable".
                    var text = line.Discount > 0 ? $"Disc {FormatCurrency(line.Discount)}" : "";
                    if (line.TaxPercent > 0)
                    {
                        // An intra-state supply shows the CGST and SGST halves. Any other supply
                        // shows a single IGST amount. Either way the N0 format prints the rate
                        // without decimals, so 18.00 becomes "(18%)".
                        if (draft.IsInsideStateSupply)
                        {
                            text += $"  Taxable {FormatCurrency(line.TaxableAmount)}  CGST {FormatCurrency(line.CgstAmount)}  SGST {FormatCurrency(line.SgstAmount)} ({line.TaxPercent:N0}%)";
                        }
                        else
                        {
                            text += $"  Taxable {FormatCurrency(line.TaxableAmount)}  IGST {FormatCurrency(line.IgstAmount)} ({line.TaxPercent:N0}%)";
                        }
                    }

                    AddCellParagraph(detail.Cells[0], text.Trim(), 7).Format.Font.Size = 7;
                }
            }
        }
        else
        {
            table.AddColumn(Unit.FromCentimeter(5.5));
            table.AddColumn(Unit.FromCentimeter(1.5));
            table.AddColumn(Unit.FromCentimeter(1.5));
            table.AddColumn(Unit.FromCentimeter(2.5));
            table.AddColumn(Unit.FromCentimeter(1.5));
            table.AddColumn(Unit.FromCentimeter(2.5));

            AddHeaderRow(table, "Item", "Qty", "Unit", "Rate", "Tax%", "Amount");
            foreach (var line in draft.Lines)
            {
                var row = table.AddRow();
                AddCellParagraph(row.Cells[0], line.ItemName, 9);
                AddCellParagraph(row.Cells[1], $"{line.Qty:0.##}", 9).Format.Alignment = ParagraphAlignment.Right;
                AddCellParagraph(row.Cells[2], line.Unit, 9);
                AddCellParagraph(row.Cells[3], FormatCurrency(line.Price), 9).Format.Alignment = ParagraphAlignment.Right;
                // A zero or negative tax percent shows "-" rather than "0%".
                AddCellParagraph(row.Cells[4], line.TaxPercent > 0 ? $"{line.TaxPercent:N0}%" : "-", 9).Format.Alignment = ParagraphAlignment.Right;
                AddCellParagraph(row.Cells[5], FormatCurrency(line.Amount), 9).Format.Alignment = ParagraphAlignment.Right;
            }
        }

        StyleTable(table);
    }

    /// <summary>
    /// Adds a shaded, bold header row, with one caption per column in column order. HeadingFormat
    /// marks it as a heading row, which MigraDoc repeats at the top of each page when the table
    /// breaks across pages.
    /// </summary>
    private static void AddHeaderRow(Table table, params string[] headers)
    {
        var row = table.AddRow();
        row.HeadingFormat = true;
        row.Shading.Color = MigraDocCore.DocumentObjectModel.Colors.LightGray;
        for (var i = 0; i < headers.Length; i++)
        {
            AddCellParagraph(row.Cells[i], headers[i]).Format.Font.Bold = true;
        }
    }

    /// <summary>
    /// Runs after every table is filled. It sets the font family on each cell's format and gives
    /// cells whose format size is still 0 a size of 8. A table built later than this call would not
    /// be styled, which is why each builder calls it last.
    /// </summary>
    private static void StyleTable(Table table)
    {
        foreach (Row row in table.Rows)
        {
            foreach (Cell cell in row.Cells)
            {
                cell.Format.Font.Name = FontName;
                if (cell.Format.Font.Size == 0)
                {
                    cell.Format.Font.Size = 8;
                }
            }
        }
    }

    /// <summary>
    /// GST totals table. Sub Total, Grand Total and Amount Payable always appear. The other rows
    /// appear only when their amount is positive, so a zero CGST or CESS adds no row.
    /// </summary>
    private static void AddTotals(Section section, BillReceiptDraft draft)
    {
        AddSpacer(section, 8);
        var table = CreateTotalsTable(section);

        AddTotalRow(table, "Sub Total", FormatCurrency(draft.SubTotal));
        if (draft.DiscountTotal > 0)
        {
            // The discount is shown with a leading "- " so that it reads as a deduction from the
            // sub-total.
            AddTotalRow(table, "Discount", $"- {FormatCurrency(draft.DiscountTotal)}");
        }

        if (draft.Cgst > 0)
        {
            AddTotalRow(table, "CGST", FormatCurrency(draft.Cgst));
        }

        if (draft.Sgst > 0)
        {
            AddTotalRow(table, "SGST", FormatCurrency(draft.Sgst));
        }

        if (draft.Igst > 0)
        {
            AddTotalRow(table, "IGST", FormatCurrency(draft.Igst));
        }

        if (draft.VatTotal > 0)
        {
            AddTotalRow(table, "VAT", FormatCurrency(draft.VatTotal));
        }

        if (draft.CessTotal > 0)
        {
            AddTotalRow(table, "CESS", FormatCurrency(draft.CessTotal));
        }

        if (draft.HandlingCharges > 0)
        {
            AddTotalRow(table, "Handling", FormatCurrency(draft.HandlingCharges));
        }

        // The generic Tax row is a fallback used only when none of the CGST, SGST, IGST or VAT
        // rows was printed. This keeps the same tax from being listed twice. For example, TaxTotal
        // 36 with Cgst 18 and Sgst 18 prints only the CGST and SGST rows, while TaxTotal 36 with
        // all four at zero prints "Tax 36".
        if (draft.TaxTotal > 0 && draft.Cgst == 0 && draft.Sgst == 0 && draft.Igst == 0 && draft.VatTotal == 0)
        {
            AddTotalRow(table, "Tax", FormatCurrency(draft.TaxTotal));
        }

        // The grand-total and payable rows are built by hand rather than through AddTotalRow,
        // because both their label and their value are bold.
        var grand = table.AddRow();
        AddCellParagraph(grand.Cells[0], "Grand Total", 9).Format.Font.Bold = true;
        var grandValue = AddCellParagraph(grand.Cells[1], FormatCurrency(draft.GrandTotal), 9);
        grandValue.Format.Font.Bold = true;
        grandValue.Format.Alignment = ParagraphAlignment.Right;

        var payable = table.AddRow();
        AddCellParagraph(payable.Cells[0], "Amount Payable", 9).Format.Font.Bold = true;
        var payableValue = AddCellParagraph(payable.Cells[1], FormatCurrency(draft.AmountPayable), 9);
        payableValue.Format.Font.Bold = true;
        payableValue.Format.Alignment = ParagraphAlignment.Right;

        StyleTable(table);
    }

    /// <summary>
    /// Shared two-column layout (12 cm label, 4 cm value). The GST compact item list and both
    /// totals tables use it, which keeps their right edges aligned.
    /// </summary>
    private static Table CreateTotalsTable(Section section)
    {
        var table = section.AddTable();
        table.AddColumn(TotalLabelColumn);
        table.AddColumn(TotalValueColumn);
        return table;
    }

    private static void AddTotalRow(Table table, string label, string value)
    {
        var row = table.AddRow();
        AddCellParagraph(row.Cells[0], label, 9);
        var valueParagraph = AddCellParagraph(row.Cells[1], value, 9);
        valueParagraph.Format.Alignment = ParagraphAlignment.Right;
    }

    /// <summary>
    /// All money text goes through PdfText.FormatMoney, so every amount on the bill is formatted
    /// the same way.
    /// </summary>
    private static string FormatCurrency(decimal value) => PdfText.FormatMoney(value);

    /// <summary>
    /// Every cell text passes through PdfText.Sanitize before it is added. The font is set on the
    /// paragraph itself, so a size given here is kept even when StyleTable later changes the cell
    /// defaults.
    /// </summary>
    private static Paragraph AddCellParagraph(Cell cell, string text, double fontSize = 8)
    {
        var paragraph = cell.AddParagraph(PdfText.Sanitize(text));
        paragraph.Format.Font.Name = FontName;
        paragraph.Format.Font.Size = fontSize;
        return paragraph;
    }

    /// <summary>
    /// Writes one "Label: value" line, with the label and colon in bold and the value in regular
    /// weight. Both parts are sanitized separately.
    /// </summary>
    private static void AddMetaLine(Section section, string label, string value)
    {
        var paragraph = section.AddParagraph();
        paragraph.Format.Font.Name = FontName;
        paragraph.Format.Font.Size = 9;
        paragraph.AddFormattedText($"{PdfText.Sanitize(label)}: ", TextFormat.Bold);
        paragraph.AddText(PdfText.Sanitize(value));
    }

    private static void AddCentered(Section section, string text, double size, bool bold = false)
    {
        var p = section.AddParagraph(PdfText.Sanitize(text));
        p.Format.Alignment = ParagraphAlignment.Center;
        p.Format.Font.Name = FontName;
        p.Format.Font.Size = size;
        p.Format.Font.Bold = bold;
    }

    /// <summary>
    /// Creates vertical space with an empty paragraph. Setting its font size to 1 keeps the
    /// paragraph's own line height tiny, so the gap comes almost entirely from SpaceAfter, given in
    /// points.
    /// </summary>
    private static void AddSpacer(Section section, double heightPt)
    {
        var p = section.AddParagraph();
        p.Format.SpaceAfter = Unit.FromPoint(heightPt);
        p.Format.Font.Size = 1;
    }

    /// <summary>
    /// Builds the non-GST bill. BillPrintLayout.Resolve turns the tax mode, receipt type and the
    /// general and VAT bill formats into flags. These flags decide which header lines, customer
    /// details, item table, totals rows and closing text appear.
    /// </summary>
    private static Document BuildNonGstDocument(BillReceiptDraft draft)
    {
        var layout = BillPrintLayout.Resolve(draft.TaxMode, draft.ReceiptType, draft.GeneralBillFormat, draft.VatBillFormat);
        var document = new Document();
        // The page setup and the Normal style repeat those of the GST builder, so both kinds of
        // bill share margins and base font.
        document.Info.Title = draft.DocumentTitle + " " + draft.DocumentNo;
        var style = document.Styles["Normal"];
        style.Font.Name = FontName;
        style.Font.Size = 9;

        var section = document.AddSection();
        section.PageSetup.PageFormat = PageFormat.A4;
        section.PageSetup.LeftMargin = Unit.FromCentimeter(1.5);
        section.PageSetup.RightMargin = Unit.FromCentimeter(1.5);
        section.PageSetup.TopMargin = Unit.FromCentimeter(1.5);
        section.PageSetup.BottomMargin = Unit.FromCentimeter(1.5);

        AddCentered(section, draft.ShopName, 14, bold: true);
        // Joins address and city with ", " after dropping any blank parts. For example, "12 Main
        // St" and "Pune" give "12 Main St, Pune". If only the city is set, it prints on its own.
        // If both are blank the result is empty and the line is skipped.
        var shopLocation = string.Join(", ", new[] { draft.ShopAddress, draft.ShopCity }.Where(part => !string.IsNullOrWhiteSpace(part)));
        if (!string.IsNullOrWhiteSpace(shopLocation))
        {
            AddCentered(section, shopLocation, 9);
        }

        if (!string.IsNullOrWhiteSpace(draft.ShopPhone))
        {
            AddCentered(section, $"Ph: {draft.ShopPhone}", 9);
        }

        if (layout.IsVat)
        {
            // The TIN is preferred. The CST number is used only when the TIN is blank, and the
            // label follows whichever number was picked. If both are blank, nothing is printed.
            var taxNo = !string.IsNullOrWhiteSpace(draft.ShopTin) ? draft.ShopTin : draft.ShopCst;
            var label = !string.IsNullOrWhiteSpace(draft.ShopTin) ? "TIN No" : "CST No";
            if (!string.IsNullOrWhiteSpace(taxNo))
            {
                AddCentered(section, $"{label} : {taxNo}", 9);
            }
        }

        if (!string.IsNullOrWhiteSpace(draft.ShopSsi))
        {
            AddCentered(section, $"Reg No: {draft.ShopSsi}", 9);
        }

        AddSpacer(section, 4);
        AddCentered(section, draft.DocumentTitle, 12, bold: true);
        AddSpacer(section, 6);

        AddMetaLine(section, "No.", draft.DocumentNo);
        AddMetaLine(section, "Date", draft.DocumentDate);

        // Only detailed VAT layouts add this line. Manufacturer formats show the SSI number, or
        // "N/A" when it is blank. Other detailed VAT formats show a fixed "Reverse Charge: N/A".
        if (layout.IsVat && layout.IsVatDetailed)
        {
            if (layout.IsVatManufactures)
            {
                var ssi = string.IsNullOrWhiteSpace(draft.ShopSsi) ? "N/A" : draft.ShopSsi;
                AddMetaLine(section, "SSI | MSI | LSI NO", ssi);
            }
            else
            {
                AddMetaLine(section, "Reverse Charge", "N/A");
            }
        }

        // The phone, address, state and TIN lines need both ShowCustomer and ShowCustomerDetails.
        // The name line needs only ShowCustomer.
        if (layout.ShowCustomer)
        {
            if (!string.IsNullOrWhiteSpace(draft.CustomerName))
            {
                AddMetaLine(section, "Customer", draft.CustomerName);
            }

            if (layout.ShowCustomerDetails)
            {
                if (!string.IsNullOrWhiteSpace(draft.CustomerPhone))
                {
                    AddMetaLine(section, "Phone", draft.CustomerPhone);
                }

                if (!string.IsNullOrWhiteSpace(draft.CustomerAddress))
                {
                    AddMetaLine(section, "Address", draft.CustomerAddress);
                }

                if (!string.IsNullOrWhiteSpace(draft.CustomerState))
                {
                    AddMetaLine(section, "State", draft.CustomerState);
                }

                if (!string.IsNullOrWhiteSpace(draft.CustomerTin))
                {
                    AddMetaLine(section, "TIN", draft.CustomerTin);
                }
            }
        }

        AddMetaLine(section, "Payment", draft.PaymentType);
        if (!string.IsNullOrWhiteSpace(draft.SalesPerson))
        {
            AddMetaLine(section, "Sales", draft.SalesPerson);
        }

        AddSpacer(section, 8);

        // The first matching branch wins, so HideTax overrides every VAT and general setting.
        // Among VAT layouts, detailed is tested before basic. A general layout uses per-item tax
        // columns only when ShowItemTaxColumns is set.
        if (layout.HideTax)
        {
            AddSimpleLines(section, draft);
        }
        else if (layout.IsVat && layout.IsVatDetailed)
        {
            AddVatDetailedLines(section, draft);
        }
        else if (layout.IsVat)
        {
            AddVatBasicLines(section, draft);
        }
        else if (layout.ShowItemTaxColumns)
        {
            AddGeneralTaxLines(section, draft);
        }
        else
        {
            AddGeneralTotalTaxLines(section, draft);
        }

        AddNonGstTotals(section, draft, layout);

        // The separate-tax text prints only when the layout allows it and the draft supplies a
        // non-blank description.
        if (layout.ShowSeparateTax && !string.IsNullOrWhiteSpace(draft.SeparateTaxDescription))
        {
            AddSpacer(section, 6);
            AddCentered(section, draft.SeparateTaxDescription, 9);
        }

        if (!string.IsNullOrWhiteSpace(draft.AmountInWords))
        {
            AddSpacer(section, 4);
            AddCentered(section, draft.AmountInWords, 9);
        }

        if (layout.IsVat && layout.IsVatDetailed && !string.IsNullOrWhiteSpace(draft.Declaration))
        {
            AddSpacer(section, 6);
            AddCentered(section, "Terms and Conditions", 9, bold: true);
            AddCentered(section, draft.Declaration, 8);
        }

        // Tax-hiding layouts skip the "E & OE" and signature lines. Every other non-GST layout
        // prints them.
        if (!layout.HideTax)
        {
            AddSpacer(section, 8);
            AddCentered(section, "E & OE", 8);
            AddCentered(section, "Authorized Signature & Office Seal", 8);
        }

        if (!string.IsNullOrWhiteSpace(draft.FooterText))
        {
            AddSpacer(section, 8);
            AddCentered(section, draft.FooterText, 9);
        }

        return document;
    }

    /// <summary>
    /// Tax-free item table with a running serial number starting at 1. Its four columns total 16
    /// cm, matching the totals table width below.
    /// </summary>
    private static void AddSimpleLines(Section section, BillReceiptDraft draft)
    {
        var table = section.AddTable();
        table.Borders.Width = 0.25;
        table.AddColumn(Unit.FromCentimeter(1.5));
        table.AddColumn(Unit.FromCentimeter(8.5));
        table.AddColumn(Unit.FromCentimeter(2.5));
        table.AddColumn(Unit.FromCentimeter(3.5));

        AddHeaderRow(table, "Sl", "Item Name", "Qty", "Total");
        var serial = 1;
        foreach (var line in draft.Lines)
        {
            var row = table.AddRow();
            AddCellParagraph(row.Cells[0], $"{serial++}", 9);
            AddCellParagraph(row.Cells[1], line.ItemName, 9);
            AddCellParagraph(row.Cells[2], $"{line.Qty:0.##}", 9).Format.Alignment = ParagraphAlignment.Right;
            AddCellParagraph(row.Cells[3], FormatCurrency(line.Amount), 9).Format.Alignment = ParagraphAlignment.Right;
        }

        StyleTable(table);
    }

    /// <summary>
    /// General layout with no per-item tax columns. It shows only quantity, rate and amount, and
    /// tax appears only in the totals. The five columns total 16 cm.
    /// </summary>
    private static void AddGeneralTotalTaxLines(Section section, BillReceiptDraft draft)
    {
        var table = section.AddTable();
        table.Borders.Width = 0.25;
        table.AddColumn(Unit.FromCentimeter(1.5));
        table.AddColumn(Unit.FromCentimeter(7));
        table.AddColumn(Unit.FromCentimeter(2));
        table.AddColumn(Unit.FromCentimeter(2.5));
        table.AddColumn(Unit.FromCentimeter(3));

        AddHeaderRow(table, "Sl", "Item", "Qty", "Rate", "Amount");
        var serial = 1;
        foreach (var line in draft.Lines)
        {
            var row = table.AddRow();
            AddCellParagraph(row.Cells[0], $"{serial++}", 9);
            AddCellParagraph(row.Cells[1], line.ItemName, 9);
            AlignRight(row.Cells[2], $"{line.Qty:0.##}");
            AlignRight(row.Cells[3], FormatCurrency(line.Price));
            AlignRight(row.Cells[4], FormatCurrency(line.Amount));
        }

        StyleTable(table);
    }

    /// <summary>
    /// General layout with per-item tax. The seven columns total 16 cm. Tax% uses "0.##", so 12.5
    /// keeps its decimal, unlike the N0 format in the GST tables.
    /// </summary>
    private static void AddGeneralTaxLines(Section section, BillReceiptDraft draft)
    {
        var table = section.AddTable();
        table.Borders.Width = 0.25;
        table.AddColumn(Unit.FromCentimeter(1.2));
        table.AddColumn(Unit.FromCentimeter(4.5));
        table.AddColumn(Unit.FromCentimeter(1.6));
        table.AddColumn(Unit.FromCentimeter(2.2));
        table.AddColumn(Unit.FromCentimeter(1.6));
        table.AddColumn(Unit.FromCentimeter(2.2));
        table.AddColumn(Unit.FromCentimeter(2.7));

        AddHeaderRow(table, "Sl", "Item", "Qty", "Rate", "Tax%", "Tax Amt", "Amount");
        var serial = 1;
        foreach (var line in draft.Lines)
        {
            var row = table.AddRow();
            AddCellParagraph(row.Cells[0], $"{serial++}", 9);
            AddCellParagraph(row.Cells[1], line.ItemName, 9);
            AlignRight(row.Cells[2], $"{line.Qty:0.##}");
            AlignRight(row.Cells[3], FormatCurrency(line.Price));
            AlignRight(row.Cells[4], line.TaxPercent > 0 ? $"{line.TaxPercent:0.##}%" : "-");
            AlignRight(row.Cells[5], FormatCurrency(line.TaxAmount));
            AlignRight(row.Cells[6], FormatCurrency(line.Amount));
        }

        StyleTable(table);
    }

    /// <summary>
    /// Basic VAT item table. Its last column shows each line's taxable amount rather than its
    /// total, and the VAT itself appears only in the totals.
    /// </summary>
    private static void AddVatBasicLines(Section section, BillReceiptDraft draft)
    {
        var table = section.AddTable();
        table.Borders.Width = 0.25;
        table.AddColumn(Unit.FromCentimeter(6));
        table.AddColumn(Unit.FromCentimeter(2));
        table.AddColumn(Unit.FromCentimeter(2.5));
        table.AddColumn(Unit.FromCentimeter(2));
        table.AddColumn(Unit.FromCentimeter(3.5));

        AddHeaderRow(table, "Item Name", "Qty", "Rate", "Tax%", "Taxable Amount");
        foreach (var line in draft.Lines)
        {
            var row = table.AddRow();
            AddCellParagraph(row.Cells[0], line.ItemName, 9);
            AlignRight(row.Cells[1], $"{line.Qty:0.##}");
            AlignRight(row.Cells[2], FormatCurrency(line.Price));
            AlignRight(row.Cells[3], line.TaxPercent > 0 ? $"{line.TaxPercent:0.##}%" : "-");
            AlignRight(row.Cells[4], FormatCurrency(line.TaxableAmount));
        }

        StyleTable(table);
    }

    /// <summary>
    /// Detailed VAT item table with nine columns totalling 16 cm. Every cell is set to 8 point so
    /// that all nine columns fit across the page.
    /// </summary>
    private static void AddVatDetailedLines(Section section, BillReceiptDraft draft)
    {
        var table = section.AddTable();
        table.Borders.Width = 0.25;
        table.AddColumn(Unit.FromCentimeter(1.0));
        table.AddColumn(Unit.FromCentimeter(3.2));
        table.AddColumn(Unit.FromCentimeter(1.8));
        table.AddColumn(Unit.FromCentimeter(1.4));
        table.AddColumn(Unit.FromCentimeter(1.5));
        table.AddColumn(Unit.FromCentimeter(1.8));
        table.AddColumn(Unit.FromCentimeter(1.8));
        table.AddColumn(Unit.FromCentimeter(1.8));
        table.AddColumn(Unit.FromCentimeter(1.7));

        AddHeaderRow(table, "Sl", "Item", "HSN", "Qty", "Tax%", "Rate", "Taxable", "Tax Amt", "Total");
        var serial = 1;
        foreach (var line in draft.Lines)
        {
            var row = table.AddRow();
            AddCellParagraph(row.Cells[0], $"{serial++}", 8);
            AddCellParagraph(row.Cells[1], line.ItemName, 8);
            AddCellParagraph(row.Cells[2], line.HsnOrSac, 8);
            AlignRight(row.Cells[3], $"{line.Qty:0.##}", 8);
            AlignRight(row.Cells[4], line.TaxPercent > 0 ? $"{line.TaxPercent:0.##}%" : "-", 8);
            AlignRight(row.Cells[5], FormatCurrency(line.Price), 8);
            AlignRight(row.Cells[6], FormatCurrency(line.TaxableAmount), 8);
            AlignRight(row.Cells[7], FormatCurrency(line.TaxAmount), 8);
            AlignRight(row.Cells[8], FormatCurrency(line.Amount), 8);
        }

        StyleTable(table);
    }

    /// <summary>
    /// Non-GST totals. A tax-hiding layout gets a single Total row holding GrandTotal and returns
    /// early, so no sub-total, tax or discount rows appear. Other layouts show Sub Total, an
    /// optional Discount, one tax row, optional CESS and Handling rows, and then Grand Total.
    /// </summary>
    private static void AddNonGstTotals(Section section, BillReceiptDraft draft, BillPrintLayout layout)
    {
        AddSpacer(section, 8);
        var table = CreateTotalsTable(section);

        if (layout.HideTax)
        {
            AddTotalRow(table, "Total", FormatCurrency(draft.GrandTotal));
            StyleTable(table);
            return;
        }

        AddTotalRow(table, "Sub Total", FormatCurrency(draft.SubTotal));
        if (draft.DiscountTotal > 0)
        {
            AddTotalRow(table, "Discount", $"- {FormatCurrency(draft.DiscountTotal)}");
        }

        // Only one tax row is printed. In a VAT layout with a positive VatTotal it is labelled
        // VAT. Otherwise a positive TaxTotal is shown as Tax, and this includes a VAT layout whose
        // VatTotal is zero.
        if (layout.IsVat && draft.VatTotal > 0)
        {
            AddTotalRow(table, "VAT", FormatCurrency(draft.VatTotal));
        }
        else if (draft.TaxTotal > 0)
        {
            AddTotalRow(table, "Tax", FormatCurrency(draft.TaxTotal));
        }

        if (draft.CessTotal > 0)
        {
            AddTotalRow(table, "CESS", FormatCurrency(draft.CessTotal));
        }

        if (draft.HandlingCharges > 0)
        {
            AddTotalRow(table, "Handling", FormatCurrency(draft.HandlingCharges));
        }

        var grand = table.AddRow();
        AddCellParagraph(grand.Cells[0], "Grand Total", 9).Format.Font.Bold = true;
        var grandValue = AddCellParagraph(grand.Cells[1], FormatCurrency(draft.GrandTotal), 9);
        grandValue.Format.Font.Bold = true;
        grandValue.Format.Alignment = ParagraphAlignment.Right;

        // Basic (non-detailed) VAT layouts add a bold BILL AMOUNT row. It repeats GrandTotal and
        // does not compute a separate figure.
        if (layout.IsVat && !layout.IsVatDetailed)
        {
            var billRow = table.AddRow();
            AddCellParagraph(billRow.Cells[0], "BILL AMOUNT", 9).Format.Font.Bold = true;
            var amount = AddCellParagraph(billRow.Cells[1], FormatCurrency(draft.GrandTotal), 9);
            amount.Format.Font.Bold = true;
            amount.Format.Alignment = ParagraphAlignment.Right;
        }

        StyleTable(table);
    }

    /// <summary>
    /// Shorthand for a right-aligned cell paragraph. It defaults to 9 point, while the detailed VAT
    /// table passes 8.
    /// </summary>
    private static void AlignRight(Cell cell, string text, double fontSize = 9)
    {
        var paragraph = AddCellParagraph(cell, text, fontSize);
        paragraph.Format.Alignment = ParagraphAlignment.Right;
    }
}
