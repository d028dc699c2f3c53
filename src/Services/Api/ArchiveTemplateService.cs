/*
 * Uploads a local file to the server as a base64 data URL, together with a document name and
 * category, and can also preview that request with the attachment shown only by its length.
 * BuildRequestBodyAsync builds the body for both the preview and the real call, so the two carry
 * the same fields. The create call writes the redacted request and the response to a JSON-lines
 * log file in the user profile. It then turns an exc or exception field, a status_code of 400 or
 * more, or a literal false success or status into an InvalidOperationException. IO and permission
 * errors while logging are swallowed, so a log problem does not stop the upload.
 */
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using Alvofen.App.Models;

namespace Alvofen.App.Services.Api;

public static class ArchiveTemplateService
{
    private static string LogPath() => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
        "alvofen_archive_template_debug.log");

    /// <summary>
    /// Copies the payload first, so swapping out the attachment never changes the caller's
    /// dictionary. Each call appends one JSON object with a local timestamp, the stage name and the
    /// redacted payload.
    /// </summary>
    private static void LogEvent(string stage, IReadOnlyDictionary<string, object> payload)
    {
        // Don't dump megabytes of base64 into the log
        var safe = new Dictionary<string, object>(payload);
        if (safe.TryGetValue("file_attachment", out var att) && att is string s)
        {
            var comma = s.IndexOf(',');
            // Counts only the base64 part after the first comma. For example,
            // "data:text/plain;base64,QUJD" has its comma at index 22, so n is 4. A string without
            // a comma counts its full length.
            var n = comma >= 0 ? s[(comma + 1)..].Length : s.Length;
            safe["file_attachment"] = $"<data-url base64 {n} chars>";
        }

        var entry = new Dictionary<string, object>
        {
            ["time"] = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss"),
            ["stage"] = stage,
            ["payload"] = safe,
        };
        // The trailing newline keeps each entry on its own line, because the file is appended to
        // and never rewritten.
        var line = JsonSerializer.Serialize(entry) + "\n";
        // Only IO and permission failures are ignored here; any other exception still propagates
        // to the caller.
        try { File.AppendAllText(LogPath(), line); }
        catch (Exception e) when (e is IOException || e is UnauthorizedAccessException) { }
    }

    /// <summary>
    /// The file as the server takes file_attachment: "data:MIME;base64,...".
    /// </summary>
    public static async Task<string> ReadAsDataUrlAsync(string filePath)
    {
        // Reads the whole file into memory. The base64 text is 4 characters per 3 bytes, rounded
        // up; for example, 3 bytes become 4 characters.
        var bytes = await File.ReadAllBytesAsync(filePath);
        return "data:" + FileMimeTypes.GetMimeType(filePath) + ";base64," + Convert.ToBase64String(bytes);
    }

    /// <summary>
    /// Status is always sent as "Final"; callers only choose the name, category and file.
    /// </summary>
    private static async Task<Dictionary<string, object?>> BuildRequestBodyAsync(
        string documentName,
        string documentCategory,
        string filePath)
    {
        // Await so we never block the UI thread while reading/encoding the
        // archive (which can be many megabytes for a ZIP).
        var dataUrl = await ReadAsDataUrlAsync(filePath);
        return new Dictionary<string, object?>
        {
            ["document_name"] = documentName,
            ["document_category"] = documentCategory,
            ["file_attachment"] = dataUrl,
            ["status"] = "Final",
        };
    }

    public static async Task<string> PreviewRequestJsonAsync(
        string documentName,
        string documentCategory,
        string filePath)
    {
        // This reads and encodes the full file even though only its length is shown. That keeps
        // the field list identical to what CreateDocumentTemplateWithMastersAsync would send.
        var body = await BuildRequestBodyAsync(documentName, documentCategory, filePath);

        // Redact the base64 body for display; the user only needs the field names
        // and the size to sanity-check what's about to go out.
        if (body.TryGetValue("file_attachment", out var att) && att is string s)
        {
            // Same redaction rule as LogEvent. The body is a fresh dictionary from
            // BuildRequestBodyAsync, so replacing the value here affects nothing else.
            var comma = s.IndexOf(',');
            var n = comma >= 0 ? s[(comma + 1)..].Length : s.Length;
            body["file_attachment"] = $"<data-url base64 {n} chars>";
        }

        return JsonSerializer.Serialize(body, new JsonSerializerOptions { WriteIndented = true });
    }

    public static async Task<JsonElement> CreateDocumentTemplateWithMastersAsync(
        string documentName,
        string documentCategory,
        string filePath)
    {
        var body = await BuildRequestBodyAsync(documentName, documentCategory, filePath);

        // Logged before the POST, so the request is on record even if the call throws.
        LogEvent("request", body);

        var result = await ApiClient.PostJsonAsync(
            "/api/method/ca_erp.api.create_document_template_with_masters",
            body,
            timeoutSeconds: 60);

        // The response is logged before any checks, so failed replies are recorded too.
        LogResponse(result);

        // Frappe reports RPC-level failures here even on HTTP 200
        var exc = result.GetStringOrEmpty("exc");
        var exception = result.GetStringOrEmpty("exception");
        if (exc.Length > 0 || exception.Length > 0)
        {
            throw new InvalidOperationException(exception.Length > 0 ? exception : exc);
        }

        // A missing or non-numeric status_code counts as 200. GetInt32 throws if the number is not
        // an integer that fits Int32.
        var statusCode = result.GetPropertyOrNull("status_code") is { ValueKind: JsonValueKind.Number } statusOrNull
            ? statusOrNull.GetInt32()
            : 200;
        if (statusCode >= 400)
        {
            var message = result.GetStringOrEmpty("message");
            throw new InvalidOperationException(message.Length > 0
                ? message
                : result.ToString());
        }

        var success = result.GetPropertyOrNull("success");
        var status = result.GetPropertyOrNull("status");
        // Only a literal JSON false counts as failure. A missing value, null, 0 or the string
        // "false" lets the result through.
        var logicalFailure = (success is { ValueKind: JsonValueKind.False })
                             || (status is { ValueKind: JsonValueKind.False });
        if (logicalFailure)
        {
            var message = result.GetStringOrEmpty("message");
            throw new InvalidOperationException(message.Length > 0
                ? message
                : result.ToString());
        }

        return result;
    }

    private static void LogResponse(JsonElement result)
    {
        // Flattens the top-level properties into strings: string values as text, everything else
        // as raw JSON text. A non-object response logs an empty payload.
        var safe = new Dictionary<string, object>();
        if (result.ValueKind == JsonValueKind.Object)
        {
            foreach (var prop in result.EnumerateObject())
            {
                safe[prop.Name] = prop.Value.ValueKind == JsonValueKind.String
                    ? prop.Value.GetString()!
                    : prop.Value.ToString();
            }
        }
        LogEvent("response", safe);
    }
}
