/*
 * Backs a small history-icon button that either opens the platform file picker for the bound media
 * target or shows a flyout of recent and favorite reference items. Chosen paths go to the
 * FileSelected callback when one is set, and to the view model's import otherwise. In flyout mode
 * each click cancels the previous pending load through _recentLoad, shows a loading line, awaits
 * the view model's list, then builds the rows with the local Fill function, which runs again on
 * tab switches and favorite toggles. Failures are passed to the view model's error reporter
 * instead of escaping the async handlers.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.VisualTree;
using TalnoVel.Windows.Models;
using TalnoVel.Windows.ViewModels;

namespace TalnoVel.Windows.Controls;

/// <summary>
/// Unified Photo/Video/Audio reference control: Choose disk files or inspect history+favorites.
/// </summary>
public sealed class RecentReferenceButton : Button
{
    /// <summary>
    /// Target picks the picker's file patterns and is passed to the view model for loading,
    /// favorites and import.
    /// </summary>
    public static readonly StyledProperty<MediaInputTarget> TargetProperty = AvaloniaProperty.Register<RecentReferenceButton, MediaInputTarget>(nameof(Target));

    /// <summary>
    /// Holds the token source of the newest flyout load, so a later click can cancel it; it is
    /// cleared when that load finishes or its flyout closes.
    /// </summary>
    private CancellationTokenSource? _recentLoad;

    /// <summary>
    /// Returning Button makes the theme style this subclass as a plain Button.
    /// </summary>
    protected override Type StyleKeyOverride => typeof(Button);
    public MediaInputTarget Target { get => GetValue(TargetProperty); set => SetValue(TargetProperty, value); }
    /// <summary>
    /// When true, a click opens the file picker instead of the recent/favorites flyout.
    /// </summary>
    public static readonly StyledProperty<bool> ChooseFileProperty = AvaloniaProperty.Register<RecentReferenceButton, bool>(nameof(ChooseFile), false);
    public bool ChooseFile { get => GetValue(ChooseFileProperty); set => SetValue(ChooseFileProperty, value); }
    /// <summary>
    /// When set, it receives each chosen path in place of the view model import, awaited one path
    /// at a time in picker order.
    /// </summary>
    public Func<string, Task>? FileSelected { get; set; }
    public RecentReferenceButton() { Classes.Add("prompt-action"); Width = 22; Height = 22; MinHeight = 0; MinWidth = 0; Padding = new Thickness(0); Background = Brushes.Transparent; BorderThickness = new Thickness(0); Content = new PhosphorIcon { Glyph="History", Size=13 }; ToolTip.SetTip(this, "Recent files / Последние файлы"); }
    /// <summary>
    /// Tries the control's own DataContext, then the first visual ancestor whose DataContext is the
    /// view model, then the top level's; if all fail, OnClick does nothing.
    /// </summary>
    private MainWindowViewModel? Model => DataContext as MainWindowViewModel ?? this.GetVisualAncestors().OfType<Control>().Select(x => x.DataContext).OfType<MainWindowViewModel>().FirstOrDefault() ?? (TopLevel.GetTopLevel(this)?.DataContext as MainWindowViewModel);
    /// <summary>
    /// async void, so every failure is caught at the end: cancellations are ignored and other
    /// exceptions are reported.
    /// </summary>
    protected override async void OnClick()
    {
        var vm = Model; if (vm is null) return;
        try
        {
            if (ChooseFile)
            {
                var storage = TopLevel.GetTopLevel(this)?.StorageProvider;
                // No top level or a provider that cannot open files ends the click silently.
                if (storage?.CanOpen != true) return;
                // Photo and Video get their own lists; any other target falls through to the audio
                // patterns.
                var patterns = Target == MediaInputTarget.Photo ? new[] { "*.png", "*.jpg", "*.jpeg", "*.webp", "*.bmp", "*.heic", "*.tiff" } : Target == MediaInputTarget.Video ? new[] { "*.mp4", "*.mov", "*.webm" } : new[] { "*.mp3", "*.wav", "*.m4a", "*.aac", "*.flac", "*.ogg" };
                // Only video is limited to one file; OfType<string> drops picked entries that have
                // no local path.
                var selected = (await storage.OpenFilePickerAsync(new FilePickerOpenOptions { Title = vm.IsRussianLanguage ? "Выбрать референсы" : "Choose references", AllowMultiple = Target != MediaInputTarget.Video, FileTypeFilter = [new FilePickerFileType("Media") { Patterns = patterns }] })).Select(x => x.TryGetLocalPath()).OfType<string>().ToArray();
                // If the callback throws on one file, the rest are skipped and the outer catch
                // reports the message.
                if (FileSelected is { } callback) { foreach (var file in selected) await callback(file); }
                else await vm.ImportMediaFilesAsync(Target, selected);
                return;
            }
            var rows = new StackPanel { Spacing = 4 };
            // Cancelling first stops an earlier flyout's load from filling its rows after this
            // click.
            _recentLoad?.Cancel();
            var loading = new CancellationTokenSource();
            var loadToken = loading.Token;
            _recentLoad = loading;
            // The Closed handler captures this source so it clears the field only while the field
            // still points to it and not to a newer click's source.
            var closeLoading = loading;
            var flyout = new Flyout { Placement = PlacementMode.BottomEdgeAlignedLeft };
            flyout.Closed += (_, _) => {
                if (_recentLoad == closeLoading) _recentLoad = null;
                // Closing while the load is pending cancels it, which sends the load into the
                // filtered catch below and ends the click quietly.
                closeLoading.Cancel();
                closeLoading.Dispose();
            };
            var tabs = new Grid { ColumnDefinitions=new ColumnDefinitions("*,*"), ColumnSpacing=4, Margin=new Thickness(0,0,0,6) };
            var recentTab = new Button { Content = vm.IsRussianLanguage ? "Последние" : "Recent", FontSize=11, MinHeight=28, HorizontalContentAlignment=HorizontalAlignment.Center };
            var favoritesTab = new Button { Content = vm.IsRussianLanguage ? "Избранное" : "Favorites", FontSize=11, MinHeight=28, HorizontalContentAlignment=HorizontalAlignment.Center };
            recentTab.Classes.Add("prompt-action"); favoritesTab.Classes.Add("prompt-action");
            AutomationProperties.SetAutomationId(recentTab, "Recent-reference-recent-tab"); AutomationProperties.SetAutomationId(favoritesTab, "Recent-reference-favorites-tab");
            Grid.SetColumn(favoritesTab, 1); tabs.Children.Add(recentTab); tabs.Children.Add(favoritesTab);
            var flyoutContent = new StackPanel { Spacing = 4, Width = 278 };
            flyoutContent.Children.Add(tabs);
            flyoutContent.Children.Add(new ScrollViewer { Content = rows, MaxHeight = 300, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled, VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Hidden });
            var status = new TextBlock { Text = vm.IsRussianLanguage ? "Загрузка…" : "Loading…", FontSize = 11, Margin = new Thickness(5) };
            rows.Children.Add(status);
            flyout.Content = flyoutContent;
            // The flyout opens before the await so the loading line is visible during the load.
            flyout.ShowAt(this);
            IReadOnlyList<GalleryItemViewModel> items;
            try
            {
                items = await vm.LoadRecentReferenceItemsAsync(Target, loadToken);
            }
            catch (OperationCanceledException) when (loadToken.IsCancellationRequested)
            {
                return;
            }
            catch (Exception ex)
            {
                // The message replaces the loading line inside the open flyout and is also
                // reported.
                status.Text = ex.Message;
                vm.ReportReferenceImportError(ex.Message);
                return;
            }
            // A cancel that lands after the load returns throws here, and the outer catch swallows
            // it.
            loadToken.ThrowIfCancellationRequested();
            // Shared by Fill and both tab handlers; Fill reads it to choose the list and the tab
            // styling.
            var showFavorites = false;
            // Clears and rebuilds every row; the recent list is the snapshot loaded once, while
            // favorites are asked from the view model on every call.
            void Fill()
            {
                rows.Children.Clear(); recentTab.FontWeight = showFavorites ? FontWeight.Normal : FontWeight.SemiBold; favoritesTab.FontWeight = showFavorites ? FontWeight.SemiBold : FontWeight.Normal;
                // The active tab gets a faint tinted background and the other stays transparent.
                recentTab.Background = showFavorites ? Brushes.Transparent : new SolidColorBrush(Color.FromArgb(25,128,140,155)); favoritesTab.Background = showFavorites ? new SolidColorBrush(Color.FromArgb(25,128,140,155)) : Brushes.Transparent;
                var itemsToShow = showFavorites ? vm.FavoriteReferenceItems(Target) : items;
                foreach (var item in itemsToShow)
                {
                    var preview = new Image { Width=52, Height=38, Stretch=Stretch.Uniform };
                    // A binding instead of a one-time assignment lets the image follow later
                    // changes to the item's Preview.
                    preview.Bind(Image.SourceProperty, new Avalonia.Data.Binding("Preview") { Source=item });
                    var row = new Grid { ColumnDefinitions=new ColumnDefinitions("52,*"), ColumnSpacing=9 };
                    // Audio items show a note glyph instead of the preview image.
                    row.Children.Add(item.IsAudio ? new TextBlock { Text="♫", FontSize=23, HorizontalAlignment=HorizontalAlignment.Center, VerticalAlignment=VerticalAlignment.Center } : (Control)preview);
                    var text = new StackPanel { Spacing=3, VerticalAlignment=VerticalAlignment.Center };
                    // Input assets show their name with range; other items show the file name of
                    // their local path.
                    text.Children.Add(new TextBlock { Text = item.Record.IsInputAsset ? item.InputFileNameWithRange : Path.GetFileName(item.Record.LocalPath), FontSize=11, TextTrimming=Avalonia.Media.TextTrimming.CharacterEllipsis, MaxLines=1 });
                    var origin = new TextBlock { Text = item.Record.IsInputAsset ? (vm.IsRussianLanguage ? "Прошлый импорт" : "Previous import") : (vm.IsRussianLanguage ? "Генерация · История" : "Generation · History"), FontSize=9 };
                    origin.Bind(TextBlock.ForegroundProperty, new Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("Brush.TextMuted"));
                    text.Children.Add(origin);
                    Grid.SetColumn(text,1); row.Children.Add(text);
                    var pick = new Button { Content=row, HorizontalContentAlignment=HorizontalAlignment.Stretch, MinHeight=48, Padding=new Thickness(5,4) };
                    AutomationProperties.SetAutomationId(pick, "Recent-item-" + item.Id); pick.Classes.Add("prompt-action");
                    // The flyout hides before importing; an item with no local path does nothing,
                    // and import errors are reported, not rethrown.
                    pick.Click += async (_, _) => { flyout.Hide(); var path = item.Record.LocalPath; if (path is null) return; try { if (FileSelected is { } callback) await callback(path); else await vm.ImportMediaFilesAsync(Target, [path]); } catch (Exception ex) { vm.ReportReferenceImportError(ex.Message); } };
                    // The star's glyph, color, opacity and tooltip are fixed when the row is built
                    // and change only when Fill runs again.
                    var star = new Button { Content=new TextBlock { Text=vm.IsReferenceFavorite(item) ? "★" : "☆", FontSize=vm.IsReferenceFavorite(item) ? 15 : 16, VerticalAlignment=VerticalAlignment.Center }, Width=27, MinWidth=0, MinHeight=38, Padding=new Thickness(0), Background=Brushes.Transparent, BorderThickness=new Thickness(0) };
                    star.Classes.Add("prompt-action"); AutomationProperties.SetAutomationId(star, "Recent-star-" + item.Id); star.Bind(TemplatedControl.ForegroundProperty, new Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension(vm.IsReferenceFavorite(item) ? "Brush.TextPrimary" : "Brush.TextMuted")); star.Opacity = vm.IsReferenceFavorite(item) ? 1 : 0.6; ToolTip.SetTip(star, vm.IsReferenceFavorite(item) ? (vm.IsRussianLanguage ? "Убрать из избранного" : "Remove from Favorites") : (vm.IsRussianLanguage ? "В избранное" : "Add to Favorites"));
                    // Disabling the star blocks repeat clicks while the toggle runs; the list is
                    // rebuilt only when the toggle returns true.
                    star.Click += async (_, _) => { star.IsEnabled = false; try { if (await vm.ToggleReferenceFavoriteAsync(item)) Fill(); } finally { star.IsEnabled = true; } };
                    var actions = new Grid { ColumnDefinitions=new ColumnDefinitions("*,27"), ColumnSpacing=2 };
                    actions.Children.Add(pick); Grid.SetColumn(star,1); actions.Children.Add(star);
                    rows.Children.Add(actions);
                }
                // An empty list gets a hint that depends on the tab: how to star files, or that
                // nothing matches.
                if (itemsToShow.Count == 0) rows.Children.Add(new TextBlock { Text = showFavorites ? (vm.IsRussianLanguage ? "Добавьте файлы в избранное с помощью звезды" : "Star files to add them to Favorites") : (vm.IsRussianLanguage ? "Нет подходящих файлов" : "No compatible files"), FontSize = 11, Margin = new Thickness(5,20), TextWrapping=Avalonia.Media.TextWrapping.Wrap });
            }
            // Handlers are attached only after the load, so tab clicks during loading have no
            // effect.
            recentTab.Click += (_, _) => { showFavorites = false; Fill(); }; favoritesTab.Click += (_, _) => { showFavorites = true; Fill(); };
            Fill();
            // Clears the field only if no newer click has replaced it; the source itself is
            // disposed when the flyout closes.
            if (_recentLoad == loading) _recentLoad = null;
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { vm.ReportReferenceImportError(ex.Message); }
    }
}
