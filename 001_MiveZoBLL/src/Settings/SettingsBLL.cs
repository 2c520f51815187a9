/*
 * Reads and writes application settings kept in two places: keys in the POS INI file, and
 * single-row database tables that include an XML print-settings document in a POS defaults row.
 * Load layers INI values and built-in defaults first, then the XML print settings, then database
 * columns, and most empty columns fall back to the value already set. Save writes the database
 * first and touches the INI file only after both database steps succeed. The class also lists,
 * counts, adds and deletes stock types, and loads state names filtered by bill format. Values are
 * embedded into SQL text with SqlQuote, which doubles single quotes.
 */
using MiveZo.BLL.Utils;
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using MiveZo.DS;
using MiveZo.DS.Entities;

namespace MiveZo.BLL.Settings;

public sealed class SettingsBLL : BLLBase
{
    /// <summary>
    /// Used when loading a blank Country column, when saving a blank Country, and when seeding the
    /// general settings row.
    /// </summary>
    public const string DefaultCountry = "India";

    /// <summary>Built-in default when a payment method list is empty.</summary>
    public const string DefaultPaymentMethod = "Cash";

    /// <summary>Splits the comma-separated payment method list from settings (trimmed; defaults to Cash).</summary>
    public static IReadOnlyList<string> ParsePaymentMethods(string? paymentMethodsCsv)
    {
        if (string.IsNullOrWhiteSpace(paymentMethodsCsv))
            return new[] { DefaultPaymentMethod };

        // Entries are trimmed, blanks are dropped, and case-insensitive duplicates are removed
        // keeping the first spelling: "Cash, card,,CASH , UPI" gives Cash, card, UPI.
        List<string> parsed = paymentMethodsCsv
            .Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
            .Where(method => !string.IsNullOrWhiteSpace(method))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        // Input made only of separators, such as ",,", leaves an empty list and falls back to the
        // default.
        return parsed.Count > 0 ? parsed : new[] { DefaultPaymentMethod };
    }

