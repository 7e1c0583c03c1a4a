/*
 * Drives SummaryService through a fake HTTP handler that answers every request with one canned
 * body and status and records what was sent. The tests check which provider is picked from the
 * keys in AppSettings and how each provider's request is shaped. They also check how a missing key
 * and an error status make the call fail.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Resuminator3000.Models;
using Resuminator3000.Services.Summaries;
using Xunit;

namespace Resuminator3000.Tests;

public class SummaryServiceTests
{
    /// <summary>
    /// Each service gets its own handler, so Requests holds only the calls made during that test.
    /// </summary>
    private static (SummaryService Service, FakeHttpHandler Handler) Create(string answer, HttpStatusCode status = HttpStatusCode.OK)
    {
        var handler = new FakeHttpHandler(_ => new HttpResponseMessage(status) { Content = new StringContent(answer) });
        return (new SummaryService(new HttpClient(handler)), handler);
    }

    [Fact]
    public async Task Gemini_gets_the_key_in_the_query_and_the_transcript_in_the_text()
    {
        var (service, handler) = Create("""{"candidates":[{"content":{"parts":[{"text":"Short summary."}]}}]}""");
        // Both keys are set here, so a request going to Gemini shows that Gemini is preferred when
        // both providers are available.
        var settings = new AppSettings { GeminiApiKey = "g-key", OpenAiApiKey = "o-key", GeminiBaseUrl = "http://stub.test/" };

        var summary = await service.SummarizeAsync("My title", "the whole transcript", settings);

        Assert.Equal("Short summary.", summary);
        var (request, body) = handler.Requests[0];
        Assert.Equal(HttpMethod.Post, request.Method);
        // The expected URL is the base URL plus the model path, with the API key passed as a query
        // parameter rather than in a header.
        Assert.Equal("http://stub.test/v1beta/models/gemini-2.0-flash:generateContent?key=g-key", request.RequestUri!.ToString());
        Assert.Contains("My title", body);
        Assert.Contains("the whole transcript", body);
        Assert.StartsWith("""{"contents":[{"parts":[{"text":""", body);
    }

    [Fact]
    public async Task OpenAI_is_used_with_a_bearer_key_when_only_its_key_is_set()
    {
        var (service, handler) = Create("""{"choices":[{"message":{"role":"assistant","content":"OpenAI summary."}}]}""");
        // Only OpenAiApiKey is set, so the call must go to the chat completions endpoint with the
        // key sent as a bearer Authorization header.
        var settings = new AppSettings { OpenAiApiKey = "o-key", OpenAiBaseUrl = "http://stub.test/" };

        var summary = await service.SummarizeAsync("My title", "the whole transcript", settings);

        Assert.Equal("OpenAI summary.", summary);
        var (request, body) = handler.Requests[0];
        Assert.Equal("http://stub.test/v1/chat/completions", request.RequestUri!.ToString());
        Assert.Equal("Bearer o-key", request.Headers.Authorization!.ToString());
        Assert.Contains("\"role\":\"user\"", body);
        Assert.Contains("the whole transcript", body);
    }

    [Fact]
    public async Task No_key_fails_without_a_request()
    {
        var (service, handler) = Create("{}");

        // An empty AppSettings has no keys, so the service throws before building any request,
        // which the empty Requests list confirms.
        await Assert.ThrowsAsync<InvalidOperationException>(() => service.SummarizeAsync("t", "text", new AppSettings()));
        Assert.Empty(handler.Requests);
    }

    [Fact]
    public async Task An_error_status_fails_with_that_status()
    {
        var (service, _) = Create("""{"error":{"code":401}}""", HttpStatusCode.Unauthorized);

        // A 401 answer makes SummarizeAsync throw, and the exception's StatusCode keeps that
        // status.
        var error = await Assert.ThrowsAsync<HttpRequestException>(() => service.SummarizeAsync("t", "text", new AppSettings { GeminiApiKey = "bad" }));
        Assert.Equal(HttpStatusCode.Unauthorized, error.StatusCode);
    }
}
