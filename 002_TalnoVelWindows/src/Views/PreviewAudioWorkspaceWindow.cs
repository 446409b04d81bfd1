/*
 * Builds a code-only Avalonia window with three preview-audio views that share one content area: a
 * multi-speaker dialogue editor, a tool that fits a recording to a target length, and a stem
 * separation panel. The view model holds all the state. Refresh rebuilds the active view from that
 * state and runs after tab clicks, after edits that change which options are offered, and on the
 * model's RefreshRequested event. Each model property change redraws only the status text, the
 * error colour and the bottom action buttons. Every editor control writes its value straight into
 * the model's objects and then calls Changed.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using TalnoVel.Windows.ViewModels;
using TalnoVel.Windows.Services;
using TalnoVel.Windows.Models;

namespace TalnoVel.Windows.Views;

public sealed class PreviewAudioWorkspaceWindow : Window
{
    /// <summary>
    /// Held for the window's lifetime; the handlers attached in the constructor are detached on
    /// Closed, so the model's events stop pointing at a closed window.
    /// </summary>
    private readonly PreviewAudioWorkspaceViewModel _model;
    /// <summary>
    /// Hosts the active view's control tree, which each Refresh replaces wholesale; UpdateStatus
    /// disables it while the model is busy.
    /// </summary>
    private readonly ContentControl _body = new();
    private readonly TextBlock _status = new() { TextWrapping = TextWrapping.Wrap, FontSize = 12, VerticalAlignment = VerticalAlignment.Center };
    private readonly StackPanel _actions = new() { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right };
    /// <summary>
    /// Index of the active view: 0 is dialogue, 1 is fit, and any other value is stems. It starts
    /// at 0, so the dialogue editor shows first.
    /// </summary>
    private int _tab;

    public PreviewAudioWorkspaceWindow(PreviewAudioWorkspaceViewModel model)
    {
        _model = model;
        Title = "TalnoVel Preview — Audio Workspace";
        Width = 1120; Height = 720; MinWidth = 980; MinHeight = 620; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // Header row: the title stretches in the first column and the tab buttons sit in the Auto
        // column on the right.
        var grid = new Grid { ColumnDefinitions = new("*,Auto"), Margin = new(20, 16) };
        grid.Children.Add(new StackPanel { Spacing = 4, Children = {
            new TextBlock { Text = "Audio Workspace", FontSize = 20, FontWeight = FontWeight.SemiBold },
            Hint("Preview · Dialogues, timing and stems")
        }});
        var tabs = Row(Button("Dialogue", () => SelectTab(0)), Button("Fit duration", () => SelectTab(1)), Button("Suno Stems", () => SelectTab(2)));
        Grid.SetColumn(tabs, 1);
        grid.Children.Add(tabs);
        var bottom = new Grid { ColumnDefinitions = new("*,Auto"), Margin = new(18, 12), ColumnSpacing = 12 };
        bottom.Children.Add(_status); Grid.SetColumn(_actions, 1); bottom.Children.Add(_actions);
        // Three rows: the header, the body filling the remaining height, and the status/action bar
        // at the bottom.
        var root = new Grid { RowDefinitions = new("Auto,*,Auto") };
        root.Children.Add(grid); Grid.SetRow(_body, 1); root.Children.Add(_body);
        Grid.SetRow(bottom, 2); root.Children.Add(bottom);
        Content = root;
        _model.PropertyChanged += ModelChanged;
        _model.RefreshRequested += Refresh;
        // Closing stops any running job and signals Changed once more before the window goes away.
        Closing += (_, _) => { _model.Stop(); _model.Changed(); };
        Closed += (_, _) => { _model.PropertyChanged -= ModelChanged; _model.RefreshRequested -= Refresh; };
        // Builds the dialogue view and the status bar before the window is first shown.
        Refresh();
    }

    /// <summary>
    /// Property changes touch only the status bar; the body is rebuilt only through Refresh.
    /// </summary>
    private void ModelChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs args) => UpdateStatus();

    /// <summary>
    /// Copies the background and text brushes from the owner's resources; a missing key or a
    /// non-brush value leaves the window's current value in place.
    /// </summary>
    public void ApplyTheme(Window owner)
    {
        if (owner.TryFindResource("Brush.BgSecondary", out var background) && background is IBrush backgroundBrush) Background = backgroundBrush;
        if (owner.TryFindResource("Brush.TextPrimary", out var foreground) && foreground is IBrush foregroundBrush) Foreground = foregroundBrush;
    }

    /// <summary>
    /// Tab clicks are ignored while a job runs, so the body stays on the view whose work is in
    /// progress.
    /// </summary>
    private void SelectTab(int tab) { if (_model.Busy) return; _tab = tab; Refresh(); }
    /// <summary>
    /// Every control is recreated, so scroll position and focus are lost; all displayed values are
    /// read back from the model.
    /// </summary>
    private void Refresh() { _body.Content = _tab == 0 ? Dialogue() : _tab == 1 ? Fit() : Stems(); UpdateStatus(); }
    private void UpdateStatus()
    {
        _body.IsEnabled = !_model.Busy;
        // A non-blank Error takes precedence over Status and is drawn in salmon; otherwise the
        // window's own foreground is used.
        _status.Text = string.IsNullOrWhiteSpace(_model.Error) ? _model.Status : _model.Error;
        _status.Foreground = string.IsNullOrWhiteSpace(_model.Error) ? Foreground : Brushes.Salmon;
        // The action buttons are rebuilt each time: Stop appears only while busy, and Play/Show
        // WAV only once the model reports a last output. OpenFile's flag is false to play and true
        // to show the file.
        _actions.Children.Clear();
        if (_model.Busy) _actions.Children.Add(Button("Stop", _model.Stop));
        if (_model.LastOutput is { } path)
        {
            _actions.Children.Add(Button("Play", () => _model.OpenFile(path, false)));
            _actions.Children.Add(Button("Show WAV", () => _model.OpenFile(path, true)));
        }
    }

    /// <summary>
    /// Left column: one card per speaker. Right column: the dialogue toolbar, a hint and a
    /// scrolling list of line cards.
    /// </summary>
    private Control Dialogue()
    {
        var speakers = new StackPanel { Spacing = 12 };
        speakers.Margin = new(16);
        speakers.Children.Add(Row(TitleText("Speakers"), Button("+", _model.AddSpeaker)));
        foreach (var speaker in _model.Document.Speakers)
        {
            var panel = new StackPanel { Spacing = 8 };
            panel.Children.Add(Input(speaker.Name, "Speaker name", value => speaker.Name = value));
            // If the new provider does not support the current model, the first text-to-speech
            // model it supports is chosen. The voice resets to the first voice listed for the new
            // combination, or to the model's default voice when that list is empty. Refresh then
            // rebuilds the model and voice pickers with the new options.
            panel.Children.Add(Choice("Provider", new[] { AIProvider.Fal, AIProvider.Kie }, speaker.Provider, p => p == AIProvider.Kie ? "KIE.ai" : "fal.ai", value => { speaker.Provider = value; if (!ProviderModelCatalog.Supports(value, speaker.Model)) speaker.Model = AudioModelCatalog.ForMode(AudioGenerationMode.TextToSpeech).First(x => ProviderModelCatalog.Supports(value, x.Id)).Id; speaker.Voice = Voices(speaker).FirstOrDefault() ?? AudioModelCatalog.Get(speaker.Model).DefaultVoice; _model.Changed(); Refresh(); }));
            // The model picker offers only text-to-speech models the speaker's current provider
            // supports.
            var models = AudioModelCatalog.ForMode(AudioGenerationMode.TextToSpeech)
                .Where(x => ProviderModelCatalog.Supports(speaker.Provider, x.Id))
                .Select(x => x.Id).ToArray();
            // A model change resets the voice to the first available one, or to an empty string
            // when the model lists none.
            panel.Children.Add(Choice("Model", models, speaker.Model, id => AudioModelCatalog.Get(id).DisplayName, value => { speaker.Model = value; speaker.Voice = Voices(speaker).FirstOrDefault() ?? ""; _model.Changed(); Refresh(); }));
            // Voice and language changes skip Refresh because they do not alter other pickers'
            // options; Choice itself calls Changed.
            panel.Children.Add(Choice("Voice", Voices(speaker), speaker.Voice, x => KieAudioVoiceCatalog.Label(x) ?? x, value => speaker.Voice = value));
            panel.Children.Add(Choice("Language", AudioTtsCatalog.Languages(speaker.Model), speaker.Language, x => x, value => speaker.Language = value));
            panel.Children.Add(Input(speaker.Style, "Delivery style (not spoken)", value => speaker.Style = value, 2));
            speakers.Children.Add(Card(panel));
        }
        var lines = new StackPanel { Spacing = 10 };
        foreach (var line in _model.Document.Lines)
        {
            // The lookup finds nothing if the line's SpeakerId matches no speaker. The line then
            // counts as not current, and its picker shows no selection because IndexOf returns -1.
            var speaker = _model.Document.Speakers.FirstOrDefault(x => x.Id == line.SpeakerId);
            var current = speaker is not null && line.IsCurrent(speaker);
            var panel = new StackPanel { Spacing = 9 };
            // The picker stores speaker ids and displays names. Changing it does not Refresh, so
            // the status hint beside it updates only on the next rebuild.
            var speakerPicker = this.Choice("", _model.Document.Speakers.Select(x => x.Id).ToArray(), line.SpeakerId, id => _model.Document.Speakers.First(x => x.Id == id).Name, value => line.SpeakerId = value);
            speakerPicker.Width = 170;
            // Status hint: "Ready" when IsCurrent holds for the speaker; otherwise "Needs
            // generation" with no stored submission and "Task saved" when one exists.
            panel.Children.Add(Row(speakerPicker, Hint(current ? "Ready" : line.Submission is null ? "Needs generation" : "Task saved"), Button("↑", () => _model.MoveLine(line, -1)), Button("↓", () => _model.MoveLine(line, 1)), Button("×", () => _model.RemoveLine(line))));
            panel.Children.Add(Input(line.Text, "Write this speaker's line…", value => line.Text = value, 3));
            // Pause is limited to 0–30 seconds in 0.1 steps.
            var pause = Number(line.PauseAfter, 0, 30, .1M, value => line.PauseAfter = value); pause.Width = 90;
            var actions = Row(Hint("Pause after, s"), pause);
            if (line.AudioPath is { } path) actions.Children.Add(Button("Play", () => _model.OpenFile(path, false)));
            // "New take" is offered once a line has audio or a submission has started.
            if (line.AudioPath is not null || line.SubmissionStarted) actions.Children.Add(Button("New take", () => _model.NewTake(line)));
            // Both labels run the same GenerateLineAsync through Run, which supplies the
            // cancellation token. The label becomes "Recover" when a submission is already stored.
            var generate = Button(line.Submission is null ? "Generate line" : "Recover", () => _model.Run(ct => _model.GenerateLineAsync(line, ct)));
            actions.Children.Add(generate);
            panel.Children.Add(actions);
            lines.Children.Add(Card(panel));
        }
        var tools = new Grid { RowDefinitions = new("Auto,Auto,*") };
        tools.Margin = new(18);
        tools.RowSpacing = 12;
        tools.Children.Add(Row(TitleText("Dialogue"), Button("Add line", _model.AddLine), Button("Export WAV", () => _model.Run(_model.ExportDialogueAsync))));
        var note = Hint("Generate lines separately. Changed text or voice affects only that line; pauses are included in the WAV.");
        Grid.SetRow(note, 1); tools.Children.Add(note);
        var scroll = Scroll(lines); Grid.SetRow(scroll, 2); tools.Children.Add(scroll);
        // The speaker column is a fixed 270 wide; the dialogue tools take the rest.
        var grid = new Grid { ColumnDefinitions = new("270,*") };
        grid.Children.Add(Scroll(speakers));
        Grid.SetColumn(tools, 1); grid.Children.Add(tools);
        return grid;
    }

    private Control Fit()
    {
        var panel = new StackPanel(); panel.Margin = new(28); panel.Spacing = 18;
        panel.Children.Add(TitleText("Fit voiceover to a scene"));
        panel.Children.Add(Hint("Preserves pitch and the complete recording. For large timing changes, edit the dialogue text or pauses. No words are cut off."));
        // The chosen file goes through Run and SelectFitSourceAsync, so loading it runs as a busy
        // job. Until then the hint suggests exporting a dialogue.
        panel.Children.Add(Row(Button("Choose audio", () => ChooseAudioAsync(path => _model.Run(ct => _model.SelectFitSourceAsync(path, ct)))), Hint(_model.FitSource is null ? "Export a dialogue or choose an existing recording" : Path.GetFileName(_model.FitSource))));
        panel.Children.Add(Hint($"Original: {_model.OriginalDuration:F2} s"));
        // The target is limited to 0.1–7200 seconds.
        panel.Children.Add(Row(Hint("Target, seconds"), Number(_model.TargetDuration, .1M, 7200, .1M, value => _model.TargetDuration = value)));
        panel.Children.Add(Hint("0.5×–2× tempo. For larger changes, shorten or expand the text in Dialogue."));
        panel.Children.Add(Button("Create fitted WAV", () => _model.Run(_model.FitAsync)));
        return Scroll(panel);
    }

    private Control Stems()
    {
        var panel = new StackPanel(); panel.Margin = new(28); panel.Spacing = 16;
        panel.Children.Add(TitleText("Suno Stems · KIE.ai"));
        panel.Children.Add(Hint("Separate a downloaded Suno song or your own audio. A new source/mode is a paid request; cached results reopen for free."));
        // Unlike the fit source, the stem source is assigned directly without a job; Refresh is
        // needed to show its file name.
        panel.Children.Add(Row(Button("Choose audio", () => ChooseAudioAsync(path => { _model.StemSource = path; Refresh(); })), Hint(_model.StemSource is null ? "MP3, WAV, M4A…" : Path.GetFileName(_model.StemSource))));
        // Mode labels: "split_stem" reads "Up to 12 stems", "split_stem_advanced" reads "One
        // instrument", and any other mode reads "Vocals + music". Refresh adds or removes the
        // instrument picker below.
        panel.Children.Add(Choice("Separation", PreviewAudioContract.StemModes, _model.StemMode, value => value switch { "split_stem" => "Up to 12 stems", "split_stem_advanced" => "One instrument", _ => "Vocals + music" }, value => { _model.StemMode = value; Refresh(); }));
        // The instrument choice applies only to the advanced mode, so the picker is added only for
        // it.
        if (_model.StemMode == "split_stem_advanced") panel.Children.Add(Choice("Instrument", PreviewAudioContract.Instruments, _model.Instrument, x => x, value => _model.Instrument = value));
        panel.Children.Add(Button("Separate / recover stems", () => _model.Run(_model.SeparateAsync)));
        // One card per stem; Play and Show file appear only for stems that have a LocalPath.
        foreach (var file in _model.StemFiles)
        {
            var row = Row(new TextBlock { Text = file.Label, VerticalAlignment = VerticalAlignment.Center });
            if (file.LocalPath is { } path) { row.Children.Add(Button("Play", () => _model.OpenFile(path, false))); row.Children.Add(Button("Show file", () => _model.OpenFile(path, true))); }
            panel.Children.Add(Card(row));
        }
        return Scroll(panel);
    }

    /// <summary>
    /// Opens a single-file picker filtered to common audio extensions. The callback runs only when
    /// a file with a local path is returned; cancelling or choosing a non-local item does nothing.
    /// Click handlers start this without awaiting it.
    /// </summary>
    private async Task ChooseAudioAsync(Action<string> selected)
    {
        var pickerResult = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions { AllowMultiple = false, Title = "Choose audio", FileTypeFilter = new[] { new FilePickerFileType("Audio") { Patterns = new[] { "*.mp3", "*.wav", "*.m4a", "*.aac", "*.flac", "*.ogg" } } } });
        var path = pickerResult.FirstOrDefault()?.TryGetLocalPath();
        if (path is not null) selected(path);
    }
    private TextBox Input(string value, string placeholder, Action<string> change, int lines = 1)
    {
        // Multi-line boxes accept Enter, wrap, and get 24 of height per line, e.g. 3 lines give
        // MinHeight 72. Single-line boxes use 30 and do not wrap.
        var box = new TextBox { Text = value, PlaceholderText = placeholder, AcceptsReturn = lines > 1, TextWrapping = lines > 1 ? TextWrapping.Wrap : TextWrapping.NoWrap, MinHeight = lines > 1 ? 24 * lines : 30 };
        // Every edit writes the text back, with null mapped to "", and then signals Changed.
        box.TextChanged += (_, _) => { change(box.Text ?? ""); _model.Changed(); };
        return box;
    }
    private Control Choice<T>(string label, IReadOnlyList<T> values, T selection, Func<T, string> title, Action<T> change)
    {
        // The initial selection uses IndexOf with default equality; a value absent from the list
        // gives -1 and nothing is selected. The index is set before the handler is attached, so it
        // does not fire change.
        var box = new ComboBox { ItemsSource = values.Select(title).ToArray(), SelectedIndex = values.ToList().IndexOf(selection), HorizontalAlignment = HorizontalAlignment.Stretch, MinWidth = 100 };
        // The range check skips a deselection (index -1), so change and Changed run only for real
        // picks.
        box.SelectionChanged += (_, _) => { if (box.SelectedIndex >= 0 && box.SelectedIndex < values.Count) { change(values[box.SelectedIndex]); _model.Changed(); } };
        // An empty label returns the bare combo box for inline use, as in the line rows.
        if (string.IsNullOrEmpty(label)) return box;
        return new StackPanel { Spacing = 4, Children = { Hint(label), box } };
    }
    private NumericUpDown Number(double value, decimal min, decimal max, decimal step, Action<double> change)
    {
        // A NaN or infinite value falls back to the minimum because casting it to decimal would
        // throw. Values display with one decimal place.
        var box = new NumericUpDown { Value = double.IsFinite(value) ? (decimal)value : min, Minimum = min, Maximum = max, Increment = step, FormatString = "0.0" };
        box.MinWidth = 100;
        // A cleared box (null Value) is ignored, so the model keeps its previous number.
        box.ValueChanged += (_, _) => { if (box.Value is { } v) { change((double)v); _model.Changed(); } };
        return box;
    }
    /// <summary>
    /// For the Kie provider the voices come from its catalog by model; for others they are chosen
    /// by model id. Unlisted models return an empty list, which makes callers fall back to a
    /// default or to "".
    /// </summary>
    private static IReadOnlyList<string> Voices(PreviewDialogueSpeaker speaker) => speaker.Provider == AIProvider.Kie
        ? KieAudioVoiceCatalog.Voices(speaker.Model)
        : speaker.Model switch
        {
            AudioModelId.Gemini31FlashTts or AudioModelId.Gemini38FlashTts or AudioModelId.Gemini38FlashLiteTts => AudioTtsCatalog.FalGeminiVoices,
            AudioModelId.ElevenV4 or AudioModelId.ElevenV4Turbo or AudioModelId.ElevenLabsV3 => new[] { "Rachel", "Aria", "Roger", "Sarah", "Laura", "Charlie", "George", "Callum", "River", "Liam", "Charlotte", "Alice", "Matilda", "Will", "Jessica", "Eric", "Chris", "Brian", "Daniel", "Lily", "Bill" },
            AudioModelId.MinimaxSpeech28Hd => new[] { "Wise_Woman", "Friendly_Person", "Inspirational_girl", "Deep_Voice_Man", "Calm_Woman", "Casual_Guy", "Lively_Girl", "Patient_Man", "Young_Knight", "Determined_Man", "Lovely_Girl", "Decent_Boy", "Imposing_Manner", "Elegant_Man", "Abbess", "Sweet_Girl_2", "Exuberant_Girl" },
            _ => Array.Empty<string>()
        };
    /// <summary>
    /// The click handler ignores the event arguments and just invokes the action.
    /// </summary>
    private static Button Button(string label, Action action) { var button = new Button { Content = label, VerticalAlignment = VerticalAlignment.Center }; button.Click += (_, _) => action(); return button; }
    private static TextBlock TitleText(string title) => new() { Text = title, FontSize = 18, FontWeight = FontWeight.SemiBold, VerticalAlignment = VerticalAlignment.Center };
    private static TextBlock Hint(string text) => new() { Text = text, FontSize = 12, Opacity = .7, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center };
    /// <summary>
    /// Horizontal strip with 9 spacing, used for toolbars and the rows inside cards.
    /// </summary>
    private static StackPanel Row(params Control[] children)
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 9 };
        foreach (var child in children) panel.Children.Add(child);
        return panel;
    }
    /// <summary>
    /// Rounded card with a translucent tinted fill and border, so the themed window background
    /// shows through.
    /// </summary>
    private static Border Card(Control content) => new() { Child = content, Padding = new(12), CornerRadius = new(12), Background = new SolidColorBrush(Color.FromArgb(30, 120, 150, 170)), BorderBrush = new SolidColorBrush(Color.FromArgb(35, 140, 170, 190)), BorderThickness = new(1) };
    /// <summary>
    /// Horizontal scrolling is disabled, so wrapped text and stretched controls fit the available
    /// width; vertical scrolling appears only when needed.
    /// </summary>
    private static ScrollViewer Scroll(Control content) => new() { Content = content, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled, VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto };
}
