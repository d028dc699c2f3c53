namespace Alvofen.App.Models.Export;

/// <summary>
/// An export run kept on disk so that it can be resumed: where the files go, the tree levels that
/// shape their folders, and one row per document.
/// </summary>
public sealed class ExportPlanRecord
{
    public string PlanId { get; set; } = Guid.NewGuid().ToString("N");
    public DateTime CreatedAtUtc { get; set; } = DateTime.UtcNow;
    public string DestinationFolder { get; set; } = "";
    public List<string> HierarchyLevelFieldKeys { get; set; } = [];
    public string PlanStatus { get; set; } = "Draft";
    public DateTime? StartedAtUtc { get; set; }
    public DateTime? CompletedAtUtc { get; set; }
    public List<ExportPlanRowRecord> Rows { get; set; } = [];
}

/// <summary>
/// One document to export: which record, where its file is on the server and where it goes.
/// </summary>
public sealed class ExportPlanRowRecord
{
    public string DocumentNumber { get; set; } = "";
    public string DocumentName { get; set; } = "";
    public string FileAttachment { get; set; } = "";
    public string RelativePath { get; set; } = "";
    public string Status { get; set; } = "Pending";
    public string? StatusMessage { get; set; }
}
