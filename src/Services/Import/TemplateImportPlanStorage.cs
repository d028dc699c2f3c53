/*
 * Keeps template import plans as indented JSON in a per-user import_templates folder and finds the
 * newest unfinished one. NewPlanPath names a file inside ImportsDir, and Save and Load write and
 * read a record. FindLatestResumable scans every JSON file there through Load.
 */
using System.IO;
using System.Text.Json;
using Alvofen.App.Models.Import;

namespace Alvofen.App.Services.Import;

public static class TemplateImportPlanStorage
{
    private static readonly JsonSerializerOptions WriteOptions = new() { WriteIndented = true };

    public static string ImportsDir()
    {
        var local = Environment.GetEnvironmentVariable("LOCALAPPDATA");
        // LOCALAPPDATA is used when set; otherwise a hidden folder in the user profile is used.
        var baseDir = !string.IsNullOrEmpty(local)
            ? Path.Combine(local, "WhatsDocs Archive")
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".whatsdocs-archive");
        return Path.Combine(baseDir, "import_templates");
    }

    public static string NewPlanPath(string planId)
    {
        var stamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
        // Only the first 8 characters of the id are kept, so same-second plans with a shared
        // prefix get the same name.
        var shortId = planId.Length >= 8 ? planId.Substring(0, 8) : planId;
        return Path.Combine(ImportsDir(), $"{stamp}_{shortId}.json");
    }

    public static void Save(string path, TemplateImportPlanRecord record)
    {
        var dir = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);

        var json = JsonSerializer.Serialize(record, WriteOptions);
        // The record goes to a Guid-named temp file and is then moved over the target, so readers
        // never see partial JSON.
        var tmp = $"{path}.{Guid.NewGuid():N}.tmp";
        try
        {
            File.WriteAllText(tmp, json);
            File.Move(tmp, path, overwrite: true);
        }
        finally
        {
            // The temp file remains only after a failure, and delete errors are swallowed.
            try { if (File.Exists(tmp)) File.Delete(tmp); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
    }

    public static TemplateImportPlanRecord? Load(string path)
    {
        if (!File.Exists(path)) return null;
        try
        {
            var json = File.ReadAllText(path);
            var record = JsonSerializer.Deserialize<TemplateImportPlanRecord>(json);
            if (record is not null)
            {
                // Lists missing from the file become empty ones.
                record.Rows ??= new List<TemplateImportPlanRowRecord>();
                record.HierarchyLevels ??= new List<string>();
            }
            return record;
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            // Unreadable or malformed files return null and are skipped by the scan.
            return null;
        }
    }

    public static (string Path, TemplateImportPlanRecord Record)? FindLatestResumable()
    {
        var dir = ImportsDir();
        if (!Directory.Exists(dir)) return null;

        (string Path, TemplateImportPlanRecord Record, DateTime SortKey)? best = null;
        foreach (var file in Directory.EnumerateFiles(dir, "*.json"))
        {
            var record = Load(file);
            // Only Completed and Abandoned plans are excluded, so Running plans can be returned.
            if (record is null || record.PlanStatus == "Completed" || record.PlanStatus == "Abandoned") continue;
            // Never-started plans sort by creation time, and a tie keeps the file enumerated
            // first.
            var key = record.StartedAtUtc ?? record.CreatedAtUtc;
            if (best is null || key > best.Value.SortKey) best = (file, record, key);
        }
        return best is null ? null : (best.Value.Path, best.Value.Record);
    }
}
