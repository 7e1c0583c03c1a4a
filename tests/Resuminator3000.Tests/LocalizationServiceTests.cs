/*
 * Checks the shared LocalizationService singleton. Switching language changes what the indexer and
 * GetString return and raises both LanguageChanged and PropertyChanged. An unknown language falls
 * back to Portuguese. A missing key returns the given fallback, or else the key itself.
 */
using Resuminator3000.Helpers;
using Xunit;

namespace Resuminator3000.Tests;

public class LocalizationServiceTests
{
    /// <summary>
    /// This is the same instance every test uses, so a language set here stays in effect for later
    /// tests until it is changed again.
    /// </summary>
    private readonly LocalizationService _localization = LocalizationService.Instance;

    [Fact]
    public void Initialize_switches_the_texts_and_raises_the_changes()
    {
        var languageChanged = 0;
        string? propertyChanged = null;
        void OnLanguageChanged(object? sender, System.EventArgs e) => languageChanged++;
        _localization.LanguageChanged += OnLanguageChanged;
        void OnPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e) => propertyChanged = e.PropertyName;
        _localization.PropertyChanged += OnPropertyChanged;
        try
        {
            _localization.Initialize("en");

            Assert.Equal("en", _localization.CurrentLanguage);
            Assert.Equal("Open details", _localization["Text_Menu_OpenDetails"]);
            Assert.Equal(1, languageChanged);
            // "Item[]" is the property name that tells bindings every indexer value has changed,
            // so bound texts refresh at once.
            Assert.Equal("Item[]", propertyChanged);
        }
        finally
        {
            // The handlers are removed and Portuguese is restored, so the singleton leaves this
            // test in the state the other tests expect.
            _localization.LanguageChanged -= OnLanguageChanged;
            _localization.PropertyChanged -= OnPropertyChanged;
            _localization.Initialize("pt");
        }
    }

    [Fact]
    public void An_unknown_language_falls_back_to_Portuguese()
    {
        _localization.Initialize("xx");

        Assert.Equal("pt", _localization.CurrentLanguage);
        Assert.Equal("Abrir detalhes", _localization.GetString("Text_Menu_OpenDetails"));
    }

    [Fact]
    public void A_missing_key_gives_the_fallback_else_the_key()
    {
        Assert.Equal("Fallback", _localization.GetString("Text_Missing", "Fallback"));
        // With no fallback given, the key itself comes back, so a missing text shows up visibly
        // instead of as an empty string.
        Assert.Equal("Text_Missing", _localization.GetString("Text_Missing"));
    }
}
