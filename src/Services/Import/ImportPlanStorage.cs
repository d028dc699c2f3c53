/*
 * Keeps import plans as indented JSON in a per-user imports folder and finds the newest unfinished
 * one. NewPlanPath names a file inside ImportsDir, Save writes a record there, and Load reads it
 * back with its lists filled in. FindLatestResumable scans the folder through Load.
 */
using System.IO;
using System.Text.Json;
using Alvofen.App.Models.Import;

namespace Alvofen.App.Services.Import;

public static class ImportPlanStorage
{
    private static readonly JsonSerializerOptions WriteOptions = new() { WriteIndented = true };

    public static string ImportsDir()
    {
        var local = Environment.GetEnvironmentVariable("LOCALAPPDATA");
        var baseDir = !string.IsNullOrEmpty(local)
            ? Path.Combine(local, "WhatsDocs Archive")
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".whatsdocs-archive");
        return Path.Combine(baseDir, "imports");
    }

    public static string NewPlanPath(string planId)
    {
        var stamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
        // Only the first 8 characters of the id are kept, so plans named in the same second with a
        // shared prefix collide.
        var shortId = planId.Length >= 8 ? planId.Substring(0, 8) : planId;
        return Path.Combine(ImportsDir(), $"{stamp}_{shortId}.json");
    }

    public static void Save(string path, ImportPlanRecord record)
    {
        var dir = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);

        var json = JsonSerializer.Serialize(record, WriteOptions);
        // Writing to a Guid-named temp file and then moving it keeps a crash from leaving the
        // target half-written.
        var tmp = $"{path}.{Guid.NewGuid():N}.tmp";
        try
        {
            File.WriteAllText(tmp, json);
            File.Move(tmp, path, overwrite: true);
        }
        finally
        {
            // Cleanup errors are swallowed so that they do not replace the exception from the
            // write.
            try { if (File.Exists(tmp)) File.Delete(tmp); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
    }

    public static ImportPlanRecord? Load(string path)
    {
        if (!File.Exists(path)) return null;
        try
        {
            var json = File.ReadAllText(path);
            var record = JsonSerializer.Deserialize<ImportPlanRecord>(json);
            if (record is not null)
            {
                // Missing lists become empty ones for callers.
                record.Rows ??= new List<ImportPlanRowRecord>();
                record.HierarchyLevels ??= new List<string>();
            }
            return record;
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            // Unreadable or malformed files act like missing ones.
            return null;
        }
    }

    public static (string Path, ImportPlanRecord Record)? FindLatestResumable()
    {
        var dir = ImportsDir();
        if (!Directory.Exists(dir)) return null;

        (string Path, ImportPlanRecord Record, DateTime SortKey)? best = null;
        foreach (var file in Directory.EnumerateFiles(dir, "*.json"))
        {
            var record = Load(file);
            // Unlike the export scan, this scan does not exclude Running plans.
            if (record is null || record.PlanStatus == "Completed" || record.PlanStatus == "Abandoned") continue;
            // Falls back to the creation time for plans that never started, and a tie keeps the
            // file seen first.
            var key = record.StartedAtUtc ?? record.CreatedAtUtc;
            if (best is null || key > best.Value.SortKey) best = (file, record, key);
        }
        return best is null ? null : (best.Value.Path, best.Value.Record);
    }
}
