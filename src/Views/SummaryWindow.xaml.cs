/*
 * Shows a titled summary text in a window, with buttons that copy the text to the clipboard or
 * close the window.
 */
using System.Windows;

namespace Resuminator3000.Views;

public partial class SummaryWindow : Window
{
    public string SummaryTitle { get; }
    public string SummaryText { get; }

    public SummaryWindow(string title, string summary)
    {
        SummaryTitle = title;
        SummaryText = summary;
        // Both properties are assigned before the markup loads.
        InitializeComponent();
        Title = "Resumo - " + title;
    }

    private void Copy_Click(object sender, RoutedEventArgs e)
    {
        if (!string.IsNullOrWhiteSpace(SummaryText)) Clipboard.SetText(SummaryText);
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
