/*
 * Drives the main window. Loading a URL fills Videos, and fetching captions and summarizing fill
 * in each VideoItem. Each item that gets a transcript or a summary is also put into LibraryVideos,
 * which SaveLibrary writes to the cache after loading, fetching, summarizing, marking and removing
 * library items. The two collections share one instance per video id, so an edit made through
 * either grid shows in both and is saved with the library. Key edits flow into the shared
 * AppSettings object and are written at once. Every message goes through Log, which fills both the
 * plain list and the FlowDocument.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Data;
using System.Windows.Documents;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Resuminator3000.Helpers;
using Resuminator3000.Models;
using Resuminator3000.Services.Storage;
using Resuminator3000.Services.Summaries;
using Resuminator3000.Services.YouTube;
using Resuminator3000.Views;

namespace Resuminator3000.ViewModels;

/// <summary>
/// Classe <see cref="MainViewModel"/> que carrega videos, busca transcricoes, resume e mantem a
/// biblioteca local.
/// </summary>
public partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// Created in a field initializer, so it exists before the constructor body reads it.
    /// </summary>
    private readonly LocalCacheService _cacheService = new();
    private readonly AppSettings _settings;
    private readonly YouTubeService _youTubeService;
    private readonly SummaryService _summaryService;

    [ObservableProperty] private string? _sourceUrl;
    [ObservableProperty] private string? _projectName;
    [ObservableProperty] private string? _selectedLibrarySource;
    [ObservableProperty] private string? _libraryFilterText;
    [ObservableProperty] private string? _geminiApiKey;
    [ObservableProperty] private string? _openAiApiKey;

    public MainViewModel()
    {
        // A cache failure is logged, not thrown, so the window still opens. Log works this early
        // because the Logs and LogDocument initializers run before the constructor body.
        try
        {
            // The same blocking start as App.OnStartup; the cache never resumes on this thread.
            _cacheService.InitializeAsync().GetAwaiter().GetResult();
        }
        catch (Exception ex)
        {
            Log("Text_Log_CacheError", ex.Message);
        }

        // After a failure the cache still hands out what it read, or defaults.
        _settings = _cacheService.GetSettings();
        // The library grid gets the same VideoItem objects that the cache holds.
        foreach (var video in _cacheService.GetLibrary())
            LibraryVideos.Add(video);

        // Assigned to the backing fields, not the properties, so the change handlers do not run
        // and settings are not rewritten during construction.
        _geminiApiKey = _settings.GeminiApiKey;
        _openAiApiKey = _settings.OpenAiApiKey;
        LanguageConfirmed = _settings.LanguageConfirmed;
        SelectedLanguage = _settings.Language ?? LocalizationService.Instance.CurrentLanguage;

        // One HttpClient serves both services. The YouTube base URL is fixed here, while
        // SummaryService reads its base URLs from _settings on every call.
        var http = new HttpClient();
        _youTubeService = new YouTubeService(http, _settings.YouTubeBaseUrl);
        _summaryService = new SummaryService(http);

        // FilterLibraryVideo decides which library items the default view shows; the Refresh calls
        // below re-run it.
        CollectionViewSource.GetDefaultView(LibraryVideos).Filter = FilterLibraryVideo;
        RefreshLibrarySources();
    }

    public ObservableCollection<VideoItem> Videos { get; } = [];
    public ObservableCollection<VideoItem> LibraryVideos { get; } = [];
    public ObservableCollection<string> LibrarySources { get; } = [];
    public ObservableCollection<string> Logs { get; } = [];
    public FlowDocument LogDocument { get; } = new();

    /// <summary>
    /// Copies of the grids' selections, set by the main window.
    /// </summary>
    public IList<object?> SelectedItems { get; set; } = [];
    public IList<object?> SelectedLibraryItems { get; set; } = [];

    public bool LanguageConfirmed { get; private set; }
    public string SelectedLanguage { get; private set; }

    /// <summary>
    /// The code is stored even when it is not in AppLanguages. Initialize then maps such a code to
    /// "pt", so SelectedLanguage can differ from CurrentLanguage.
    /// </summary>
    public void ConfirmLanguageSelection(string languageCode)
    {
        _settings.Language = languageCode;
        _settings.LanguageConfirmed = true;
        LanguageConfirmed = true;
        SelectedLanguage = languageCode;
        SaveSettings();
        LocalizationService.Instance.Initialize(languageCode);
    }

    public void ShowVideoDetail(VideoItem video)
    {
        // Opens without blocking, owned by the main window.
        new VideoDetailWindow(video) { Owner = Application.Current.MainWindow }.Show();
    }

    public string GetLogsPlainText() => string.Join(Environment.NewLine, Logs);

    /// <summary>
    /// Log writes each line to both stores, so they are cleared together to stay in step.
    /// </summary>
    public void ClearLog()
    {
        Logs.Clear();
        LogDocument.Blocks.Clear();
    }

    /// <summary>
    /// Written at once, and SummaryService reads keys from _settings, so a changed key is used on
    /// the next request.
    /// </summary>
    partial void OnGeminiApiKeyChanged(string? value)
    {
        _settings.GeminiApiKey = value;
        SaveSettings();
    }

    partial void OnOpenAiApiKeyChanged(string? value)
    {
        _settings.OpenAiApiKey = value;
        SaveSettings();
    }

    /// <summary>
    /// Refresh re-runs FilterLibraryVideo on every library item.
    /// </summary>
    partial void OnSelectedLibrarySourceChanged(string? value) => CollectionViewSource.GetDefaultView(LibraryVideos).Refresh();

    partial void OnLibraryFilterTextChanged(string? value) => CollectionViewSource.GetDefaultView(LibraryVideos).Refresh();

    [RelayCommand]
    private async Task LoadVideosAsync()
    {
        // A URL made only of whitespace counts as missing.
        if (string.IsNullOrWhiteSpace(SourceUrl))
        {
            Log("Text_Log_UrlRequired");
            return;
        }

        try
        {
            Log("Text_Log_Loading", SourceUrl);
            var loaded = await _youTubeService.GetVideosAsync(SourceUrl.Trim());
            var project = ProjectName?.Trim();
            // Cleared only after a successful load, so a failed load keeps the previous list.
            Videos.Clear();

            foreach (var item in loaded)
            {
                // A video already in the library keeps its transcript and summary.
                var video = LibraryVideos.FirstOrDefault(v => v.VideoId == item.VideoId) ?? item;
                // A project is added once per video. The list is replaced so ProjectListDisplay is
                // notified: ["A"] with project "B" becomes ["A","B"], and loading "B" again
                // changes nothing.
                if (!string.IsNullOrEmpty(project) && !video.Projects.Contains(project))
                    video.Projects = [.. video.Projects, project];

                Videos.Add(video);
            }

            // This writes LibraryVideos only, so project changes on videos already in the library
            // persist. New videos are written once they get a transcript or a summary.
            SaveLibrary();
            Log("Text_Log_Loaded", Videos.Count);
        }
        catch (Exception ex)
        {
            Log("Text_Log_Error", ex.Message);
        }
    }

    /// <summary>
    /// Videos are fetched one at a time, from a snapshot of the selection taken before the first
    /// await.
    /// </summary>
    [RelayCommand]
    private async Task FetchTranscriptForSelectionAsync()
    {
        // A video selected in both grids is the same instance, fetched once.
        foreach (var video in SelectedItems.Concat(SelectedLibraryItems).OfType<VideoItem>().Distinct().ToList())
            await FetchTranscriptAsync(video);
    }

    [RelayCommand]
    private async Task SummarizeIncludedAsync()
    {
        // These properties mirror _settings through the change handlers, and SummaryService reads
        // _settings.
        if (string.IsNullOrWhiteSpace(GeminiApiKey) && string.IsNullOrWhiteSpace(OpenAiApiKey))
        {
            Log("Text_Error_NoApiKey");
            return;
        }

        var summarized = new List<VideoItem>();
        // The snapshot keeps the loop working if Videos changes during the awaits.
        foreach (var video in Videos.Where(v => v.Include).ToList())
        {
            // A failed or empty fetch is already logged there, so the video is just skipped.
            if (!video.HasTranscript && !await FetchTranscriptAsync(video))
                continue;

            try
            {
                // An existing summary is not requested again but still appears in the window. With
                // three included videos, one already summarized and one without captions, the
                // window shows two.
                if (!video.HasSummary)
                {
                    Log("Text_Log_Summarizing", video.Title);
                    // A null text in the answer leaves HasSummary false, so the next run asks
                    // again.
                    video.Summary = await _summaryService.SummarizeAsync(video.Title ?? string.Empty, video.Transcript!, _settings);
                    AddToLibrary(video);
                }

                // Only videos that reached this point without an exception appear in the window.
                summarized.Add(video);
            }
            catch (Exception ex)
            {
                Log("Text_Log_VideoError", video.Title, ex.Message);
            }
        }

        if (summarized.Count == 0)
            return;

        // One video uses its title as the window title. Several give a title such as "3 videos",
        // with each title followed by its summary and a blank line between videos.
        var window = summarized.Count == 1
            ? new SummaryWindow(summarized[0].Title ?? string.Empty, summarized[0].Summary ?? string.Empty)
            : new SummaryWindow(string.Format(LocalizationService.Instance.GetString("Text_SummaryTitleMany"), summarized.Count),
                string.Join(Environment.NewLine + Environment.NewLine, summarized.Select(v => v.Title + Environment.NewLine + v.Summary)));
        window.Owner = Application.Current.MainWindow;
        window.Show();
    }

    [RelayCommand]
    private void RemoveSelected()
    {
        // Only the Videos grid changes; the library keeps these videos, so nothing is saved.
        var videos = SelectedItems.OfType<VideoItem>().ToList();
        foreach (var video in videos)
            Videos.Remove(video);

        Log("Text_Log_Removed", videos.Count);
    }

    [RelayCommand]
    private void RemoveLibraryItems()
    {
        // The same instance may still be in Videos; only the library loses it, and the library is
        // saved.
        var videos = SelectedLibraryItems.OfType<VideoItem>().ToList();
        foreach (var video in videos)
            LibraryVideos.Remove(video);

        SaveLibrary();
        Log("Text_Log_Removed", videos.Count);
    }

    [RelayCommand]
    private void MarkLibraryExported() => MarkLibrarySelection(true, "Text_Log_MarkedExported");

    [RelayCommand]
    private void MarkLibraryPending() => MarkLibrarySelection(false, "Text_Log_MarkedPending");

    /// <summary>
    /// The logged count includes selected videos that already had that state.
    /// </summary>
    private void MarkLibrarySelection(bool exported, string logKey)
    {
        var videos = SelectedLibraryItems.OfType<VideoItem>().ToList();
        foreach (var video in videos)
            video.IsExported = exported;

        SaveLibrary();
        Log(logKey, videos.Count);
    }

    /// <summary>
    /// Returns false when the video has no captions or the fetch fails; both are logged.
    /// </summary>
    private async Task<bool> FetchTranscriptAsync(VideoItem video)
    {
        try
        {
            Log("Text_Log_FetchingTranscript", video.Title);
            // A null id is sent as an empty string. The captions are asked for in the current UI
            // language, then in English.
            var transcript = await _youTubeService.GetTranscriptAsync(video.VideoId ?? string.Empty, LocalizationService.Instance.CurrentLanguage);
            if (transcript == null)
            {
                Log("Text_Log_NoCaptions", video.Title);
                return false;
            }

            video.Transcript = transcript.Value.Text;
            // An existing duration is kept; the caption-derived one only fills a gap.
            if (string.IsNullOrWhiteSpace(video.Duration))
                video.Duration = transcript.Value.Duration;

            // The video is saved to the library as soon as its transcript arrives, before any
            // summary.
            AddToLibrary(video);
            Log("Text_Log_TranscriptFetched", video.Title);
            return true;
        }
        catch (Exception ex)
        {
            Log("Text_Log_VideoError", video.Title, ex.Message);
            return false;
        }
    }

    /// <summary>
    /// The library holds the same instance as the Videos grid, replacing an entry with its id.
    /// </summary>
    private void AddToLibrary(VideoItem video)
    {
        // Matching is by VideoId. If the library holds instance A with id x and this is instance B
        // with id x, B takes A's index, so both grids then share B.
        var existing = LibraryVideos.FirstOrDefault(v => v.VideoId == video.VideoId);
        if (existing == null)
            LibraryVideos.Add(video);
        else if (existing != video)
            LibraryVideos[LibraryVideos.IndexOf(existing)] = video;

        SaveLibrary();
    }

    private bool FilterLibraryVideo(object item)
    {
        // Items that are not VideoItem are hidden.
        if (item is not VideoItem video)
            return false;

        // An empty source selection shows every source.
        if (!string.IsNullOrEmpty(SelectedLibrarySource) && video.SourceId != SelectedLibrarySource)
            return false;

        var filter = LibraryFilterText?.Trim();
        // Case-insensitive substring search over title, channel and projects; "dev" matches the
        // project "DevOps".
        return string.IsNullOrEmpty(filter) ||
               new[] { video.Title, video.ChannelName, video.ProjectListDisplay }
                   .Any(text => text?.Contains(filter, StringComparison.OrdinalIgnoreCase) == true);
    }

    /// <summary>
    /// Changed in place, so the source chosen in the ComboBox stays selected.
    /// </summary>
    private void RefreshLibrarySources()
    {
        // Videos without a SourceId add no source.
        var sources = LibraryVideos.Select(v => v.SourceId).OfType<string>().Distinct().ToList();
        // Stale sources are removed and new ones added, so a source still present keeps its
        // selection.
        foreach (var source in LibrarySources.Except(sources).ToList())
            LibrarySources.Remove(source);
        foreach (var source in sources.Except(LibrarySources).ToList())
            LibrarySources.Add(source);
    }

    private void SaveLibrary()
    {
        // The sources are refreshed before the write, so they update even when the write fails.
        RefreshLibrarySources();
        try
        {
            // A write failure is logged; the in-memory collection keeps its changes.
            _cacheService.SaveLibrary(LibraryVideos);
        }
        catch (Exception ex)
        {
            Log("Text_Log_Error", ex.Message);
        }
    }

    private void SaveSettings()
    {
        try
        {
            _cacheService.SaveSettings(_settings);
        }
        catch (Exception ex)
        {
            Log("Text_Log_Error", ex.Message);
        }
    }

    private void Log(string key, params object?[] args)
    {
        // The timestamp uses local time. An unknown key logs the key itself, and a text with more
        // slots than arguments makes string.Format throw.
        var line = $"[{DateTime.Now:HH:mm:ss}] {string.Format(LocalizationService.Instance.GetString(key), args)}";
        Logs.Add(line);
        LogDocument.Blocks.Add(new Paragraph(new Run(line)) { Margin = new Thickness(0) });
    }
}
