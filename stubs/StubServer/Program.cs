// Stand-in for YouTube, Gemini and OpenAI, which these machines can't reach. It serves the
// feeds, oEmbed and captions of the videos in videos.json, and summaries that it computes from
// the request's text, in the shapes the app's YouTubeService and SummaryService read.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

var app = WebApplication.CreateBuilder(args).Build();
var videos = JsonSerializer.Deserialize<List<StubVideo>>(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "videos.json")),
    new JsonSerializerOptions(JsonSerializerDefaults.Web))!;
XNamespace atom = "http://www.w3.org/2005/Atom";
XNamespace yt = "http://www.youtube.com/xml/schemas/2015";

app.MapGet("/feeds/videos.xml", (string? playlist_id, string? channel_id) =>
{
    var found = videos.Where(v => playlist_id != null ? v.Playlists.Contains(playlist_id) : v.ChannelId == channel_id).ToList();
    if (found.Count == 0)
        return Results.NotFound();

    var feed = new XElement(atom + "feed", new XAttribute(XNamespace.Xmlns + "yt", yt),
        found.Select(v => new XElement(atom + "entry",
            new XElement(yt + "videoId", v.Id),
            new XElement(atom + "title", v.Title),
            new XElement(atom + "author", new XElement(atom + "name", v.Channel)),
            new XElement(atom + "published", v.Published.ToString("yyyy-MM-ddTHH:mm:sszzz")))));
    return Results.Content(feed.ToString(), "application/atom+xml");
});

app.MapGet("/oembed", (string url) =>
{
    var id = Regex.Match(url, @"[?&]v=([\w-]+)").Groups[1].Value;
    var video = videos.FirstOrDefault(v => v.Id == id);
    return video == null ? Results.NotFound() : Results.Json(new { title = video.Title, author_name = video.Channel });
});

app.MapGet("/api/timedtext", (string lang, string v) =>
{
    var captions = videos.FirstOrDefault(video => video.Id == v)?.Captions.GetValueOrDefault(lang);
    if (captions == null)
        return Results.Content(string.Empty, "text/xml");

    // Like the real service, texts are HTML-encoded and then escaped again as XML.
    var transcript = new XElement("transcript", captions.Select(c =>
        new XElement("text", new XAttribute("start", c.Start), new XAttribute("dur", c.Dur), WebUtility.HtmlEncode(c.Text))));
    return Results.Content(transcript.ToString(), "text/xml");
});

// Any non-empty key is accepted and the model name is only echoed back, unlike Gemini, which
// rejects invalid keys and unknown models.
app.MapPost("/v1beta/models/{model}:generateContent", async (string model, string? key, HttpRequest request) =>
{
    if (string.IsNullOrEmpty(key))
        return MissingKey();

    using var body = await JsonDocument.ParseAsync(request.Body);
    var text = body.RootElement.GetProperty("contents")[0].GetProperty("parts")[0].GetProperty("text").GetString() ?? string.Empty;
    return Results.Json(new
    {
        candidates = new[] { new { content = new { role = "model", parts = new[] { new { text = Summarize(text) } } }, finishReason = "STOP" } },
        modelVersion = model
    });
});

// Any non-empty bearer token is accepted, unlike OpenAI, which rejects invalid keys; the model
// field is echoed back unchecked.
app.MapPost("/v1/chat/completions", async (HttpRequest request) =>
{
    var authorization = request.Headers.Authorization.ToString();
    if (!authorization.StartsWith("Bearer ") || authorization.Length <= "Bearer ".Length)
        return MissingKey();

    using var body = await JsonDocument.ParseAsync(request.Body);
    var root = body.RootElement;
    var text = root.GetProperty("messages").EnumerateArray().Last().GetProperty("content").GetString() ?? string.Empty;
    return Results.Json(new
    {
        @object = "chat.completion",
        model = root.GetProperty("model").GetString(),
        choices = new[] { new { index = 0, message = new { role = "assistant", content = Summarize(text) }, finish_reason = "stop" } }
    });
});

app.Run();

static IResult MissingKey() =>
    Results.Json(new { error = new { code = 401, message = "An API key is required." } }, statusCode: 401);

// The first sentences of the last paragraph (the transcript, after the prompt), up to about 40 words.
static string Summarize(string text)
{
    // The reply is an extract of the text's opening sentences, not a summary written by a language
    // model as the real services return.
    var paragraph = text.Split("\n\n", StringSplitOptions.RemoveEmptyEntries).LastOrDefault()?.Trim() ?? string.Empty;
    var words = new List<string>();
    foreach (var sentence in Regex.Split(paragraph, @"(?<=[.!?])\s+"))
    {
        var sentenceWords = sentence.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Count > 0 && words.Count + sentenceWords.Length > 40)
            break;

        words.AddRange(sentenceWords.Take(40));
    }

    return string.Join(" ", words);
}

record Caption(double Start, double Dur, string Text);

record StubVideo(string Id, string Title, string Channel, string ChannelId, string[] Playlists, DateTimeOffset Published,
    Dictionary<string, Caption[]> Captions);
