using System.Text.Json;

namespace Alvofen.App.Services.Api;

public static class TasksService
{
    /// <summary>
    /// Fetch the open tasks for a single project, ordered by subject, limited to
    /// 100 results by default.
    /// </summary>
    public static Task<List<JsonElement>> GetTasksForProjectAsync(string projectName, int limit = 100)
        => GetTasksAsync(new object[] { "project", "=", projectName }, limit);

    /// <summary>
    /// Fetch the open tasks for any of a collection of projects.
    /// </summary>
    public static async Task<List<JsonElement>> GetTasksForProjectsAsync(IReadOnlyCollection<string> projectNames, int limit = 100)
    {
        // An empty collection returns an empty list without calling the server, so no filter with
        // an empty "in" list is ever sent.
        if (projectNames.Count == 0) return new();
        return await GetTasksAsync(new object[] { "project", "in", projectNames.ToArray() }, limit);
    }

    private static async Task<List<JsonElement>> GetTasksAsync(object projectFilter, int limit)
    {
        // Both filters are combined, so a task must match the project filter and also not be in a
        // terminal status.
        var filters = new object[]
        {
            projectFilter,
            // Exclude tasks that are already terminal — they're done, no point showing them.
            new object[] { "status", "not in", new[] { "Cancelled", "Completed" } }
        };
        // Fields and filters are sent as JSON text inside query parameters; paging always starts
        // at the first row, so at most limit tasks come back.
        var parameters = new Dictionary<string, string>
        {
            ["fields"]            = JsonSerializer.Serialize(new[] { "name", "subject", "status" }),
            ["filters"]           = JsonSerializer.Serialize(filters),
            ["order_by"]          = "subject asc",
            ["limit_page_length"] = limit.ToString(),
            ["limit_start"]       = "0",
        };
        var resp = await ApiClient.GetAsync("/api/resource/Task", parameters);
        // A response with no "data" array yields an empty list instead of throwing.
        return resp.GetPropertyOrNull("data").EnumerateArrayOrEmpty().ToList();
    }
}
