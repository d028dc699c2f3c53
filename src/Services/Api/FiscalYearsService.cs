/*
 * Lists fiscal year names, newest first. It also creates a fiscal year from a label whose first
 * part is a four-digit start year, with the year running from April 1 to March 31 of the next
 * year.
 */
using System.Text.Json;

namespace Alvofen.App.Services.Api;

public static class FiscalYearsService
{
    public static async Task<List<string>> GetFiscalYearsAsync(int limit = 0)
    {
        var result = await ApiClient.GetAsync(
            "/api/method/frappe.client.get_list",
            new Dictionary<string, string>
            {
                ["doctype"] = "Fiscal Year",
                ["fields"] = JsonSerializer.Serialize(new[] { "name" }),
                ["limit_page_length"] = limit.ToString(),
                ["limit_start"] = "0",
            });

        // Sorted by name, descending and ignoring case, so "2025-2026" comes before "2024-2025".
        // Records without a name are dropped.
        return result.GetPropertyOrNull("message")
                     .EnumerateArrayOrEmpty()
                     .Select(r => r.GetStringOrEmpty("name"))
                     .Where(n => n.Length > 0)
                     .OrderByDescending(n => n, StringComparer.OrdinalIgnoreCase)
                     .ToList();
    }

    public static async Task<JsonElement> CreateFiscalYearAsync(string yearLabel)
    {
        var trimmed = yearLabel.Trim();
        if (trimmed.Length == 0)
        {
            throw new ArgumentException("Financial year is required.");
        }

        // Takes the text before the first '-' or '_', so "2026-2027" and "2026" both give "2026".
        // The part after the separator is not checked.
        var startPart = trimmed.Split(new[] { '-', '_' })[0].Trim();
        // The upper bound of 9998 keeps startYear + 1 within DateTime's largest year, 9999.
        if (!int.TryParse(startPart, out var startYear) || startYear is < 1000 or > 9998)
        {
            throw new ArgumentException("Enter a year starting with a 4-digit number, e.g. 2026-2027.");
        }

        // For 2026, the year runs from 2026-04-01 to 2027-03-31.
        var yearStart = new DateTime(startYear, 4, 1);
        var yearEnd = new DateTime(startYear + 1, 3, 31);

        var data = new
        {
            year = trimmed,
            year_start_date = yearStart.ToString("yyyy-MM-dd"),
            year_end_date = yearEnd.ToString("yyyy-MM-dd"),
        };

        var response = await ApiClient.PostAsync(
            "/api/resource/" + Uri.EscapeDataString("Fiscal Year"),
            data);
        return response.GetPropertyOrNull("data") ?? response;
    }
}
