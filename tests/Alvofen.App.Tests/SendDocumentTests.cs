/*
 * Calls the app's API services against the shared in-process archive server and checks what they
 * send and return. One test archives a real file and finds the record and its bytes in the server
 * store by the returned UDIN. Other tests cover the lookup calls, the creation of categories,
 * document names and financial years, and the refusals that come either from the client's own
 * checks (ArgumentException) or from the server (ApiException with its status code). The last test
 * checks local matching of typed text against lookup options and needs no server.
 */
using System.Text.Json;
using Alvofen.App.Models;
using Alvofen.App.Services.Api;
using Alvofen.App.Services.Import;
using Xunit;

namespace Alvofen.App.Tests;

[Collection("archive server")]
public sealed class SendDocumentTests(ArchiveServerFixture server)
{
    [Fact]
    public async Task A_sent_document_is_archived_with_its_values_and_file_and_its_udin_comes_back()
    {
        await server.SignInAsync();
        var file = Path.Combine(ArchiveServerFixture.NewTempDir(), "report.pdf");
        var bytes = "%PDF-1.4 test"u8.ToArray();
        await File.WriteAllBytesAsync(file, bytes);

        var result = await ArchiveService.CreateDocumentArchiveAsync(
            document_name: "Audit Report", document_category: "Audit", filePath: file,
            project: "PROJ-0001", customer: "Acme Traders", task: "TASK-0001", year: "2026-2027",
            team_member: "Audit Team", document_status: "Final");

        // The UDIN is read from the create response and then used as the key to find the stored
        // archive record.
        var udin = ArchiveService.ExtractUdin(result);
        Assert.NotEqual("", udin);
        var stored = server.Store.Table("Document Archive").Single(a => (string?)a["udin"] == udin);
        Assert.Equal("Acme Traders", (string?)stored["customer"]);
        Assert.Equal("TASK-0001", (string?)stored["task"]);
        Assert.Equal("Final", (string?)stored["status"]);
        // The store keeps uploaded files by attachment name, and the bytes come back unchanged.
        // The next assertion shows that the ".pdf" extension is kept.
        Assert.Equal(bytes, server.Store.Files[(string)stored["file_attachment"]!]);
        Assert.EndsWith(".pdf", (string)stored["file_attachment"]!);
        // A response without a UDIN gives an empty string, not an exception.
        Assert.Equal("", ArchiveService.ExtractUdin(JsonDocument.Parse("""{"message":{"success":true}}""").RootElement));
    }

    [Fact]
    public async Task Lookups_follow_the_category_and_the_project()
    {
        await server.SignInAsync();

        var auditNames = await DocumentsService.GetDocumentNamesAsync("Audit");
        Assert.Equal(["Audit Report", "Balance Sheet"], auditNames.Select(n => n.GetStringOrEmpty("document_names")));

        var oneProject = await TasksService.GetTasksForProjectAsync("PROJ-0001");
        Assert.Equal(["Collect ledgers", "Verify stock"], oneProject.Select(t => t.GetStringOrEmpty("subject")));
        var twoProjects = await TasksService.GetTasksForProjectsAsync(["PROJ-0001", "PROJ-0002"]);
        // Tasks from both projects come back in one list. "File GSTR-3B" belongs only to the
        // second project.
        Assert.Equal(["Collect ledgers", "File GSTR-3B", "Verify stock"], twoProjects.Select(t => t.GetStringOrEmpty("subject")));

        var projects = await ProjectsService.GetAllProjectsAsync();
        Assert.DoesNotContain(projects, p => p.GetStringOrEmpty("status") != "Open");
        var customers = await CustomersService.GetAllCustomersAsync("steel");
        // The search text "steel" in lowercase matches "Bharat Steel".
        Assert.Equal("Bharat Steel", Assert.Single(customers).GetStringOrEmpty("customer_name"));
        Assert.Equal(["Accounts Team", "Audit Team", "Tax Team"],
            (await TeamsService.GetTeamsForCurrentUserAsync()).Select(t => t.GetStringOrEmpty("name")));
    }

