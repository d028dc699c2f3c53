namespace Alvofen.App.Models.Import;

/// <summary>
/// What a folder level of a scanned tree means for the rows found below it.
/// </summary>
public enum TemplateHierarchyField
{
    Ignore,
    DocumentCategory,
}

/// <summary>
/// Maps folder levels, top folder first, to template fields. Levels deeper than the list are
/// ignored.
/// </summary>
public sealed record TemplateHierarchyRule(string Name, IReadOnlyList<TemplateHierarchyField> Levels)
{
    public static IReadOnlyList<TemplateHierarchyRule> Presets { get; } =
    [
        new("Category / Files", [TemplateHierarchyField.DocumentCategory]),
        new("Any Folder / Category / Files", [TemplateHierarchyField.Ignore, TemplateHierarchyField.DocumentCategory]),
        new("Files only (no category from folders)", []),
    ];
}
