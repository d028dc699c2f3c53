/*
 * Fetches open projects through a custom RPC and returns the raw records. The reply's data may be
 * an object holding records or a bare array; any other shape gives an empty list.
 */
using System.Text.Json;

namespace Alvofen.App.Services.Api;

public static class ProjectsService
{
    public static async Task<List<JsonElement>> GetAllProjectsAsync(int limit = 100)
    {
        var param = new Dictionary<string, string>
        {
            ["limit_start"] = "0",
            ["limit_page_length"] = limit.ToString(),
            ["status"] = "Open"
        };

        var result = await ApiClient.GetAsync(
            "/api/method/ca_erp.api.get_all_projects",
            param);

        var data = result.GetPropertyOrNull("data");
        if (data is not { } d)
        {
            return new List<JsonElement>();
        }

        // An object data value is read through its records array; a missing records value yields
        // an empty list.
        if (d.ValueKind == JsonValueKind.Object)
        {
            return d.GetPropertyOrNull("records").EnumerateArrayOrEmpty().ToList();
        }
        if (d.ValueKind == JsonValueKind.Array)
        {
            return d.EnumerateArray().ToList();
        }

        return new List<JsonElement>();
    }
}
