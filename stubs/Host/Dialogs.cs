// Stands in for the WinUI host's part (002_MiveZo/src/WinUI/app.windows.cs): the alert, action-sheet
// and prompt dialogs, which the platform shows. MAUI asks the window's MauiContext for them as keyed
// services ("Microsoft.Maui.Controls.DisplayAlert", "...DisplayActionSheet", "...DisplayPrompt").
// Each dialog is printed and answered as a user clicking would: the next queued answer (tests), else
// a responder set by a test, else a line of standard input when the start allows it and it is a
// terminal, else the accept button / the first option.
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
        Prompt,
    }

    /// <summary>A dialog the app showed, and the answer the stand-in user gave.</summary>
    public sealed class HostDialog
    {
        internal HostDialog(DialogKind kind, string? page, string? title, string? message, string? accept, string? cancel, string? destruction, IReadOnlyList<string> options, string? initialValue)
        {
            Kind = kind;
            Page = page;
            Title = title;
            Message = message;
            Accept = accept;
            Cancel = cancel;
            Destruction = destruction;
            Options = options;
            InitialValue = initialValue;
        }

        public DialogKind Kind { get; }

        /// <summary>Type name of the page that asked.</summary>
        public string? Page { get; }

        public string? Title { get; }

        public string? Message { get; }

        /// <summary>Alert / prompt: the accept button.</summary>
        public string? Accept { get; }

        public string? Cancel { get; }

        /// <summary>Action sheet: the destruction button.</summary>
        public string? Destruction { get; }

        /// <summary>Action sheet: the option buttons.</summary>
        public IReadOnlyList<string> Options { get; }

        /// <summary>Prompt: the text the entry starts with.</summary>
        public string? InitialValue { get; }

        /// <summary>
        /// The answer: alert "true"/"false" (accept / cancel); action sheet the chosen button (null when dismissed);
        /// prompt the typed text (null when cancelled).
        /// </summary>
        public string? Answer { get; internal set; }

        /// <summary>Alert: true when the accept button was clicked.</summary>
        public bool Accepted => Kind == DialogKind.Alert ? Answer == "true" : Answer is not null;

        public override string ToString() => $"{Kind} '{Title}' '{Message}' -> {Answer ?? "(none)"}";
    }

    /// <summary>An answer queued by a test for the next dialog.</summary>
    internal sealed record QueuedAnswer(DialogKind? Kind, string? Value);

    internal static class DialogStandIn
    {
        public const string DisplayAlertKey = "Microsoft.Maui.Controls.DisplayAlert";
        public const string DisplayActionSheetKey = "Microsoft.Maui.Controls.DisplayActionSheet";
        public const string DisplayPromptKey = "Microsoft.Maui.Controls.DisplayPrompt";

        public static readonly Func<Page, AlertArguments, Task<bool>> DisplayAlert = ShowAlertAsync;
        public static readonly Func<Page, ActionSheetArguments, Task<string?>> DisplayActionSheet = ShowActionSheetAsync;
        public static readonly Func<Page, PromptArguments, Task<string?>> DisplayPrompt = ShowPromptAsync;

        private static async Task<bool> ShowAlertAsync(Page page, AlertArguments args)
        {
            var dialog = new HostDialog(DialogKind.Alert, page?.GetType().Name, args.Title, args.Message, args.Accept, args.Cancel, null, Array.Empty<string>(), null);
            var buttons = string.Join(" ", new[] { args.Accept, args.Cancel }.Where(b => !string.IsNullOrEmpty(b)).Select(b => $"[{b}]"));
            HeadlessHost.Print($"[alert] {args.Title}: {args.Message}  {buttons}");
            var stdinPrompt = args.Accept is null
                ? $"[alert] Enter = {args.Cancel}: "
                : $"[alert] answer (y = {args.Accept}, n = {args.Cancel}; empty = {args.Accept}): ";
            var raw = await AnswerAsync(dialog, stdinPrompt).ConfigureAwait(false);
            bool accept;
            if (raw.HasValue)
            {
                var text = raw.Value.Text?.Trim();
                accept = args.Accept is not null && text is not null
                    && (string.Equals(text, args.Accept, StringComparison.OrdinalIgnoreCase)
                        || (!string.Equals(text, args.Cancel, StringComparison.OrdinalIgnoreCase)
                            && (text.Length == 0 || text is "y" or "Y" or "yes" or "Yes" or "true" or "True" or "1" or "accept" or "ok" or "OK")));
            }
            else
            {
                accept = args.Accept is not null;
            }

            dialog.Answer = accept ? "true" : "false";
            HeadlessHost.Print($"[alert] -> {(accept ? args.Accept : args.Cancel)}");
            HeadlessHost.RecordDialog(dialog);
            return accept;
        }

        private static async Task<string?> ShowActionSheetAsync(Page page, ActionSheetArguments args)
        {
            var options = (args.Buttons ?? Enumerable.Empty<string>()).Where(b => b is not null).ToList();
            var dialog = new HostDialog(DialogKind.ActionSheet, page?.GetType().Name, args.Title, null, null, args.Cancel, args.Destruction, options, null);
            var all = new List<string>(options);
            if (!string.IsNullOrEmpty(args.Destruction)) all.Add(args.Destruction);
            if (!string.IsNullOrEmpty(args.Cancel)) all.Add(args.Cancel);
            HeadlessHost.Print($"[action sheet] {args.Title}");
            for (var i = 0; i < all.Count; i++)
            {
                HeadlessHost.Print($"[action sheet]   {i + 1}. {all[i]}");
            }

            var fallback = options.FirstOrDefault() ?? args.Destruction ?? args.Cancel;
            var raw = await AnswerAsync(dialog, $"[action sheet] choose 1-{all.Count} or type the button (empty = {fallback}): ").ConfigureAwait(false);
            string? answer;
            if (raw.HasValue)
            {
                var text = raw.Value.Text?.Trim();
                if (raw.Value.FromQueue)
                {
                    answer = raw.Value.Text;
                }
                else if (string.IsNullOrEmpty(text))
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

        private static async Task<string?> ShowPromptAsync(Page page, PromptArguments args)
        {
            var dialog = new HostDialog(DialogKind.Prompt, page?.GetType().Name, args.Title, args.Message, args.Accept, args.Cancel, null, Array.Empty<string>(), args.InitialValue);
            HeadlessHost.Print($"[prompt] {args.Title}: {args.Message}  (text: '{args.InitialValue}', placeholder: '{args.Placeholder}')  [{args.Accept}] [{args.Cancel}]");
            var raw = await AnswerAsync(dialog, $"[prompt] type the text and Enter for {args.Accept} (empty = '{args.InitialValue}'; a single '.' = {args.Cancel}): ").ConfigureAwait(false);
            string? answer;
            if (raw.HasValue)
            {
                if (raw.Value.FromQueue)
                {
                    answer = raw.Value.Text;
                }
                else
                {
                    var text = raw.Value.Text ?? "";
                    answer = text == "." ? null : text.Length == 0 ? args.InitialValue ?? "" : text;
                }
            }
            else
            {
                answer = args.InitialValue ?? "";
            }

            if (answer is not null && args.MaxLength > 0 && answer.Length > args.MaxLength)
            {
                answer = answer.Substring(0, args.MaxLength);
            }

            dialog.Answer = answer;
            HeadlessHost.Print($"[prompt] -> {(answer is null ? args.Cancel : $"{args.Accept} '{answer}'")}");
            HeadlessHost.RecordDialog(dialog);
            return answer;
        }

        private static async Task<(string? Text, bool FromQueue)?> AnswerAsync(HostDialog dialog, string stdinPrompt)
        {
            if (HeadlessHost.TryDequeueAnswer(dialog.Kind, out var queued))
            {
                HeadlessHost.Print("[host] (answer from the test queue)");
                if (dialog.Kind == DialogKind.Alert)
                {
                    return (queued, false);
                }

                return (queued, true);
            }

            var responder = HeadlessHost.DialogResponder;
            if (responder is not null)
            {
                var value = responder(dialog);
                return dialog.Kind == DialogKind.Alert ? (value, false) : (value, true);
            }

            if (HeadlessHost.CanAskStandardInput)
            {
                var line = await HeadlessHost.ReadStandardInputLineAsync(stdinPrompt).ConfigureAwait(false);
                if (line is not null)
                {
                    return (line, false);
                }
            }

            return null;
        }
    }
}
