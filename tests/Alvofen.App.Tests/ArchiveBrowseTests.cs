/*
 * Tests the client's archive services against the archive server shared through
 * ArchiveServerFixture, and the local storage of export and import plans. The browse tests sign in
 * and archive two documents under a financial year of their own through ArchiveService. They then
 * read those documents back by list filter and paging, by walking the customer, year and category
 * tree, by search and by download. The plan tests take a new app data directory, write plan files
 * through ExportPlanStorage or ImportPlanStorage, and check which plan FindLatestResumable offers.
 */
using Alvofen.App.Models.Export;
using Alvofen.App.Models.Import;
using Alvofen.App.Services.Api;
using Alvofen.App.Services.Export;
using Alvofen.App.Services.Import;
using Xunit;

namespace Alvofen.App.Tests;

/// <summary>
/// Every test class in one xUnit collection shares a single ArchiveServerFixture instance, and
/// their tests do not run in parallel with each other.
/// </summary>
[Collection("archive server")]
public sealed class ArchiveBrowseTests(ArchiveServerFixture server)
{
    /// <summary>
    /// Two archives in a financial year of their own, so other tests' archives don't show.
    /// </summary>
    private async Task<(string Year, byte[] Bytes)> ArchiveTwoAsync()
    {
        await server.SignInAsync();
        // The year is a number from 2100 to 8999 with an "-x" suffix, for example "4321-x". The
        // filters, tree folders and counts below then match on it exactly.
        var year = $"{Random.Shared.Next(2100, 9000)}-x";
        var dir = ArchiveServerFixture.NewTempDir();
        // The bytes include 250 and 0, which a text round trip could alter, so the download
        // comparison at the end checks raw bytes.
        var bytes = new byte[] { 1, 2, 3, 250, 0, 7 };
        await File.WriteAllBytesAsync(Path.Combine(dir, "ledger.xlsx"), bytes);
        await File.WriteAllTextAsync(Path.Combine(dir, "memo.pdf"), "memo");
        // Ledger and Memo differ in name, category, customer, team and status, so each filter or
        // folder below can tell them apart.
        await ArchiveService.CreateDocumentArchiveAsync("Ledger", "Audit", Path.Combine(dir, "ledger.xlsx"),
            "", "Acme Traders", "", year, "Audit Team", "Final");
        await ArchiveService.CreateDocumentArchiveAsync("Memo", "Tax", Path.Combine(dir, "memo.pdf"),
            "", "Bharat Steel", "", year, "Tax Team", "Draft");
        return (year, bytes);
    }

    [Fact]
    public async Task An_archived_document_is_found_by_filter_and_tree_and_downloaded()
    {
        var (year, bytes) = await ArchiveTwoAsync();

        // The server matches DocumentName by part, so "ledg" picks Ledger and not Memo, and Year
        // narrows the list to this test's two archives.
        var page = await DocumentArchiveListService.GetDocumentArchivesAsync(
            new DocumentArchiveFilter { Year = year, DocumentName = "ledg" });
        var ledger = Assert.Single(page.Records);
        Assert.Equal(("Acme Traders", "Audit Team", "Final"), (ledger.Customer, ledger.WhatsappTeam, ledger.Status));

        var schema = await DocumentArchiveTreeService.GetHierarchyAsync();
        Assert.Equal(["customer", "year", "document_category"], schema.Levels.Select(l => l.Field));
        var path = new List<DocumentArchivePathSegment>();
        // Each round asks for the children of the path so far. It expects that level's field and a
        // folder for this test's value: Acme Traders, then the year, then Audit. The segment is
        // then appended, so the next round goes one level deeper.
        foreach (var (level, value) in schema.Levels.Zip(new[] { "Acme Traders", year, "Audit" }))
        {
            var children = await DocumentArchiveTreeService.GetChildrenAsync(path);
            Assert.Equal(level.Field, children.Field);
            Assert.Contains(children.Folders, f => f.Value == value);
            path.Add(new DocumentArchivePathSegment(level.Field, value));
        }
        // With all three levels in the path, the answer lists files instead of folders, and the
        // udin narrows them to the ledger.
        var files = await DocumentArchiveTreeService.GetChildrenAsync(path, udin: ledger.Udin);
        Assert.Equal(ledger.Udin, Assert.Single(files.Files).Udin);
        Assert.Equal(ledger.DocumentNumber, Assert.Single(await DocumentArchiveTreeService.SearchAsync(ledger.Udin)).DocumentNumber);

        Assert.Equal(bytes, await DocumentArchiveDownloadService.DownloadFileAsync(ledger));
    }

