/*
 * Fetches the teams under the current user from a server method and turns a loosely shaped
 * response into a sorted, de-duplicated list of JSON objects with one name property. Items may be
 * bare strings or objects, where FirstNonEmpty picks the first usable name field.
 */
using System.Text.Json;

namespace Alvofen.App.Services.Api;

public static class TeamsService
{
    private const string TeamsUnderMePath = "/api/method/frappe_whatsapp.whatsapp_chat.get_whatsapp_team_under_me";

    public static async Task<List<JsonElement>> GetTeamsForCurrentUserAsync()
    {
        var resp = await ApiClient.GetAsync(TeamsUnderMePath);
        // The payload is taken from "message", then "data", else the whole response is used.
        var payload = resp.GetPropertyOrNull("message") ?? resp.GetPropertyOrNull("data") ?? resp;
        if (payload.ValueKind == JsonValueKind.Object)
        {
            // An object payload is unwrapped once more; if no key matches it stays an object and
            // the result is empty.
            payload = payload.GetPropertyOrNull("teams")
                      ?? payload.GetPropertyOrNull("data")
                      ?? payload.GetPropertyOrNull("message")
                      ?? payload;
        }

        // Case-insensitive set, so "Alpha" and "alpha " become one entry, keeping the first
        // trimmed spelling.
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (payload.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in payload.EnumerateArray())
            {
                var raw = item.ValueKind == JsonValueKind.String
                    ? item.GetString() ?? ""
                    : FirstNonEmpty(
                        item.GetStringOrEmpty("name"),
                        item.GetStringOrEmpty("whatsapp_team"),
                        item.GetStringOrEmpty("team"),
                        item.GetStringOrEmpty("team_name"));
                if (!string.IsNullOrWhiteSpace(raw)) names.Add(raw.Trim());
            }
        }

        // Each name becomes {"name": value}, giving the same element shape as name-only API
        // records.
        return names
            .OrderBy(name => name, StringComparer.OrdinalIgnoreCase)
            .Select(name => JsonSerializer.SerializeToElement(new { name }))
            .ToList();
    }

    private static string FirstNonEmpty(params string[] values)
        => values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value)) ?? "";
}
