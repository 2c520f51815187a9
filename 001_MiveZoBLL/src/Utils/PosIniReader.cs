/*
 * Reads key=value pairs from one named section of a POS ini file into a dictionary whose keys
 * ignore case. ReadSection and GetValue always use the SMPPOS section, while ReadNamedSection
 * takes any section name. The Key constants name the entries that callers look up. A null, blank
 * or missing path gives an empty dictionary rather than an error, and each call reads the file
 * again.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace MiveZo.BLL.Utils
{
    /// <summary>
    /// Reads sections of the POS ini file, such as [SMPPOS] and [SMPOSSCREEN].
    /// </summary>
    public static class PosIniReader
    {
        public const string SectionName = "SMPPOS";
        public const string ScreenSectionName = "SMPOSSCREEN";

        public const string KeyBillFormat = "Default Bill Format";
        public const string KeyGeneralFormat = "Default General Bill Format";
        public const string KeyVatFormat = "Default VAT Bill Format";
        public const string KeyCounter = "Default Counter";
        public const string KeyInvoicePrefix = "Invoice Prefix";
        public const string KeyQuotationPrefix = "Quotation Prefix";
        public const string KeyPurchasePrefix = "Purchase Prefix";
        public const string KeyServiceInvoicePrefix = "Service Invoice Prefix";
        public const string KeyIncludeCustomerDetails = "Include Customer Details";
        public const string KeyAllowDiscount = "Allow Discount";
        public const string KeyAllowHandlingCharge = "Allow Handling Charge";
        public const string KeyEnablePurchaseTax = "EnablePurchaseTax";

        public static IReadOnlyDictionary<string, string> ReadSection(string? iniFilePath)
        {
            return ReadNamedSection(iniFilePath, SectionName);
        }

        public static IReadOnlyDictionary<string, string> ReadNamedSection(string? iniFilePath, string sectionName)
        {
            // Keys compare without regard to case, so "allow discount" finds the Allow Discount
            // entry.
            var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if(string.IsNullOrWhiteSpace(iniFilePath) || !File.Exists(iniFilePath))
            {
                return result;
            }

            bool inSection = false;
            foreach(string rawLine in File.ReadLines(iniFilePath))
            {
                string line = rawLine.Trim();
                // Only whole lines that start with ; or # are comments. A ; after a value stays
                // part of the value.
                if(line.Length == 0 || line.StartsWith(';') || line.StartsWith('#'))
                {
                    continue;
                }

                // Every header switches the state, so a section that appears twice in the file has
                // both parts merged, with later keys winning.
                if(line.StartsWith('[') && line.EndsWith(']'))
                {
                    string current = line[1..^1].Trim();
                    inSection = string.Equals(current, sectionName, StringComparison.OrdinalIgnoreCase);
                    continue;
                }

                if(!inSection)
                {
                    continue;
                }

                int eqIndex = line.IndexOf('=');
                // Skips lines with no '=' and lines that start with '=', which would give an empty
                // key.
                if(eqIndex <= 0)
                {
                    continue;
                }

                // Splits at the first '=', so "Invoice Prefix = INV=A" gives the key Invoice
                // Prefix and the value INV=A.
                string key = line[..eqIndex].Trim();
                string value = line[(eqIndex + 1)..].Trim();
                result[key] = value;
            }

            return result;
        }

        public static string? GetValue(string? iniFilePath, string key)
        {
            // Returns null when the key is absent, the file is missing or the path is blank. An
            // empty value in the file comes back as an empty string.
            return ReadSection(iniFilePath).TryGetValue(key, out var value) ? value : null;
        }
    }
}
