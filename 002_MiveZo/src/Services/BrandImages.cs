/*
 * Supplies the brand logo as a MAUI ImageSource, reading it from an image embedded in this
 * assembly.
 */
using Microsoft.Maui.Controls;

namespace MiveZo.Services
{
    public static class BrandImages
    {
        public const string LogoResourceName = "MiveZo.Resources.Images.img_logo.jpg";

        public static ImageSource CreateLogoSource()
        {
            var asm = typeof(BrandImages).Assembly;
            var names = asm.GetManifestResourceNames();
            // Probing once up front makes a missing resource fail when the source is created, with
            // a message that lists every embedded resource name. The factory below opens a new
            // stream each time the image is loaded.
            if (asm.GetManifestResourceStream(LogoResourceName) == null)
            {
                throw new System.InvalidOperationException(
                    "Embedded logo '" + LogoResourceName + "' was not found. Available: " +
                    string.Join(", ", names));
            }

            return ImageSource.FromStream(() =>
                asm.GetManifestResourceStream(LogoResourceName)
                    ?? throw new System.InvalidOperationException("Embedded logo '" + LogoResourceName + "' was not found."));
        }
    }
}
