using System.IO;
using System.Text.Json;
using Alvofen.App.Services.Import;

namespace Alvofen.App.Services;

/// <summary>
/// The user's File Type Settings, kept as settings.json in the app's "WhatsDocs Archive" folder:
/// { "EnabledExtensions": [".pdf", ".docx"] }.
/// </summary>
public static class SettingsService
{
    // The plan storages' base folder, which holds their "imports" folder.
    private static string SettingsPath() =>
        Path.Combine(Path.GetDirectoryName(ImportPlanStorage.ImportsDir())!, "settings.json");

    /// <summary>
    /// Extensions are compared ignoring case, with or without their leading dot in the file. A
    /// missing or unreadable settings file gives the document types the app knows.
    /// </summary>
    public static HashSet<string> GetEnabledExtensions()
    {
        var extensions = DocumentInfoService.KnownExtensions;
        try
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(SettingsPath()));
            if (doc.RootElement.TryGetProperty("EnabledExtensions", out var list) && list.ValueKind == JsonValueKind.Array)
            {
                extensions = list.EnumerateArray()
                    .Select(e => e.GetString()?.Trim() ?? "")
                    .Where(e => e.Length > 0)
                    .Select(e => e.StartsWith('.') ? e : "." + e)
                    .ToList();
            }
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException or InvalidOperationException)
        {
            // No settings file yet, or one that can't be read: the defaults apply.
        }
        return new HashSet<string>(extensions, StringComparer.OrdinalIgnoreCase);
    }
}
