/*
 * WinUI entry class: it loads its XAML, appends each unhandled exception with a timestamp to a log
 * file under local application data and marks it handled, and builds the MAUI app through
 * MauiProgram.
 */
using Microsoft.UI.Xaml.Markup;

namespace MiveZo.WinUI;

public partial class App : Microsoft.Maui.MauiWinUIApplication, IXamlMetadataProvider
{
    public App()
    {
        this.InitializeComponent();

        this.UnhandledException += (_, e) =>
        {
            var exceptionText = e.Exception?.ToString() ?? "(null exception)";

            try
            {
                var logPath = System.IO.Path.Combine(
                    System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData),
                    "MiveZo",
                    "startup-error.log");

                // The MiveZo folder is created first, because AppendAllText does not create
                // missing directories.
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(logPath)!);
                System.IO.File.AppendAllText(
                    logPath,
                    $"{System.DateTime.Now:O}{System.Environment.NewLine}{exceptionText}{System.Environment.NewLine}{System.Environment.NewLine}");
            }
            catch
            {
            }

            // Set even when logging failed, since the empty catch swallows I/O errors, so the
            // exception never ends the process through this path.
            e.Handled = true;
        };
    }

    protected override Microsoft.Maui.Hosting.MauiApp CreateMauiApp()
    {
        return MauiProgram.CreateMauiApp();
    }

}
