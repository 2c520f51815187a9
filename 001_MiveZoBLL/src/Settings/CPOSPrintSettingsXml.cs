/*
 * Converts between a CPOSPrintSettings object and an XML payload rooted at CPOSPrintSettings, and
 * copies selected fields between it and AppSettings. Reading and writing both walk one table of
 * element names paired with getter and setter delegates, so each mapped field is handled the same
 * way in both directions. Element names are matched by local name, ignoring case. Serialize edits
 * an existing payload when one is given, and Deserialize falls back to a default object when
 * parsing fails.
 */
using System;
using System.Linq;
using System.Xml.Linq;
using MiveZo.DS;

namespace MiveZo.BLL.Settings;

/// <summary>Reads and writes Windows-compatible CPOSPrintSettings payload.</summary>
public static class CPOSPrintSettingsXml
{
    private const string RootName = "CPOSPrintSettings";

    /// <summary>
    /// Eighteen entries. Adding a field here is enough for Deserialize to read it and Serialize to
    /// write it.
    /// </summary>
    private static readonly (
        string ElementName,
        Func<CPOSPrintSettings, string?> Get,
        Action<CPOSPrintSettings, string> Set)[] MappedElements =
    {
        ("BillFormat", static s => s.BillFormat, static (s, v) => s.BillFormat = v),
        ("GenFormat", static s => s.GenFormat, static (s, v) => s.GenFormat = v),
        ("VatFormat", static s => s.VatFormat, static (s, v) => s.VatFormat = v),
        ("PrinterPort", static s => s.PrinterPort, static (s, v) => s.PrinterPort = v),
        ("NoofCopies", static s => s.NoofCopies, static (s, v) => s.NoofCopies = v),
        ("NoofCopiesHeading", static s => s.NoofCopiesHeading, static (s, v) => s.NoofCopiesHeading = v),
        ("VatField1", static s => s.VatField1, static (s, v) => s.VatField1 = v),
        ("VatField2", static s => s.VatField2, static (s, v) => s.VatField2 = v),
        ("Header2", static s => s.Header2, static (s, v) => s.Header2 = v),
        ("Declaration", static s => s.Declaration, static (s, v) => s.Declaration = v),
        ("OperatorStatus", static s => s.OperatorStatus, static (s, v) => s.OperatorStatus = v),
        ("BankOnRecipt", static s => s.BankOnRecipt, static (s, v) => s.BankOnRecipt = v),
        ("InvoicePrefix", static s => s.InvoicePrefix, static (s, v) => s.InvoicePrefix = v),
        ("ServiceInvoicePrefix", static s => s.ServiceInvoicePrefix, static (s, v) => s.ServiceInvoicePrefix = v),
        ("ItemNoPrefix", static s => s.ItemNoPrefix, static (s, v) => s.ItemNoPrefix = v),
        ("QuotationPrefix", static s => s.QuotationPrefix, static (s, v) => s.QuotationPrefix = v),
        ("PurchasePrefix", static s => s.PurchasePrefix, static (s, v) => s.PurchasePrefix = v),
        ("ShowStateCodeDigit", static s => s.ShowStateCodeDigit, static (s, v) => s.ShowStateCodeDigit = v),
    };

    /// <summary>
    /// Only a case-insensitive substring test, so it does not prove the text is well-formed XML.
    /// Null, empty and whitespace input give false.
    /// </summary>
    public static bool HasDocument(string? xml) =>
        !string.IsNullOrWhiteSpace(xml) &&
        xml.Contains("<CPOSPrintSettings", StringComparison.OrdinalIgnoreCase);

    public static CPOSPrintSettings Deserialize(string? xml)
    {
        var settings = new CPOSPrintSettings();
        if (!HasDocument(xml))
            return settings;

        try
        {
            var root = XDocument.Parse(xml!).Root;
            // A document whose root has any other name is treated like no document and yields
            // defaults.
            if (root is null || !string.Equals(root.Name.LocalName, RootName, StringComparison.OrdinalIgnoreCase))
                return settings;

            foreach (var mapping in MappedElements)
            {
                // A missing element reads as an empty string, so after this loop every mapped
                // property holds a non-null, trimmed value. For example, a payload whose only
                // child is BillFormat " A " gives BillFormat "A" and "" everywhere else.
                var element = ReadElement(root, mapping.ElementName);
                mapping.Set(settings, element);
            }

            return settings;
        }
        catch
        {
            // Any exception, such as one from malformed XML, returns an all-default object instead
            // of propagating.
            return new CPOSPrintSettings();
        }
    }

