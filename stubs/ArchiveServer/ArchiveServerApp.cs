// Stand-in for the archive web server: the endpoints the client calls, answering in the shapes
// the client reads. Every endpoint but sign-in wants a token that sign-in issued.
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.StaticFiles;

namespace ArchiveServer;

public static class ArchiveServerApp
{
    private const string LoginPath = "/api/method/frappe_whatsapp.login.app_login";
    private static readonly FileExtensionContentTypeProvider ContentTypes = new();

    private static readonly (string Field, string Label)[] TreeLevels =
    [
        ("customer", "Customer"),
        ("year", "Financial Year"),
        ("document_category", "Document Category"),
    ];

    public static WebApplication Create(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        if (string.IsNullOrEmpty(builder.Configuration["urls"]))
        {
            builder.WebHost.UseUrls("http://localhost:5080");
        }
        builder.Services.AddSingleton(ArchiveStore.FromSeed(Path.Combine(AppContext.BaseDirectory, "seed.json")));
        var app = builder.Build();
        var store = app.Services.GetRequiredService<ArchiveStore>();

        app.Use(async (context, next) =>
        {
            bool signedIn;
            // Only the exact Authorization text that sign-in issued passes here. Frappe also
            // accepts a session cookie, or the same key and secret sent as Basic credentials.
            lock (store) signedIn = store.Tokens.ContainsKey(context.Request.Headers.Authorization.ToString());
            if (context.Request.Path != LoginPath && !signedIn)
            {
                await Error(401, "Not signed in.").ExecuteAsync(context);
                return;
            }
            await next();
        });

        app.MapPost(LoginPath, (JsonObject body) =>
        {
            lock (store) return Login(store, body);
        });
        app.MapGet("/api/method/frappe.client.get_list", (HttpRequest request) =>
        {
            lock (store) return Results.Json(new { message = ArchiveStore.Query(store.Table((string?)request.Query["doctype"] ?? ""), request.Query) });
        });
        app.MapGet("/api/resource/{doctype}", (string doctype, HttpRequest request) =>
        {
            lock (store) return Results.Json(new { data = ArchiveStore.Query(store.Table(doctype), request.Query) });
        });
        app.MapPost("/api/resource/{doctype}", (string doctype, JsonObject body) =>
        {
            lock (store) return CreateMaster(store, doctype, body);
        });
        app.MapGet("/api/method/ca_erp.api.get_suggested_document_category", () =>
        {
            lock (store) return Results.Json(new { data = store.Table("Document Category").Select(c => ArchiveStore.Str(c["document_category"])).ToList() });
        });
        app.MapGet("/api/method/ca_erp.api.get_suggested_document_names", () =>
        {
            lock (store) return Results.Json(new { data = store.Table("Document Names").Select(n => n.DeepClone()).ToList() });
        });
        app.MapGet("/api/method/ca_erp.api.get_all_projects", (HttpRequest request) =>
        {
            lock (store)
            {
                var status = (string?)request.Query["status"] ?? "";
                var projects = store.Table("Project").Where(p => status.Length == 0 || ArchiveStore.Str(p["status"]) == status);
                return Results.Json(new { data = new { records = ArchiveStore.Query(projects, request.Query) } });
            }
        });
        app.MapGet("/api/method/frappe_whatsapp.whatsapp_chat.get_whatsapp_team_under_me", () =>
        {
            lock (store) return Results.Json(new { message = store.WhatsappTeams.Select(name => new { name }).ToList() });
        });
        app.MapPost("/api/method/ca_erp.api.create_document_archive", (JsonObject body) =>
        {
            lock (store) return CreateArchive(store, body);
        });
        app.MapPost("/api/method/ca_erp.api.create_document_template_with_masters", (JsonObject body) =>
        {
            lock (store) return CreateTemplate(store, body);
        });
        app.MapGet("/api/method/ca_erp.api.get_document_archives", (HttpRequest request) =>
        {
            lock (store) return ListArchives(store, request.Query);
        });
        app.MapGet("/api/method/ca_erp.document_archive_tree.get_hierarchy", (HttpRequest request) =>
        {
            if (request.Query["source_doctype"] != "Document Archive") return Error(417, "Unknown source doctype.");
            return Results.Json(new { message = new { levels = TreeLevels.Select(l => new { field = l.Field, label = l.Label }) } });
        });
        app.MapPost("/api/method/ca_erp.document_archive_tree.get_children", (JsonObject body) =>
        {
            lock (store) return Children(store, body);
        });
        app.MapGet("/api/method/ca_erp.document_archive_tree.search", (HttpRequest request) =>
        {
            lock (store)
            {
                var text = ((string?)request.Query["search_text"] ?? "").Trim();
                var limit = int.TryParse(request.Query["limit_page_length"], out var n) && n > 0 ? n : 50;
                var files = text.Length == 0
                    ? []
                    : store.Table("Document Archive")
                        .Where(a => new[] { "document_name", "document_number", "udin" }
                            .Any(f => ArchiveStore.Str(a[f]).Contains(text, StringComparison.OrdinalIgnoreCase)))
                        .Take(limit)
                        .Select(a => a.DeepClone())
                        .ToList();
                return Results.Json(new { message = new { files } });
            }
        });
        app.MapGet("/private/files/{file}", (HttpRequest request) =>
        {
            byte[]? bytes;
            lock (store) store.Files.TryGetValue(request.Path, out bytes);
            if (bytes is null) return Error(404, "File not found.");
            return Results.Bytes(bytes, ContentTypes.TryGetContentType(request.Path, out var type) ? type : "application/octet-stream");
        });
        return app;
    }