    [Fact]
    public async Task Categories_document_names_and_financial_years_can_be_added()
    {
        await server.SignInAsync();
        var category = "Category " + Guid.NewGuid().ToString("N")[..8];
        // A record already holds the id that the server's next number would give.
        var names = server.Store.Table("Document Names");
        // If NextNumber() returns 7, the preset record is "DN-00008", so the name created below
        // must end up with some other id.
        names.Add(new() { ["name"] = $"DN-{server.Store.NextNumber() + 1:D5}", ["document_names"] = "Taken", ["document_category"] = "Tax" });

        // The padded category is trimmed, because the list is later expected to contain the bare
        // name.
        await DocumentsService.CreateDocumentCategoryAsync(" " + category + " ");
        var name = await DocumentsService.CreateDocumentNameAsync("Engagement Letter", category);
        // Exactly one record carries the new name's id, so the taken id was not reused.
        Assert.Single(names, n => (string?)n["name"] == name.GetStringOrEmpty("name"));
        var year = await FiscalYearsService.CreateFiscalYearAsync("2031-2032");

        Assert.Contains(category, await DocumentsService.GetDocumentCategoriesAsync());
        Assert.Equal(category, name.GetStringOrEmpty("document_category"));
        Assert.Equal(["Engagement Letter"],
            (await DocumentsService.GetDocumentNamesAsync(category)).Select(n => n.GetStringOrEmpty("document_names")));
        // A year written as "2031-2032" spans 1 April 2031 to 31 March 2032.
        Assert.Equal("2031-04-01", year.GetStringOrEmpty("year_start_date"));
        Assert.Equal("2032-03-31", year.GetStringOrEmpty("year_end_date"));
        Assert.Equal("2031-2032", (await FiscalYearsService.GetFiscalYearsAsync())[0]);
    }

    [Fact]
    public async Task Blank_values_and_duplicates_are_refused()
    {
        await server.SignInAsync();

        await Assert.ThrowsAsync<ArgumentException>(() => DocumentsService.CreateDocumentCategoryAsync("  "));
        await Assert.ThrowsAsync<ArgumentException>(() => DocumentsService.CreateDocumentNameAsync("Letter", ""));
        // Years not written as two years joined by a hyphen are refused before any request is
        // sent.
        await Assert.ThrowsAsync<ArgumentException>(() => FiscalYearsService.CreateFiscalYearAsync("FY-2030"));

        // "audit" in lowercase collides with the existing "Audit", so the duplicate check ignores
        // case.
        var duplicate = await Assert.ThrowsAsync<ApiException>(() => DocumentsService.CreateDocumentCategoryAsync("audit"));
        Assert.Equal(409, duplicate.StatusCode);
        Assert.Contains("already exists", duplicate.ServerMessage);
        await Assert.ThrowsAsync<ApiException>(() => DocumentsService.CreateDocumentNameAsync("Audit Report", "Audit"));
        await Assert.ThrowsAsync<ApiException>(() => FiscalYearsService.CreateFiscalYearAsync("2025-2026"));

        var file = Path.Combine(ArchiveServerFixture.NewTempDir(), "a.pdf");
        await File.WriteAllTextAsync(file, "x");
        var missing = await Assert.ThrowsAsync<ApiException>(() => ArchiveService.CreateDocumentArchiveAsync(
            "Audit Report", "Audit", file, "", customer: "", "", "2026-2027", "", ""));
        Assert.Equal(417, missing.StatusCode);
    }

    [Fact]
    public void Typed_text_resolves_to_an_exact_or_a_single_partial_match()
    {
        LookupOption[] options = [new("Audit Report", 1), new("Audit Plan", 2), new("Balance Sheet", 3)];

        // Padding and case are ignored for an exact match.
        Assert.Equal(2, LookupResolver.Resolve(" audit plan ", options)?.Data);
        Assert.Equal(3, LookupResolver.Resolve("sheet", options)?.Data);
        // "audit" is part of two names and equals neither of them, so there is no single match and
        // the result is null.
        Assert.Null(LookupResolver.Resolve("audit", options));
        Assert.Null(LookupResolver.Resolve("  ", options));
    }
}
