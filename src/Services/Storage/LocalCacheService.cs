using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Resuminator3000.Models;

namespace Resuminator3000.Services.Storage;

/// <summary>
/// Keeps settings.json and library.json in a folder of the user's local application data.
/// </summary>
public class LocalCacheService
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    private readonly string _folder;
    private AppSettings _settings = new();
    private List<VideoItem> _library = [];

    public LocalCacheService(string? folder = null)
    {
        _folder = folder ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Resuminator3000");
    }

    private string SettingsPath => Path.Combine(_folder, "settings.json");
    private string LibraryPath => Path.Combine(_folder, "library.json");

    /// <summary>
    /// Callers block on this from the UI thread, so no await may resume on it.
    /// A damaged file throws; the files that are missing leave their defaults.
    /// </summary>
    public async Task InitializeAsync()
    {
        Directory.CreateDirectory(_folder);
        _settings = await ReadAsync<AppSettings>(SettingsPath).ConfigureAwait(false) ?? new AppSettings();
        _library = await ReadAsync<List<VideoItem>>(LibraryPath).ConfigureAwait(false) ?? [];
    }

    public AppSettings GetSettings() => _settings;

    public List<VideoItem> GetLibrary() => _library;

    public void SaveSettings(AppSettings settings)
    {
        _settings = settings;
        File.WriteAllText(SettingsPath, JsonSerializer.Serialize(settings, JsonOptions));
    }

    public void SaveLibrary(IEnumerable<VideoItem> videos)
    {
        _library = videos.ToList();
        File.WriteAllText(LibraryPath, JsonSerializer.Serialize(_library, JsonOptions));
    }

    private static async Task<T?> ReadAsync<T>(string path)
    {
        if (!File.Exists(path))
            return default;

        using var stream = File.OpenRead(path);
        return await JsonSerializer.DeserializeAsync<T>(stream, JsonOptions).ConfigureAwait(false);
    }
}
