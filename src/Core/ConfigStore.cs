/*
 * Reads and writes AppConfig as indented JSON in one folder and handles export and import of
 * Settings. Save writes a temporary file first, copies the current file to a .bak, then moves the
 * new file into place. Load tries the main file and then the .bak, and falls back to defaults.
 * Every path through Load and Import runs Settings.Tidy before returning.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TaskNest.Core;

/// <summary>Settings on disk, with a backup beside them that is always a complete copy.</summary>
public static class ConfigStore
{
    /// <summary>
    /// Enums are written as names. Comments and trailing commas are tolerated, so files edited by
    /// hand still load.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
        ReadCommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true,
    };

    public static string PathIn(string folder) => Path.Combine(folder, "config.json");

    public static AppConfig Load(string folder)
    {
        // A missing, null or unreadable main file falls through to the backup. Only when both fail
        // does Load return a new AppConfig.
        foreach (var path in new[] { PathIn(folder), PathIn(folder) + ".bak" })
        {
            try
            {
                if (!File.Exists(path))
                {
                    continue;
                }
                var config = JsonSerializer.Deserialize<AppConfig>(File.ReadAllText(path), Json);
                if (config == null)
                {
                    continue;
                }
                config.Settings = (config.Settings ?? new Settings()).Tidy();
                return config;
            }
            catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException or NotSupportedException)
            {
                continue;               // the backup of a damaged file beats our defaults
            }
        }
        return new AppConfig();
    }

    /// <summary>
    /// Written beside itself and renamed in, so a crash or a power cut mid-save
    /// leaves the previous copy standing rather than half of a new one. The
    /// previous copy is kept next to it too, because the move alone would make
    /// it unrecoverable.
    /// </summary>
    public static void Save(string folder, AppConfig config)
    {
        Directory.CreateDirectory(folder);
        var path = PathIn(folder);
        var temp = path + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(config, Json));
        if (File.Exists(path))
        {
            // The copy is made before the move, so a .bak always holds the last complete file. On
            // the first save there is nothing to copy yet.
            File.Copy(path, path + ".bak", overwrite: true);
        }
        File.Move(temp, path, overwrite: true);
    }

    /// <summary>A file we wrote ourselves, with nothing else in it worth keeping.</summary>
    private sealed class ExportFile
    {
        public string App { get; set; } = "TaskNest";
        public int Version { get; set; } = 1;
        public Settings Settings { get; set; } = new();
    }

    /// <summary>
    /// The settings are wrapped with an app name and version. Import reads back only the Settings
    /// property.
    /// </summary>
    public static string Export(Settings settings) => JsonSerializer.Serialize(
        new ExportFile { Settings = settings }, Json);

    /// <summary>Null for anything that is not a settings file of ours.</summary>
    public static Settings? Import(string text)
    {
        try
        {
            using var document = JsonDocument.Parse(text, new JsonDocumentOptions
            {
                AllowTrailingCommas = true,
                CommentHandling = JsonCommentHandling.Skip,
            });
            // TryGetProperty throws InvalidOperationException when the root is not an object, for
            // example a bare array, and the catch below turns that into null.
            if (!document.RootElement.TryGetProperty("Settings", out var inner)
                || inner.ValueKind != JsonValueKind.Object)
            {
                return null;            // some other JSON file, and importing it would do nothing visible
            }
            // A literal null deserialises to null and is replaced with defaults before tidying.
            return (JsonSerializer.Deserialize<Settings>(inner, Json) ?? new Settings()).Tidy();
        }
        catch (Exception ex) when (ex is JsonException or NotSupportedException or InvalidOperationException)
        {
            return null;
        }
    }
}