    private static IResult Error(int status, string message) => Results.Json(new { message }, statusCode: status);

    private static string Text(JsonObject body, string key) => ArchiveStore.Str(body[key]).Trim();

    private static string NewToken() => Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();

    private static IResult Login(ArchiveStore store, JsonObject body)
    {
        var user = store.Users.FirstOrDefault(u =>
            ArchiveStore.Str(u["email"]).Equals(Text(body, "usr"), StringComparison.OrdinalIgnoreCase)
            && ArchiveStore.Str(u["password"]) == ArchiveStore.Str(body["pwd"]));
        if (user is null) return Error(401, "Invalid login credentials");

        var (apiKey, apiSecret) = (NewToken(), NewToken());
        var token = $"token {apiKey}:{apiSecret}";
        store.Tokens[token] = ArchiveStore.Str(user["email"]);
        return Results.Json(new
        {
            message = "Logged In",
            full_name = ArchiveStore.Str(user["full_name"]),
            key_details = new { api_key = apiKey, api_secret = apiSecret, auth_token = token },
            user_details = new[] { new { name = ArchiveStore.Str(user["email"]), mobile_no = ArchiveStore.Str(user["mobile_no"]) } },
            whatsapp_details = new
            {
                whatsapp_number = ArchiveStore.Str(user["whatsapp_number"]),
                whatsapp_display_name = ArchiveStore.Str(user["whatsapp_display_name"]),
            },
        });
    }

    /// <summary>
    /// Creates a Document Category, Document Names or Fiscal Year record; a blank required value is
    /// refused with 417 and a duplicate with 409, as the real server does.
    /// </summary>
    private static IResult CreateMaster(ArchiveStore store, string doctype, JsonObject body)
    {
        string[] required = doctype switch
        {
            "Document Category" => ["document_category"],
            "Document Names" => ["document_names", "document_category"],
            "Fiscal Year" => ["year", "year_start_date", "year_end_date"],
            _ => [],
        };
        // Any doctype other than these three is refused with 403 in this stub. Frappe's resource
        // API creates any doctype the caller has permission to create.
        if (required.Length == 0) return Error(403, $"Creating {doctype} is not permitted.");
        var missing = required.FirstOrDefault(f => Text(body, f).Length == 0);
        if (missing is not null) return Error(417, $"Value missing for {doctype}: {missing}");

        var table = store.Table(doctype);
        if (table.Any(r => required.Take(doctype == "Fiscal Year" ? 1 : required.Length)
                .All(f => ArchiveStore.Str(r[f]).Equals(Text(body, f), StringComparison.OrdinalIgnoreCase))))
        {
            return Error(409, $"{doctype} {Text(body, required[0])} already exists");
        }

        var name = Text(body, required[0]);
        // A new document name takes the next number that no record of its table holds.
        if (doctype == "Document Names")
        {
            do name = $"DN-{store.NextNumber():D5}";
            while (table.Any(r => ArchiveStore.Str(r["name"]) == name));
        }
        var record = new JsonObject { ["name"] = name };
        foreach (var field in required) record[field] = Text(body, field);
        table.Add(record);
        return Results.Json(new { data = record.DeepClone() });
    }

