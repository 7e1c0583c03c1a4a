/*
 * Turns a URL into VideoItems and fetches caption transcripts, sending every GET to the configured
 * base address, which must end with a slash. Playlist and channel URLs go to the Atom feed and a
 * single video goes to oEmbed. Both paths build items through CreateVideo, whose watch URL always
 * points at YouTube itself, not at the base address. GetTranscriptAsync stands apart: it returns
 * the joined caption text and a duration taken from the last caption.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Xml.Linq;
using Resuminator3000.Helpers;
using Resuminator3000.Models;

namespace Resuminator3000.Services.YouTube;

/// <summary>
/// Reads videos from YouTube's public feeds and oEmbed, and captions from its timedtext API.
/// </summary>
public class YouTubeService
{
    private static readonly XNamespace Atom = "http://www.w3.org/2005/Atom";
    private static readonly XNamespace Yt = "http://www.youtube.com/xml/schemas/2015";

    private readonly HttpClient _http;
    private readonly string _baseUrl;

    public YouTubeService(HttpClient http, string baseUrl)
    {
        _http = http;
        _baseUrl = baseUrl;
    }

    /// <summary>
    /// A playlist, channel or single video URL; any other text throws.
    /// </summary>
    public async Task<List<VideoItem>> GetVideosAsync(string url)
    {
        // The order of the tests matters: list= is checked first, so a watch URL that also carries
        // list= loads the whole playlist, not the single video.
        var playlist = Regex.Match(url, @"[?&]list=([\w-]+)");
        if (playlist.Success)
            return await GetFeedAsync("playlist_id", playlist.Groups[1].Value).ConfigureAwait(false);

        // Only the /channel/<id> form is recognized. Other channel URL forms match none of these
        // tests and end in the ArgumentException below.
        var channel = Regex.Match(url, @"/channel/([\w-]+)");
        if (channel.Success)
            return await GetFeedAsync("channel_id", channel.Groups[1].Value).ConfigureAwait(false);

        // Accepts the ?v= or &v= form and the youtu.be/ form. The id is taken as word characters
        // and hyphens.
        var video = Regex.Match(url, @"(?:[?&]v=|youtu\.be/)([\w-]+)");
        if (!video.Success)
            throw new ArgumentException(string.Format(LocalizationService.Instance.GetString("Text_Error_UnknownUrl"), url));

        var id = video.Groups[1].Value;
        var json = await _http.GetStringAsync($"{_baseUrl}oembed?format=json&url={Uri.EscapeDataString(WatchUrl(id))}").ConfigureAwait(false);
        using var document = JsonDocument.Parse(json);
        var root = document.RootElement;
        // A single video has no publish date and uses its own id as SourceId, so the library's
        // source filter lists it as its own source.
        return [CreateVideo(id, root.GetProperty("title").GetString(), root.GetProperty("author_name").GetString(), null, id)];
    }

    /// <summary>
    /// Tries the UI language first, then English. Returns null when neither has captions.
    /// </summary>
    public async Task<(string Text, string Duration)?> GetTranscriptAsync(string videoId, string language)
    {
        // Distinct avoids a second request when the language is already "en"; "pt" tries pt first,
        // then en.
        foreach (var lang in new[] { language, "en" }.Distinct())
        {
            // GetStringAsync throws on a non-success status, so an error response ends the whole
            // call rather than moving on to the next language.
            var xml = await _http.GetStringAsync($"{_baseUrl}api/timedtext?lang={lang}&v={videoId}").ConfigureAwait(false);
            if (string.IsNullOrWhiteSpace(xml))
                continue;

            // Only the root's direct "text" children count as captions; malformed XML makes Parse
            // throw.
            var captions = XDocument.Parse(xml).Root!.Elements("text").ToList();
            if (captions.Count == 0)
                continue;

            // The XML parser undoes one level of escaping; caption texts carry HTML entities too.
            var text = string.Join(" ", captions.Select(c => WebUtility.HtmlDecode(c.Value).Trim()));
            var last = captions[^1];
            // Duration is the last caption's start plus its dur, a missing attribute counting as
            // 0. Start 3590.5 and dur 12 give 3602.5 s, shown as "1:00:02"; 95 s is shown as
            // "1:35".
            var end = TimeSpan.FromSeconds(ReadSeconds(last, "start") + ReadSeconds(last, "dur"));
            return (text, end.ToString(end.TotalHours >= 1 ? @"h\:mm\:ss" : @"m\:ss"));
        }

        return null;
    }

    private async Task<List<VideoItem>> GetFeedAsync(string parameter, string sourceId)
    {
        // sourceId is inserted unescaped; the regexes in GetVideosAsync only let word characters
        // and hyphens through.
        var xml = await _http.GetStringAsync($"{_baseUrl}feeds/videos.xml?{parameter}={sourceId}").ConfigureAwait(false);
        // Each published value is parsed with the invariant culture, converted to local time and
        // formatted as "yyyy-MM-dd HH:mm". An entry without a published element makes Parse throw,
        // which fails the whole load.
        return XDocument.Parse(xml).Root!.Elements(Atom + "entry")
            .Select(entry => CreateVideo(
                (string)entry.Element(Yt + "videoId")!,
                (string?)entry.Element(Atom + "title"),
                (string?)entry.Element(Atom + "author")?.Element(Atom + "name"),
                DateTimeOffset.Parse((string)entry.Element(Atom + "published")!, CultureInfo.InvariantCulture).LocalDateTime.ToString("yyyy-MM-dd HH:mm"),
                sourceId))
            .ToList();
    }

    /// <summary>
    /// Url always comes from WatchUrl, so links open on the public site whatever base address the
    /// data came from.
    /// </summary>
    private static VideoItem CreateVideo(string id, string? title, string? channel, string? publishedAt, string sourceId) => new()
    {
        VideoId = id,
        Title = title,
        ChannelName = channel,
        PublishedAt = publishedAt,
        Url = WatchUrl(id),
        SourceId = sourceId
    };

    private static string WatchUrl(string id) => "https://www.youtube.com/watch?v=" + id;

    /// <summary>
    /// The invariant culture makes "1.5" parse as 1.5 under any locale; a missing attribute reads
    /// as 0.
    /// </summary>
    private static double ReadSeconds(XElement caption, string attribute) =>
        double.Parse((string?)caption.Attribute(attribute) ?? "0", CultureInfo.InvariantCulture);
}