    public AppSettings Load(string posIniPath)
    {
        // Missing keys leave the out variables null; the second section is read only for
        // EnablePurchaseTax.
        IReadOnlyDictionary<string, string> ini = PosIniReader.ReadSection(posIniPath);
        IReadOnlyDictionary<string, string> maintenanceIni =
            PosIniReader.ReadNamedSection(posIniPath, "SMPOSSCREEN");

        ini.TryGetValue("Default Bill Format", out string? billFormat);
        ini.TryGetValue("Default General Bill Format", out string? generalBillFormat);
        ini.TryGetValue("Default VAT Bill Format", out string? vatBillFormat);
        ini.TryGetValue("Default Counter", out string? counter);
        ini.TryGetValue("Invoice Prefix", out string? invoicePrefix);
        ini.TryGetValue("Quotation Prefix", out string? quotationPrefix);
        ini.TryGetValue("Purchase Prefix", out string? purchasePrefix);
        ini.TryGetValue("Service Invoice Prefix", out string? serviceInvoicePrefix);

        // Prefixes are trimmed and become empty when absent. The three flags default to true, true
        // and false when their keys are missing or blank.
        var result = new AppSettings
        {
            BillTaxMode = BillTaxModeExtensions.Parse(billFormat),
            GeneralBillFormat = GeneralBillFormatOptions.Normalize(OrDefault(generalBillFormat, "TOTAL")),
            VatBillFormat = OrDefault(vatBillFormat, "RETAILERS"),
            DefaultCounter = OrDefault(counter, "Counter1"),
            InvoicePrefix = invoicePrefix?.Trim() ?? "",
            QuotationPrefix = quotationPrefix?.Trim() ?? "",
            PurchasePrefix = purchasePrefix?.Trim() ?? "",
            ServiceInvoicePrefix = serviceInvoicePrefix?.Trim() ?? "",
            IncludeCustomerDetails = ReadIniBool(ini, "Include Customer Details", defaultValue: true),
            AllowDiscount = ReadIniBool(ini, "Allow Discount", defaultValue: true),
            AllowHandlingCharge = ReadIniBool(ini, "Allow Handling Charge", defaultValue: false)
        };

        // Print settings from the XML document are applied after the INI layer, so the database
        // block below can still replace any property it also assigns.
        result = ApplyPosPrintSettingsFromDatabase(result);
        // Purchase tax defaults to on for every mode except General, and only when SMPOSSCREEN
        // has no usable value.
        bool defaultPurchaseTax = result.BillTaxMode != BillTaxMode.General;
        result = result with
        {
            EnablePurchaseTax = ReadIniBool(maintenanceIni, "EnablePurchaseTax", defaultPurchaseTax)
        };

        // Every query in the with-expression runs before result is reassigned. One throwing query
        // therefore discards all database values and skips the counter lookup, while the INI and
        // XML layers stay.
        try
        {
            // Reserved1 is read once and parsed twice, for Gstin and for ShopUpiVpa.
            string? reserved1 = ReadSingleString(
                "SELECT Reserved1 FROM SM_POS_GENERAL_SETTINGS_TB LIMIT 1");

            // ReadSingleString returns null for blank values, so fields using ?? result.X keep the
            // earlier value. When their columns are empty, ShopLogoData, Gstin, TinNo, CstNo and
            // SsiNo become empty, OpeningBalance becomes 0 and BypassLogin becomes false.
            result = result with
            {
                ShopName = ReadSingleString(
                    "SELECT StudioName FROM SM_SETTINGS_TB LIMIT 1") ?? result.ShopName,
                ShopCity = ReadSingleString(
                    "SELECT CityOfStudio FROM SM_SETTINGS_TB LIMIT 1") ?? result.ShopCity,
                ShopAddress = ReadSingleString(
                    "SELECT StudioAddress FROM SM_SETTINGS_TB LIMIT 1") ?? result.ShopAddress,
                ShopEmail = ReadSingleString(
                    "SELECT StudioEmail FROM SM_SETTINGS_TB LIMIT 1") ?? result.ShopEmail,
                ShopPhone = ReadSingleString(
                    "SELECT StudioPhoneNo FROM SM_SETTINGS_TB LIMIT 1") ?? result.ShopPhone,
                ShopLogoData = ReadSingleString(
                    "SELECT PictureDirectory FROM SM_SETTINGS_TB LIMIT 1") ?? "",
                OpeningBalance = ReadDoubleColumn(
                    "SELECT CurrentBalance FROM SM_SETTINGS_TB LIMIT 1"),
                CurrencySymbol = ReadSingleString(
                    "SELECT CurrencySymbol FROM SM_SETTINGS_TB LIMIT 1") ?? result.CurrencySymbol,
                DateFormat = OrDefault(
                    ReadSingleString("SELECT CurrentDateFormat FROM SM_SETTINGS_TB LIMIT 1"),
                    result.DateFormat),
                PaymentMethods = ReadSingleString(
                    "SELECT PaymentMethod FROM SM_SETTINGS_TB LIMIT 1") ?? result.PaymentMethods,
                BypassLogin = ReadBoolColumn(
                    "SELECT ByPassLogin FROM SM_DEFAULT_SETTINGS_TB LIMIT 1"),
                ReceiptFooterText = OrDefault(
                    ReadSingleString("SELECT ReceiptFooterText FROM SM_DEFAULT_SETTINGS_TB LIMIT 1"),
                    result.ReceiptFooterText),
                TopListingNumber = ReadTopListingNumber(),
                Gstin = ShopAdditionalSettingsHelper.ReadGstin(reserved1) ?? "",
                ShopUpiVpa = ShopAdditionalSettingsHelper.Read(reserved1).ShopUpiVpa,
                TinNo = ReadSingleString(
                    "SELECT TinNo FROM SM_POS_GENERAL_SETTINGS_TB LIMIT 1") ?? "",
                CstNo = ReadSingleString(
                    "SELECT CSTNo FROM SM_POS_GENERAL_SETTINGS_TB LIMIT 1") ?? "",
                SsiNo = ReadSingleString(
                    "SELECT SSINo FROM SM_POS_GENERAL_SETTINGS_TB LIMIT 1") ?? "",
                Country = OrDefault(
                    ReadSingleString("SELECT Country FROM SM_POS_GENERAL_SETTINGS_TB LIMIT 1"),
                    DefaultCountry),
                State = OrDefault(
                    ReadSingleString("SELECT State FROM SM_POS_GENERAL_SETTINGS_TB LIMIT 1"),
                    "Kerala"),
                Website = ReadSingleString(
                    "SELECT Website FROM SM_POS_GENERAL_SETTINGS_TB LIMIT 1") ?? result.Website,
                MainCurrencyWord = OrDefault(
                    ReadSingleString("SELECT Rs FROM SM_POS_GENERAL_SETTINGS_TB LIMIT 1"),
                    result.MainCurrencyWord),
                SubCurrencyWord = OrDefault(
                    ReadSingleString("SELECT Ps FROM SM_POS_GENERAL_SETTINGS_TB LIMIT 1"),
                    result.SubCurrencyWord)
            };

            // The counter name with the lowest id replaces the INI Default Counter whenever the
            // table yields a non-blank name, so the INI value survives only when it does not.
            string? firstCounter = ReadSingleString(
                "SELECT CounterName FROM SM_POS_COUNTER_TB ORDER BY CounterId LIMIT 1");
            if (!string.IsNullOrWhiteSpace(firstCounter))
                result = result with { DefaultCounter = firstCounter };
        }
        catch
        {
            // Keep INI defaults if a table is missing.
        }

        return result;
    }

