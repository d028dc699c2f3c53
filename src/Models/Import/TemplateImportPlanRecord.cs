/*
 * Plain data records for a template import plan. A plan holds the root folder, hierarchy settings,
 * lifecycle status and timestamps. It also holds one row per source file, with its paths, document
 * name, category and per-row status.
 */
namespace Alvofen.App.Models.Import
{
    public sealed class TemplateImportPlanRecord
    {
        /// <summary>
        /// The "N" format gives 32 hex digits with no hyphens, so each new plan gets its own
        /// compact id.
        /// </summary>
        public string PlanId { get; set; } = Guid.NewGuid().ToString("N");
        public DateTime CreatedAtUtc { get; set; } = DateTime.UtcNow;
        public string RootFolder { get; set; } = "";
        public string HierarchyName { get; set; } = "";
        public List<string> HierarchyLevels { get; set; } = [];
        public bool IncludeSubfolders { get; set; }
        public bool DeleteSourceAfterArchive { get; set; }
        public string PlanStatus { get; set; } = "Draft";
        /// <summary>
        /// Both timestamps stay null until set, so a new "Draft" plan carries neither.
        /// </summary>
        public DateTime? StartedAtUtc { get; set; }
        public DateTime? CompletedAtUtc { get; set; }
        public List<TemplateImportPlanRowRecord> Rows { get; set; } = [];
    }

    public sealed class TemplateImportPlanRowRecord
    {
        public string SourcePath { get; set; } = "";
        public string RelativePath { get; set; } = "";
        public string DocumentName { get; set; } = "";
        public string DocumentCategory { get; set; } = "";
        public string StatusLabel { get; set; } = "";
        /// <summary>
        /// Each row starts as "NeedsReview".
        /// </summary>
        public string Status { get; set; } = "NeedsReview";
        public string? StatusId { get; set; }
        public string? StatusMessage { get; set; }
    }
}
