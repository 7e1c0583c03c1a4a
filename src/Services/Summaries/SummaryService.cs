/*
 * Builds one prompt from the localized instruction, the title and the transcript, and posts it to
 * Gemini when that key is set, to OpenAI when only that key is set, and throws when neither is
 * set. The base addresses come from the AppSettings passed on each call. The text of the answer is
 * pulled from the JSON shape of the provider that was asked. A failure status becomes an
 * HttpRequestException with a localized message.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;
using Resuminator3000.Helpers;
using Resuminator3000.Models;

namespace Resuminator3000.Services.Summaries;

/// <summary>
/// Asks Gemini, or OpenAI when only its key is set, for a summary of a video's transcript.
/// </summary>
public class SummaryService
{
    private const string GEMINI_MODEL = "gemini-2.0-flash";
    private const string OPENAI_MODEL = "gpt-4o-mini";

    private readonly HttpClient _http;

    public SummaryService(HttpClient http)
    {
        _http = http;
    }

    public async Task<string?> SummarizeAsync(string title, string transcript, AppSettings settings)
    {
        var localization = LocalizationService.Instance;
        // The instruction uses the language current at call time, so the summary language follows
        // the UI. A title of "Intro" gives the instruction with "Intro" quoted, then a blank line,
        // then the transcript.
        var prompt = string.Format(localization.GetString("Text_SummaryPrompt"), title) + "\n\n" + transcript;
        // Gemini wins when both keys are set. The choice is kept so the parsing below reads the
        // matching response shape.
        var useGemini = !string.IsNullOrWhiteSpace(settings.GeminiApiKey);
        HttpRequestMessage request;

        if (useGemini)
        {
            // The key goes in the query string, escaped. The base URL is joined without a
            // separator, so it must end with a slash.
            request = new HttpRequestMessage(HttpMethod.Post,
                $"{settings.GeminiBaseUrl}v1beta/models/{GEMINI_MODEL}:generateContent?key={Uri.EscapeDataString(settings.GeminiApiKey!)}")
            {
                Content = JsonContent.Create(new { contents = new[] { new { parts = new[] { new { text = prompt } } } } })
            };
        }
        else if (!string.IsNullOrWhiteSpace(settings.OpenAiApiKey))
        {
            request = new HttpRequestMessage(HttpMethod.Post, $"{settings.OpenAiBaseUrl}v1/chat/completions")
            {
                Content = JsonContent.Create(new { model = OPENAI_MODEL, messages = new[] { new { role = "user", content = prompt } } })
            };
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", settings.OpenAiApiKey);
        }
        else
        {
            throw new InvalidOperationException(localization.GetString("Text_Error_NoApiKey"));
        }

        // Both the request and the response are disposed when the block ends, including on the
        // throw paths.
        using (request)
        using (var response = await _http.SendAsync(request).ConfigureAwait(false))
        {
            // A non-success status throws before any parsing, with a message such as "The service
            // answered 401 (Unauthorized)."
            if (!response.IsSuccessStatusCode)
                throw new HttpRequestException(string.Format(localization.GetString("Text_Error_Status"), (int)response.StatusCode, response.ReasonPhrase),
                    null, response.StatusCode);

            using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync().ConfigureAwait(false));
            var root = document.RootElement;
            // Only the first candidate or choice, and its first part, is read. A missing property
            // throws KeyNotFoundException, and a JSON null text gives null.
            return useGemini
                ? root.GetProperty("candidates")[0].GetProperty("content").GetProperty("parts")[0].GetProperty("text").GetString()
                : root.GetProperty("choices")[0].GetProperty("message").GetProperty("content").GetString();
        }
    }
}