    /// <summary>
    /// Returns the names in the same order as LoadStockTypeDetails and passes its error message
    /// through.
    /// </summary>
    public IReadOnlyList<string> LoadStockTypes(out string? errorMessage)
    {
        return LoadStockTypeDetails(out errorMessage).Select(i => i.Name).ToList();
    }

    public IReadOnlyList<StockTypeInfo> LoadStockTypeDetails(out string? errorMessage)
    {
        errorMessage = null;

        try
        {
            // Blank type names are filtered in SQL and sorted case-insensitively; the trim below
            // is a second guard.
            DataSet results = m_objDatabaseUtils.GetRecords(
                "Result",
                "SELECT StockTypeId, StockType, Description\r\n" +
                "FROM SM_STOCK_TYPE_TB\r\n" +
                "WHERE StockType IS NOT NULL AND TRIM(StockType) <> ''\r\n" +
                "ORDER BY StockType COLLATE NOCASE");

            // No result table returns an empty list with errorMessage left null. Only an exception
            // sets a message, which lets callers tell a failure from an empty table.
            if (results.Tables.Count == 0)
                return Array.Empty<StockTypeInfo>();

            var list = new List<StockTypeInfo>();
            foreach (DataRow row in results.Tables[0].Rows)
            {
                string? name = Convert.ToString(row["StockType"])?.Trim();
                if (string.IsNullOrEmpty(name))
                    continue;

                // Null id or description columns become empty strings rather than causing the row
                // to be skipped.
                string id = Convert.ToString(row["StockTypeId"])?.Trim() ?? "";
                string description = Convert.ToString(row["Description"])?.Trim() ?? "";
                list.Add(new StockTypeInfo(id, name, description));
            }

            return list;
        }
        catch (Exception ex)
        {
            errorMessage = ex.Message;
            return Array.Empty<StockTypeInfo>();
        }
    }

    public int CountStockItemsForType(string stockTypeId)
    {
        // A blank id returns 0 without querying, and a non-numeric result also gives 0. Exceptions
        // from the query propagate to the caller.
        if (string.IsNullOrWhiteSpace(stockTypeId))
            return 0;

        string? result = ReadSingleString(
            $"SELECT COUNT(*) FROM SM_STOCK_TB WHERE StockTypeId = {SqlQuote(stockTypeId.Trim())}");
        return int.TryParse(result, out int count) ? count : 0;
    }

