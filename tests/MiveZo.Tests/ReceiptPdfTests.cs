/*
 * Builds a detailed GST receipt report from a one-line sale snapshot and renders it to PDF bytes.
 * The builder's ReportDocument is checked for its text, and the generator's output is checked for
 * its bytes.
 */
using System.Text;
using MiveZo.BLL.Billing;
using MiveZo.BLL.Reports;
using MiveZo.DS;
using MiveZo.DS.Entities;
using Xunit;

namespace MiveZo.Tests;

public class ReceiptPdfTests
{
    [Fact]
    public void GstReceiptBuildsIntoAPdfWithItsLinesAndSplitTax()
    {
        // The receipt PDF fonts are set up before anything is rendered, so Generate below has
        // fonts to draw with.
        ReceiptPdfFontResolver.EnsureInitialized();
        var snapshot = new PosReceiptSnapshot
        {
            DocumentNo = "INV-7",
            DocumentDate = "13/12/2026",
            CustomerName = "Asha",
            CustomerState = "Kerala",
            ReceiptType = PosReceiptTypeExtensions.DetailedLabel,
            GrossAmount = 200,
            NetAmount = 200,
            TaxAmount = 36,
            CgstAmount = 18,
            SgstAmount = 18,
            GrandTotal = 236,
            Lines = new[]
            {
                new PosReceiptLineSnapshot { ItemId = "1", ItemName = "Basmati Rice", Unit = "Kg", Price = 100, Quantity = 2, TotalPrice = 200, TaxRate = 18, TotalTax = 36 }
            }
        };
        var settings = new AppSettings { ShopName = "Corner Store", State = "Kerala" };

        // The shop and the snapshot are both in Kerala, so the tax should come out split into CGST
        // and SGST rather than shown as IGST.
        ReportDocument document = PosReceiptReportBuilder.Build(snapshot, settings, BillTaxMode.Gst, null, "Bill No", PosReceiptType.Detailed);
        byte[] pdf = ReportPdfGenerator.Generate(document);

        // Gathers table headers, row details, cells and label/value lines into one string, so a
        // single Contains check can find text wherever the builder placed it.
        string text = string.Join("\n", document.Tables.SelectMany(t => t.Headers.Concat(t.RowDetails).Concat(t.Rows.SelectMany(r => r)))
            .Concat(document.Lines.Select(l => l.Label + " " + l.Value)));
        Assert.Contains("Basmati Rice", text);
        Assert.Contains("CGST", text);
        Assert.DoesNotContain("IGST", text);
        // Every PDF file starts with the ASCII bytes %PDF; the size floor below checks that there
        // is content beyond a bare header.
        Assert.StartsWith("%PDF", Encoding.ASCII.GetString(pdf, 0, 4));
        Assert.True(pdf.Length > 1000);
    }
}
