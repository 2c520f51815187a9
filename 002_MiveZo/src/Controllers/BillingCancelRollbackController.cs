/*
 * Submits a bill cancel to the StkAfltSave_BillCancel endpoint when the device is online, or puts
 * it in the pending rollback queue when offline, and later replays queued rows through the same
 * online path. SubmitCancelBillAsync copies the request lines with item codes passed through
 * StagedRollbackWire.ClientItemCd, checks connectivity, then either enqueues or calls
 * SubmitOnlineAsync. TrySyncPendingAsync rebuilds those lines from a stored row's LinesJson and
 * calls SubmitOnlineAsync. SubmitOnlineAsync expands the lines into payload rows, posts them with
 * the current firm identifiers, logs the reply, and on success pulls an invoice number, raw JSON
 * or PDA invoice number from the body. Failures handled here come back as tuples with Success
 * false.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using MiveZo.DS.Models;

namespace MiveZo.Controllers
{
    /// <summary>
    /// Input to SubmitCancelBillAsync; Lines must be non-empty, and PdaInvoiceNo and
    /// OfflineInvoicePrefix are read only on the offline path.
    /// </summary>
    public sealed class BillCancelSubmitRequest
    {
        public string? Password { get; set; }
        public List<BillCancelSubmitLine>? Lines { get; set; }
        /// <summary>
        /// Trimmed before queuing; a blank value becomes null, which also selects the shorter
        /// offline status message.
        /// </summary>
        public string? PdaInvoiceNo { get; set; }
        /// <summary>
        /// A blank value falls back to StagedRollbackWire.LegacyOfflineInvoicePrefix, which also
        /// decides the label shown to the user.
        /// </summary>
        public string? OfflineInvoicePrefix { get; set; }
    }

    /// <summary>
    /// One cancelled item; TrySyncPendingAsync reads this same shape back from a queued row by
    /// property name.
    /// </summary>
    public sealed class BillCancelSubmitLine
    {
        public string? ItemCD { get; set; }
        public string? ItemBatch { get; set; }
        public decimal PrimaryQty { get; set; }
        public decimal SecondaryQty { get; set; }
        /// <summary>
        /// Null survives the queue round trip as null, whereas a missing or unreadable PrimaryQty
        /// or SecondaryQty is read back as 0.
        /// </summary>
        public decimal? FreeQty { get; set; }
        public decimal? FreeQtyPri { get; set; }
    }

    public sealed class BillCancelSubmitResponse
    {
        public bool Success { get; set; }
        public string? ResultMessage { get; set; }
        [JsonPropertyName("Message")]
        public string? Message { get; set; }
        public string? InvoiceNo { get; set; }
        public string? FirmJson { get; set; }

        [JsonPropertyName("Data")]
        public BillCancelSubmitResponseData? Data { get; set; }
    }

    public sealed class BillCancelSubmitResponseData
    {
        [JsonPropertyName("PDA_INVOICE_NO")]
        public string? PdaInvoiceNo { get; set; }
    }

    /// <summary>
    /// Cancel-bill submit + offline queue. Same staging shape as sales rollback:
    /// StkAfltSave_BillCancel, else PendingCancelTx + SQ_MainTxn<em>InvoiceNo.
    /// </summary>
    public static class BillingCancelRollbackController
    {
        /// <summary>
        /// On the offline path Success is true even though nothing reached the server: InvoiceNo
        /// and FirmJson are null, and PdaInvoiceNo is the trimmed request value or null.
        /// </summary>
        public static async Task<(bool Success, string ResultMessage, string? InvoiceNo, string? FirmJson,
            string? PdaInvoiceNo)> SubmitCancelBillAsync(
            HttpClient httpClient,
            BillCancelSubmitRequest request,
            CancellationToken cancellationToken = default)
        {
            // An empty or missing list fails before any connectivity check or queue write.
            if (request.Lines is null || request.Lines.Count == 0)
                return (false, "No lines to cancel.", null, null, null);

            // The copied lines, not the caller's, feed both the queue and the online submit, so
            // item codes are normalized the same way on either path.
            var clientLines = new List<BillCancelSubmitLine>(request.Lines.Count);
            foreach (var line in request.Lines)
            {
                clientLines.Add(new BillCancelSubmitLine
                {
                    ItemCD = StagedRollbackWire.ClientItemCd(line.ItemCD),
                    ItemBatch = line.ItemBatch,
                    PrimaryQty = line.PrimaryQty,
                    SecondaryQty = line.SecondaryQty,
                    FreeQty = line.FreeQty,
                    FreeQtyPri = line.FreeQtyPri
                });
            }

            if (!await ConnectionManager.IsOnlineAsync(httpClient).ConfigureAwait(false))
            {
                // A count equal to the cap already blocks, so the queue never grows past
                // MaxPendingEntries through this method; nothing is enqueued when the limit is
                // hit.
                if (PendingSalesRollbackQueue.CountAwaitingDrain() >= PendingSalesRollbackQueue.MaxPendingEntries)
                    return (false, PendingSalesRollbackQueue.LimitReachedMessage, null, null, null);

                string? pda = string.IsNullOrWhiteSpace(request.PdaInvoiceNo)
                    ? null
                    : request.PdaInvoiceNo!.Trim();
                var prefix = string.IsNullOrWhiteSpace(request.OfflineInvoicePrefix)
                    ? StagedRollbackWire.LegacyOfflineInvoicePrefix
                    : request.OfflineInvoicePrefix!;
                // The password is stored with the lines so a later replay can send it, and
                // CancelBillRollbackKind marks the kind of the entry.
                PendingSalesRollbackQueue.Enqueue(
                    clientLines,
                    request.Password,
                    pda,
                    PendingCancelTransactionStore.CancelBillRollbackKind,
                    prefix);
                var label = StagedRollbackWire.InvoiceTagToLabel(prefix);
                string statusMessage;
                // With a PDA number the message quotes it and warns not to share it until synced;
                // without one it only says the cancel is queued.
                if (pda is not null)
                {
                    statusMessage = $"\n\nOffline — No internet connection. Your {label} invoice # is {pda}.";
                    statusMessage += "\nIt has been queued and will sync automatically when you are back online.";
                    statusMessage += "\nDo not share this invoice # until it is confirmed as synced.";
                }
                else
                {
                    statusMessage = $"\n\nOffline — No internet connection. Your {label} has been queued.";
                    statusMessage += "\nIt will sync automatically when you are back online.";
                }

                return (true, statusMessage, null, null, pda);
            }

            // Online submissions return the server's PDA invoice number, if any, in place of the
            // request's.
            return await SubmitOnlineAsync(httpClient, request.Password, clientLines, cancellationToken)
                .ConfigureAwait(false);
        }

        /// <summary>
        /// Replays one queued row. Lines are read as loose dictionaries so absent keys or numbers
        /// stored as strings don't break the whole row, but invalid JSON in LinesJson makes
        /// Deserialize throw, and that is not caught here.
        /// </summary>
        public static async Task<(bool Success, string ResultMessage, string? InvoiceNo, string? FirmJson)>
            TrySyncPendingAsync(HttpClient httpClient, PendingCancelRollbackRow row, CancellationToken cancellationToken = default)
        {
            var lines = new List<BillCancelSubmitLine>();
            // A LinesJson of JSON null deserializes to null, which leaves zero lines and the
            // failure below.
            var outer = JsonSerializer.Deserialize<List<Dictionary<string, JsonElement>>>(row.LinesJson);
            if (outer is not null)
            {
                foreach (var dict in outer)
                {
                    lines.Add(new BillCancelSubmitLine
                    {
                        ItemCD = StagedRollbackWire.ClientItemCd(
                            dict.TryGetValue("ItemCD", out var ic) ? ic.GetString() : null),
                        ItemBatch = dict.TryGetValue("ItemBatch", out var b) ? b.GetString() : null,
                        PrimaryQty = ReadDecimal(dict, "PrimaryQty"),
                        SecondaryQty = ReadDecimal(dict, "SecondaryQty"),
                        FreeQty = ReadNullableDecimal(dict, "FreeQty"),
                        FreeQtyPri = ReadNullableDecimal(dict, "FreeQtyPri")
                    });
                }
            }

            if (lines.Count == 0)
                return (false, "Pending cancel has no lines.", null, null);

            // The PdaInvoiceNo from the online result is dropped; the caller of a replay gets only
            // the first four values.
            var result = await SubmitOnlineAsync(httpClient, row.Password, lines, cancellationToken).ConfigureAwait(false);
            return (result.Success, result.ResultMessage, result.InvoiceNo, result.FirmJson);
        }

        private static async Task<(bool Success, string ResultMessage, string? InvoiceNo, string? FirmJson,
            string? PdaInvoiceNo)> SubmitOnlineAsync(
            HttpClient httpClient,
            string? password,
            List<BillCancelSubmitLine> clientLines,
            CancellationToken cancellationToken)
        {
            // A null item code is sent as an empty string.
            var dsLines = new List<BillCancelLineDto>(clientLines.Count);
            foreach (var line in clientLines)
            {
                dsLines.Add(new BillCancelLineDto
                {
                    ItemCD = line.ItemCD ?? "",
                    ItemBatch = line.ItemBatch,
                    PrimaryQty = line.PrimaryQty,
                    SecondaryQty = line.SecondaryQty,
                    FreeQty = line.FreeQty,
                    FreeQtyPri = line.FreeQtyPri
                });
            }

            // Payload rows are built from the expanded list, so BuildPayloadRows must run after
            // ExpandStructuredSizeMatrixForSubmit; the row count sent can differ from the number
            // of client lines.
            var svcLines = BillCancelLineDto.ExpandStructuredSizeMatrixForSubmit(dsLines);
            var payloadRows = BillCancelLineDto.BuildPayloadRows(svcLines);

            // With no naming policy the anonymous members serialize exactly as written, so the
            // server receives keys BIZCODE, SPID, COMPID, pasword and lines.
            var savePayload = new
            {
                BIZCODE = BizFirmConstants.CurrentBizCode,
                SPID = BizFirmConstants.CurrentSpId,
                COMPID = BizFirmConstants.CurrentCompId,
                pasword = password,
                lines = payloadRows
            };

            // Trimming the trailing slash means a base of "x/" or "x" both give
            // "x/StkAfltSave_BillCancel".
            var fullUrl = AppConfig.ApiBaseUrl.TrimEnd('/') + "/StkAfltSave_BillCancel";
            var json = JsonSerializer.Serialize(savePayload, new JsonSerializerOptions { WriteIndented = true });
            using var content = new StringContent(json, Encoding.UTF8, "application/json");

            HttpResponseMessage? response = null;
            try
            {
                response = await httpClient.PostAsync(fullUrl, content, cancellationToken).ConfigureAwait(false);
                // The body is read for every status so it can be logged and, on failure, mined for
                // an error detail.
                var responseText = await response.Content.ReadAsStringAsync().ConfigureAwait(false);

                await EventLogger.LogAsync(
                    "BillingCancelRollbackController",
                    $"StkAfltSave_BillCancel: {fullUrl} | Status: {(int)response.StatusCode} {response.StatusCode} | Response: {responseText}",
                    cancellationToken).ConfigureAwait(false);

                if (response.IsSuccessStatusCode)
                {
                    // A success status with an unreadable or non-JSON body still succeeds, with
                    // all three values null and just "Success!".
                    var (invoiceNo, firmJson, pdaInvoiceNo) = TryExtractServerInvoice(responseText, out var serverMessage);
                    var msg = invoiceNo is not null
                        ? $"Success!\nBill cancel saved.\nServer invoice # is {invoiceNo}."
                        : "Success!";
                    if (!string.IsNullOrWhiteSpace(serverMessage))
                        msg += " " + serverMessage;

                    return (true, msg, invoiceNo, firmJson, pdaInvoiceNo);
                }

                // If normalizing leaves the detail unchanged, the retry hint is appended. For
                // example, a detail of "Timeout" that normalizes to "Timeout" gets the hint, while
                // a blank reason falls back to text such as "HTTP 500 InternalServerError", which
                // differs from the detail, so no hint.
                var displayShort = ConnectionManager.TryExtractErrorMessageDetail(responseText);
                var reason = ErrorTextNormalizer.NormalizeForEventLog(displayShort);
                var detailPart = string.IsNullOrWhiteSpace(reason)
                    ? $"HTTP {(int)response.StatusCode} {response.StatusCode}"
                    : reason;
                var userMsg = $"Cancel bill failed: {detailPart}";
                if (detailPart == displayShort)
                    userMsg += "\nCheck your connection or try again.";

                return (false, ErrorTextNormalizer.NormalizeOne(userMsg), null, null, null);
            }
            catch (Exception ex)
            {
                // This catch also receives cancellation and network errors, so a cancelled submit
                // returns a failure tuple instead of throwing.
                await EventLogger
                    .LogAsync("BillingCancelRollbackController", "StkAfltSave_BillCancel: " + fullUrl + " | Error: " + ex.Message, cancellationToken)
                    .ConfigureAwait(false);
                return (false, $"Cancel bill failed: {ex.Message}", null, null, null);
            }
            finally
            {
                response?.Dispose();
            }
        }

        /// <summary>
        /// Tries in order: an invoice number from the root, which returns the root's raw text as
        /// FirmJson and leaves message null; then a server message; then Data.PDA_INVOICE_NO, which
        /// returns the trimmed body as FirmJson.
        /// </summary>
        private static (string? InvoiceNo, string? FirmJson, string? PdaInvoiceNo) TryExtractServerInvoice(
            string responseText,
            out string? message)
        {
            message = null;
            if (string.IsNullOrWhiteSpace(responseText))
                return (null, null, null);

            try
            {
                var trimmed = responseText.Trim();
                // Bodies not starting with '{' or '[' are not parsed, giving all nulls and no
                // message.
                if (trimmed.StartsWith("{", StringComparison.Ordinal) || trimmed.StartsWith("[", StringComparison.Ordinal))
                {
                    using var doc = JsonDocument.Parse(trimmed);
                    var root = doc.RootElement;
                    try
                    {
                        var direct = StagedRollbackWire.CaptureInvoiceNoFromBillCancelJsonRoot(root);
                        if (direct is not null)
                            return (direct, root.GetRawText(), null);
                    }
                    catch (JsonException)
                    {
                        // Some APIs return null InvoiceNo with status TXN; ignore.
                    }

                    // The first non-blank value wins across the groups in the order message,
                    // errormessage, msg.
                    var str = ReadStringProperty(root, "message", "Message")
                              ?? ReadStringProperty(root, "errormessage", "ErrorMessage")
                              ?? ReadStringProperty(root, "msg", "Msg");
                    message = string.IsNullOrWhiteSpace(str) ? null : str.Trim();

                    if (TryDataPdaInvoiceNo(root, out var pdaDirect) && !string.IsNullOrWhiteSpace(pdaDirect))
                        return (null, trimmed, pdaDirect.Trim());
                }
            }
            catch
            {
                // Fall through.
            }

            // Reached when nothing usable was found or parsing threw; a message found before that
            // point stays in the out parameter.
            return (null, null, null);
        }

        /// <summary>
        /// Scans properties in document order and compares names ignoring case, so within one call
        /// the first matching property that holds a non-blank string or number wins. A number comes
        /// back as its raw text, for example 42 as "42".
        /// </summary>
        private static string? ReadStringProperty(JsonElement root, params string[] propertyNames)
        {
            if (root.ValueKind != JsonValueKind.Object)
                return null;

            foreach (var prop in root.EnumerateObject())
            {
                foreach (var name in propertyNames)
                {
                    if (!string.Equals(prop.Name, name, StringComparison.OrdinalIgnoreCase))
                        continue;
                    if ((prop.Value.ValueKind == JsonValueKind.String || prop.Value.ValueKind == JsonValueKind.Number)
                        && !string.IsNullOrWhiteSpace(prop.Value.ToString()))
                        return prop.Value.ToString();
                }
            }

            return null;
        }

        /// <summary>
        /// TryGetProperty matches names exactly, so only "Data" or "data" and "PDA_INVOICE_NO" or
        /// "pda_invoice_no" are found. A non-string value is returned as its JSON text, for example
        /// 1045 as "1045", and a blank result returns false.
        /// </summary>
        private static bool TryDataPdaInvoiceNo(JsonElement root, out string? value)
        {
            value = null;
            if (root.ValueKind != JsonValueKind.Object)
                return false;

            if (!root.TryGetProperty("Data", out var data) &&
                !root.TryGetProperty("data", out data))
                return false;

            if (data.ValueKind != JsonValueKind.Object)
                return false;

            if (!data.TryGetProperty("PDA_INVOICE_NO", out var invEl) &&
                !data.TryGetProperty("pda_invoice_no", out invEl))
                return false;

            value = invEl.ValueKind == JsonValueKind.String
                ? invEl.GetString()
                : invEl.ToString();
            return !string.IsNullOrWhiteSpace(value);
        }

        /// <summary>
        /// A missing key or a value that is neither a parseable number nor a parseable string gives
        /// 0. String values are parsed with the current culture, so the accepted decimal separator
        /// depends on it.
        /// </summary>
        private static decimal ReadDecimal(Dictionary<string, JsonElement> dict, string key)
        {
            if (!dict.TryGetValue(key, out var el))
                return 0m;
            if (el.ValueKind == JsonValueKind.Number && el.TryGetDecimal(out var d))
                return d;
            if (el.ValueKind == JsonValueKind.String && decimal.TryParse(el.GetString(), out var parsed))
                return parsed;
            return 0m;
        }

        private static decimal? ReadNullableDecimal(Dictionary<string, JsonElement> dict, string key)
        {
            // Unlike ReadDecimal, a missing key, JSON null or unparseable value yields null, so an
            // absent free quantity stays unset rather than becoming 0.
            if (!dict.TryGetValue(key, out var el) || el.ValueKind is JsonValueKind.Null or JsonValueKind.Undefined)
                return null;
            if (el.ValueKind == JsonValueKind.Number && el.TryGetDecimal(out var d))
                return d;
            if (el.ValueKind == JsonValueKind.String && decimal.TryParse(el.GetString(), out var parsed))
                return parsed;
            return null;
        }
    }
}
