/*
 * Reads and creates document names and document categories. Names for a chosen category come from
 * the standard resource list, filtered on the server. If that request fails, the suggested-names
 * RPC is used instead, filtered and sorted on the client. With no category, the whole suggested
 * list is returned sorted. Create methods trim their inputs and reject empty ones before any
 * request. They return the data field of the reply, or the whole reply if there is none.
 */
using System.Text.Json;

namespace Alvofen.App.Services.Api;

public static class DocumentsService
{
    /// <summary>
    /// Escapes the doctype for the URL path, so "Document Names" becomes
    /// "/api/resource/Document%20Names".
    /// </summary>
    private static string ResourcePath(string doctype)
    {
        return "/api/resource/" + Uri.EscapeDataString(doctype);
    }

    /// <summary>
    /// Sorts on the trimmed, lowercased document_names with an ordinal comparer, so letter case
    /// does not affect order. Records without the field sort first as "". OrderBy is stable, so
    /// ties keep their incoming order.
    /// </summary>
    private static List<JsonElement> SortDocumentNames(IEnumerable<JsonElement> records)
    {
        return records
            .OrderBy(
                item => item.GetStringOrEmpty("document_names").Trim().ToLowerInvariant(),
                StringComparer.Ordinal)
            .ToList();
    }

    public static async Task<List<JsonElement>> GetDocumentNamesAsync(
        string documentCategory = "",
        int limit = 100)
    {
        // When a category is picked, the standard resource list is scoped to it and
        // ordered by 'document_names'. Falls back to the suggested-names RPC only if
        // that list fails, and uses the whole suggested list when no category is set.
        var category = documentCategory.Trim();
        if (category.Length > 0)
        {
            // Any exception from the standard list triggers the fallback. If the fallback call
            // also fails, that exception reaches the caller.
            try
            {
                var param = new Dictionary<string, string>
                {
                    ["fields"] = JsonSerializer.Serialize(
                        new[] { "name", "document_names", "document_category" }),
                    ["filters"] = JsonSerializer.Serialize(new object[]
                    {
                        new object[] { "document_category", "=", category },
                    }),
                    ["order_by"] = "document_names asc",
                    ["limit_page_length"] = limit.ToString(),
                    ["limit_start"] = "0",
                };

                var standard = await ApiClient.GetAsync(ResourcePath("Document Names"), param);
                return standard.GetPropertyOrNull("data")
                               .EnumerateArrayOrEmpty()
                               .ToList();
            }
            catch (Exception)
            {
                // Standard list unavailable: fall back to the suggested-names RPC,
                // filtering and sorting client-side.
                var result = await ApiClient.GetAsync("/api/method/ca_erp.api.get_suggested_document_names");
                // Both sides are lowercased, so a category "Tax" matches a record "tax". The limit
                // is not applied on this path.
                return SortDocumentNames(
                    result.GetPropertyOrNull("data")
                          .EnumerateArrayOrEmpty()
                          .Where(item => item.GetStringOrEmpty("document_category").Trim().ToLowerInvariant() == category.ToLowerInvariant()));
            }
        }

        // No limit is applied to the suggested list.
        var all = await ApiClient.GetAsync("/api/method/ca_erp.api.get_suggested_document_names");
        return SortDocumentNames(all.GetPropertyOrNull("data").EnumerateArrayOrEmpty());
    }

    public static async Task<List<string>> GetDocumentCategoriesAsync()
    {
        var result = await ApiClient.GetAsync("/api/method/ca_erp.api.get_suggested_document_category");
        // Non-string entries are kept as their raw JSON text. Entries that end up empty are
        // dropped.
        return result.GetPropertyOrNull("data")
                     .EnumerateArrayOrEmpty()
                     .Select(c => c.ValueKind == JsonValueKind.String ? c.GetString() ?? "" : c.ToString())
                     .Where(c => !string.IsNullOrEmpty(c))
                     .ToList();
    }

    public static async Task<JsonElement> CreateDocumentCategoryAsync(string category)
    {
        var trimmed = category.Trim();
        if (trimmed.Length == 0)
        {
            throw new ArgumentException("Document category is required.");
        }

        var data = new { document_category = trimmed };
        var response = await ApiClient.PostAsync(
            ResourcePath("Document Category"),
            data);

        // Falls back to the whole reply when it has no data field.
        return response.GetPropertyOrNull("data") ?? response;
    }

    public static async Task<JsonElement> CreateDocumentNameAsync(string documentName, string documentCategory)
    {
        var trimmedName = documentName.Trim();
        var trimmedCategory = documentCategory.Trim();

        if (trimmedName.Length == 0)
        {
            throw new ArgumentException("Document name is required.");
        }

        if (trimmedCategory.Length == 0)
        {
            // A document name is always created under a category, so both values are required.
            throw new ArgumentException("Document category is required before adding a document name.");
        }

        var data = new
        {
            document_names = trimmedName,
            document_category = trimmedCategory,
        };

        var response = await ApiClient.PostAsync(
            ResourcePath("Document Names"),
            data);

        return response.GetPropertyOrNull("data") ?? response;
    }
}
