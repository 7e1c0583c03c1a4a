namespace Resuminator3000.Models;

/// <summary>
/// Settings kept in settings.json. The base addresses default to the real services, so the file
/// can point them at another server.
/// </summary>
public class AppSettings
{
    public string? Language { get; set; }
    public bool LanguageConfirmed { get; set; }
    public string? GeminiApiKey { get; set; }
    public string? OpenAiApiKey { get; set; }
    public string YouTubeBaseUrl { get; set; } = "https://www.youtube.com/";
    public string GeminiBaseUrl { get; set; } = "https://generativelanguage.googleapis.com/";
    public string OpenAiBaseUrl { get; set; } = "https://api.openai.com/";
}
