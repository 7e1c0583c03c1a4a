/*
 * Holds one shared table of UI texts keyed by name, each with a Portuguese and an English version,
 * and returns the version for the current language. Initialize sets that language and raises both
 * events, so indexer bindings and LanguageChanged subscribers pick up the new texts. GetString and
 * the indexer read the same table. Texts with {0} or {1} slots are format strings that callers
 * fill with string.Format.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace Resuminator3000.Helpers;

/// <summary>
/// The UI texts in Portuguese and English. The indexer lets XAML bind labels that follow a
/// language change at once.
/// </summary>
public sealed class LocalizationService : INotifyPropertyChanged
{
    /// <summary>
    /// Keys are the names that callers pass to GetString and to MainViewModel.Log. Each slot such
    /// as {0} needs an argument from the caller, or string.Format throws a FormatException; for
    /// example "Text_Log_VideoError" needs two arguments.
    /// </summary>
    private static readonly Dictionary<string, (string Pt, string En)> Texts = new()
    {
        ["Text_LanguageDialogTitle"] = ("Idioma", "Language"),
        ["Text_LanguagePrompt"] = ("Escolha o idioma da aplicação:", "Choose the application language:"),
        ["Text_LanguageDialogConfirm"] = ("Confirmar", "Confirm"),
        ["Text_LanguageDialogCancel"] = ("Cancelar", "Cancel"),
        ["Text_LanguagePortuguese"] = ("Português", "Portuguese"),
        ["Text_LanguageEnglish"] = ("Inglês", "English"),

        ["Text_Menu_OpenDetails"] = ("Abrir detalhes", "Open details"),
        ["Text_Menu_FetchTranscript"] = ("Buscar transcrição", "Fetch transcript"),
        ["Text_Menu_CopyTitle"] = ("Copiar título", "Copy title"),
        ["Text_Menu_CopyChannel"] = ("Copiar canal", "Copy channel"),
        ["Text_Menu_CopyUrl"] = ("Copiar link", "Copy link"),
        ["Text_Menu_CopyId"] = ("Copiar ID", "Copy ID"),
        ["Text_Menu_CopySourceId"] = ("Copiar ID da origem", "Copy source ID"),
        ["Text_Menu_CopyProjects"] = ("Copiar projetos", "Copy projects"),
        ["Text_Menu_CopySummary"] = ("Copiar resumo", "Copy summary"),
        ["Text_Menu_CopyTranscript"] = ("Copiar transcrição", "Copy transcript"),
        ["Text_Menu_ToggleInclude"] = ("Incluir/excluir", "Include/exclude"),
        ["Text_Menu_MarkExported"] = ("Marcar como exportado", "Mark as exported"),
        ["Text_Menu_MarkPending"] = ("Marcar como pendente", "Mark as pending"),
        ["Text_Menu_Remove"] = ("Remover", "Remove"),
        ["Text_Menu_OpenYouTube"] = ("Abrir no YouTube", "Open on YouTube"),
        ["Text_Error_OpenLink"] = ("Não consegui abrir o link.", "Couldn't open the link."),

        ["Text_Label_GeminiKey"] = ("Chave Gemini:", "Gemini key:"),
        ["Text_Label_OpenAiKey"] = ("Chave OpenAI:", "OpenAI key:"),
        ["Text_Link_GetKey"] = ("Obter chave", "Get a key"),
        ["Text_Label_Url"] = ("URL do YouTube:", "YouTube URL:"),
        ["Text_Label_Project"] = ("Projeto:", "Project:"),
        ["Text_Label_Filter"] = ("Filtro:", "Filter:"),
        ["Text_Label_Log"] = ("Registro", "Log"),
        ["Text_Button_Load"] = ("Carregar", "Load"),
        ["Text_Button_Summarize"] = ("Resumir incluídos", "Summarize included"),
        ["Text_Button_ClearFilter"] = ("Limpar filtro", "Clear filter"),
        ["Text_Button_Copy"] = ("Copiar", "Copy"),
        ["Text_Button_Clear"] = ("Limpar", "Clear"),
        ["Text_Tab_Videos"] = ("Vídeos", "Videos"),
        ["Text_Tab_Library"] = ("Biblioteca", "Library"),
        ["Text_Column_Include"] = ("Incluir", "Include"),
        ["Text_Column_Title"] = ("Título", "Title"),
        ["Text_Column_Channel"] = ("Canal", "Channel"),
        ["Text_Column_Duration"] = ("Duração", "Duration"),
        ["Text_Column_Published"] = ("Publicado", "Published"),
        ["Text_Column_Transcript"] = ("Transcrição", "Transcript"),
        ["Text_Column_Summary"] = ("Resumo", "Summary"),
        ["Text_Column_Source"] = ("Origem", "Source"),
        ["Text_Column_Projects"] = ("Projetos", "Projects"),
        ["Text_Column_Exported"] = ("Exportado", "Exported"),

        ["Text_Log_CacheError"] = ("Não consegui ler os dados salvos: {0}", "Couldn't read the saved data: {0}"),
        ["Text_Log_Error"] = ("Erro: {0}", "Error: {0}"),
        ["Text_Log_VideoError"] = ("Erro em \"{0}\": {1}", "Error on \"{0}\": {1}"),
        ["Text_Log_UrlRequired"] = ("Informe a URL de um vídeo, playlist ou canal.", "Enter the URL of a video, playlist or channel."),
        ["Text_Log_Loading"] = ("Carregando {0}...", "Loading {0}..."),
        ["Text_Log_Loaded"] = ("{0} vídeo(s) carregado(s).", "{0} video(s) loaded."),
        ["Text_Log_FetchingTranscript"] = ("Buscando a transcrição de \"{0}\"...", "Fetching the transcript of \"{0}\"..."),
        ["Text_Log_TranscriptFetched"] = ("Transcrição de \"{0}\" obtida.", "Transcript of \"{0}\" fetched."),
        ["Text_Log_NoCaptions"] = ("\"{0}\" não tem legendas.", "\"{0}\" has no captions."),
        ["Text_Log_Summarizing"] = ("Resumindo \"{0}\"...", "Summarizing \"{0}\"..."),
        ["Text_Log_Removed"] = ("{0} vídeo(s) removido(s).", "{0} video(s) removed."),
        ["Text_Log_MarkedExported"] = ("{0} vídeo(s) marcado(s) como exportado(s).", "{0} video(s) marked as exported."),
        ["Text_Log_MarkedPending"] = ("{0} vídeo(s) marcado(s) como pendente(s).", "{0} video(s) marked as pending."),

        ["Text_Error_UnknownUrl"] = ("URL não reconhecida: {0}", "Unrecognized URL: {0}"),
        ["Text_Error_NoApiKey"] = ("Informe uma chave do Gemini ou da OpenAI para resumir.", "Enter a Gemini or OpenAI key to summarize."),
        ["Text_Error_Status"] = ("O serviço respondeu {0} ({1}).", "The service answered {0} ({1})."),
        ["Text_SummaryPrompt"] = ("Resuma em português, de forma clara e objetiva, o vídeo do YouTube \"{0}\" a partir da transcrição abaixo.",
            "Summarize in English, clearly and concisely, the YouTube video \"{0}\" from the transcript below."),
        ["Text_SummaryTitleMany"] = ("{0} vídeos", "{0} videos"),
    };

    /// <summary>
    /// The single shared instance; the private constructor means every binding and service reads
    /// the same CurrentLanguage.
    /// </summary>
    public static LocalizationService Instance { get; } = new();

    private LocalizationService()
    {
    }

    /// <summary>
    /// Stays Portuguese until Initialize runs, so any text read before then comes out in
    /// Portuguese.
    /// </summary>
    public string CurrentLanguage { get; private set; } = "pt";

    public event EventHandler? LanguageChanged;
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Bindings through this indexer show the key name itself when a key is missing, rather than
    /// failing.
    /// </summary>
    public string this[string key] => GetString(key);

    /// <summary>
    /// Unknown codes become Portuguese.
    /// </summary>
    public void Initialize(string? languageCode)
    {
        // A null or unsupported code fails the Contains test and becomes "pt", so Initialize("fr")
        // and Initialize(null) both select Portuguese. The null-forgiving operator is reached only
        // after Contains has found the code.
        CurrentLanguage = AppLanguages.All.Contains(languageCode) ? languageCode! : "pt";
        // "Item[]" refreshes every binding to the indexer.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Item[]"));
        // Both events fire on every call, even when the language is unchanged.
        LanguageChanged?.Invoke(this, EventArgs.Empty);
    }

    public string GetString(string key, string? fallback = null)
    {
        // Any language other than "en" reads the Portuguese text; for example "Text_Button_Load"
        // gives "Load" in English and "Carregar" otherwise.
        if (Texts.TryGetValue(key, out var text))
            return CurrentLanguage == "en" ? text.En : text.Pt;

        // An unknown key returns the fallback when one is given, or else the key itself, so
        // GetString("Text_Missing") yields "Text_Missing".
        return fallback ?? key;
    }
}
