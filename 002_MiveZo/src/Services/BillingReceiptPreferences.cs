/*
 * Reads and writes three POS receipt options in the app's Preferences store, each under its own
 * fixed key. The receipt type is stored as its label text and turned back into a PosReceiptType
 * through PosReceiptTypeExtensions. The two flags are stored as booleans and default to true when
 * they have never been set.
 */
using MiveZo.DS;
using Microsoft.Maui.Storage;

namespace MiveZo.Services
{
    /// <summary>
    /// Shared POS receipt settings.
    /// </summary>
    public static class BillingReceiptPreferences
    {
        private const string ReceiptTypeKey = "SMPOSSCREEN_ReceiptType";
        private const string DetailedTaxInfoKey = "SMPOSSCREEN_DetailedTaxInfo";
        private const string IncludeCessKey = "SMPOSSCREEN_ApplyCess";

        public static PosReceiptType GetReceiptType()
        {
            // When nothing has been saved, the label "Basic Receipt" is passed to FromLabel, so
            // the effective default depends on how that method maps this label.
            var value = Preferences.Default.Get(ReceiptTypeKey, "Basic Receipt");
            return PosReceiptTypeExtensions.FromLabel(value);
        }

        public static void SetReceiptType(PosReceiptType type)
        {
            Preferences.Default.Set(ReceiptTypeKey, type.ToLabel());
        }

        public static bool GetShowDetailedTaxInfo()
        {
            return Preferences.Default.Get(DetailedTaxInfoKey, true);
        }

        public static void SetShowDetailedTaxInfo(bool value)
        {
            Preferences.Default.Set(DetailedTaxInfoKey, value);
        }

        public static bool GetIncludeCess()
        {
            return Preferences.Default.Get(IncludeCessKey, true);
        }

        public static void SetIncludeCess(bool value)
        {
            Preferences.Default.Set(IncludeCessKey, value);
        }
    }
}
