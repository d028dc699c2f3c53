/*
 * Runs the bulk template import end to end against the in-process archive server from the shared
 * fixture. Each test scans a temporary folder tree into rows using a hierarchy preset, then hands
 * the rows, a new plan record and that plan's file path to the import service. The tests then
 * check row statuses, progress events, the saved plan and the server's tables. Most tests first
 * switch to a fresh app data folder, because plan files and settings are read from it, and the
 * latest resumable plan must belong to the current test only.
 */
using Alvofen.App.Models.Import;
using Alvofen.App.Services.Import;
using Xunit;

namespace Alvofen.App.Tests;

[Collection("archive server")]
public sealed class BulkImportTests(ArchiveServerFixture server)
{
    private static string MakeFile(string root, string relative, string text = "content")
    {
        // Creates any missing parent folders so that nested relative paths such as
        // "Audit/Notes.txt" can be written in one call.
        var path = Path.Combine(root, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
        return path;
    }

    private static (TemplateImportPlanRecord Plan, string Path) NewPlan(bool deleteSource = false)
    {
        var plan = new TemplateImportPlanRecord { DeleteSourceAfterArchive = deleteSource };
        // The path comes from the plan's own id, so each plan saved in the current app data folder
        // gets its own file.
        return (plan, TemplateImportPlanStorage.NewPlanPath(plan.PlanId));
    }

    /// <summary>
    /// Signed in, with fresh plan folders: one file under an "Audit" folder, scanned with the first
    /// preset.
    /// </summary>
    private async Task<(List<TemplateRow> Rows, string Root, string File)> ScanOneFileAsync(string fileName)
    {
        await server.SignInAsync();
        // Switching folders after signing in keeps the session but hides plans left by earlier
        // tests.
        ArchiveServerFixture.UseNewAppDataDir();
        var root = ArchiveServerFixture.NewTempDir();
        var file = MakeFile(root, Path.Combine("Audit", fileName));
        return (TemplateFolderScanService.Scan(root, true, TemplateHierarchyRule.Presets[0]), root, file);
    }

    [Fact]
    public async Task A_scanned_folder_is_imported_and_its_plan_completed()
    {
        await server.SignInAsync();
        ArchiveServerFixture.UseNewAppDataDir();
        var root = ArchiveServerFixture.NewTempDir();
        // The random suffix keeps this category from matching categories that other tests in the
        // same collection have already created on the shared server.
        var category = "Bulk " + Guid.NewGuid().ToString("N")[..8];
        MakeFile(root, Path.Combine(category, "Engagement Letter.docx"));
        MakeFile(root, Path.Combine("Tax", "Form 16.pdf"));
        // Only two of the three files become rows, since the final progress event counts a total
        // of 2. The executable is left out by the scan.
        MakeFile(root, Path.Combine("Tax", "setup.exe"));

        var rows = TemplateFolderScanService.Scan(root, includeSubfolders: true, TemplateHierarchyRule.Presets[0]);
        var (plan, planPath) = NewPlan();
        var service = new BulkImportTemplateService();
        var progress = new List<TemplateImportProgress>();
        service.ProgressChanged += progress.Add;
        await service.RunAsync(rows, rows, plan, planPath, CancellationToken.None);

        // With Presets[0] the top folder name becomes the category, so the two rows get "Bulk…"
        // and "Tax". Sorting puts "Bulk…" first.
        Assert.Equal([category, "Tax"], rows.Select(r => r.DocumentCategory).Order());
        Assert.All(rows, r => Assert.Equal(ImportRowStatus.Success, r.Status));
        Assert.Equal((2, 2, 0), (progress[^1].Total, progress[^1].Completed, progress[^1].Failed));
        var saved = TemplateImportPlanStorage.Load(planPath)!;
        Assert.Equal("Completed", saved.PlanStatus);
        Assert.NotNull(saved.CompletedAtUtc);
        Assert.All(saved.Rows, r => Assert.Equal("Success", r.Status));
        Assert.Contains(server.Store.Table("Document Template"),
            t => (string?)t["document_name"] == "Engagement Letter" && (string?)t["document_category"] == category);
        Assert.Contains(category, await Alvofen.App.Services.Api.DocumentsService.GetDocumentCategoriesAsync());
        // A completed plan is no longer offered for resuming.
        Assert.Null(TemplateImportPlanStorage.FindLatestResumable());
    }

    [Fact]
    public async Task A_failed_row_is_kept_resumable_and_retried()
    {
        var (rows, root, file) = await ScanOneFileAsync("Notes.txt");
        var (plan, planPath) = NewPlan();
        // The file is removed after the scan, so the row is Ready but its upload fails.
        File.Delete(file);

        await new BulkImportTemplateService().RunAsync(rows, rows, plan, planPath, CancellationToken.None);
        Assert.Equal(ImportRowStatus.Failed, rows[0].Status);
        Assert.NotNull(rows[0].StatusMessage);
        Assert.Equal(planPath, TemplateImportPlanStorage.FindLatestResumable()?.Path);

        MakeFile(root, Path.Combine("Audit", "Notes.txt"));
        // The same rows, plan and path are reused, and only the failed row is sent again now that
        // the file is back.
        await new BulkImportTemplateService().RunAsync(rows, rows, plan, planPath, CancellationToken.None, retryFailedOnly: true);
        Assert.Equal(ImportRowStatus.Success, rows[0].Status);
        Assert.Equal("Completed", TemplateImportPlanStorage.Load(planPath)!.PlanStatus);
    }

    [Fact]
    public async Task A_cancelled_run_uploads_nothing_more_and_stays_resumable()
    {
        var (rows, _, _) = await ScanOneFileAsync("One.pdf");
        var (plan, planPath) = NewPlan();

        // The token is already cancelled, so nothing is uploaded. The row stays Ready, but the
        // plan is still stamped as started and saved as resumable.
        await new BulkImportTemplateService().RunAsync(rows, rows, plan, planPath, new CancellationToken(canceled: true));

        Assert.Equal(ImportRowStatus.Ready, rows[0].Status);
        Assert.NotNull(plan.StartedAtUtc);
        Assert.Equal(planPath, TemplateImportPlanStorage.FindLatestResumable()?.Path);
    }

    [Fact]
    public async Task Sources_are_deleted_after_archiving_when_the_plan_says_so()
    {
        var (rows, _, file) = await ScanOneFileAsync("Delete me.pdf");
        var (plan, planPath) = NewPlan(deleteSource: true);

        await new BulkImportTemplateService().RunAsync(rows, rows, plan, planPath, CancellationToken.None);

        Assert.Equal(ImportRowStatus.Success, rows[0].Status);
        // The source file is removed only after its row has been archived successfully.
        Assert.False(File.Exists(file));
    }

    [Fact]
    public void Rows_missing_values_need_review_and_an_uploaded_row_stays_uploaded()
    {
        ArchiveServerFixture.UseNewAppDataDir();
        var root = ArchiveServerFixture.NewTempDir();
        MakeFile(root, "Loose.pdf");
        MakeFile(root, Path.Combine("Skip", "Audit", "Deep.pdf"));

        // Sorting by file name puts "Deep.pdf" first. With Presets[1], its path "Skip/Audit" gives
        // the category "Audit", while the loose file at the root has no folder to take a category
        // from.
        var rows = TemplateFolderScanService.Scan(root, true, TemplateHierarchyRule.Presets[1]).OrderBy(r => r.FileName).ToList();
        Assert.Equal("Audit", rows[0].DocumentCategory);
        Assert.Equal(ImportRowStatus.Ready, rows[0].Status);
        Assert.Equal(ImportRowStatus.NeedsReview, rows[1].Status);
        Assert.Equal(["Document Category"], rows[1].MissingFields());

        var row = rows[0];
        row.StatusLabel = "Unknown";
        row.DocumentName = " ";
        row.RevalidateStatus();
        // A whitespace-only name counts as missing, and so does a status label outside the known
        // set.
        Assert.Equal(["Document Name", "Status"], row.MissingFields());
        Assert.Equal(ImportRowStatus.NeedsReview, row.Status);

        row.Status = ImportRowStatus.Success;
        // Revalidation does not downgrade a row that has already been uploaded.
        row.RevalidateStatus();
        Assert.Equal(ImportRowStatus.Success, row.Status);
        // The round trip through the stored record keeps the file name, the status and the label
        // as they were edited.
        var restored = TemplateRow.FromRecord(row.ToRecord());
        Assert.Equal(("Deep.pdf", ImportRowStatus.Success, "Unknown"), (restored.FileName, restored.Status, restored.StatusLabel));
    }

    [Fact]
    public void Only_the_file_types_enabled_in_the_settings_are_scanned()
    {
        ArchiveServerFixture.UseNewAppDataDir();
        var settings = Path.Combine(Environment.GetEnvironmentVariable("LOCALAPPDATA")!, "WhatsDocs Archive", "settings.json");
        // The settings file limits scanning to docx.
        MakeFile(Path.GetDirectoryName(settings)!, "settings.json", """{ "EnabledExtensions": ["docx"] }""");
        var root = ArchiveServerFixture.NewTempDir();
        MakeFile(root, Path.Combine("Audit", "Letter.DOCX"));
        MakeFile(root, Path.Combine("Audit", "Report.pdf"));

        var rows = TemplateFolderScanService.Scan(root, true, TemplateHierarchyRule.Presets[0]);

        // The uppercase ".DOCX" file still matches, so the extension check ignores case.
        Assert.Equal("Letter.DOCX", Assert.Single(rows).FileName);
    }

    [Fact]
    public void The_unfinished_template_plan_is_offered_but_not_a_completed_or_abandoned_one()
    {
        ArchiveServerFixture.UseNewAppDataDir();
        var now = DateTime.UtcNow;
        string Save(string status, DateTime started)
        {
            var plan = new TemplateImportPlanRecord { PlanStatus = status, StartedAtUtc = started };
            var path = TemplateImportPlanStorage.NewPlanPath(plan.PlanId);
            TemplateImportPlanStorage.Save(path, plan);
            return path;
        }

        var running = Save("Running", now.AddHours(-2));
        Save("Completed", now.AddHours(-1));
        Save("Abandoned", now);

        // The Running plan is returned even though the Completed and Abandoned plans started
        // later.
        Assert.Equal(running, TemplateImportPlanStorage.FindLatestResumable()?.Path);
    }
}
