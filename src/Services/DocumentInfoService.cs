using System.IO;
using Alvofen.App.Models;

namespace Alvofen.App.Services;

public static class DocumentInfoService
{
    private static readonly Dictionary<string, string> FileTypes = new(StringComparer.OrdinalIgnoreCase)
    {
        [".pdf"] = "PDF Document",
        [".doc"] = "Word Document",
        [".docx"] = "Word Document",
        [".xls"] = "Excel Workbook",
        [".xlsx"] = "Excel Workbook",
        [".ppt"] = "PowerPoint Presentation",
        [".pptx"] = "PowerPoint Presentation",
        [".txt"] = "Text Document",
        [".csv"] = "CSV File",
        [".rtf"] = "Rich Text Document",
        [".odt"] = "OpenDocument Text",
    };

    /// <summary>
    /// The document types the app knows, which are also the default File Type Settings.
    /// </summary>
    public static IEnumerable<string> KnownExtensions => FileTypes.Keys;

    /// <summary>
    /// FileType is "" for a type the app doesn't know, so the caller shows the extension instead.
    /// </summary>
    public static DocumentInfo GetDocumentInfo(string path)
    {
        var extension = Path.GetExtension(path);
        return new DocumentInfo
        {
            Filename = Path.GetFileName(path),
            Stem = Path.GetFileNameWithoutExtension(path),
            Extension = extension,
            FileType = FileTypes.TryGetValue(extension, out var type) ? type : "",
            Path = Path.GetFullPath(path),
        };
    }
}
