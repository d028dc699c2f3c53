using System.Text.Json;
using Alvofen.App.Services.Api;

namespace Alvofen.App.Models.Export;

/// <summary>
/// One level of the archive tree: the archive field it groups by and its display label.
/// </summary>
public sealed record DocumentArchiveHierarchyLevel(string Field, string Label);

/// <summary>
/// The archive tree's levels, top level first.
/// </summary>
public sealed record DocumentArchiveHierarchySchema(IReadOnlyList<DocumentArchiveHierarchyLevel> Levels)
{
    public static DocumentArchiveHierarchySchema FromJson(JsonElement json) => new(
        json.GetPropertyOrNull("levels")
            .EnumerateArrayOrEmpty()
            .Select(l => new DocumentArchiveHierarchyLevel(l.GetStringOrEmpty("field"), l.GetStringOrEmpty("label")))
            .Where(l => l.Field.Length > 0)
            .ToList());
}

/// <summary>
/// One step of a path from the tree's root: the level's field and the chosen folder value.
/// </summary>
public sealed record DocumentArchivePathSegment(string Field, string Value)
{
    public Dictionary<string, string> ToRequestObject() => new()
    {
        ["field"] = Field,
        ["value"] = Value,
    };
}

/// <summary>
/// A folder under a path: its value at the next level and how many archives it holds.
/// </summary>
public sealed record DocumentArchiveFolder(string Value, int Count);

/// <summary>
/// What lies under a path: the folders of the next level (Field names that level), and the files
/// once the path has passed the last level.
/// </summary>
public sealed record DocumentArchiveChildren(
    string Field,
    IReadOnlyList<DocumentArchiveFolder> Folders,
    IReadOnlyList<DocumentArchiveRecord> Files)
{
    public static DocumentArchiveChildren FromJson(JsonElement json) => new(
        json.GetStringOrEmpty("field"),
        json.GetPropertyOrNull("folders")
            .EnumerateArrayOrEmpty()
            .Select(f => new DocumentArchiveFolder(
                f.GetStringOrEmpty("value"),
                f.GetPropertyOrNull("count") is { ValueKind: JsonValueKind.Number } n ? n.GetInt32() : 0))
            .ToList(),
        json.GetPropertyOrNull("files")
            .EnumerateArrayOrEmpty()
            .Select(DocumentArchiveRecord.FromJson)
            .ToList());
}
