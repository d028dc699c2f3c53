/*
 * Walks a folder and turns each file with an enabled extension into a TemplateRow. The row's
 * category comes from its folder path, mapped level by level through the rule. Each row checks its
 * own status before it is added to the list.
 */
using System.IO;
using Alvofen.App.Models.Import;

namespace Alvofen.App.Services.Import;

public static class TemplateFolderScanService
{
    public static List<TemplateRow> Scan(
        string rootFolder,
        bool includeSubfolders,
        TemplateHierarchyRule rule)
    {
        var enabled = SettingsService.GetEnabledExtensions();
        // Inaccessible entries and reparse points are skipped, so protected folders do not stop
        // the scan and links are not followed.
        var options = new EnumerationOptions
        {
            RecurseSubdirectories = includeSubfolders,
            IgnoreInaccessible = true,
            ReturnSpecialDirectories = false,
            AttributesToSkip = FileAttributes.ReparsePoint,
        };

        var rows = new List<TemplateRow>();
        foreach (var filePath in Directory.EnumerateFiles(rootFolder, "*", options))
        {
            var ext = Path.GetExtension(filePath);
            // The extension includes the leading dot, and a file without one gives an empty
            // string.
            if (!enabled.Contains(ext)) continue;

            var relative = Path.GetRelativePath(rootFolder, filePath);
            var segments = relative.Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            // The file name is dropped, so only folder names remain, and a file in the root has
            // none.
            var folders = segments.Length > 1 ? segments[..^1] : Array.Empty<string>();

            var documentCategory = "";
            // Stops at whichever is shorter, the rule or the path. For example, rule [Ignore,
            // DocumentCategory] with "Client/Contracts/a.pdf" gives "Contracts". If several levels
            // are DocumentCategory, the deepest one wins.
            for (var i = 0; i < rule.Levels.Count && i < folders.Length; i++)
            {
                var part = folders[i];
                switch (rule.Levels[i])
                {
                    case TemplateHierarchyField.DocumentCategory:
                        documentCategory = part;
                        break;
                    case TemplateHierarchyField.Ignore:
                        break;
                }
            }

            var row = new TemplateRow
            {
                SourcePath = filePath,
                RelativePath = relative,
                FileName = Path.GetFileName(filePath),
                DocumentName = Path.GetFileNameWithoutExtension(filePath),
                DocumentCategory = documentCategory,
            };
            row.RevalidateStatus(fromScan: true);
            rows.Add(row);
        }
        return rows;
    }
}
