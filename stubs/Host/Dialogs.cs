// Stands in for the WinUI host's part (002_MiveZo/src/WinUI/app.windows.cs): the alert and action-sheet
// dialogs, which the platform shows. MAUI asks the window's MauiContext for them as keyed services
// ("Microsoft.Maui.Controls.DisplayAlert", "...DisplayActionSheet"; the app shows no prompt).
// Each dialog is printed and answered as a user clicking would: the next queued answer (tests), else
// a line of standard input when the start allows it and it is a terminal, else the accept button /
// the first option.
namespace MiveZo.Host
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using System.Threading.Tasks;
    using Microsoft.Maui.Controls;
    using Microsoft.Maui.Controls.Internals;

    /// <summary>The kind of a dialog.</summary>
    public enum DialogKind
    {
        Alert,
        ActionSheet,
    }

    /// <summary>A dialog the app showed, and the answer the stand-in user gave.</summary>
    public sealed class HostDialog
    {
        internal HostDialog(DialogKind kind, string? title, string? message)
        {
            Kind = kind;
            Title = title;
            Message = message;
        }

        public DialogKind Kind { get; }

        public string? Title { get; }

        public string? Message { get; }

        /// <summary>The answer: alert "true"/"false" (accept / cancel); action sheet the chosen button (null when dismissed).</summary>
        public string? Answer { get; internal set; }

        public override string ToString() => $"{Kind} '{Title}' '{Message}' -> {Answer ?? "(none)"}";
    }

    /// <summary>An answer queued by a test for the next dialog.</summary>
    internal sealed record QueuedAnswer(DialogKind Kind, string? Value);

    internal static class DialogStandIn
    {
        public const string DisplayAlertKey = "Microsoft.Maui.Controls.DisplayAlert";
        public const string DisplayActionSheetKey = "Microsoft.Maui.Controls.DisplayActionSheet";

        public static readonly Func<Page, AlertArguments, Task<bool>> DisplayAlert = ShowAlertAsync;
        public static readonly Func<Page, ActionSheetArguments, Task<string?>> DisplayActionSheet = ShowActionSheetAsync;

        private static async Task<bool> ShowAlertAsync(Page page, AlertArguments args)
        {
            var dialog = new HostDialog(DialogKind.Alert, args.Title, args.Message);
            var buttons = string.Join(" ", new[] { args.Accept, args.Cancel }.Where(b => !string.IsNullOrEmpty(b)).Select(b => $"[{b}]"));
            HeadlessHost.Print($"[alert] {args.Title}: {args.Message}  {buttons}");
            var stdinPrompt = args.Accept is null
                ? $"[alert] Enter = {args.Cancel}: "
                : $"[alert] answer (y = {args.Accept}, n = {args.Cancel}; empty = {args.Accept}): ";
            bool accept;
            if (HeadlessHost.TryDequeueAnswer(DialogKind.Alert, out var queued))
            {
                accept = queued == "true";
            }
            else if (await ReadLineAsync(stdinPrompt).ConfigureAwait(false) is { } line)
            {
                var text = line.Trim();
                accept = text.Length == 0 || text is "y" or "Y" || string.Equals(text, args.Accept, StringComparison.OrdinalIgnoreCase);
            }
            else
            {
                accept = true;
            }

            accept &= args.Accept is not null;
            dialog.Answer = accept ? "true" : "false";
            HeadlessHost.Print($"[alert] -> {(accept ? args.Accept : args.Cancel)}");
            HeadlessHost.RecordDialog(dialog);
            return accept;
        }

        private static async Task<string?> ShowActionSheetAsync(Page page, ActionSheetArguments args)
        {
            var options = (args.Buttons ?? Enumerable.Empty<string>()).Where(b => b is not null).ToList();
            var dialog = new HostDialog(DialogKind.ActionSheet, args.Title, null);
            var all = new List<string>(options);
            if (!string.IsNullOrEmpty(args.Destruction)) all.Add(args.Destruction);
            if (!string.IsNullOrEmpty(args.Cancel)) all.Add(args.Cancel);
            HeadlessHost.Print($"[action sheet] {args.Title}");
            for (var i = 0; i < all.Count; i++)
            {
                HeadlessHost.Print($"[action sheet]   {i + 1}. {all[i]}");
            }

            var fallback = options.FirstOrDefault() ?? args.Destruction ?? args.Cancel;
            string? answer;
            if (HeadlessHost.TryDequeueAnswer(DialogKind.ActionSheet, out var queued))
            {
                answer = queued;
            }
            else if (await ReadLineAsync($"[action sheet] choose 1-{all.Count} or type the button (empty = {fallback}): ").ConfigureAwait(false) is { } line)
            {
                var text = line.Trim();
                if (text.Length == 0)
                {
                    answer = fallback;
                }
                else if (int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) && n >= 1 && n <= all.Count)
                {
                    answer = all[n - 1];
                }
                else
                {
                    answer = all.FirstOrDefault(b => string.Equals(b, text, StringComparison.OrdinalIgnoreCase)) ?? args.Cancel;
                }
            }
            else
            {
                answer = fallback;
            }

            dialog.Answer = answer;
            HeadlessHost.Print($"[action sheet] -> {answer ?? "(dismissed)"}");
            HeadlessHost.RecordDialog(dialog);
            return answer;
        }

        /// <summary>A line of standard input when the start allows asking it; null otherwise or at its end.</summary>
        private static async Task<string?> ReadLineAsync(string stdinPrompt) =>
            HeadlessHost.CanAskStandardInput ? await HeadlessHost.ReadStandardInputLineAsync(stdinPrompt).ConfigureAwait(false) : null;
    }
}
