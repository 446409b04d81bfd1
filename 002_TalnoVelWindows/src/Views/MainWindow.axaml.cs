using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using TalnoVel.Windows.Models;
using TalnoVel.Windows.Services;
using TalnoVel.Windows.ViewModels;

namespace TalnoVel.Windows.Views;

/// <summary>
/// The studio window: the workspace on the left, the gallery and player on the right, and the
/// overlays the view model opens. The code here does what markup can't: pickers, drags out to the
/// editors, hotkey recording, the other windows and the keyboard shortcuts.
/// </summary>
public partial class MainWindow : Window
{
    private static readonly string[] SettingsPanes = ["account", "providers", "generation", "balance", "updates", "appearance", "sounds", "editors"];

    private readonly MainWindowViewModel _model;
    private readonly AvaloniaWindowsDialogService _dialogs;
    private readonly BifrostHandoff _bifrostHandoff;
    private readonly IDesktopIntegration _desktopIntegration;
    private BifrostHotkeyAction? _recordingAction;

    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<ComboBox, System.Collections.Specialized.NotifyCollectionChangedEventHandler> ChoiceRefills = new();

    /// <summary>
    /// Refilling a choice list (models, variants, durations, voices, languages…) drops its box's
    /// selection while the view model keeps its value, so every box reads its value again once
    /// its list has settled.
    /// </summary>
    static MainWindow() => ItemsControl.ItemsSourceProperty.Changed.AddClassHandler<ComboBox>((combo, args) =>
    {
        var refilled = ChoiceRefills.GetValue(combo, box => (_, _) => Avalonia.Threading.Dispatcher.UIThread.Post(() =>
            (Avalonia.Data.BindingOperations.GetBindingExpressionBase(box, Avalonia.Controls.Primitives.SelectingItemsControl.SelectedItemProperty)
                ?? Avalonia.Data.BindingOperations.GetBindingExpressionBase(box, Avalonia.Controls.Primitives.SelectingItemsControl.SelectedIndexProperty))?.UpdateTarget(),
            Avalonia.Threading.DispatcherPriority.Loaded));
        if (args.OldValue is System.Collections.Specialized.INotifyCollectionChanged old) old.CollectionChanged -= refilled;
        if (args.NewValue is System.Collections.Specialized.INotifyCollectionChanged choices) choices.CollectionChanged += refilled;
        // A list given anew (Suno's tasks in place of the models) drops the selection as well.
        refilled(combo, new(System.Collections.Specialized.NotifyCollectionChangedAction.Reset));
    });

    /// <summary>For the designer only.</summary>
    public MainWindow() : this(null!, null!, null!, new AvaloniaWindowsDialogService(), new BifrostHandoff(), null!)
    {
    }