    [Fact]
    public async Task Pages_hold_their_share_and_the_total_counts_every_match()
    {
        var (year, _) = await ArchiveTwoAsync();
        var filter = new DocumentArchiveFilter { Year = year };

        var first = await DocumentArchiveListService.GetDocumentArchivesAsync(filter, page: 1, pageSize: 1);
        var second = await DocumentArchiveListService.GetDocumentArchivesAsync(filter, page: 2, pageSize: 1, sortBy: "asc");
        var folders = await DocumentArchiveTreeService.GetChildrenAsync([new DocumentArchivePathSegment("customer", "Bharat Steel")]);

        // The total counts every archive that matches the filter, not just the records on the
        // page, so both one-record pages report 2.
        Assert.Equal((2, 2), (first.Total, second.Total));
        Assert.Equal(["Ledger", "Memo"], first.Records.Concat(second.Records).Select(r => r.DocumentName));
        // Under customer Bharat Steel, the folder for this year counts Memo alone, since Ledger
        // belongs to Acme Traders.
        Assert.Equal(1, folders.Folders.Single(f => f.Value == year).Count);
    }

    [Fact]
    public async Task A_record_without_a_file_is_not_downloaded()
    {
        var record = new DocumentArchiveRecord { DocumentName = "Empty" };

        // The record has no FileAttachment, and the error must name the document.
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => DocumentArchiveDownloadService.DownloadFileAsync(record));
        Assert.Contains("Empty", error.Message);
    }

    [Fact]
    public void Export_plans_skip_running_abandoned_and_completed_ones_for_resume()
    {
        // A new app data directory comes first, since the assertions expect exactly the plan saved
        // below.
        ArchiveServerFixture.UseNewAppDataDir();
        var now = DateTime.UtcNow;
        string Save(string status, DateTime created)
        {
            var plan = new ExportPlanRecord { PlanStatus = status, CreatedAtUtc = created, HierarchyLevelFieldKeys = ["customer"] };
            plan.Rows.Add(new ExportPlanRowRecord { DocumentNumber = "DA-1", FileAttachment = "/private/files/DA-1.pdf" });
            var path = ExportPlanStorage.NewPlanPath(plan.PlanId);
            ExportPlanStorage.Save(path, plan);
            return path;
        }

        // Paused wins over Draft because it was created two hours back, later than Draft's three.
        // The newer Running, Abandoned and Completed plans are all passed over.
        Save("Draft", now.AddHours(-3));
        var paused = Save("Paused", now.AddHours(-2));
        Save("Running", now.AddHours(-1));
        Save("Abandoned", now);
        Save("Completed", now);

        var latest = ExportPlanStorage.FindLatestResumable();
        Assert.Equal(paused, latest?.Path);
        // The found record must come back with its level keys and row attachment as they were
        // saved.
        Assert.Equal(["customer"], latest?.Record.HierarchyLevelFieldKeys);
        Assert.Equal("/private/files/DA-1.pdf", latest?.Record.Rows.Single().FileAttachment);
    }

    [Fact]
    public void Import_plans_are_saved_loaded_and_the_latest_unfinished_one_offered()
    {
        ArchiveServerFixture.UseNewAppDataDir();
        var older = new ImportPlanRecord { PlanStatus = "Draft", CreatedAtUtc = DateTime.UtcNow.AddDays(-1) };
        var running = new ImportPlanRecord { PlanStatus = "Running", StartedAtUtc = DateTime.UtcNow, RootFolder = "C:/Docs" };
        running.Rows.Add(new ImportPlanRowRecord { SourcePath = "C:/Docs/a.pdf", CustomerId = "Acme Traders", Status = "Ready" });
        ImportPlanStorage.Save(ImportPlanStorage.NewPlanPath(older.PlanId), older);
        var path = ImportPlanStorage.NewPlanPath(running.PlanId);
        ImportPlanStorage.Save(path, running);
        // A file that is not valid JSON sits beside the plans, and the search below must skip it
        // rather than fail.
        File.WriteAllText(Path.Combine(ImportPlanStorage.ImportsDir(), "broken.json"), "{ not json");

        // Unlike an export plan, a Running import plan is offered for resume, ahead of a draft
        // created a day earlier.
        var latest = ImportPlanStorage.FindLatestResumable();

        Assert.Equal(path, latest?.Path);
        Assert.Equal(running.PlanId, latest?.Record.PlanId);
        Assert.Equal("Acme Traders", latest?.Record.Rows.Single().CustomerId);
        // Loading a path with no file gives null rather than an exception.
        Assert.Null(ImportPlanStorage.Load(Path.Combine(ImportPlanStorage.ImportsDir(), "missing.json")));
    }
}