    public bool AddStockType(string name, out string? errorMessage)
    {
        errorMessage = null;
        // Trim runs before the try, so name must not be null.
        name = name.Trim();

        if (string.IsNullOrEmpty(name))
        {
            errorMessage = "Enter a stock type name.";
            return false;
        }

        try
        {
            // The comparison ignores case. The load's error is discarded, and a failed load gives
            // an empty list, so no duplicate is found.
            IReadOnlyList<StockTypeInfo> existing = LoadStockTypeDetails(out _);
            if (existing.Any(i => i.Name.Equals(name, StringComparison.OrdinalIgnoreCase)))
            {
                errorMessage = "This stock type already exists.";
                return false;
            }

            string id = GenerateNextStockTypeId();
            // The name is stored as both StockType and Description.
            string sql =
                $"INSERT INTO SM_STOCK_TYPE_TB (StockTypeId, StockType, Description)\r\n" +
                $"VALUES ({SqlQuote(id)}, {SqlQuote(name)}, {SqlQuote(name)})";

            // A false return takes the database utility's error text, with a fixed message when
            // that text is blank.
            if (!m_objDatabaseUtils.ExceuteQuery(sql))
            {
                errorMessage = m_objDatabaseUtils.GetErrorMessage();
                if (string.IsNullOrWhiteSpace(errorMessage))
                    errorMessage = "Failed to add stock type.";
                return false;
            }

            return true;
        }
        catch (Exception ex)
        {
            errorMessage = ex.Message;
            return false;
        }
    }

