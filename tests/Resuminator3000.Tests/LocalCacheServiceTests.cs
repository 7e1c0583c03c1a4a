/*
 * Tests that LocalCacheService keeps settings and the video library as files in the folder it is
 * given. A second instance on the same folder reads back what the first wrote. Files that are
 * absent give defaults. A settings file that cannot be parsed surfaces as a JSON error from
 * InitializeAsync.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;
using Resuminator3000.Models;
using Resuminator3000.Services.Storage;
using Xunit;

namespace Resuminator3000.Tests;

public sealed class LocalCacheServiceTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new class instance for each test, so each test gets its own fresh folder
    /// under the temp path and never sees another test's files.
    /// </summary>
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "Resuminator3000.Tests", Guid.NewGuid().ToString());

    public void Dispose()
    {
        // The guard lets Dispose run whether or not the test got far enough to create the folder.
        if (Directory.Exists(_folder))
            Directory.Delete(_folder, true);
    }

    [Fact]
    public async Task A_new_instance_reads_the_settings_and_library_another_saved()
    {
        var writer = new LocalCacheService(_folder);
        await writer.InitializeAsync();
        writer.SaveSettings(new AppSettings { Language = "en", LanguageConfirmed = true, GeminiApiKey = "g-key" });
        writer.SaveLibrary([new VideoItem { VideoId = "abc", Title = "T", Transcript = "text", Include = false, IsExported = true, Projects = ["p1", "p2"] }]);

        // A separate instance reading the same folder shows that the data reached disk rather than
        // staying in the writer's memory.
        var reader = new LocalCacheService(_folder);
        await reader.InitializeAsync();

        var settings = reader.GetSettings();
        Assert.Equal(("en", true, "g-key"), (settings.Language, settings.LanguageConfirmed, settings.GeminiApiKey));
        var video = Assert.Single(reader.GetLibrary());
        // ProjectListDisplay joins the stored Projects, so ["p1", "p2"] comes back as "p1, p2".
        Assert.Equal(("abc", "text", false, true, "p1, p2"), (video.VideoId, video.Transcript, video.Include, video.IsExported, video.ProjectListDisplay));
    }

    [Fact]
    public async Task Missing_files_give_defaults()
    {
        var cache = new LocalCacheService(_folder);
        await cache.InitializeAsync();

        Assert.True(Directory.Exists(_folder));
        Assert.Null(cache.GetSettings().Language);
        Assert.False(cache.GetSettings().LanguageConfirmed);
        Assert.Equal("https://www.youtube.com/", cache.GetSettings().YouTubeBaseUrl);
        Assert.Empty(cache.GetLibrary());
    }

    [Fact]
    public async Task A_damaged_settings_file_throws()
    {
        Directory.CreateDirectory(_folder);
        // The JSON stops right after a property name, so parsing cannot finish. ThrowsAnyAsync
        // also accepts subclasses of JsonException.
        File.WriteAllText(Path.Combine(_folder, "settings.json"), "{ \"Language\": ");

        await Assert.ThrowsAnyAsync<JsonException>(() => new LocalCacheService(_folder).InitializeAsync());
    }
}
