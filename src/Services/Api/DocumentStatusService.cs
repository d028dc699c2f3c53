/*
 * Lists the names of all document statuses through the generic list RPC, sorted by name. Returns
 * the raw records from message, or an empty list when message is missing or not an array.
 */
using System.Text.Json;

namespace Alvofen.App.Services.Api;

public static class DocumentStatusService
{
    public static async Task<List<JsonElement>> GetAllDocumentStatusesAsync(int limit = 0)
    {
        var param = new Dictionary<string, string>
        {
            ["doctype"] = "Document Status",
            ["fields"] = JsonSerializer.Serialize(new[] { "name" }),
            ["order_by"] = "name asc",
            ["limit_page_length"] = limit.ToString(),
            ["limit_start"] = "0",
        };

        var result = await ApiClient.GetAsync("/api/method/frappe.client.get_list", param);
        return result.GetPropertyOrNull("message")
                     .EnumerateArrayOrEmpty()
                     .ToList();
    }
}
