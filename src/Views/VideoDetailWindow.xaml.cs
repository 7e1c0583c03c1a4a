/*
 * Shows one video's details in tabs, opening on the summary tab if there is a summary, otherwise
 * the transcript tab, otherwise the first tab. Buttons copy fields to the clipboard, open the
 * video link or close the window.
 */
using System;
using System.Diagnostics;
using System.Windows;
using Resuminator3000.Models;

namespace Resuminator3000.Views;

public partial class VideoDetailWindow : Window
{
    public VideoItem Video { get; }

    public VideoDetailWindow(VideoItem video)
    {
        Video = video;
        InitializeComponent();
        SelectDefaultTab();
    }

    private void SelectDefaultTab()
    {
        // A summary takes priority over a transcript.
        if (Video.HasSummary)
        {
            DetailTabs.SelectedIndex = 1;
            return;
        }

        if (Video.HasTranscript)
        {
            DetailTabs.SelectedIndex = 2;
            return;
        }

        DetailTabs.SelectedIndex = 0;
    }

    private static void CopyToClipboard(string? text)
    {
        // Null or whitespace text is ignored, so the clipboard keeps its previous content.
        if (!string.IsNullOrWhiteSpace(text)) Clipboard.SetText(text);
    }

    private void CopyPreviewField_Click(object sender, RoutedEventArgs e)
    {
        // The button's Tag holds the text to copy. A Tag that is not a string becomes null, so
        // nothing is copied.
        if (sender is System.Windows.Controls.Button button) CopyToClipboard(button.Tag as string);
    }

    private void CopySummary_Click(object sender, RoutedEventArgs e) => CopyToClipboard(Video.Summary);
    private void CopyTranscript_Click(object sender, RoutedEventArgs e) => CopyToClipboard(Video.Transcript);

    private void OpenUrl_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(Video.Url)) return;
        try
        {
            // UseShellExecute lets the shell open the URL. Failures show a warning instead of
            // propagating.
            Process.Start(new ProcessStartInfo(Video.Url) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            MessageBox.Show("Não consegui abrir o link: " + ex.Message, "Resuminator 3000", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
