using System.IO;
using Alvofen.App.Models.Import;
using Alvofen.App.Services.Api;

namespace Alvofen.App.Services.Import;

/// <summary>
/// A snapshot of an import run. Completed counts every row handled so far, failed ones included;
/// CurrentRow is the row handled last, null before the first.
/// </summary>
public sealed record TemplateImportProgress(int Total, int Completed, int Failed, TemplateRow? CurrentRow);

/// <summary>
/// Uploads template rows one by one and keeps the plan file current after each row, so an
/// interrupted run can be resumed.
/// </summary>
public sealed class BulkImportTemplateService
{
    // Progress is raised on the thread that created the service (the window's), even though the
    // run itself goes on in the background.
    private readonly SynchronizationContext? _context = SynchronizationContext.Current;

    public event Action<TemplateImportProgress>? ProgressChanged;

    /// <summary>
    /// Takes the candidates that are Ready (Failed when retrying). A cancelled token stops the run
    /// between rows without throwing. The plan ends Completed once every row of allRows is
    /// uploaded; otherwise it is left Paused, to be resumed.
    /// </summary>
    public async Task RunAsync(
        IReadOnlyList<TemplateRow> allRows,
        IReadOnlyList<TemplateRow> candidates,
        TemplateImportPlanRecord plan,
        string planPath,
        CancellationToken token,
        bool retryFailedOnly = false)
    {
        var eligible = retryFailedOnly ? ImportRowStatus.Failed : ImportRowStatus.Ready;
        var queue = candidates.Where(r => r.Status == eligible).ToList();
        int completed = 0, failed = 0;

        plan.PlanStatus = "Running";
        plan.StartedAtUtc = DateTime.UtcNow;
        plan.CompletedAtUtc = null;
        SavePlan(allRows, plan, planPath);
        Report(new TemplateImportProgress(queue.Count, 0, 0, null));

        foreach (var row in queue)
        {
            if (token.IsCancellationRequested) break;
            try
            {
                await ArchiveTemplateService.CreateDocumentTemplateWithMastersAsync(
                    row.DocumentName, row.DocumentCategory, row.SourcePath);
                row.Status = ImportRowStatus.Success;
                row.StatusMessage = null;
                if (plan.DeleteSourceAfterArchive)
                {
                    DeleteSource(row);
                }
            }
            catch (Exception ex)
            {
                row.Status = ImportRowStatus.Failed;
                row.StatusMessage = ex.Message;
                failed++;
            }
            completed++;
            SavePlan(allRows, plan, planPath);
            Report(new TemplateImportProgress(queue.Count, completed, failed, row));
        }

        if (allRows.All(r => r.Status == ImportRowStatus.Success))
        {
            plan.PlanStatus = "Completed";
            plan.CompletedAtUtc = DateTime.UtcNow;
        }
        else
        {
            plan.PlanStatus = "Paused";
        }
        SavePlan(allRows, plan, planPath);
    }

    /// <summary>
    /// The row stays uploaded when its file can't be deleted; the reason is kept in its message.
    /// </summary>
    private static void DeleteSource(TemplateRow row)
    {
        try
        {
            File.Delete(row.SourcePath);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            row.StatusMessage = "Archived, but the source file could not be deleted: " + ex.Message;
        }
    }

    private static void SavePlan(IReadOnlyList<TemplateRow> allRows, TemplateImportPlanRecord plan, string planPath)
    {
        plan.Rows = allRows.Select(r => r.ToRecord()).ToList();
        TemplateImportPlanStorage.Save(planPath, plan);
    }

    private void Report(TemplateImportProgress progress)
    {
        if (_context is null)
        {
            ProgressChanged?.Invoke(progress);
        }
        else
        {
            _context.Post(_ => ProgressChanged?.Invoke(progress), null);
        }
    }
}