    public MainWindow(MainWindowViewModel model, VlcPlaybackController playback, VlcPlaybackController sound,
        AvaloniaWindowsDialogService dialogs, BifrostHandoff bifrostHandoff, IDesktopIntegration desktopIntegration)
    {
        _model = model;
        _dialogs = dialogs;
        _bifrostHandoff = bifrostHandoff;
        _desktopIntegration = desktopIntegration;
        Playback = playback;
        Sound = sound;
        DataContext = model;
        InitializeComponent();
        if (PreviewRuntime.IsEnabled) Title = PreviewRuntime.DisplayName;
        if (model is null) return;
        model.PreviewLibraryRequested += OpenPreviewLibrary;
        model.PreviewAudioRequested += OpenPreviewAudio;
        model.ReferenceTokenInsertionRequested += InsertIntoPrompt;
        model.LyricsTextReplacementRequested += ReplaceLyricsText;
        model.StoryboardTokenInsertionRequested += InsertStoryboardToken;
        model.PropertyChanged += (_, args) =>
        {
            if (args.PropertyName == nameof(MainWindowViewModel.SelectedSettingsPane)) ShowSettingsPane();
            if (args.PropertyName == nameof(MainWindowViewModel.UiScale)) ApplyUiScale();
        };
        SettingsTabs.SelectionChanged += (_, _) =>
        {
            if (SettingsTabs.SelectedIndex is var index and >= 0 && index < SettingsPanes.Length && model.SelectedSettingsPane != SettingsPanes[index])
                model.SelectSettingsPaneCommand.Execute(SettingsPanes[index]);
        };
        KeyDown += OnKeyDown;
        // Ctrl+V is seen even after a text box took it: media on the clipboard still reaches the slots.
        AddHandler(KeyDownEvent, (_, args) =>
        {
            if (args.Key == Key.V && args.KeyModifiers == KeyModifiers.Control && _recordingAction is null)
                _ = PasteMediaAsync(inTextBox: FocusManager?.GetFocusedElement() is TextBox);
        }, RoutingStrategies.Bubble, handledEventsToo: true);
        Closed += (_, _) =>
        {
            model.PreviewLibraryRequested -= OpenPreviewLibrary;
            model.PreviewAudioRequested -= OpenPreviewAudio;
            model.ReferenceTokenInsertionRequested -= InsertIntoPrompt;
            model.LyricsTextReplacementRequested -= ReplaceLyricsText;
            model.StoryboardTokenInsertionRequested -= InsertStoryboardToken;
        };
        ShowSettingsPane();
        ApplyUiScale();
    }

    /// <summary>The chosen interface scale enlarges or shrinks the whole window content.</summary>
    private void ApplyUiScale() => ScaleRoot.LayoutTransform = new Avalonia.Media.ScaleTransform(_model.UiScale, _model.UiScale);

    /// <summary>The window's video player, bound by the player surface.</summary>
    public VlcPlaybackController Playback { get; }

    /// <summary>The notification and preview sound player.</summary>
    public VlcPlaybackController Sound { get; }

    /// <summary>True while the window waits for a key combination for a Bifrost hotkey.</summary>
    public bool IsHotkeyRecording => _recordingAction is not null;

    private void ShowSettingsPane()
    {
        var index = Array.IndexOf(SettingsPanes, _model.SelectedSettingsPane);
        SettingsTabs.SelectedIndex = index < 0 ? 0 : index;
    }

    private void OnKeyDown(object? sender, KeyEventArgs args)
    {
        if (_recordingAction is { } action)
        {
            args.Handled = true;
            if (args.Key == Key.Escape) { StopHotkeyRecording(); return; }
            if (args.Key is Key.LeftCtrl or Key.RightCtrl or Key.LeftAlt or Key.RightAlt or Key.LeftShift or Key.RightShift or Key.LWin or Key.RWin) return;
            var key = args.Key is >= Key.D0 and <= Key.D9 ? ((int)(args.Key - Key.D0)).ToString() : args.Key.ToString();
            _model.RecordBifrostHotkey(action, new BifrostHotkeyBinding
            {
                Key = key,
                Control = args.KeyModifiers.HasFlag(KeyModifiers.Control),
                Alt = args.KeyModifiers.HasFlag(KeyModifiers.Alt),
                Shift = args.KeyModifiers.HasFlag(KeyModifiers.Shift),
                Windows = args.KeyModifiers.HasFlag(KeyModifiers.Meta),
            });
            StopHotkeyRecording();
            return;
        }
        if (args.Key == Key.N && args.KeyModifiers == KeyModifiers.Control)
        {
            (Application.Current as App)?.OpenWorkspaceWindow();
            args.Handled = true;
        }
        else if (args.Key == Key.W && args.KeyModifiers == KeyModifiers.Control)
        {
            Close();
            args.Handled = true;
        }
    }

    private void StopHotkeyRecording()
    {
        _recordingAction = null;
        HotkeyRecordingText.IsVisible = false;
        (Application.Current as App)?.RefreshHotkeys();
    }

