/*
 * Keeps export plans as indented JSON files in a per-user exports folder and finds the newest one
 * that can be resumed. NewPlanPath names a file inside ExportsDir, Save writes a record to a path,
 * and Load reads it back with its lists filled in. FindLatestResumable runs every JSON file in the
 * folder through Load and picks the best unfinished plan.
 */
using System.IO;
using System.Text.Json;
using Alvofen.App.Models.Export;

namespace Alvofen.App.Services.Export;

public static class ExportPlanStorage
{
    private static readonly JsonSerializerOptions WriteOptions = new() { WriteIndented = true };

    public static string ExportsDir()
    {
        var local = Environment.GetEnvironmentVariable("LOCALAPPDATA");
        // LOCALAPPDATA is used when it is set; otherwise the folder falls back to a hidden
        // directory in the user profile.
        var baseDir = !string.IsNullOrEmpty(local)
            ? Path.Combine(local, "WhatsDocs Archive")
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".whatsdocs-archive");
        return Path.Combine(baseDir, "exports");
    }

    public static string NewPlanPath(string planId)
    {
        var stamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
        // Only the first 8 characters of the id are kept, and shorter ids are used whole. For
        // example, id "abc" gives "<stamp>_abc.json". Two plans whose ids share a prefix and are
        // named in the same second get the same path.
        var shortId = planId.Length >= 8 ? planId.Substring(0, 8) : planId;
        return Path.Combine(ExportsDir(), $"{stamp}_{shortId}.json");
    }

    public static void Save(string path, ExportPlanRecord record)
    {
        var dir = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);

        var json = JsonSerializer.Serialize(record, WriteOptions);
        // The record is written to a uniquely named temp file and then moved over the target, so
        // the target never holds half-written JSON.
        var tmp = $"{path}.{Guid.NewGuid():N}.tmp";
        try
        {
            File.WriteAllText(tmp, json);
            File.Move(tmp, path, overwrite: true);
        }
        finally
        {
            // The temp file is left over only if the write or move threw, and errors while
            // deleting it are swallowed.
            try { if (File.Exists(tmp)) File.Delete(tmp); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
    }

    public static ExportPlanRecord? Load(string path)
    {
        if (!File.Exists(path)) return null;
        try
        {
            var json = File.ReadAllText(path);
            var record = JsonSerializer.Deserialize<ExportPlanRecord>(json);
            if (record is not null)
            {
                // Files without these lists come back with empty ones, so callers need no null
                // checks.
                record.Rows ??= new List<ExportPlanRowRecord>();
                record.HierarchyLevelFieldKeys ??= new List<string>();
            }
            return record;
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            // Unreadable or malformed files return null, like missing ones, so a scan skips them.
            return null;
        }
    }

    public static (string Path, ExportPlanRecord Record)? FindLatestResumable()
    {
        var dir = ExportsDir();
        if (!Directory.Exists(dir)) return null;

        (string Path, ExportPlanRecord Record, DateTime SortKey)? best = null;
        foreach (var file in Directory.EnumerateFiles(dir, "*.json"))
        {
            var record = Load(file);
            // Any status other than these three counts as resumable.
            if (record is null
                || record.PlanStatus == "Completed"
                || record.PlanStatus == "Running"
                || record.PlanStatus == "Abandoned")
                continue;
            // Plans that never started sort by creation time, and a tie keeps the file enumerated
            // first.
            var key = record.StartedAtUtc ?? record.CreatedAtUtc;
            if (best is null || key > best.Value.SortKey) best = (file, record, key);
        }
        return best is null ? null : (best.Value.Path, best.Value.Record);
    }
}
