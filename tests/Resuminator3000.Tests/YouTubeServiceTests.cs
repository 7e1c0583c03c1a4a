/*
 * Exercises YouTubeService against a fake handler whose answer depends on the requested path and
 * query. The tests check how a pasted link maps to either a playlist feed or an oEmbed lookup, and
 * how the Atom feed and oEmbed JSON become video items. They also check that a transcript is
 * fetched in the requested language with an English fallback, then decoded and given a total
 * duration.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Resuminator3000.Services.YouTube;
using Xunit;

namespace Resuminator3000.Tests;

public class YouTubeServiceTests
{
    private const string BASE_URL = "http://stub.test/";

    /// <summary>
    /// The answer function receives only PathAndQuery, so one test can return different bodies per
    /// request, as the transcript test does by checking for lang=en.
    /// </summary>
    private static (YouTubeService Service, FakeHttpHandler Handler) Create(Func<string, string> answer)
    {
        var handler = new FakeHttpHandler(request => new HttpResponseMessage(HttpStatusCode.OK)
        {
            Content = new StringContent(answer(request.RequestUri!.PathAndQuery))
        });
        return (new YouTubeService(new HttpClient(handler), BASE_URL), handler);
    }

    [Fact]
    public async Task A_playlist_url_reads_its_feed()
    {
        var (service, handler) = Create(_ => """
            <feed xmlns:yt="http://www.youtube.com/xml/schemas/2015" xmlns="http://www.w3.org/2005/Atom">
              <title>Playlist</title>
              <entry><yt:videoId>vid1</yt:videoId><title>First</title><author><name>Chan</name></author><published>2024-03-05T14:30:00+00:00</published></entry>
              <entry><yt:videoId>vid2</yt:videoId><title>Second</title><author><name>Chan</name></author><published>2024-04-10T09:00:00+00:00</published></entry>
            </feed>
            """);

        var videos = await service.GetVideosAsync("https://www.youtube.com/playlist?list=PL123");

        // The list parameter of the playlist link becomes playlist_id in the feed query and also
        // the SourceId of each video.
        Assert.Equal("/feeds/videos.xml?playlist_id=PL123", handler.Requests[0].Request.RequestUri!.PathAndQuery);
        Assert.Equal(2, videos.Count);
        var first = videos[0];
        Assert.Equal(("vid1", "First", "Chan", "PL123", "https://www.youtube.com/watch?v=vid1"),
            (first.VideoId, first.Title, first.ChannelName, first.SourceId, first.Url));
        // The feed date is shown in local time, so the expected value is converted the same way
        // and the test passes in any time zone.
        Assert.Equal(new DateTimeOffset(2024, 3, 5, 14, 30, 0, TimeSpan.Zero).LocalDateTime.ToString("yyyy-MM-dd HH:mm"), first.PublishedAt);
        Assert.True(first.Include);
    }

    [Fact]
    public async Task A_video_url_reads_oembed()
    {
        var (service, handler) = Create(_ => """{"title":"One video","author_name":"Someone"}""");

        var video = Assert.Single(await service.GetVideosAsync("https://youtu.be/abc-_12"));

        // The short youtu.be link becomes a full watch URL, percent-encoded into the url
        // parameter, and the id keeps its dash and underscore.
        Assert.Equal("/oembed?format=json&url=https%3A%2F%2Fwww.youtube.com%2Fwatch%3Fv%3Dabc-_12", handler.Requests[0].Request.RequestUri!.PathAndQuery);
        // For a single video, SourceId is the video id itself.
        Assert.Equal(("abc-_12", "One video", "Someone", "abc-_12"), (video.VideoId, video.Title, video.ChannelName, video.SourceId));
    }

    [Fact]
    public async Task An_unknown_url_fails_without_a_request()
    {
        var (service, handler) = Create(_ => string.Empty);

        // Text that matches no known link form is rejected before any request is made, hence the
        // empty Requests list.
        await Assert.ThrowsAsync<ArgumentException>(() => service.GetVideosAsync("not a youtube link"));
        Assert.Empty(handler.Requests);
    }

    [Fact]
    public async Task A_transcript_falls_back_to_English_decoded_with_its_duration()
    {
        // The caption text is escaped twice: XML parsing turns &amp;amp; into &amp;, and a second
        // decode must give & for the expected text to match.
        var (service, handler) = Create(path => path.Contains("lang=en")
            ? """<transcript><text start="0" dur="2.5">Hello &amp;amp; welcome</text><text start="3725.2" dur="4.9">it&amp;#39;s done</text></transcript>"""
            : string.Empty);

        var transcript = await service.GetTranscriptAsync("vid1", "pt");

        // The first request asks for the requested language, pt. Only its empty answer makes the
        // service try English.
        Assert.Equal("/api/timedtext?lang=pt&v=vid1", handler.Requests[0].Request.RequestUri!.PathAndQuery);
        // The duration is the last caption's start plus its length: 3725.2 + 4.9 = 3730.1 seconds,
        // which is shown as 1:02:10.
        Assert.Equal(("Hello & welcome it's done", "1:02:10"), transcript);
    }

    [Fact]
    public async Task No_captions_in_any_language_give_nothing()
    {
        var (service, handler) = Create(_ => string.Empty);

        Assert.Null(await service.GetTranscriptAsync("vid1", "pt"));
        // Exactly two requests are made, one for the requested language and one for English, and
        // the result is null when both come back empty.
        Assert.Equal(2, handler.Requests.Count);
    }
}
