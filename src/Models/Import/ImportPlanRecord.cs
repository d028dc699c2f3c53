/*
 * Mutable record of an import plan: plan-level settings, status and timestamps, plus a list of
 * rows, one per source file, each carrying mapped IDs, display labels, its own status and an
 * optional upload time.
 */
using System.Text.Json.Serialization;

namespace Alvofen.App.Models.Import;

public sealed class ImportPlanRecord
{
    /// <summary>
    /// Defaults to a new GUID in "N" format, 32 hex digits with no hyphens, so each new record gets
    /// a distinct ID unless one is assigned.
    /// </summary>
    public string PlanId { get; set; } = Guid.NewGuid().ToString("N");
    public DateTime CreatedAtUtc { get; set; } = DateTime.UtcNow;
    public string RootFolder { get; set; } = "";
    public string HierarchyName { get; set; } = "";
    public List<string> HierarchyLevels { get; set; } = new();
    public bool IncludeSubfolders { get; set; }
    public bool DeleteSourceAfterArchive { get; set; }
    /// <summary>
    /// Starts as "Draft"; the status is free text, so no set of values is enforced here.
    /// </summary>
    public string PlanStatus { get; set; } = "Draft";
    public DateTime? StartedAtUtc { get; set; }
    public DateTime? CompletedAtUtc { get; set; }
    public List<ImportPlanRowRecord> Rows { get; set; } = new();
}

public sealed class ImportPlanRowRecord
{
    public string SourcePath { get; set; } = "";
    public string RelativePath { get; set; } = "";
    public string DocumentName { get; set; } = "";
    public string DocumentCategory { get; set; } = "";
    /// <summary>
    /// Unlike the label fields, the ID fields, StatusMessage and Udin have no default and start
    /// null.
    /// </summary>
    public string CustomerId { get; set; }
    public string CustomerLabel { get; set; } = "";
    public string Year { get; set; } = "";
    public string TeamMemberId { get; set; }
    public string TeamMemberLabel { get; set; } = "";
    public string DocumentStatusId { get; set; }
    public string DocumentStatusLabel { get; set; } = "";
    public string Status { get; set; } = "NeedsReview";
    public string StatusMessage { get; set; }
    public string Udin { get; set; }
    public DateTime? UploadedAtUtc { get; set; }
}
