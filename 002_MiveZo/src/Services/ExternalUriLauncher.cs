/*
 * Classifies a URL by its scheme. For app links, it starts an unawaited launch attempt that
 * swallows every failure.
 */
using System;
using Microsoft.Maui.ApplicationModel;
using System.Threading.Tasks;
using Microsoft.Maui.Storage;

namespace MiveZo.Services
{
    /// <summary>
    /// Hands app deep links (e.g. UPI) to the system instead of the WebView.
    /// </summary>
    public static class ExternalUriLauncher
    {
        public static bool IsExternalAppUrl(string url)
        {
            if (string.IsNullOrWhiteSpace(url))
            {
                return false;
            }

            var value = url.Trim();
            if (value.StartsWith("about:", StringComparison.OrdinalIgnoreCase)
                || value.StartsWith("data:", StringComparison.OrdinalIgnoreCase)
                || value.StartsWith("blob:", StringComparison.OrdinalIgnoreCase)
                || value.StartsWith("javascript:", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            if (value.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                || value.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
                || value.StartsWith("file://", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            return value.Contains("://", StringComparison.Ordinal)
                   || value.StartsWith("intent:", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns true as soon as the URL qualifies, before the launch finishes, so the result
        /// says nothing about whether an app actually opened.
        /// </summary>
        public static bool TryOpenExternalAppUrl(string url)
        {
            if (!IsExternalAppUrl(url))
            {
                return false;
            }

            _ = OpenExternalAppUrlAsync(url);
            return true;
        }

        public static async Task OpenExternalAppUrlAsync(string url)
        {
            try
            {
                // ConfigureAwait(true) resumes each step on the caller's context.
                if (await TryOpenPlatformAsync(url).ConfigureAwait(true))
                {
                    return;
                }

                // A URL that Uri cannot parse throws here and lands in the catch, the same as a
                // failed launch.
                var uri = new Uri(url);
                if (await Launcher.Default.CanOpenAsync(uri).ConfigureAwait(true))
                {
                    await Launcher.Default.OpenAsync(uri).ConfigureAwait(true);
                }
            }
            catch
            {
                // Ignore — no app can handle the link or the user cancelled.
            }
        }

        /// <summary>
        /// Returns false, so every URL goes through Launcher.
        /// </summary>
        private static Task<bool> TryOpenPlatformAsync(string url)
        {
            return Task.FromResult(false);
        }
    }
}
