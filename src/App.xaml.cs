using System.Windows;
using Resuminator3000.Helpers;
using Resuminator3000.Services.Storage;

namespace Resuminator3000;

/// <summary>
/// Classe <see cref="App"/> que inicializa a aplicacao e o idioma da interface.
/// </summary>
public partial class App : Application
{
    #region Metodos Protegidos/Sobrescritos

    /// <summary>
    /// Executa a operacao OnStartup da classe App.
    /// </summary>
    protected override void OnStartup(StartupEventArgs e)
    {
        // Portuguese is the fallback whenever the saved settings are missing, blank or cannot be
        // read.
        var languageCode = "pt";

        try
        {
            var cacheService = new LocalCacheService();
            // OnStartup is synchronous, so it blocks until the cache is ready. Any failure leaves
            // the default language.
            cacheService.InitializeAsync().GetAwaiter().GetResult();
            var settings = cacheService.GetSettings();

            if (!string.IsNullOrWhiteSpace(settings.Language))
                languageCode = settings.Language!;
        }
        catch
        {
        }

        // Set before base.OnStartup so the startup window is built in the chosen language.
        LocalizationService.Instance.Initialize(languageCode);
        base.OnStartup(e);
    }

    #endregion
}
