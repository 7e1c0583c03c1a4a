/*
 * Connects a MainViewModel, found in DataContext when the window loads, to controls that XAML
 * binding doesn't reach: the log RichTextBox, the two API key PasswordBoxes, the selections of the
 * two video grids and the right-click menus on their rows. Window_Loaded subscribes to the view
 * model's log collection, its property changes and the localization service's language change.
 * OnClosed removes those subscriptions again. Each grid row gets its own context menu whose items
 * keep their resource key and enabling rule in Tag, so RowContextMenu_Opened can relabel and
 * enable them for the clicked video. Most menu handlers narrow the view model's selection to that
 * video and then run a selection-based command. Key text flows both ways between the password
 * boxes and the view model, with handlers detached while writing to stop echoes.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Navigation;
using Resuminator3000.Helpers;
using Resuminator3000.Models;
using Resuminator3000.ViewModels;

namespace Resuminator3000.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Title is the three constants joined in order; the leading spaces in the version and author
    /// supply the separators, giving "Resuminator 3000 v0.0.1 by Sample.Dev".
    /// </summary>
    private const string APP_VERSION = " v0.0.1";
    private const string APP_NAME = "Resuminator 3000";
    private const string APP_AUTHOR = " by Sample.Dev";

    /// <summary>
    /// Kept in each menu item's Tag so the header can be looked up again after a language change; a
    /// null Predicate means the item is enabled whenever a video is present.
    /// </summary>
    private sealed record MenuItemMetadata(string ResourceKey, Func<VideoItem, bool>? Predicate);

    /// <summary>
    /// Assigned only in Window_Loaded when DataContext is a MainViewModel; while it is null, the
    /// handlers that need it return without doing anything.
    /// </summary>
    private MainViewModel? _viewModel;

    public MainWindow()
    {
        InitializeComponent();
        this.Title = APP_NAME + APP_VERSION + APP_AUTHOR;
    }

    private void Window_Loaded(object sender, RoutedEventArgs e)
    {
        // If DataContext isn't a MainViewModel at load time, none of the wiring below happens: no
        // log display, no key sync, no row menus and no language prompt.
        if (DataContext is MainViewModel vm)
        {
            _viewModel = vm;
            // The view model owns the log FlowDocument and this box only displays it, so lines the
            // view model appends show up here directly.
            LogRichTextBox.Document = vm.LogDocument;
            AdjustLogDocumentWidth();

            vm.Logs.CollectionChanged += Logs_CollectionChanged;
            vm.PropertyChanged += ViewModel_PropertyChanged;
            LocalizationService.Instance.LanguageChanged += LocalizationService_LanguageChanged;
            // Fills the password boxes from the stored keys, since PasswordBox.Password can't be
            // data-bound.
            UpdateApiKeyPasswords();
            // Attaching covers rows created later through LoadingRow, and RefreshContextMenus
            // covers rows that already exist.
            AttachRowContextMenu(VideosGrid);
            AttachRowContextMenu(LibraryVideosGrid);
            RefreshContextMenus();
            ScrollLogToEnd();
            // Runs last, so the window is fully wired and scrolled before the modal dialog blocks.
            PromptForLanguageIfNeeded();
        }
    }

    private void Logs_CollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        // Only additions scroll the log; removals and resets leave the scroll position alone. The
        // scroll is queued on the dispatcher instead of running inside the collection change
        // notification.
        if (e.Action == NotifyCollectionChangedAction.Add)
        {
            Dispatcher.InvokeAsync(ScrollLogToEnd);
        }
    }

    private void ScrollLogToEnd()
    {
        if (LogRichTextBox?.Document == null)
            return;

        // Width is reapplied before jumping to the end, so the page width matches the box's
        // current size.
        AdjustLogDocumentWidth();
        LogRichTextBox.CaretPosition = LogRichTextBox.Document.ContentEnd;
        LogRichTextBox.ScrollToEnd();
    }

    private void PromptForLanguageIfNeeded()
    {
        // Once the language has been confirmed, there is no prompt. If the dialog is cancelled,
        // ConfirmLanguageSelection isn't called and LanguageConfirmed keeps its value.
        if (_viewModel == null || _viewModel.LanguageConfirmed)
            return;

        var dialog = new LanguageSelectionWindow
        {
            Owner = this
        };
        dialog.SetInitialLanguage(_viewModel.SelectedLanguage);
        if (dialog.ShowDialog() == true)
        {
            _viewModel.ConfirmLanguageSelection(dialog.SelectedLanguage);
        }
    }

    private void LocalizationService_LanguageChanged(object? sender, EventArgs e)
    {
        // Invoke runs the refresh on the window's dispatcher thread and waits for it, because the
        // menus are UI objects.
        Dispatcher.Invoke(RefreshContextMenus);
    }

    private void RefreshContextMenus()
    {
        // Only rows that already exist are updated here; menus also refresh their headers each
        // time they open.
        ApplyContextMenuToRows(VideosGrid);
        ApplyContextMenuToRows(LibraryVideosGrid);
    }

    private void AttachRowContextMenu(DataGrid? grid)
    {
        if (grid == null)
            return;

        // LoadingRow fires whenever the grid prepares a row container, so every such row gets a
        // fresh menu.
        grid.LoadingRow += (_, args) =>
        {
            args.Row.ContextMenu = BuildRowContextMenu();
        };

        ApplyContextMenuToRows(grid);
    }

    private void ApplyContextMenuToRows(DataGrid? grid)
    {
        if (grid?.Items == null)
            return;

        // ContainerFromItem gives no row for items without a generated container, such as rows
        // scrolled away under virtualization, so those items are skipped.
        foreach (var item in grid.Items)
        {
            if (grid.ItemContainerGenerator.ContainerFromItem(item) is DataGridRow row)
            {
                row.ContextMenu = BuildRowContextMenu();
            }
        }
    }

    private ContextMenu BuildRowContextMenu()
    {
        // Every row gets its own menu instance, so PlacementTarget in the Opened handler
        // identifies that row.
        var menu = new ContextMenu();
        menu.Opened += RowContextMenu_Opened;

        menu.Items.Add(CreateRowMenuItem("Text_Menu_OpenDetails", VideoRowContext_OpenDetails));
        menu.Items.Add(CreateRowMenuItem("Text_Menu_FetchTranscript", VideoRowContext_FetchTranscript));
        menu.Items.Add(new Separator());
        menu.Items.Add(CreateRowMenuItem("Text_Menu_CopyTitle", VideoRowContext_CopyTitle));
        menu.Items.Add(CreateRowMenuItem("Text_Menu_CopyChannel", VideoRowContext_CopyChannel));
        menu.Items.Add(CreateRowMenuItem("Text_Menu_CopyUrl", VideoRowContext_CopyUrl));
        menu.Items.Add(CreateRowMenuItem("Text_Menu_CopyId", VideoRowContext_CopyId));
        menu.Items.Add(CreateRowMenuItem("Text_Menu_CopySourceId", VideoRowContext_CopySourceId));
        menu.Items.Add(CreateRowMenuItem("Text_Menu_CopyProjects", VideoRowContext_CopyProjects));
        // The predicate disables this item for videos without a summary; the transcript item below
        // follows the same rule with HasTranscript.
        menu.Items.Add(CreateRowMenuItem("Text_Menu_CopySummary", VideoRowContext_CopySummary, v => v.HasSummary));
        menu.Items.Add(CreateRowMenuItem("Text_Menu_CopyTranscript", VideoRowContext_CopyTranscript, v => v.HasTranscript));
        menu.Items.Add(new Separator());
        menu.Items.Add(CreateRowMenuItem("Text_Menu_ToggleInclude", VideoRowContext_ToggleInclude));
        menu.Items.Add(CreateRowMenuItem("Text_Menu_MarkExported", VideoRowContext_MarkExported));
        menu.Items.Add(CreateRowMenuItem("Text_Menu_MarkPending", VideoRowContext_MarkPending));
        menu.Items.Add(CreateRowMenuItem("Text_Menu_Remove", VideoRowContext_Remove));
        menu.Items.Add(new Separator());
        menu.Items.Add(CreateRowMenuItem("Text_Menu_OpenYouTube", VideoRowContext_OpenInBrowser));

        return menu;
    }

    private MenuItem CreateRowMenuItem(string resourceKey, RoutedEventHandler handler, Func<VideoItem, bool>? predicate = null)
    {
        var item = new MenuItem
        {
            Tag = new MenuItemMetadata(resourceKey, predicate)
        };
        // The key is passed as the default text, so an untranslated key shows up as the key
        // itself.
        item.Header = LocalizationService.Instance.GetString(resourceKey, resourceKey);
        item.Click += handler;
        return item;
    }

    private void RowContextMenu_Opened(object? sender, RoutedEventArgs e)
    {
        if (sender is not ContextMenu menu)
            return;

        if (menu.PlacementTarget is not FrameworkElement target)
            return;

        // The row's DataContext is its item; a row whose item isn't a VideoItem gives null here,
        // and that disables every item.
        var video = target.DataContext as VideoItem;

        foreach (var menuItem in menu.Items.OfType<MenuItem>())
        {
            if (menuItem.Tag is not MenuItemMetadata metadata)
                continue;

            menuItem.Header = LocalizationService.Instance.GetString(metadata.ResourceKey, metadata.ResourceKey);
            // CommandParameter is used only as storage for the Click handlers, which read it back
            // through GetVideoFromMenuItem.
            menuItem.CommandParameter = video;
            // Example: for a video with HasTranscript false, the transcript item is disabled while
            // the title item stays enabled; with no video, every item is disabled.
            menuItem.IsEnabled = video != null && (metadata.Predicate?.Invoke(video) ?? true);
        }
    }

    private static void CopyVideoField(VideoItem video, Func<VideoItem, string?> selector)
    {
        var value = selector(video);
        // Null, empty or whitespace values are not copied, so the clipboard keeps whatever it held
        // before.
        if (!string.IsNullOrWhiteSpace(value))
        {
            Clipboard.SetText(value);
        }
    }

    /// <summary>
    /// The selection is replaced by this single video in every grid that holds it, and emptied in
    /// the view model for a grid that doesn't, so selection-based commands affect only the clicked
    /// row.
    /// </summary>
    private void EnsureVideoSelection(VideoItem video)
    {
        if (_viewModel == null)
            return;

        _viewModel.SelectedItems = new List<object?>();
        // Contains checks the grid's current item view, so a video hidden by a filter counts as
        // absent.
        if (VideosGrid.Items.Contains(video))
        {
            VideosGrid.SelectedItem = video;
            _viewModel.SelectedItems = new List<object?> { video };
        }

        _viewModel.SelectedLibraryItems = new List<object?>();
        if (LibraryVideosGrid.Items.Contains(video))
        {
            LibraryVideosGrid.SelectedItem = video;
            _viewModel.SelectedLibraryItems = new List<object?> { video };
        }
    }

    private static VideoItem? GetVideoFromMenuItem(object? sender)
    {
        if (sender is MenuItem item)
        {
            // The value stored when the menu opened takes priority; DataContext, which a
            // ContextMenu inherits from its placement target, is the fallback.
            if (item.CommandParameter is VideoItem param)
                return param;

            if (item.DataContext is VideoItem data)
                return data;
        }

        return null;
    }

    private void ExecuteCommand(ICommand? command)
    {
        // Commands run with a null parameter and act on the view model's selection lists, which is
        // why the handlers set the selection first. Nothing happens when CanExecute is false.
        if (command != null && command.CanExecute(null))
        {
            command.Execute(null);
        }
    }

    private void VideoRowContext_OpenDetails(object? sender, RoutedEventArgs e)
    {
        if (_viewModel == null)
            return;

        var video = GetVideoFromMenuItem(sender);
        if (video == null)
            return;

        // Opens the details directly, without changing the selection.
        _viewModel.ShowVideoDetail(video);
    }

    private void VideoRowContext_FetchTranscript(object? sender, RoutedEventArgs e)
    {
        if (_viewModel == null)
            return;

        var video = GetVideoFromMenuItem(sender);
        if (video == null)
            return;

        // The selection is narrowed first, so the command fetches only the clicked video.
        EnsureVideoSelection(video);
        ExecuteCommand(_viewModel.FetchTranscriptForSelectionCommand);
    }

    private void VideoRowContext_CopyTitle(object? sender, RoutedEventArgs e)
    {
        var video = GetVideoFromMenuItem(sender);
        if (video != null)
        {
            CopyVideoField(video, v => v.Title);
        }
    }

    private void VideoRowContext_CopyChannel(object? sender, RoutedEventArgs e)
    {
        var video = GetVideoFromMenuItem(sender);
        if (video != null)
        {
            CopyVideoField(video, v => v.ChannelName);
        }
    }

    private void VideoRowContext_CopyUrl(object? sender, RoutedEventArgs e)
    {
        var video = GetVideoFromMenuItem(sender);
        if (video != null)
        {
            CopyVideoField(video, v => v.Url);
        }
    }

    private void VideoRowContext_CopyId(object? sender, RoutedEventArgs e)
    {
        var video = GetVideoFromMenuItem(sender);
        if (video != null)
        {
            CopyVideoField(video, v => v.VideoId);
        }
    }

    private void VideoRowContext_CopySourceId(object? sender, RoutedEventArgs e)
    {
        var video = GetVideoFromMenuItem(sender);
        if (video != null)
        {
            CopyVideoField(video, v => v.SourceId);
        }
    }

    private void VideoRowContext_CopyProjects(object? sender, RoutedEventArgs e)
    {
        var video = GetVideoFromMenuItem(sender);
        if (video != null)
        {
            CopyVideoField(video, v => v.ProjectListDisplay);
        }
    }

    private void VideoRowContext_CopySummary(object? sender, RoutedEventArgs e)
    {
        var video = GetVideoFromMenuItem(sender);
        if (video != null)
        {
            CopyVideoField(video, v => v.Summary);
        }
    }

    private void VideoRowContext_CopyTranscript(object? sender, RoutedEventArgs e)
    {
        var video = GetVideoFromMenuItem(sender);
        if (video != null)
        {
            CopyVideoField(video, v => v.Transcript);
        }
    }

    private void VideoRowContext_ToggleInclude(object? sender, RoutedEventArgs e)
    {
        var video = GetVideoFromMenuItem(sender);
        if (video == null)
            return;

        EnsureVideoSelection(video);
        // The flag is flipped on the video object itself; the selection change only keeps the
        // grids in line with the clicked row.
        video.Include = !video.Include;
    }

    private void VideoRowContext_MarkExported(object? sender, RoutedEventArgs e)
    {
        if (_viewModel == null)
            return;

        var video = GetVideoFromMenuItem(sender);
        if (video == null)
            return;

        EnsureVideoSelection(video);
        // The library grid may not show the clicked video (filtered out, or not in the library yet),
        // so the mark is pointed at it directly.
        _viewModel.SelectedLibraryItems = new List<object?> { video };
        ExecuteCommand(_viewModel.MarkLibraryExportedCommand);
    }

    private void VideoRowContext_MarkPending(object? sender, RoutedEventArgs e)
    {
        if (_viewModel == null)
            return;

        var video = GetVideoFromMenuItem(sender);
        if (video == null)
            return;

        EnsureVideoSelection(video);
        // The library grid may not show the clicked video (filtered out, or not in the library yet),
        // so the mark is pointed at it directly.
        _viewModel.SelectedLibraryItems = new List<object?> { video };
        ExecuteCommand(_viewModel.MarkLibraryPendingCommand);
    }

    private void VideoRowContext_Remove(object? sender, RoutedEventArgs e)
    {
        if (_viewModel == null)
            return;

        var video = GetVideoFromMenuItem(sender);
        if (video == null)
            return;

        EnsureVideoSelection(video);

        // A video can be in both lists, so the grid whose row opened the menu decides which list
        // it leaves.
        if ((sender as MenuItem)?.Parent is ContextMenu { PlacementTarget: DataGridRow row } && row.IsDescendantOf(LibraryVideosGrid))
        {
            ExecuteCommand(_viewModel.RemoveLibraryItemsCommand);
        }
        else if (_viewModel.Videos.Contains(video))
        {
            ExecuteCommand(_viewModel.RemoveSelectedCommand);
        }
    }

    private void VideoRowContext_OpenInBrowser(object? sender, RoutedEventArgs e)
    {
        var video = GetVideoFromMenuItem(sender);
        if (video == null || string.IsNullOrWhiteSpace(video.Url))
            return;

        try
        {
            // UseShellExecute hands the URL to the operating system's shell, which opens it with
            // the default handler, because a URL isn't an executable file.
            Process.Start(new ProcessStartInfo(video.Url)
            {
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            // A failure is reported to the user as a warning made of the localized text plus the
            // exception message, and it isn't rethrown.
            MessageBox.Show(LocalizationService.Instance.GetString("Text_Error_OpenLink", "Couldn't open the link.") + " " + ex.Message,
                APP_NAME, MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void UpdateApiKeyPasswords()
    {
        if (_viewModel == null)
            return;

        UpdatePasswordBox(GeminiKeyPasswordBox, GeminiKeyPasswordBox_PasswordChanged, _viewModel.GeminiApiKey);
        UpdatePasswordBox(OpenAiKeyPasswordBox, OpenAiKeyPasswordBox_PasswordChanged, _viewModel.OpenAiApiKey);
    }

    private static void UpdatePasswordBox(PasswordBox? box, RoutedEventHandler handler, string? value)
    {
        if (box == null)
            return;

        // The handler is detached while Password is written, so writing a value that came from the
        // view model isn't sent back to it.
        box.PasswordChanged -= handler;
        box.Password = value ?? string.Empty;
        box.PasswordChanged += handler;
    }

    private void ViewModel_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (_viewModel == null)
            return;

        // Only the two key properties matter here; every other property change is ignored.
        if (e.PropertyName == nameof(MainViewModel.GeminiApiKey))
        {
            UpdatePasswordBox(GeminiKeyPasswordBox, GeminiKeyPasswordBox_PasswordChanged, _viewModel.GeminiApiKey);
        }
        else if (e.PropertyName == nameof(MainViewModel.OpenAiApiKey))
        {
            UpdatePasswordBox(OpenAiKeyPasswordBox, OpenAiKeyPasswordBox_PasswordChanged, _viewModel.OpenAiApiKey);
        }
    }

    private void GeminiKeyPasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
    {
        if (_viewModel == null || sender is not PasswordBox box)
            return;

        var newValue = box.Password ?? string.Empty;
        // The ordinal comparison skips setting a value that is already identical, for example
        // after UpdatePasswordBox has just copied it in.
        if (!string.Equals(_viewModel.GeminiApiKey, newValue, StringComparison.Ordinal))
        {
            _viewModel.GeminiApiKey = newValue;
        }
    }

    private void OpenAiKeyPasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
    {
        if (_viewModel == null || sender is not PasswordBox box)
            return;

        var newValue = box.Password ?? string.Empty;
        if (!string.Equals(_viewModel.OpenAiApiKey, newValue, StringComparison.Ordinal))
        {
            _viewModel.OpenAiApiKey = newValue;
        }
    }

    private void AdjustLogDocumentWidth()
    {
        if (LogRichTextBox?.Document == null)
            return;

        // ViewportWidth is the visible text area, but it is 0 before layout. In that case the
        // width is taken as ActualWidth minus borders and padding; for example 400 − 1 − 1 − 4 − 4
        // = 390.
        double width = LogRichTextBox.ViewportWidth;
        if (double.IsNaN(width) || width <= 0)
        {
            width = LogRichTextBox.ActualWidth - LogRichTextBox.BorderThickness.Left - LogRichTextBox.BorderThickness.Right - LogRichTextBox.Padding.Left - LogRichTextBox.Padding.Right;
        }

        // If no positive width is known yet, PageWidth keeps its previous value. Setting it makes
        // log lines wrap at the visible width.
        if (width > 0)
        {
            LogRichTextBox.Document.PageWidth = width;
        }
    }

    private void LogRichTextBox_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        AdjustLogDocumentWidth();
    }

    private void VideosGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (DataContext is MainViewModel vm)
        {
            // The grid's multi-selection is copied into a new list each time it changes.
            vm.SelectedItems = VideosGrid.SelectedItems.Cast<object?>().ToList();
        }
    }

    private void CopyLog_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is MainViewModel vm)
        {
            var text = vm.GetLogsPlainText();
            if (!string.IsNullOrWhiteSpace(text))
            {
                Clipboard.SetText(text);
            }
        }
    }

    private void ClearLog_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is MainViewModel vm)
        {
            vm.ClearLog();
        }
    }

    private void VideosGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Acts on the grid's selected item, not on the clicked element, so a double-click outside
        // a row can open the video that is already selected.
        if (DataContext is MainViewModel vm && VideosGrid.SelectedItem is VideoItem video)
        {
            vm.ShowVideoDetail(video);
        }
    }

    private void LibraryVideosGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (DataContext is MainViewModel vm &&
            sender is DataGrid grid &&
            grid.SelectedItem is VideoItem video)
        {
            vm.ShowVideoDetail(video);
        }
    }

    private void LibraryVideosGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (DataContext is MainViewModel vm && sender is DataGrid grid)
        {
            vm.SelectedLibraryItems = grid.SelectedItems.Cast<object?>().ToList();
        }
    }

    private void LibraryClearFilter_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is MainViewModel vm)
        {
            // Both library filters are cleared together: the source selection and the filter text.
            vm.SelectedLibrarySource = null;
            vm.LibraryFilterText = string.Empty;
        }
    }

    private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
    {
        try
        {
            Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri)
            {
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            MessageBox.Show(LocalizationService.Instance.GetString("Text_Error_OpenLink", "Couldn't open the link.") + " " + ex.Message,
                APP_NAME, MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        // Handled is set even when opening the link failed, so the hyperlink's own navigation
        // doesn't run.
        e.Handled = true;
    }

    protected override void OnClosed(EventArgs e)
    {
        if (_viewModel != null)
        {
            // The window subscribed to the view model and the localization singleton, so it
            // unsubscribes here. Otherwise those publishers would keep references to the closed
            // window.
            _viewModel.Logs.CollectionChanged -= Logs_CollectionChanged;
            _viewModel.PropertyChanged -= ViewModel_PropertyChanged;
        }
        LocalizationService.Instance.LanguageChanged -= LocalizationService_LanguageChanged;
        base.OnClosed(e);
    }
}