    private void OnRecordHotkey(object? sender, RoutedEventArgs args)
    {
        if (sender is not Control { Tag: string name } || !Enum.TryParse<BifrostHotkeyAction>(name, out var action)) return;
        _recordingAction = action;
        HotkeyRecordingText.IsVisible = true;
        (Application.Current as App)?.RefreshHotkeys();
        Focus();
    }

    private async void OnAddReferenceFiles(object? sender, RoutedEventArgs args)
    {
        var target = sender is Control { Tag: string name } && Enum.TryParse<MediaInputTarget>(name, out var parsed) ? parsed : MediaInputTarget.Automatic;
        var paths = await _dialogs.PickMediaFilesAsync(this, "Add media");
        // A file the slot refuses, or one that can't be stored, is reported as a drop reports it,
        // rather than ending the program from an event handler.
        try { if (paths.Count > 0) await _model.ImportMediaFilesAsync(target, paths); }
        catch (Exception exception) { _model.ReportActivity("Could not import media: " + exception.Message); }
    }

    /// <summary>
    /// The depth video of the source clip is added to the video references, where the Seedance
    /// models take it; progress is shown on the status line.
    /// </summary>
    private async void OnMakeDepthMap(object? sender, RoutedEventArgs args)
    {
        DepthMapButton.IsEnabled = false;
        try
        {
            var depth = await _model.PrepareDepthMapAsync(new Progress<(double Percent, string Phase)>(report =>
                _model.ActivityText = $"{report.Phase} {report.Percent:P0}"), CancellationToken.None);
            if (await _model.ImportMediaFilesAsync(MediaInputTarget.VideoReferenceVideos, [depth]) == 0)
                _model.ActivityText = "Depth map saved: " + depth;
        }
        // Any failure (a probe it can't read, the model download, the model itself) is shown, as
        // the view model's own jobs do, rather than ending the program from an event handler.
        catch (Exception exception)
        {
            _model.ActivityText = "Could not make the depth map: " + exception.Message;
        }
        finally { DepthMapButton.IsEnabled = true; }
    }

    /// <summary>A custom face-grid PNG; a file the grid can't use is reported beside the grid.</summary>
    private async void OnChooseFaceGridPng(object? sender, RoutedEventArgs args)
    {
        if ((await _dialogs.PickMediaFilesAsync(this, "Face grid PNG", multiple: false)).FirstOrDefault() is { } path) await _model.SetFaceGridPngAsync(path);
    }

    /// <summary>
    /// Ctrl+V pastes media: copied files go to the slots they fit, a copied picture to the image
    /// slot the model takes. In a text box, copied text is the box's to paste.
    /// </summary>
    private async Task PasteMediaAsync(bool inTextBox)
    {
        if (Clipboard is not { } clipboard) return;
        try
        {
            if (inTextBox && await clipboard.TryGetTextAsync() is { Length: > 0 }) return;
            if (await clipboard.TryGetFilesAsync() is { Length: > 0 } files)
            {
                foreach (var path in files.Select(file => file.TryGetLocalPath()).OfType<string>())
                    await _model.ImportMediaFilesAsync(_model.ResolveFilePasteTarget(path), [path]);
            }
            else if (await clipboard.TryGetBitmapAsync() is { } bitmap)
            {
                using var stream = new MemoryStream();
                bitmap.Save(stream);
                stream.Position = 0;
                await _model.ImportMediaImageStreamAsync(MediaInputTarget.Automatic, stream, "clipboard.png");
            }
        }
        // A picture the slot refuses is shown on the status line, as a drop's would be.
        catch (Exception exception)
        {
            _model.ActivityText = exception.Message;
        }
    }

    private async void OnChooseStorageFolder(object? sender, RoutedEventArgs args)
    {
        if (await _dialogs.PickFolderAsync(this, "Folder for new results") is { } folder) await _model.UseGenerationStorageAsync(folder);
    }

