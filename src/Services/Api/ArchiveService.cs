using System.Text.Json;

namespace Alvofen.App.Services.Api;

/// <summary>
/// Sends a document to the archive: its values and the file itself as a data URL.
/// </summary>
public static class ArchiveService
{
    public static async Task<JsonElement> CreateDocumentArchiveAsync(
        string document_name,
        string document_category,
        string filePath,
        string project,
        string customer,
        string task,
        string year,
        string team_member,
        string document_status)
    {
        var body = new Dictionary<string, object?>
        {
            ["document_name"] = document_name,
            ["document_category"] = document_category,
            ["file_attachment"] = await ArchiveTemplateService.ReadAsDataUrlAsync(filePath),
            ["project"] = project,
            ["customer"] = customer,
            ["task"] = task,
            ["year"] = year,
            ["team_member"] = team_member,
            ["document_status"] = document_status,
        };

        return await ApiClient.PostJsonAsync(
            "/api/method/ca_erp.api.create_document_archive",
            body,
            timeoutSeconds: 60);
    }

    /// <summary>
    /// Looks for "udin" on the answer itself, then under "message" and "data" at any depth; "" when
    /// there is none.
    /// </summary>
    public static string ExtractUdin(JsonElement result)
    {
        var udin = result.GetStringOrEmpty("udin");
        if (udin.Length > 0) return udin;
        foreach (var key in new[] { "message", "data" })
        {
            if (result.GetPropertyOrNull(key) is { } inner && (udin = ExtractUdin(inner)).Length > 0)
            {
                return udin;
            }
        }
        return "";
    }
}
