/*
 * Lets the user pick the interface language from a combo box and exposes the choice through
 * SelectedLanguage once the dialog closes with DialogResult true. The window subscribes to the
 * shared LocalizationService in its constructor, rebuilds its texts and options whenever the
 * language changes, and unsubscribes in OnClosed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Resuminator3000.Helpers;

namespace Resuminator3000.Views;

/// <summary>
/// Classe <see cref="LanguageSelectionWindow"/> que permite escolher o idioma da aplicacao.
/// </summary>
public partial class LanguageSelectionWindow : Window
{
    #region Campos Privados

    private readonly List<LanguageOptionItem> _options = [];

    #endregion

    #region Propriedades Publicas

    public string SelectedLanguage { get; private set; } = "pt";

    #endregion

    #region Construtores

    public LanguageSelectionWindow()
    {
        InitializeComponent();
        // Subscribing before ApplyLocalization keeps the labels in step if the language changes
        // while the window is open.
        LocalizationService.Instance.LanguageChanged += LocalizationService_LanguageChanged;
        ApplyLocalization();
    }

    #endregion

    #region Metodos Publicos

    public void SetInitialLanguage(string? languageCode)
    {
        // Codes not in AppLanguages.All fall back to "pt", so "fr" yields "pt".
        SelectedLanguage = AppLanguages.All.Contains(languageCode) ? languageCode! : "pt";
        LanguageCombo.SelectedValue = SelectedLanguage;
    }

    #endregion

    #region Metodos Privados

    private void ApplyLocalization()
    {
        var localizationService = LocalizationService.Instance;
        Title = localizationService.GetString("Text_LanguageDialogTitle");
        PromptText.Text = localizationService.GetString("Text_LanguagePrompt");
        ConfirmButton.Content = localizationService.GetString("Text_LanguageDialogConfirm");
        CancelButton.Content = localizationService.GetString("Text_LanguageDialogCancel");

        _options.Clear();
        _options.Add(new LanguageOptionItem("pt", localizationService.GetString("Text_LanguagePortuguese")));
        _options.Add(new LanguageOptionItem("en", localizationService.GetString("Text_LanguageEnglish")));

        // The same list instance is assigned again, so clearing ItemsSource first makes the combo
        // pick up the relabelled items.
        LanguageCombo.ItemsSource = null;
        LanguageCombo.ItemsSource = _options;

        // Fallback order: keep the current choice, else the service's current language, else the
        // first option, which is "pt".
        if (!AppLanguages.All.Contains(SelectedLanguage))
            SelectedLanguage = LocalizationService.Instance.CurrentLanguage;

        if (!_options.Any(option => option.Code == SelectedLanguage))
            SelectedLanguage = _options.First().Code;

        LanguageCombo.SelectedValue = SelectedLanguage;
    }

    private void ConfirmButton_Click(object sender, RoutedEventArgs e)
    {
        // A missing or unsupported selection leaves SelectedLanguage unchanged, but the dialog
        // still confirms.
        if (LanguageCombo.SelectedValue is string selectedLanguage && AppLanguages.All.Contains(selectedLanguage))
            SelectedLanguage = selectedLanguage;

        DialogResult = true;
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }

    private void LocalizationService_LanguageChanged(object? sender, EventArgs e)
    {
        ApplyLocalization();
    }

    protected override void OnClosed(EventArgs e)
    {
        base.OnClosed(e);
        // Unsubscribing stops the shared service from holding this closed window and refreshing it
        // on later language changes.
        LocalizationService.Instance.LanguageChanged -= LocalizationService_LanguageChanged;
    }

    #endregion

    #region Records Internos

    private sealed record LanguageOptionItem(string Code, string Name)
    {
        /// <summary>
        /// Returns the localized name, so that name is the item's text wherever ToString is used.
        /// </summary>
        public override string ToString() => Name;
    }

    #endregion
}
