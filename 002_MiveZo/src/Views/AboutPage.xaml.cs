using MiveZo.Services;

namespace MiveZo.Views;

public partial class AboutPage : ContentView
{
    public AboutPage(ILicenseService license)
    {
        InitializeComponent();
        LogoImage.Source = BrandImages.CreateLogoSource();
        PointerCursorHelper.SetHandCursor(WebsiteLink);
        VersionLabel.Text = "Version 6.0.0.0";
        CopyrightLabel.Text = "© GALNEREL Infotech. All rights reserved.";
        try
        {
            // An exception from Reload or Evaluate falls to the catch, which shows "Unavailable".
            license.Reload();
            var eval = license.Evaluate(null);
            // A blank or whitespace status shows "Not registered".
            LicenseLabel.Text = string.IsNullOrWhiteSpace(eval.StatusText) ? "License: Not registered" : $"License: {eval.StatusText}";
        }
        catch
        {
            LicenseLabel.Text = "License: Unavailable";
        }
    }

    private async void OnWebsiteTapped(object? sender, TappedEventArgs e)
    {
        // Launch failures are swallowed, so a tap never throws from this async void handler.
        try { await Launcher.Default.OpenAsync(new Uri("https://product-site.example")); }
        catch { /* ignore */ }
    }
}
