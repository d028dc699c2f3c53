/*
 * Fetches customers through the generic list RPC, newest first, optionally narrowed by a like
 * match on customer_name. Returns the raw records from message, or an empty list when message is
 * missing or not an array.
 */
using System.Text.Json;

namespace Alvofen.App.Services.Api;

public static class CustomersService
{
    public static async Task<List<JsonElement>> GetAllCustomersAsync(string search = "", int limit = 0)
    {
        var filters = new List<object>();
        // The search text is wrapped in % on both sides so it matches anywhere in the name. A
        // blank search sends no filters at all.
        if (!string.IsNullOrWhiteSpace(search))
            filters.Add(new object[] { "customer_name", "like", $"%{search}%" });

        var param = new Dictionary<string, string>
        {
            ["doctype"] = "Customer",
            ["fields"] = JsonSerializer.Serialize(
                new[] { "name", "customer_name", "industry", "customer_group" }),
            ["order_by"] = "creation desc",
            ["limit_page_length"] = limit.ToString(),
            ["limit_start"] = "0",
        };
        if (filters.Count > 0)
            param["filters"] = JsonSerializer.Serialize(filters);

        var result = await ApiClient.GetAsync("/api/method/frappe.client.get_list", param);
        return result.GetPropertyOrNull("message")
                     .EnumerateArrayOrEmpty()
                     .ToList();
    }
}