    /// <summary>
    /// Decodes a data URL ("data:MIME;base64,...") and stores its bytes under a new file address.
    /// </summary>
    private static string? StoreFile(ArchiveStore store, string dataUrl, string stem)
    {
        var match = System.Text.RegularExpressions.Regex.Match(dataUrl, "^data:([^;,]*);base64,(.*)$", System.Text.RegularExpressions.RegexOptions.Singleline);
        if (!match.Success) return null;
        byte[] bytes;
        try { bytes = Convert.FromBase64String(match.Groups[2].Value); }
        catch (FormatException) { return null; }
        var extension = ContentTypes.Mappings.FirstOrDefault(m => m.Value == match.Groups[1].Value).Key ?? ".bin";
        var address = $"/private/files/{stem}{extension}";
        store.Files[address] = bytes;
        return address;
    }

    private static IResult CreateArchive(ArchiveStore store, JsonObject body)
    {
        var missing = new[] { "document_name", "document_category", "customer", "year", "file_attachment" }
            .FirstOrDefault(f => Text(body, f).Length == 0);
        if (missing is not null) return Error(417, $"Value missing for Document Archive: {missing}");

        var number = store.NextNumber();
        var name = $"DA-{number:D5}";
        var file = StoreFile(store, Text(body, "file_attachment"), name);
        if (file is null) return Error(417, "file_attachment must be a base64 data URL.");

        var archive = new JsonObject
        {
            ["name"] = name,
            ["document_number"] = name,
            ["udin"] = $"UDIN{DateTime.UtcNow:yyyyMMdd}{number:D6}",
            ["document_name"] = Text(body, "document_name"),
            ["document_category"] = Text(body, "document_category"),
            ["customer"] = Text(body, "customer"),
            ["project"] = Text(body, "project"),
            ["task"] = Text(body, "task"),
            ["year"] = Text(body, "year"),
            ["whatsapp_team"] = Text(body, "team_member"),
            ["status"] = Text(body, "document_status"),
            ["file_attachment"] = file,
            ["creation"] = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss.ffffff"),
        };
        store.Table("Document Archive").Add(archive);
        return Results.Json(new { message = new { success = true, data = archive.DeepClone() } });
    }

    /// <summary>
    /// Stores a template with its file, adding its category and document name when they are new.
    /// Failures answer HTTP 200 with success false, which the client checks.
    /// </summary>
    private static IResult CreateTemplate(ArchiveStore store, JsonObject body)
    {
        var documentName = Text(body, "document_name");
        var category = Text(body, "document_category");
        if (documentName.Length == 0 || category.Length == 0)
        {
            return Results.Json(new { success = false, message = "Document name and document category are required." });
        }
        var name = $"DT-{store.NextNumber():D5}";
        var file = StoreFile(store, Text(body, "file_attachment"), name);
        if (file is null)
        {
            return Results.Json(new { success = false, message = "file_attachment must be a base64 data URL." });
        }

        // Either is created only when new; a duplicate is refused and the existing one stays.
        CreateMaster(store, "Document Category", new JsonObject { ["document_category"] = category });
        CreateMaster(store, "Document Names", new JsonObject { ["document_names"] = documentName, ["document_category"] = category });

        var template = new JsonObject
        {
            ["name"] = name,
            ["document_name"] = documentName,
            ["document_category"] = category,
            ["status"] = Text(body, "status"),
            ["file_attachment"] = file,
        };
        store.Table("Document Template").Add(template);
        return Results.Json(new { success = true, message = "Document template created.", data = template.DeepClone() });
    }

