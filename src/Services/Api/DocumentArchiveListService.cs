/*
 * Requests one page of document archive records with paging, sort and filter parameters. Records
 * are parsed with DocumentArchiveRecord.FromJson and returned with the total count and the
 * requested page settings.
 */
using Alvofen.App.Models.Export;

namespace Alvofen.App.Services.Api;

public static class DocumentArchiveListService
{
    public static async Task<DocumentArchivePage> GetDocumentArchivesAsync(
        DocumentArchiveFilter filter,
        int page = 1,
        int pageSize = 20,
        string orderBy = "document_name",
        string sortBy = "asc")
    {
        var query = new Dictionary<string, string>
        {
            ["page"] = page.ToString(),
            ["page_size"] = pageSize.ToString(),
            ["order_by"] = orderBy,
            ["sort_by"] = sortBy,
        };

        // Blank filter values are left out of the query; Add writes into the query dictionary
        // declared above.
        Add("document_number", filter.DocumentNumber);
        Add("document_name", filter.DocumentName);
        Add("customer", filter.Customer);
        Add("document_category", filter.DocumentCategory);
        Add("year", filter.Year);
        Add("whatsapp_team", filter.WhatsappTeam);
        Add("status", filter.Status);

        var result = await ApiClient.GetAsync("/api/method/ca_erp.api.get_document_archives", query);
        // Accepts a reply wrapped in data or a flat one.
        var data = result.GetPropertyOrNull("data") ?? result;
        var records = data
            .GetPropertyOrNull("records")
            .EnumerateArrayOrEmpty()
            .Select(DocumentArchiveRecord.FromJson)
            .ToList();

        // Without a numeric total_count, the total falls back to the records on this page. For
        // example, 20 returned records give a total of 20.
        var total = data.GetPropertyOrNull("total_count") is { ValueKind: System.Text.Json.JsonValueKind.Number } n
            ? n.GetInt32()
            : records.Count;

        return new DocumentArchivePage(records, total, page, pageSize);

        void Add(string key, string value)
        {
            if (!string.IsNullOrWhiteSpace(value)) query[key] = value;
        }
    }
}
