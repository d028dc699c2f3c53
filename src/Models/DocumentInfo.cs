/*
 * Immutable description of one document: required file-name parts, type and path, plus optional
 * Office metadata that stays null when not supplied.
 */
using System.Collections.Generic;

namespace Alvofen.App.Models;

public sealed class DocumentInfo
{
    public required string Filename { get; init; }
    public required string Stem { get; init; }
    public required string Extension { get; init; }
    public required string FileType { get; init; }
    public required string Path { get; init; }

    // Office-format metadata.
    public string? Title { get; init; }
    public string? Subject { get; init; }
    public string? Author { get; init; }
    public string? Keywords { get; init; }
    public IReadOnlyList<string>? SheetNames { get; init; }
    /// <summary>
    /// Null means no slide count was given, which differs from zero slides.
    /// </summary>
    public int?   SlideCount { get; init; }
}
