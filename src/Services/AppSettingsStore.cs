/*
 * Persists user preferences as indented JSON at a path fixed at construction, and exposes the last
 * loaded or saved record through Current. LoadAsync falls back to defaults when the file is
 * missing, unreadable or deserializes to null; SaveAsync updates Current, writes the file, then
 * appends a log line.
 */
using System.IO;
using System.Text.Json;

namespace ZalreLio.Desktop.Services;

/// <summary>
/// Properties absent from a loaded JSON file keep these initializer defaults.
/// </summary>
public sealed record AppSettings
{
    public string AudioQuality { get; init; } = "320k";

    public int HistoryLimit { get; init; } = 100;

    public string Language { get; init; } = "vi";

    public string BackgroundImageFileName { get; init; } = "hinh-nen-chill-78-1024x640.jpg";

    public string AnimatedGifFileName { get; init; } = string.Empty;

    public string AnimatedGifLayer { get; init; } = "ActiveView";
}

public sealed class AppSettingsStore
{
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true
    };

    private readonly string settingsPath;

    public AppSettingsStore()
        : this(AppRuntimePaths.SettingsFilePath, true)
    {
    }

    internal AppSettingsStore(string dataDirectory)
        : this(AppRuntimePaths.ResolveWritableFilePath(dataDirectory, "settings.json", "settings store"), true)
    {
    }

    private AppSettingsStore(string resolvedSettingsPath, bool useResolvedPath)
    {
        settingsPath = resolvedSettingsPath;
    }

    public AppSettings Current { get; private set; } = new();

    internal string SettingsPath => settingsPath;

    public async Task LoadAsync()
    {
        if (!File.Exists(settingsPath))
        {
            Current = new AppSettings();
            return;
        }

        // Any exception, such as malformed JSON or a read failure, resets Current to defaults
        // instead of propagating.
        try
        {
            var json = await File.ReadAllTextAsync(settingsPath);
            Current = JsonSerializer.Deserialize<AppSettings>(json, JsonOptions) ?? new AppSettings();
        }
        catch
        {
            Current = new AppSettings();
        }
    }

    public async Task SaveAsync(AppSettings settings)
    {
        // Current is replaced before writing, so if the write throws it still holds the unsaved
        // settings.
        Current = settings;
        var json = JsonSerializer.Serialize(settings, JsonOptions);
        await AppRuntimePaths.WriteAllTextAsync(settingsPath, json, "settings store");
        AppRuntimePaths.AppendTimestampedLine(AppRuntimePaths.DesktopRuntimeLogPath, $"Settings saved to {settingsPath}.");
    }
}