    /// <summary>
    /// Number and name match by part, the other filters whole (ignoring case); pages count from 1.
    /// </summary>
    private static IResult ListArchives(ArchiveStore store, IQueryCollection query)
    {
        var archives = store.Table("Document Archive").AsEnumerable();
        foreach (var field in new[] { "document_number", "document_name", "customer", "document_category", "year", "whatsapp_team", "status" })
        {
            var value = ((string?)query[field] ?? "").Trim();
            if (value.Length == 0) continue;
            var partial = field is "document_number" or "document_name";
            archives = archives.Where(a => partial
                ? ArchiveStore.Str(a[field]).Contains(value, StringComparison.OrdinalIgnoreCase)
                : ArchiveStore.Str(a[field]).Equals(value, StringComparison.OrdinalIgnoreCase));
        }

        var all = ArchiveStore.Sort(archives, (string?)query["order_by"] ?? "document_name", query["sort_by"]).ToList();
        var page = Math.Max(int.TryParse(query["page"], out var p) ? p : 1, 1);
        var pageSize = Math.Max(int.TryParse(query["page_size"], out var s) ? s : 20, 1);
        var records = all.Skip((page - 1) * pageSize).Take(pageSize).Select(a => a.DeepClone()).ToList();
        return Results.Json(new { data = new { records, total_count = all.Count, page, page_size = pageSize } });
    }

    /// <summary>
    /// The path narrows the archives level by level. Above the last level the answer holds the next
    /// level's folders with their counts; past it, the files.
    /// </summary>
    private static IResult Children(ArchiveStore store, JsonObject body)
    {
        if (ArchiveStore.Str(body["source_doctype"]) != "Document Archive") return Error(417, "Unknown source doctype.");
        var path = (body["path"] as JsonArray ?? []).OfType<JsonObject>().ToList();
        if (path.Count > TreeLevels.Length || path.Where((s, i) => ArchiveStore.Str(s["field"]) != TreeLevels[i].Field).Any())
        {
            return Error(417, "The path doesn't follow the hierarchy.");
        }

        var archives = store.Table("Document Archive").AsEnumerable();
        foreach (var segment in path)
        {
            var (field, value) = (ArchiveStore.Str(segment["field"]), ArchiveStore.Str(segment["value"]));
            archives = archives.Where(a => ArchiveStore.Str(a[field]).Equals(value, StringComparison.OrdinalIgnoreCase));
        }
        var udin = Text(body, "udin");
        if (udin.Length > 0)
        {
            archives = archives.Where(a => ArchiveStore.Str(a["udin"]).Equals(udin, StringComparison.OrdinalIgnoreCase));
        }

        var start = int.TryParse(ArchiveStore.Str(body["limit_start"]), out var st) ? st : 0;
        var length = int.TryParse(ArchiveStore.Str(body["limit_page_length"]), out var len) && len > 0 ? len : 100;
        if (path.Count < TreeLevels.Length)
        {
            var field = TreeLevels[path.Count].Field;
            var folders = archives
                .GroupBy(a => ArchiveStore.Str(a[field]), StringComparer.OrdinalIgnoreCase)
                .OrderBy(g => g.Key, StringComparer.OrdinalIgnoreCase)
                .Skip(start).Take(length)
                .Select(g => new { value = g.Key, count = g.Count() })
                .ToList();
            return Results.Json(new { message = new { field, folders, files = Array.Empty<object>() } });
        }

        var files = ArchiveStore.Sort(archives, "document_name", "asc")
            .Skip(start).Take(length)
            .Select(a => a.DeepClone())
            .ToList();
        return Results.Json(new { message = new { field = "", folders = Array.Empty<object>(), files } });
    }
}
