/*
 * Gives PdfSharpCore one embedded TrueType font for every family and style it asks for.
 * EnsureInitialized sets a single resolver instance as the global font resolver, and its
 * double-checked lock makes concurrent callers set it only once. The font bytes are read from the
 * assembly resource lazily, on the first GetFont call, and then shared.
 */
using System;
using System.IO;
using System.Reflection;
using PdfSharpCore.Fonts;

namespace MiveZo.BLL.Billing
{
    public sealed class ReceiptPdfFontResolver : IFontResolver
    {
        private const string ResourceName = "MiveZo.BLL.Fonts.ReceiptFont.ttf";
        private const string FaceName = "Receipt";

        private static readonly Lazy<byte[]> FontData = new Lazy<byte[]>(LoadFontData);
        private static readonly object Sync = new object();
        private static bool initialized;

        public string DefaultFontName => FaceName;

        public static void EnsureInitialized()
        {
            if (initialized)
            {
                return;
            }

            lock (Sync)
            {
                if (initialized)
                {
                    return;
                }

                GlobalFontSettings.FontResolver = new ReceiptPdfFontResolver();
                initialized = true;
            }
        }

        /// <summary>
        /// Every family maps to the same face, and the bold and italic flags are passed on as the
        /// flags that ask the library to simulate those styles.
        /// </summary>
        public FontResolverInfo ResolveTypeface(string familyName, bool isBold, bool isItalic)
        {
            return new FontResolverInfo(FaceName, isBold, isItalic);
        }

        public byte[] GetFont(string faceName)
        {
            return FontData.Value;
        }

        /// <summary>
        /// Throws if the resource is absent, listing the available resource names.
        /// </summary>
        private static byte[] LoadFontData()
        {
            var assembly = typeof(ReceiptPdfFontResolver).Assembly;
            using (var stream = assembly.GetManifestResourceStream(ResourceName)
                ?? throw new InvalidOperationException(
                    "Embedded receipt font not found (" + ResourceName + "). Available: "
                    + string.Join(", ", assembly.GetManifestResourceNames())))
            using (var ms = new MemoryStream())
            {
                stream.CopyTo(ms);
                return ms.ToArray();
            }
        }
    }
}
