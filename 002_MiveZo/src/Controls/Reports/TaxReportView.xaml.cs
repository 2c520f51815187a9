/*
 * Starts a background export of the full tax report for the selected branch, showing progress
 * indicators while it runs and then restoring the button and showing the status. The click handler
 * reads the branch name and key on the UI thread, then hands the work to Task.Run. Every control
 * update from the background task goes through the application dispatcher. Errors in either phase
 * end in AlertStatus with the exception message.
 */
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using Microsoft.Maui.Controls;
using MiveZo.BLL;
using MiveZo.DS;
using MiveZo.Services;
using WinRT;

namespace MiveZo.Controls.Reports;

public partial class TaxReportView : ContentView, INotifyPropertyChanged
{
    private bool _suppressNotification;

    // استخدام مفتاح الفرع الحالي
    private int CurrentBranchKey
    {
        get
        {
            // A location name not found in VM.Branches gives key 0, which is passed on to the
            // export unchanged.
            if (VM.Branches.TryGetValue(SelectedLocation, out var bi)) return bi.BranchKey;
            return 0;
        }
    }

    private void CompleteTax(object sender, EventArgs e)
    {
        // Does nothing unless the totals table exists and has at least one row.
        if (BranchTaxTotalsTable is not { Rows: { Count: > 0 } }) return;

        try
        {
            // Name and key are captured before Task.Run, so the background work uses the values
            // from the click even if the selection changes later.
            string name = SelectedLocation;
            int key = CurrentBranchKey;

            if (name != "الكل" && BranchProcessingSpinner != null)
            {
                BranchProcessingSpinner.Text = $"تاسيس سجل ضريبي للفرع  {name}";
                BranchProcessingSpinner.IsVisible = true;
            }

            ProcessingIndicator.IsVisible = true;

            // The task is not awaited, so exceptions inside it reach only the inner catch, never
            // the outer one.
            _ = Task.Run(async () =>
            {
                try
                {
                Application.Current!.Dispatcher.Dispatch(() => CompleteTaxButton.Text = "بدء التحميل");

                // استخدم المفتاح الذي حددناه
                var r = await ExportService.ExportFullTaxReportAsync(key);

                if (name != "الكل" && BranchProcessingSpinner != null)
                    Application.Current!.Dispatcher.Dispatch(() => BranchProcessingSpinner.IsVisible = false);

                // A short pause after the export before the indicator is hidden and the result is
                // shown.
                await Task.Delay(500);

                Application.Current!.Dispatcher.Dispatch(() =>
                {
                    AlertStatus(r);
                    ProcessingIndicator.IsVisible = false;
                    CompleteTaxButton.Text = "تثبيت السجل الضريبي";
                });
                }
                catch (Exception ex)
                {
                    Application.Current!.Dispatcher.Dispatch(() =>
                    {
                        if (BranchProcessingSpinner != null) BranchProcessingSpinner.IsVisible = false;
                        ProcessingIndicator.IsVisible = false;
                        CompleteTaxButton.Text = "تثبيت السجل الضريبي";
                        AlertStatus(false, ex.Message);
                    });
                }
            });
        }
        catch (Exception ex)
        {
            // Catches only failures while setting up the work on the UI thread.
            AlertStatus(false, ex.Message);
        }
    }
}