    private async void OnChooseFramesFolder(object? sender, RoutedEventArgs args)
    {
        if (await _dialogs.PickFolderAsync(this, "Folder for exported editor frames") is { } folder) await _model.UsePremiereFramesFolderAsync(folder);
    }

    private async void OnChooseSound(object? sender, RoutedEventArgs args)
    {
        if (sender is Control { Tag: string kind } && await _dialogs.PickSoundFileAsync(this, "Choose a sound") is { } path) _model.UseNotificationSound(kind, path);
    }

    /// <summary>Pressing on a card's frame starts a drag that carries its file out to an editor.</summary>
    private async void OnGalleryItemPointerPressed(object? sender, PointerPressedEventArgs args)
    {
        if (sender is not Control { DataContext: GalleryItemViewModel item } || !args.GetCurrentPoint(this).Properties.IsLeftButtonPressed
            || item.Record.LocalPath is not { } path || !item.HasLocalFile) return;
        await _bifrostHandoff.DragFileAsync(args, this, path);
    }

    /// <summary>The prompt history is read from the gallery each time it opens.</summary>
    private void OnRecentPromptsOpened(object? sender, EventArgs args) => RecentPromptsBox.ItemsSource = _model.RecentGenerationPrompts();

    /// <summary>A prompt picked from the history replaces the one being written.</summary>
    private void OnRecentPromptPicked(object? sender, SelectionChangedEventArgs args)
    {
        if (RecentPromptsBox.SelectedItem is not GenerationRecord record) return;
        _model.Prompt = record.Prompt;
        RecentPromptsBox.SelectedItem = null;
    }

    /// <summary>A gallery image opens in Flux Inpaint as its source, ready for a mask.</summary>
    private void OnEditInFluxInpaint(object? sender, RoutedEventArgs args)
    {
        if (sender is Control { DataContext: GalleryItemViewModel item }) _model.PrepareFluxInpaint(item);
    }

    private void OnOpenAbout(object? sender, RoutedEventArgs args) =>
        new AboutTalnoVelWindow(_model, () => (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.TryShutdown(),
            () => (Application.Current as App)?.OpenWorkspaceWindow()).Show(this);

    private void OnNewWindow(object? sender, RoutedEventArgs args) => (Application.Current as App)?.OpenWorkspaceWindow();

    private void OpenPreviewLibrary() => new PreviewLibraryWindow { DataContext = _model }.Show(this);

    private void OpenPreviewAudio(PreviewAudioWorkspaceViewModel workspace) => new PreviewAudioWorkspaceWindow(workspace).Show(this);

    private void InsertIntoPrompt(string token)
    {
        // In the audio studio, tags go into the text being drafted there.
        if (_model.IsAudioStudioOpen)
        {
            InsertAtCaret(AudioStudioTextBox, token);
            return;
        }
        var caret = Math.Clamp(PromptBox.CaretIndex, 0, _model.Prompt.Length);
        _model.Prompt = _model.Prompt.Insert(caret, token);
        PromptBox.CaretIndex = caret + token.Length;
        PromptBox.Focus();
    }

    private static void InsertAtCaret(TextBox box, string token)
    {
        var text = box.Text ?? "";
        var caret = Math.Clamp(box.CaretIndex, 0, text.Length);
        box.Text = text.Insert(caret, token);
        box.CaretIndex = caret + token.Length;
        box.Focus();
    }

    /// <summary>A storyboard token goes into the selected shot's prompt or the shared prompt, whichever was last edited.</summary>
    private void InsertStoryboardToken(string token, bool intoShot) => InsertAtCaret(intoShot ? StoryboardShotPromptBox : StoryboardSharedPromptBox, token);

    private void OnStoryboardShotPromptFocused(object? sender, FocusChangedEventArgs args) => _model.SetStoryboardPromptTarget(true);

    private void OnStoryboardSharedPromptFocused(object? sender, FocusChangedEventArgs args) => _model.SetStoryboardPromptTarget(false);

    /// <summary>
    /// Own lyrics are the prompt: the prompt box shows the new text in place of the old, keeping the
    /// caret near where it was. It goes in as an edit of the whole text, which the box records, so
    /// Ctrl+Z takes it back (a new Text is not recorded).
    /// </summary>
    private void ReplaceLyricsText(string oldText, string newText)
    {
        var caret = PromptBox.CaretIndex;
        PromptBox.SelectAll();
        PromptBox.SelectedText = newText;
        PromptBox.CaretIndex = Math.Min(caret, newText.Length);
    }

    private const double MaskBrushRadius = 18;
    private readonly List<Point> _maskPoints = [];

    private void OnOpenMaskEditor(object? sender, RoutedEventArgs args)
    {
        if (!_model.OpenInpaintMaskEditor() || _model.InpaintSourcePath is not { } source) return;
        MaskSource.Source = new Avalonia.Media.Imaging.Bitmap(source);
        OnClearMask(sender, args);
    }

    private void OnMaskPointerPressed(object? sender, PointerPressedEventArgs args) => PaintMask(args.GetPosition(MaskCanvas));

    private void OnMaskPointerMoved(object? sender, PointerEventArgs args)
    {
        if (args.GetCurrentPoint(MaskCanvas).Properties.IsLeftButtonPressed) PaintMask(args.GetPosition(MaskCanvas));
    }

    private void PaintMask(Point point)
    {
        _maskPoints.Add(point);
        var dot = new Avalonia.Controls.Shapes.Ellipse { Width = MaskBrushRadius * 2, Height = MaskBrushRadius * 2, Fill = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.FromArgb(140, 255, 64, 64)) };
        Canvas.SetLeft(dot, point.X - MaskBrushRadius);
        Canvas.SetTop(dot, point.Y - MaskBrushRadius);
        MaskCanvas.Children.Add(dot);
    }

