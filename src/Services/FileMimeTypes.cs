using System.IO;

namespace Alvofen.App.Services;

public static class FileMimeTypes
{
    private static readonly Dictionary<string, string> ByExtension = new(StringComparer.OrdinalIgnoreCase)
    {
        [".pdf"] = "application/pdf",
        [".doc"] = "application/msword",
        [".docx"] = "application/vnd.openxmlformats-officedocument.wordprocessingml.document",
        [".xls"] = "application/vnd.ms-excel",
        [".xlsx"] = "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet",
        [".ppt"] = "application/vnd.ms-powerpoint",
        [".pptx"] = "application/vnd.openxmlformats-officedocument.presentationml.presentation",
        [".txt"] = "text/plain",
        [".csv"] = "text/csv",
        [".rtf"] = "application/rtf",
        [".odt"] = "application/vnd.oasis.opendocument.text",
        [".zip"] = "application/zip",
        [".png"] = "image/png",
        [".jpg"] = "image/jpeg",
        [".jpeg"] = "image/jpeg",
    };

    /// <summary>
    /// By extension, ignoring case; application/octet-stream for any other file.
    /// </summary>
    public static string GetMimeType(string path)
    {
        // GetExtension keeps the dot and gives "" for no extension. So "Report.PDF" maps to
        // application/pdf, and "README" maps to application/octet-stream.
        return ByExtension.TryGetValue(Path.GetExtension(path), out var mime) ? mime : "application/octet-stream";
    }
}