    public bool DeleteStockType(string stockTypeId, bool deleteStockItems, out string? errorMessage)
    {
        errorMessage = null;
        // Same null precondition as AddStockType: Trim runs before the try.
        stockTypeId = stockTypeId.Trim();

        if (string.IsNullOrEmpty(stockTypeId))
        {
            errorMessage = "Select a stock type to delete.";
            return false;
        }

        try
        {
            // With items present and deleteStockItems false, the method returns before any delete
            // runs.
            int itemCount = CountStockItemsForType(stockTypeId);
            if (itemCount > 0 && !deleteStockItems)
            {
                errorMessage = $"Cannot delete — {itemCount} stock item(s) use this type.";
                return false;
            }

            // Items go before the type, each with its tax and detail rows (as a product delete
            // does); if the type delete then fails, the items are already gone, since the
            // statements do not share a transaction.
            if (itemCount > 0)
            {
                // Tax and detail rows are deleted before SM_STOCK_TB because this subquery reads
                // SM_STOCK_TB. Deleting the stock rows first would leave the subquery empty and
                // those rows behind.
                string itemsOfType = "(SELECT ItemId FROM SM_STOCK_TB WHERE StockTypeId = " + SqlQuote(stockTypeId) + ")";
                foreach (string deleteItemsSql in new[] {
                    "DELETE FROM SM_POS_TAX_TB WHERE ItemId IN " + itemsOfType,
                    "DELETE FROM SM_POS_STOCK_DETAILS_TB WHERE ItemId IN " + itemsOfType,
                    "DELETE FROM SM_STOCK_TB WHERE StockTypeId = " + SqlQuote(stockTypeId) })
                if (!m_objDatabaseUtils.ExceuteQuery(deleteItemsSql))
                {
                    // The loop stops at the first failing statement; statements that already ran
                    // are not undone.
                    errorMessage = m_objDatabaseUtils.GetErrorMessage();
                    if (string.IsNullOrWhiteSpace(errorMessage))
                        errorMessage = "Failed to delete stock items for this type.";
                    return false;
                }
            }

            string deleteTypeSql =
                "DELETE FROM SM_STOCK_TYPE_TB WHERE StockTypeId = " + SqlQuote(stockTypeId);
            if (!m_objDatabaseUtils.ExceuteQuery(deleteTypeSql))
            {
                errorMessage = m_objDatabaseUtils.GetErrorMessage();
                if (string.IsNullOrWhiteSpace(errorMessage))
                    errorMessage = "Failed to delete stock type.";
                return false;
            }

            return true;
        }
        catch (Exception ex)
        {
            errorMessage = ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Starts at the row count plus one and probes upward until no row has that id: with ids 1, 2
    /// and 4 the count is 3, 4 is taken, so 5 is returned. An unparsable count starts the probe at
    /// 1, and query exceptions reach the catch in AddStockType.
    /// </summary>
    private string GenerateNextStockTypeId()
    {
        int count = int.TryParse(
            ReadSingleString("SELECT COUNT(*) FROM SM_STOCK_TYPE_TB"),
            out int rowCount)
            ? rowCount
            : 0;

        int candidate = count;
        for (;;)
        {
            candidate++;
            string id = candidate.ToString();
            string? existing = ReadSingleString(
                $"SELECT StockTypeId FROM SM_STOCK_TYPE_TB WHERE StockTypeId = {SqlQuote(id)}");
            if (string.IsNullOrWhiteSpace(existing))
                return id;
        }
    }

    /// <summary>
    /// Loads distinct non-empty STATENAME values from <c>SM_POS_STATE_INFO_TB</c> for the current bill format.
    /// </summary>
    public IReadOnlyList<string> LoadStates(BillTaxMode billTaxMode, out string? errorMessage)
    {
        errorMessage = null;

        try
        {
            // The bill mode's INI text, trimmed and uppercased, is matched against Reserved1, also
            // trimmed and uppercased, with NULL treated as empty.
            string reserved1 = BillTaxModeExtensions.ToWindowsValue(billTaxMode).Trim().ToUpperInvariant();
            string sql =
                "SELECT DISTINCT StateName\r\n" +
                "FROM SM_POS_STATE_INFO_TB\r\n" +
                $"WHERE UPPER(TRIM(COALESCE(Reserved1, ''))) = '{reserved1.Replace("'", "''")}'\r\n" +
                "  AND StateName IS NOT NULL AND TRIM(StateName) <> ''\r\n" +
                "ORDER BY StateName COLLATE NOCASE";

            List<string> filtered = ReadColumnList(sql);
            if (filtered.Count > 0)
                return filtered;

            // Fallback order: rows tagged for the mode, then, for Gst only, rows tagged VAT, then
            // every named state regardless of tag.
            if (billTaxMode == BillTaxMode.Gst)
            {
                sql =
                    "SELECT DISTINCT StateName\r\n" +
                    "FROM SM_POS_STATE_INFO_TB\r\n" +
                    "WHERE UPPER(TRIM(COALESCE(Reserved1, ''))) = 'VAT'\r\n" +
                    "  AND StateName IS NOT NULL AND TRIM(StateName) <> ''\r\n" +
                    "ORDER BY StateName COLLATE NOCASE";

                filtered = ReadColumnList(sql);
                if (filtered.Count > 0)
                    return filtered;
            }

            sql =
                "SELECT DISTINCT StateName\r\n" +
                "FROM SM_POS_STATE_INFO_TB\r\n" +
                "WHERE StateName IS NOT NULL AND TRIM(StateName) <> ''\r\n" +
                "ORDER BY StateName COLLATE NOCASE";

            // This last query may return an empty list with errorMessage still null.
            return ReadColumnList(sql);
        }
        catch (Exception ex)
        {
            errorMessage = ex.Message;
            return Array.Empty<string>();
        }
    }

    public bool Save(AppSettings settings, string posIniPath, out string? errorMessage)
    {
        // The two database steps do not share a transaction, so a failure in the print-settings
        // step leaves the first step's updates in place. The INI file is written only after both
        // succeed.
        if (!SaveDatabaseSettings(settings))
        {
            errorMessage = m_objDatabaseUtils.GetErrorMessage();
            if (string.IsNullOrWhiteSpace(errorMessage))
                errorMessage = "Database update failed.";
            return false;
        }

        if (!SavePosPrintSettingsToDatabase(settings))
        {
            errorMessage = m_objDatabaseUtils.GetErrorMessage();
            if (string.IsNullOrWhiteSpace(errorMessage))
                errorMessage = "Failed to save POS print settings.";
            return false;
        }

        // The INI writes are not inside a try, so file errors propagate to the caller after the
        // database has already been updated.
        PosIniWriter.WriteSectionValues(posIniPath, new Dictionary<string, string>
        {
            ["Default Bill Format"] = BillTaxModeExtensions.ToWindowsValue(settings.BillTaxMode),
            ["Default General Bill Format"] =
                GeneralBillFormatOptions.Normalize(settings.GeneralBillFormat),
            ["Default VAT Bill Format"] = settings.VatBillFormat,
            ["Default Counter"] = settings.DefaultCounter,
            ["Include Customer Details"] = settings.IncludeCustomerDetails ? "TRUE" : "FALSE",
            ["Allow Discount"] = settings.AllowDiscount ? "TRUE" : "FALSE",
            ["Allow Handling Charge"] = settings.AllowHandlingCharge ? "TRUE" : "FALSE"
        });

        // Written in lowercase, unlike the uppercase flags above; ReadIniBool accepts both cases.
        PosIniWriter.WriteNamedSectionValues(posIniPath, "SMPOSSCREEN", new Dictionary<string, string>
        {
            ["EnablePurchaseTax"] = settings.EnablePurchaseTax ? "true" : "false"
        });

        errorMessage = null;
        return true;
    }

    private bool SaveDatabaseSettings(AppSettings settings)
    {
        // A blank country is replaced by DefaultCountry; other values are stored as given.
        string country = string.IsNullOrWhiteSpace(settings.Country)
            ? DefaultCountry
            : settings.Country.Trim();

        string? reserved1 = ReadSingleString(
            "SELECT Reserved1 FROM SM_POS_GENERAL_SETTINGS_TB LIMIT 1");
        // Read-modify-write: only Gstin and ShopUpiVpa change, and the other properties of the
        // parsed record are serialized back unchanged.
        var shopSettings = ShopAdditionalSettingsHelper.Read(reserved1);
        shopSettings = shopSettings with
        {
            Gstin = settings.Gstin,
            ShopUpiVpa = settings.ShopUpiVpa
        };
        string reserved1Value = ShopAdditionalSettingsHelper.Serialize(shopSettings);

        // This UPDATE and the two later ones have no WHERE clause, so each changes every row of
        // its table. Invariant culture keeps '.' as the decimal separator in CurrentBalance
        // whatever the machine locale, so 1234.5 is written as 1234.5.
        string sql =
            $"UPDATE SM_SETTINGS_TB SET\r\n" +
            $"  StudioName = {SqlQuote(settings.ShopName)},\r\n" +
            $"  CityOfStudio = {SqlQuote(settings.ShopCity)},\r\n" +
            $"  StudioAddress = {SqlQuote(settings.ShopAddress)},\r\n" +
            $"  StudioEmail = {SqlQuote(settings.ShopEmail)},\r\n" +
            $"  StudioPhoneNo = {SqlQuote(settings.ShopPhone)},\r\n" +
            $"  PictureDirectory = {SqlQuote(settings.ShopLogoData)},\r\n" +
            $"  CurrentBalance = {settings.OpeningBalance.ToString(CultureInfo.InvariantCulture)},\r\n" +
            $"  CurrencySymbol = {SqlQuote(settings.CurrencySymbol)},\r\n" +
            $"  CurrentDateFormat = {SqlQuote(settings.DateFormat)},\r\n" +
            $"  PaymentMethod = {SqlQuote(settings.PaymentMethods)}";

        if (!m_objDatabaseUtils.ExceuteQuery(sql))
            return false;

        // The default and general settings rows are created when their tables are empty, so the
        // following UPDATEs have a row to change; SM_SETTINGS_TB gets no such seeding.
        if (!EnsureDefaultSettingsRow())
            return false;

        // TopListingNumber is normalized before storing, as it is when loaded.
        sql =
            $"UPDATE SM_DEFAULT_SETTINGS_TB SET\r\n" +
            $"  ByPassLogin = {(settings.BypassLogin ? 1 : 0)},\r\n" +
            $"  ReceiptFooterText = {SqlQuote(settings.ReceiptFooterText)},\r\n" +
            $"  TopListingNumber = {SettingsListLimits.NormalizeTopListingNumber(settings.TopListingNumber)}";

        if (!m_objDatabaseUtils.ExceuteQuery(sql))
            return false;

        if (!EnsurePosGeneralSettingsRow())
            return false;

        sql =
            $"UPDATE SM_POS_GENERAL_SETTINGS_TB SET\r\n" +
            $"  TinNo = {SqlQuote(settings.TinNo)},\r\n" +
            $"  CSTNo = {SqlQuote(settings.CstNo)},\r\n" +
            $"  SSINo = {SqlQuote(settings.SsiNo)},\r\n" +
            $"  Country = {SqlQuote(country)},\r\n" +
            $"  State = {SqlQuote(settings.State)},\r\n" +
            $"  Website = {SqlQuote(settings.Website)},\r\n" +
            $"  Rs = {SqlQuote(settings.MainCurrencyWord)},\r\n" +
            $"  Ps = {SqlQuote(settings.SubCurrencyWord)},\r\n" +
            $"  Reserved1 = {SqlQuote(reserved1Value)}";

        return m_objDatabaseUtils.ExceuteQuery(sql);
    }

    private AppSettings ApplyPosPrintSettingsFromDatabase(AppSettings settings)
    {
        try
        {
            string? reserved2 = ReadPosDefaultSettingsXml();
            // A missing or empty document, or any exception while parsing or applying it, returns
            // the settings unchanged.
            if (!CPOSPrintSettingsXml.HasDocument(reserved2))
                return settings;

            CPOSPrintSettings posSettings = CPOSPrintSettingsXml.Deserialize(reserved2);
            return CPOSPrintSettingsXml.ApplyToAppSettings(posSettings, settings);
        }
        catch
        {
            return settings;
        }
    }

    private string? ReadPosDefaultSettingsXml()
    {
        return ReadSingleString(
            "SELECT Reserved2 FROM SM_POS_DEFAULT_SETTINGS_TB LIMIT 1");
    }

    private bool SavePosPrintSettingsToDatabase(AppSettings settings)
    {
        // Unlike the load path, the stored document is deserialized even when absent, and
        // exceptions here are not caught, so they propagate through Save.
        string? reserved2 = ReadPosDefaultSettingsXml();
        CPOSPrintSettings posSettings = CPOSPrintSettingsXml.Deserialize(reserved2);
        posSettings = CPOSPrintSettingsXml.MergeFromAppSettings(settings, posSettings);
        // The stored text is passed back to Serialize along with the merged settings.
        string xmlValue = CPOSPrintSettingsXml.Serialize(posSettings, reserved2);

        // COUNT is compared as text: exactly "0" inserts a new row, and any other result,
        // including null, updates every row.
        string? count = ReadSingleString("SELECT COUNT(*) FROM SM_POS_DEFAULT_SETTINGS_TB");
        string sql =
            count == "0"
                ? "INSERT INTO SM_POS_DEFAULT_SETTINGS_TB (Reserved2) VALUES (" + SqlQuote(xmlValue) + ")"
                : "UPDATE SM_POS_DEFAULT_SETTINGS_TB SET Reserved2 = " + SqlQuote(xmlValue);

        return m_objDatabaseUtils.ExceuteQuery(sql);
    }

    private bool EnsureDefaultSettingsRow()
    {
        // A fresh row is seeded with ByPassLogin 1, a fixed footer and a listing limit of 15.
        // Nothing changes when a row exists or when the count cannot be read.
        string? count = ReadSingleString("SELECT COUNT(*) FROM SM_DEFAULT_SETTINGS_TB");
        if (count == "0")
        {
            return m_objDatabaseUtils.ExceuteQuery(
                "INSERT INTO SM_DEFAULT_SETTINGS_TB (ByPassLogin, ReceiptFooterText, TopListingNumber) " +
                $"VALUES (1, 'Have a nice day', {15})");
        }

        return true;
    }

    private bool EnsurePosGeneralSettingsRow()
    {
        // Seeds the currency words, DefaultCountry and a fixed state when the table is empty.
        string? count = ReadSingleString("SELECT COUNT(*) FROM SM_POS_GENERAL_SETTINGS_TB");
        if (count == "0")
        {
            return m_objDatabaseUtils.ExceuteQuery(
                "INSERT INTO SM_POS_GENERAL_SETTINGS_TB (Rs, Ps, Country, State) " +
                "VALUES ('Rupees', 'Paise', " + SqlQuote(DefaultCountry) + ", 'Kerala')");
        }

        return true;
    }

    private int ReadTopListingNumber()
    {
        string? value = ReadSingleString(
            "SELECT TopListingNumber FROM SM_DEFAULT_SETTINGS_TB LIMIT 1");
        // A missing or non-integer value gives 15; a parsed value goes through the same
        // normalization used on save.
        return int.TryParse(value, out int limit)
            ? SettingsListLimits.NormalizeTopListingNumber(limit)
            : 15;
    }

    private List<string> ReadColumnList(string sql)
    {
        // Only the first column is read. DBNull values and values that trim to empty are skipped,
        // and the rest are trimmed.
        DataSet results = m_objDatabaseUtils.GetRecords("Result", sql);
        if (results.Tables.Count == 0)
            return new List<string>();

        var list = new List<string>();
        foreach (DataRow row in results.Tables[0].Rows)
        {
            if (row[0] == DBNull.Value)
                continue;
            string? value = Convert.ToString(row[0])?.Trim();
            if (!string.IsNullOrEmpty(value))
                list.Add(value);
        }

        return list;
    }

    /// <summary>
    /// Returns the first column of the first row, trimmed, or null when there is no table, no row,
    /// a database null, or text that trims to empty. This is what lets callers use ?? and OrDefault
    /// for blank columns.
    /// </summary>
    private string? ReadSingleString(string sql)
    {
        DataSet results = m_objDatabaseUtils.GetRecords("Result", sql);
        if (results.Tables.Count == 0 || results.Tables[0].Rows.Count == 0)
            return null;

        object? value = results.Tables[0].Rows[0][0];
        if (value == DBNull.Value || value is null)
            return null;

        string? text = Convert.ToString(value)?.Trim();
        return string.IsNullOrEmpty(text) ? null : text;
    }

    private bool ReadBoolColumn(string sql)
    {
        string? value = ReadSingleString(sql);
        // Only "1", or "true" in any case, counts as true; null and every other value, such as
        // "yes", give false.
        return value == "1" || string.Equals(value, "true", StringComparison.OrdinalIgnoreCase);
    }

    private double ReadDoubleColumn(string sql)
    {
        // NumberStyles.Any with invariant culture accepts forms such as "1,234.50", read as
        // 1234.5; null or unparsable text gives 0.
        return double.TryParse(
            ReadSingleString(sql),
            NumberStyles.Any,
            CultureInfo.InvariantCulture,
            out double value)
            ? value
            : 0;
    }

    private static bool ReadIniBool(
        IReadOnlyDictionary<string, string> ini,
        string key,
        bool defaultValue)
    {
        // Missing or blank keys give the default, but a present value other than TRUE or yes in
        // any case, or 1, gives false. So "on" or "no" turns the flag off even where the default
        // is true.
        if (!ini.TryGetValue(key, out string? value) || string.IsNullOrWhiteSpace(value))
            return defaultValue;

        value = value.Trim();
        return value.Equals("TRUE", StringComparison.OrdinalIgnoreCase)
            || value == "1"
            || value.Equals("yes", StringComparison.OrdinalIgnoreCase);
    }

    private static string OrDefault(string? value, string fallback)
    {
        // Null or blank gives the fallback; other values are trimmed.
        return string.IsNullOrWhiteSpace(value) ? fallback : value.Trim();
    }

    private static string SqlQuote(string? value)
    {
        // Wraps the value in single quotes and doubles embedded ones, so it's becomes 'it''s';
        // null becomes ''.
        return "'" + (value ?? "").Replace("'", "''") + "'";
    }
}