    private void OnClearMask(object? sender, RoutedEventArgs args)
    {
        _maskPoints.Clear();
        MaskCanvas.Children.Clear();
    }

    private void OnCancelMask(object? sender, RoutedEventArgs args) => _model.CloseInpaintMaskEditor();

    /// <summary>The painted area becomes a white-on-black PNG of the source image's size.</summary>
    private void OnCommitMask(object? sender, RoutedEventArgs args)
    {
        if (MaskSource.Source is not Avalonia.Media.Imaging.Bitmap source || _maskPoints.Count == 0) return;
        var (width, height) = (source.PixelSize.Width, source.PixelSize.Height);
        // The image is drawn uniformly scaled and centred in the canvas; painted points map back through that.
        var scale = Math.Min(MaskCanvas.Bounds.Width / width, MaskCanvas.Bounds.Height / height);
        var offset = new Point((MaskCanvas.Bounds.Width - width * scale) / 2, (MaskCanvas.Bounds.Height - height * scale) / 2);
        using var mask = new SkiaSharp.SKBitmap(width, height);
        using (var canvas = new SkiaSharp.SKCanvas(mask))
        using (var white = new SkiaSharp.SKPaint { Color = SkiaSharp.SKColors.White, IsAntialias = true })
        {
            canvas.Clear(SkiaSharp.SKColors.Black);
            foreach (var point in _maskPoints)
                canvas.DrawCircle((float)((point.X - offset.X) / scale), (float)((point.Y - offset.Y) / scale), (float)(MaskBrushRadius / scale), white);
        }
        var path = _model.CreateInpaintMaskFilePath();
        using (var data = mask.Encode(SkiaSharp.SKEncodedImageFormat.Png, 100))
            File.WriteAllBytes(path, data.ToArray());
        _model.CommitInpaintMask(path);
    }

    private async void OnCopyActivity(object? sender, RoutedEventArgs args)
    {
        if (!string.IsNullOrWhiteSpace(_model.ActivityText)) await _desktopIntegration.CopyTextAsync(_model.ActivityText);
    }
}