    public static string Serialize(CPOSPrintSettings settings, string? existingXml = null)
    {
        XElement root;
        if (HasDocument(existingXml))
        {
            try
            {
                // Reusing the parsed root keeps its attributes and any child elements outside the
                // mapping table. A parse failure falls back to an empty root.
                root = XDocument.Parse(existingXml!).Root ?? new XElement(RootName);
            }
            catch
            {
                root = new XElement(RootName);
            }
        }
        else
        {
            root = new XElement(RootName);
        }

        foreach (var (elementName, get, _) in MappedElements)
            SetElement(root, elementName, get(settings));

        var document = new XDocument(root);
        return document.ToString(SaveOptions.DisableFormatting);
    }

    public static CPOSPrintSettings MergeFromAppSettings(AppSettings app, CPOSPrintSettings? existing = null)
    {
        // Fields not assigned below, such as PrinterPort or NoofCopies, keep the values of the
        // existing settings, or defaults when none are passed.
        var merged = existing?.Clone() ?? new CPOSPrintSettings();
        merged.BillFormat = app.BillTaxMode.ToWindowsValue();
        merged.GenFormat = GeneralBillFormatOptions.Normalize(app.GeneralBillFormat);
        merged.VatFormat = app.VatBillFormat;
        merged.InvoicePrefix = app.InvoicePrefix?.Trim() ?? "";
        merged.QuotationPrefix = app.QuotationPrefix?.Trim() ?? "";
        merged.PurchasePrefix = app.PurchasePrefix?.Trim() ?? "";
        merged.ServiceInvoicePrefix = app.ServiceInvoicePrefix?.Trim() ?? "";
        return merged;
    }

    public static AppSettings ApplyToAppSettings(CPOSPrintSettings printSettings, AppSettings settings)
    {
        var updated = ApplyPrefixesOnly(printSettings, settings);
        // Without a bill format, only the prefixes are taken over, and the tax mode and layout
        // fields keep their current values.
        if (string.IsNullOrWhiteSpace(printSettings.BillFormat))
            return updated;

        // Each blank print field falls back to the current app value, and non-blank ones are
        // trimmed. For example, Header2 " Tax Invoice " sets InvoiceHeading to "Tax Invoice",
        // while a Header2 of "  " keeps the current heading.
        return updated with
        {
            BillTaxMode = BillTaxModeExtensions.Parse(printSettings.BillFormat),
            GeneralBillFormat = GeneralBillFormatOptions.Normalize(
                OrDefault(printSettings.GenFormat, settings.GeneralBillFormat)),
            VatBillFormat = OrDefault(printSettings.VatFormat, settings.VatBillFormat),
            InvoiceHeading = OrDefault(printSettings.Header2, settings.InvoiceHeading),
            Declaration = OrDefault(printSettings.Declaration, settings.Declaration),
        };
    }

    /// <summary>Syncs Windows prefix columns without overwriting print-layout preferences.</summary>
    private static AppSettings ApplyPrefixesOnly(CPOSPrintSettings printSettings, AppSettings settings) => settings with
    {
        InvoicePrefix = printSettings.InvoicePrefix ?? "",
        QuotationPrefix = printSettings.QuotationPrefix ?? "",
        PurchasePrefix = printSettings.PurchasePrefix ?? "",
        ServiceInvoicePrefix = printSettings.ServiceInvoicePrefix ?? "",
    };

    /// <summary>
    /// Picks the first child whose local name matches regardless of case or namespace. Its Value
    /// includes the text of any nested elements.
    /// </summary>
    private static string ReadElement(XElement root, string name) =>
        root.Elements().FirstOrDefault(e => string.Equals(e.Name.LocalName, name, StringComparison.OrdinalIgnoreCase))
            ?.Value.Trim() ?? "";

    private static void SetElement(XElement root, string name, string? value)
    {
        var existing = root.Elements().FirstOrDefault(e =>
            string.Equals(e.Name.LocalName, name, StringComparison.OrdinalIgnoreCase));

        // When no element matches, one is appended at the end of the root, and a null value then
        // produces an empty element.
        if (existing is null)
        {
            root.Add(new XElement(name, value));
            return;
        }

        // If names repeat, only the first matching element is updated. A null value clears its
        // text.
        existing.Value = value ?? "";
    }

    /// <summary>
    /// A blank value returns the fallback unchanged and untrimmed; only a supplied value is
    /// trimmed.
    /// </summary>
    private static string OrDefault(string? value, string fallback) =>
        string.IsNullOrWhiteSpace(value) ? fallback : value.Trim();
}
