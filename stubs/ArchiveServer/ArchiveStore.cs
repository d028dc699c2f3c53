// Stand-in for the archive web server: its records, one list per doctype, seeded from seed.json
// and kept in memory, with the list query (filters, order, paging, fields) its endpoints share.
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace ArchiveServer;

public sealed class ArchiveStore
{
    public List<JsonObject> Users { get; } = [];
    public List<string> WhatsappTeams { get; } = [];
    public Dictionary<string, string> Tokens { get; } = [];
    /// <summary>
    /// Stored files by their address (file_attachment).
    /// </summary>
    public Dictionary<string, byte[]> Files { get; } = [];
    private readonly Dictionary<string, List<JsonObject>> _tables = new(StringComparer.OrdinalIgnoreCase);
    private int _counter;

    public static ArchiveStore FromSeed(string path)
    {
        var store = new ArchiveStore();
        var seed = JsonNode.Parse(File.ReadAllText(path))!.AsObject();
        store.Users.AddRange(seed["users"]!.AsArray().Select(u => u!.AsObject()));
        store.WhatsappTeams.AddRange(seed["whatsapp_teams"]!.AsArray().Select(t => (string)t!));
        foreach (var (doctype, rows) in seed["doctypes"]!.AsObject())
        {
            store.Table(doctype).AddRange(rows!.AsArray().Select(r => r!.AsObject()));
        }
        return store;
    }

    public List<JsonObject> Table(string doctype)
    {
        if (!_tables.TryGetValue(doctype, out var table)) _tables[doctype] = table = [];
        return table;
    }

    public int NextNumber() => ++_counter;

    public static string Str(JsonNode? node) =>
        node is JsonValue value && value.TryGetValue<string>(out var s) ? s : node?.ToJsonString() ?? "";

    /// <summary>
    /// Frappe's list parameters: filters as [[field, op, value]] or {field: value} (ops =, !=, like,
    /// in, not in), order_by "field asc|desc", limit_start, limit_page_length (0 means all) and
    /// fields (the names to return).
    /// </summary>
    public static List<JsonObject> Query(IEnumerable<JsonObject> rows, IQueryCollection query)
    {
        var filters = ParseFilters(query["filters"]);
        var result = rows.Where(r => filters.All(f => Matches(r, f.Field, f.Op, f.Value)));

        var order = ((string?)query["order_by"] ?? "").Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (order.Length > 0)
        {
            // Rows sort by the field's text, ignoring case, so numbers and dates order as strings
            // here ("10" before "9"). Frappe's database orders them by column type.
            result = Sort(result, order[0], order.Length > 1 ? order[1] : "asc");
        }

        result = result.Skip(int.TryParse(query["limit_start"], out var start) ? start : 0);
        // With no limit_page_length, every row comes back in this stub, where Frappe's list calls
        // default to 20 rows.
        if (int.TryParse(query["limit_page_length"], out var length) && length > 0)
        {
            result = result.Take(length);
        }

        // With no fields parameter, every field of each row is returned here, whereas Frappe's
        // list calls return only each record's name.
        var fields = string.IsNullOrEmpty(query["fields"])
            ? null
            : JsonSerializer.Deserialize<List<string>>((string)query["fields"]!);
        return result.Select(r => Project(r, fields)).ToList();
    }

    /// <summary>
    /// By the field's text, ignoring case; direction "desc" sorts down, anything else up.
    /// </summary>
    public static IEnumerable<JsonObject> Sort(IEnumerable<JsonObject> rows, string field, string? direction) =>
        string.Equals(direction, "desc", StringComparison.OrdinalIgnoreCase)
            ? rows.OrderByDescending(r => Str(r[field]), StringComparer.OrdinalIgnoreCase)
            : rows.OrderBy(r => Str(r[field]), StringComparer.OrdinalIgnoreCase);

    public static JsonObject Project(JsonObject row, IReadOnlyCollection<string>? fields)
    {
        var copy = new JsonObject();
        foreach (var (key, value) in row)
        {
            if (fields is null || fields.Contains("*") || fields.Contains(key)) copy[key] = value?.DeepClone();
        }
        return copy;
    }

    private static List<(string Field, string Op, JsonNode? Value)> ParseFilters(string? text)
    {
        var list = new List<(string, string, JsonNode?)>();
        if (string.IsNullOrWhiteSpace(text)) return list;
        var node = JsonNode.Parse(text);
        if (node is JsonObject obj)
        {
            list.AddRange(obj.Select(kv => (kv.Key, "=", kv.Value)));
        }
        else if (node is JsonArray array)
        {
            foreach (var item in array.OfType<JsonArray>())
            {
                // [field, op, value], or [doctype, field, op, value]
                var offset = item.Count == 4 ? 1 : 0;
                list.Add((Str(item[offset]), Str(item[offset + 1]).ToLowerInvariant(), item[offset + 2]));
            }
        }
        return list;
    }

    private static bool Matches(JsonObject row, string field, string op, JsonNode? value)
    {
        var actual = Str(row[field]);
        // Only these five operators are known. Any other, such as ">" or "between", which Frappe
        // accepts, throws here.
        return op switch
        {
            "=" => actual.Equals(Str(value), StringComparison.OrdinalIgnoreCase),
            "!=" => !actual.Equals(Str(value), StringComparison.OrdinalIgnoreCase),
            "like" => Regex.IsMatch(actual,
                "^" + Regex.Escape(Str(value)).Replace("%", ".*").Replace("_", ".") + "$",
                RegexOptions.IgnoreCase | RegexOptions.Singleline),
            "in" => InList(actual, value),
            "not in" => !InList(actual, value),
            _ => throw new ArgumentException($"Unsupported filter operator \"{op}\"."),
        };
    }

    private static bool InList(string actual, JsonNode? list) =>
        list is JsonArray items && items.Any(i => Str(i).Equals(actual, StringComparison.OrdinalIgnoreCase));
}
