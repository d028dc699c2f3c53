/*
 * Browses the document archive as a tree defined by the server. It fetches the hierarchy schema,
 * lists the children under a path of segments with paging, and runs a free-text search. Each call
 * sends the same source_doctype and reads the payload from message when present, otherwise from
 * the whole reply.
 */
using Alvofen.App.Models.Export;

namespace Alvofen.App.Services.Api;

public static class DocumentArchiveTreeService
{
    private const string SourceDoctype = "Document Archive";

    public static async Task<DocumentArchiveHierarchySchema> GetHierarchyAsync()
    {
        var result = await ApiClient.GetAsync(
            "/api/method/ca_erp.document_archive_tree.get_hierarchy",
            new Dictionary<string, string> { ["source_doctype"] = SourceDoctype });

        var message = result.GetPropertyOrNull("message") ?? result;
        return DocumentArchiveHierarchySchema.FromJson(message);
    }

    /// <summary>
    /// Children are paged by limitStart and limitPageLength. The path is sent as a JSON list of
    /// each segment's ToRequestObject form.
    /// </summary>
    public static async Task<DocumentArchiveChildren> GetChildrenAsync(
        IReadOnlyList<DocumentArchivePathSegment> path,
        int limitStart = 0,
        int limitPageLength = 100,
        string? udin = null)
    {
        var body = new Dictionary<string, object?>
        {
            ["source_doctype"] = SourceDoctype,
            ["path"] = path.Select(p => p.ToRequestObject()).ToList(),
            ["limit_start"] = limitStart,
            ["limit_page_length"] = limitPageLength,
        };

        // udin is sent only when it is not blank, so the default null adds no field.
        if (!string.IsNullOrWhiteSpace(udin))
        {
            body["udin"] = udin;
        }

        // Posted as JSON because the body holds a nested path list; the request is given 20
        // seconds.
        var result = await ApiClient.PostJsonAsync(
            "/api/method/ca_erp.document_archive_tree.get_children",
            body,
            timeoutSeconds: 20);

        var message = result.GetPropertyOrNull("message") ?? result;
        return DocumentArchiveChildren.FromJson(message);
    }

    public static async Task<List<DocumentArchiveRecord>> SearchAsync(
        string searchText,
        int limitPageLength = 50)
    {
        var param = new Dictionary<string, string>
        {
            ["source_doctype"] = SourceDoctype,
            ["search_text"] = searchText,
            ["limit_page_length"] = limitPageLength.ToString(),
        };

        var result = await ApiClient.GetAsync(
            "/api/method/ca_erp.document_archive_tree.search",
            param);

        var message = result.GetPropertyOrNull("message") ?? result;
        // Search results come from a files array; a missing or non-array files value yields an
        // empty list.
        var files = message.GetPropertyOrNull("files").EnumerateArrayOrEmpty();

        return files.Select(DocumentArchiveRecord.FromJson).ToList();
    }
}
