using System.Collections.Generic;
using System.Text.Json.Serialization;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Resuminator3000.Models;

/// <summary>
/// A video in the Videos grid or the library; the same instance may stand in both.
/// </summary>
public partial class VideoItem : ObservableObject
{
    [ObservableProperty] private string? _videoId;
    [ObservableProperty] private string? _title;
    [ObservableProperty] private string? _channelName;
    [ObservableProperty] private string? _url;
    [ObservableProperty] private string? _sourceId;
    [ObservableProperty] private string? _duration;
    [ObservableProperty] private string? _publishedAt;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasTranscript))]
    private string? _transcript;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSummary))]
    private string? _summary;

    [ObservableProperty] private bool _include = true;
    [ObservableProperty] private bool _isExported;

    /// <summary>
    /// Replaced rather than changed in place, so the setter raises the change of the display text.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ProjectListDisplay))]
    private List<string> _projects = [];

    [JsonIgnore] public string ProjectListDisplay => string.Join(", ", Projects);
    [JsonIgnore] public bool HasTranscript => !string.IsNullOrWhiteSpace(Transcript);
    [JsonIgnore] public bool HasSummary => !string.IsNullOrWhiteSpace(Summary);
}
