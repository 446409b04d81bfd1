/*
 * Shows the reference, frame, element, shot and audio inputs for the Kling4 video modes and
 * rebuilds them from MainWindowViewModel.Kling4Inputs. Render builds a new control tree and
 * assigns it to Content whenever one of the watched view model properties changes. Buttons,
 * checkboxes, text boxes, the file picker, drags and drops write back only through SetKling4,
 * ImportKling4Async, MoveKling4 and RemoveKling4. Those calls raise PropertyChanged, which leads
 * to the next Render. The _editing flag stops that rebuild while the user types, and reorder drags
 * carry a "slot:element:index" string that TryReorder parses and Kling4InputArrangement.Move
 * checks on drag-over.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using TalnoVel.Windows.ViewModels;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using TalnoVel.Windows.Models;
using TalnoVel.Windows.Services;

namespace TalnoVel.Windows.Controls;

public sealed class Kling4InputPanel : UserControl
{
    /// <summary>
    /// The drag payload that marks a reorder. EnableDrag writes it as "slot:elementId:index" and
    /// TryReorder reads it back. A drag without it is handled as a file import.
    /// </summary>
    private static readonly DataFormat<string> OrderFormat = DataFormat.CreateInProcessFormat<string>("pro.talnovel.kling4-order");
    private MainWindowViewModel? _vm;
    /// <summary>
    /// True while a text or number edit is being pushed to the view model. Changed skips Render
    /// then, so the TextBox the user is typing into is not replaced by a new one halfway through
    /// the edit.
    /// </summary>
    private bool _editing;

    /// <summary>
    /// The panel finds its view model only through DataContextChanged. Until the DataContext is a
    /// MainWindowViewModel, Render returns early and the panel stays empty.
    /// </summary>
    public Kling4InputPanel() => DataContextChanged += OnDataContextChanged;

    /// <summary>
    /// Unhooks the previous view model before switching, so an old view model cannot keep
    /// rebuilding this panel. A DataContext of any other type leaves _vm null.
    /// </summary>
    private void Attach()
    {
        if (_vm is not null) _vm.PropertyChanged -= Changed;
        _vm = DataContext as MainWindowViewModel;
        if (_vm is not null) _vm.PropertyChanged += Changed;
        Render();
    }

    private void Changed(object? sender, PropertyChangedEventArgs e)
    {
        // Only these five properties trigger a rebuild. Any other view model change leaves the
        // current controls in place.
        if (!_editing && e.PropertyName is nameof(MainWindowViewModel.Kling4Inputs) or nameof(MainWindowViewModel.SelectedModel) or nameof(MainWindowViewModel.VideoDuration) or nameof(MainWindowViewModel.Mode) or nameof(MainWindowViewModel.SelectedProvider)) Render();
    }
    /// <summary>
    /// Returns Russian text only when IsRussianLanguage is exactly true. With no view model
    /// attached it falls back to English.
    /// </summary>
    private string Ui(string en, string ru) => _vm?.IsRussianLanguage == true ? ru : en;
    /// <summary>
    /// Shared factory for the small action buttons. The click runs the Action without awaiting it,
    /// so lambdas that call async methods such as Choose or Preview run fire-and-forget.
    /// </summary>
    private static Button Button(string label, Action action)
    {
        var b = new Button { Content = label, MinHeight = 22, Padding = new Thickness(5, 2), FontSize = 11 };
        b.Classes.Add("prompt-action");
        b.Click += (_, _) => action();
        return b;
    }

    /// <summary>
    /// Picks one of three layouts from the mode flags: references or edit, flash keyframes (start
    /// frame only), or keyframes. It then adds the optional Fal sections and the audio row, and
    /// replaces Content as the last step.
    /// </summary>
    private void Render()
    {
        if (_vm is null) return;
        var d = _vm.Kling4Inputs; var panel = new StackPanel { Spacing = 10 };
        if (_vm.IsKling4References || _vm.IsKling4Edit)
        {
            var flash = _vm.IsKling4Flash;
            // In flash mode the counts and second totals come from FlashInputs for the selected
            // model id and provider, otherwise from d itself. The group lists below still read
            // their assets from d.
            var flashInputs = flash ? d.FlashInputs(VideoModelCatalog.FindByDisplayName(_vm.SelectedModel).Id, _vm.CurrentProvider) : d;
            var editLimit = flash ? 20 : 30;
            // With flash on and IsFalKling4 off the text is "2–20s · 5 clips / 20s". With
            // IsFalKling4 on and flash off it is "3–30s · 5 clips / 30s".
            var help = $"{(_vm.IsFalKling4 ? 3 : 2)}–{editLimit}s · 5 clips / {editLimit}s";
            panel.Children.Add(new TextBlock { Text = $"{Ui("References", "Референсы")} · {flashInputs.MaterialCount}/15", FontSize = 11 });
            if (_vm.IsKling4Edit)
            {
                // The flash edit source is a single optional asset. It is wrapped into a zero- or
                // one-item list so Group can draw it, and the limit of 1 disables Add once it is
                // filled.
                if (flash) panel.Children.Add(Group(Ui("Source video", "Исходное видео"), "flashSource", "video", d.FlashEditSource is { } by ? [by] : [], "Video", 1, help));
                else panel.Children.Add(Group(Ui("Source video", "Исходное видео"), "videos", "video", d.Videos, "Video", 1, help));
            }
            panel.Children.Add(Group(Ui("Image refs", "Фото-референсы"), "images", "image", d.Images, "Image", 10));
            // In edit mode this group writes to the "flashVideos" slot with a limit of 4,
            // otherwise to "videos" with a limit of 5. Group numbers flashVideos tokens from 2.
            if (_vm.IsKling4References || flash) panel.Children.Add(Group(Ui("Video refs", "Видео-референсы"), _vm.IsKling4Edit ? "flashVideos" : "videos", "video", d.Videos, "Video", _vm.IsKling4Edit ? 4 : 5, help));
            // The keep-sound option appears only when IsFalKling4 is off and at least one video is
            // listed.
            if (!_vm.IsFalKling4 && d.Videos.Count > 0)
            {
                var keep = new CheckBox { Content = Ui("Keep original sound", "Сохранить исходный звук"), IsChecked = d.KeepOriginalSound, FontSize = 11 };
                // Each toggle writes a new record built with `with` through SetKling4, so the view
                // model always receives a complete Kling4Inputs.
                keep.IsCheckedChanged += (_, _) => _vm.SetKling4(_vm.Kling4Inputs with { KeepOriginalSound = keep.IsChecked == true });
                panel.Children.Add(keep);
            }
            // With IsFalKling4 on, the group appears only while voices already exist, and its
            // limit of 0 disables both + Add buttons.
            if (!flash && (!_vm.IsFalKling4 || d.Voices.Count > 0)) panel.Children.Add(Group(Ui("Voice refs", "Голоса"), "voices", "audio", d.Voices, "Audio", _vm.IsFalKling4 ? 0 : 3, Ui("Audible speech / voice reference only.", "Референс голоса. В файле должна быть речь.")));
            var header = new DockPanel();
            // The new element is appended to a copied list. The button is disabled once seven
            // elements exist.
            var add = Button("+ Add", () => _vm.SetKling4(_vm.Kling4Inputs with { Elements = [.. _vm.Kling4Inputs.Elements, new Kling4Element()] })); add.IsEnabled = d.Elements.Count < 7;
            DockPanel.SetDock(add, Dock.Right);
            header.Children.Add(add); header.Children.Add(new TextBlock { Text = $"Elements · {d.Elements.Count}/7", FontSize = 11 });
            panel.Children.Add(header);
            // Each element is drawn as an Expander. The loop index gives its @ElementN token, for
            // example index 0 → @Element1.
            for (var index = 0; index < d.Elements.Count; index++) panel.Children.Add(Element(d.Elements[index], index));
            panel.Children.Add(new TextBlock { Text = $"{Ui("Videos + video elements", "Видео + видеоэлементы")} · {flashInputs.VideoSeconds:0.0}/{editLimit} s", FontSize = 10, Foreground = Brushes.Gray });
            // With IsFalKling4 or flash on, all video seconds count; otherwise only
            // reference-video seconds. The line is hidden when that total is 0.
            // Kling4Contract.Quantity receives the output duration and that total.
            var billed = _vm.IsFalKling4 || flash ? flashInputs.VideoSeconds : flashInputs.ReferenceVideoSeconds; if (billed > 0) panel.Children.Add(new TextBlock { Text = $"{Ui("Output", "Результат")} {_vm.VideoDuration}s · {Ui("billed", "оплачивается")} {Kling4Contract.Quantity(_vm.VideoDuration, billed, true):0.##}s", FontSize = 10 });
        }
        else if (_vm.IsKling4Keyframes && _vm.IsKling4Flash) panel.Children.Add(Frame(Ui("Start frame", "Первый кадр"), "first", d.First));
        else if (_vm.IsKling4Keyframes)
        {
            // The count of keyframe assets is shown against Kling4Contract.MaximumFrames for the
            // current duration.
            panel.Children.Add(new TextBlock { Text = $"{Ui("Keyframes", "Ключевые кадры")} · {d.Assets(VideoModelId.Kling4Keyframes).Count}/{Kling4Contract.MaximumFrames(_vm.VideoDuration)}", FontSize = 11 });
            var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto,*"), ColumnSpacing = 8 };
            grid.Children.Add(Frame(Ui("Start frame", "Первый кадр"), "first", d.First));
            // Swapping is a move of "first" index 0 onto "last" index 0 through MoveKling4. It is
            // enabled only when both frames are set.
            var swap = Button("⇄", () => _vm.MoveKling4("first", 0, "last", 0)); swap.Classes.Add("video-frame-swap"); swap.Width = 24; swap.Height = 28; swap.Padding = default; swap.VerticalAlignment = VerticalAlignment.Center; swap.IsEnabled = d.First is not null && d.Last is not null;
            ToolTip.SetTip(swap, Ui("Swap Start and End frames", "Поменять первый и последний кадры"));
            Grid.SetColumn(swap, 1); grid.Children.Add(swap);
            var end = Frame(Ui("End frame", "Последний кадр"), "last", d.Last); Grid.SetColumn(end, 2); grid.Children.Add(end);
            panel.Children.Add(grid);
            // The number of middle frames allowed is MaximumFrames minus one for each end frame
            // that is set, clamped to 0–8. For example, if MaximumFrames gives 6 and both ends are
            // set, the limit is 4; if it gave 12 with neither set, the clamp makes it 8. The
            // "keyframe_" prefix gives tokens @keyframe_1, @keyframe_2, and so on.
            if (!_vm.IsFalKling4) panel.Children.Add(Group(Ui("Middle frames · in order", "Промежуточные кадры · по порядку"), "middle", "image", d.Middle, "keyframe_", Math.Clamp(Kling4Contract.MaximumFrames(_vm.VideoDuration) - (d.First is null ? 0 : 1) - (d.Last is null ? 0 : 1), 0, 8)));
            panel.Children.Add(new TextBlock { Text = Ui("Aspect follows Start frame. Drag frames to reorder.", "Формат берётся из первого кадра. Порядок меняется перетаскиванием."), TextWrapping = TextWrapping.Wrap, FontSize = 10 });
        }
        // With IsFalKling4 on, references mode also gets an optional start frame in the "first"
        // slot.
        if (_vm.IsFalKling4 && _vm.IsKling4References) panel.Children.Add(Frame(Ui("Start frame · optional", "Первый кадр · необязательно"), "first", d.First));
        // The multi-shot editor appears only with IsFalKling4 on, outside edit and flash modes.
        if (_vm.IsFalKling4 && !_vm.IsKling4Edit && !_vm.IsKling4Flash) panel.Children.Add(Shots());
        var audio = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        // This checkbox is fixed as checked and disabled. It only displays that audio is
        // generated.
        var audioState = new CheckBox { Content = "AUDIO", IsChecked = true, IsEnabled = false };
        audioState.Classes.Add("inline-audio-check"); audio.Children.Add(audioState);
        ToolTip.SetTip(audioState, Ui("Kling 4 always generates native audio.", "Kling 4 всегда генерирует звук."));
        var noSpeech = new CheckBox { Content = "NO SPEECH", IsChecked = d.NoSpeech };
        noSpeech.Classes.Add("inline-audio-check");
        ToolTip.SetTip(noSpeech, Ui("Prompt instruction; native audio is always generated.", "Инструкция в промпте; модель всегда генерирует звук."));
        // NoSpeech is stored in the inputs as a flag; the tooltip describes it as a prompt
        // instruction.
        noSpeech.IsCheckedChanged += (_, _) => _vm.SetKling4(_vm.Kling4Inputs with { NoSpeech = noSpeech.IsChecked == true });
        audio.Children.Add(noSpeech);
        var audioBox = new Border { Height = 32, MinHeight = 32, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(6), Padding = new Thickness(2, 0), Child = audio };
        // DynamicResource bindings let the border and background follow changes to the theme
        // resources without a re-render.
        audioBox.Bind(Border.BorderBrushProperty, new Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("Brush.Border"));
        audioBox.Bind(Border.BackgroundProperty, new Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("Brush.BgSecondary"));
        var audioSection = new StackPanel { Spacing = 5 };
        var audioLabel = new TextBlock { Text = Ui("Audio", "Аудио") }; audioLabel.Classes.Add("form-label");
        // Content is assigned last, so the whole previous control tree and its handlers are
        // dropped in one step.
        audioSection.Children.Add(audioLabel); audioSection.Children.Add(audioBox); panel.Children.Add(audioSection); Content = panel;
    }
    /// <summary>
    /// Shows a Multi Shot toggle and, while Shots is non-null, one row per shot. Each row has a
    /// prompt box, a seconds box and a remove button, and an add button follows the rows.
    /// </summary>
    private Control Shots()
    {
        var stack = new StackPanel { Spacing = 6 };
        // The variable is declared first so the handler below can read toggle.IsChecked.
        CheckBox toggle = null!;
        toggle = new CheckBox { Content = "Multi Shot", IsChecked = _vm!.Kling4Inputs.Shots is not null, FontSize = 11 };
        toggle.IsCheckedChanged += (_, _) =>
        {
            // Turning the toggle on seeds a single 3-second shot with an empty prompt. Turning it
            // off sets Shots to null, which hides every row on the next render.
            var shots = toggle.IsChecked == true ? new[] { new KlingShotInput(string.Empty, 3) } : null;
            _vm.SetKling4(_vm.Kling4Inputs with { Shots = shots });
        };
        stack.Children.Add(toggle);

        // Copies the shot array, replaces one entry and saves it under _editing, so typing does
        // not rebuild the rows. An index at or past Count, as from a stale row, is ignored.
        void Change(int index, Func<KlingShotInput, KlingShotInput> change)
        {
            var shots = _vm!.Kling4Inputs.Shots;
            if (shots is null || index >= shots.Count) return;
            var next = shots.ToArray(); next[index] = change(next[index]);
            _editing = true;
            _vm.SetKling4(_vm.Kling4Inputs with { Shots = next });
            _editing = false;
        }
        var items = _vm?.Kling4Inputs.Shots;
        if (items is null || _vm is null) return stack;
        for (var index = 0; index < items.Count; index++)
        {
            // Copies the loop variable because all closures would otherwise share the single
            // for-loop variable and see its final value.
            var shot = index;
            var row = new Grid { ColumnDefinitions = new ColumnDefinitions("*,75,Auto"), ColumnSpacing = 5 };
            var text = new TextBox { Text = items[index].Prompt, PlaceholderText = Ui("Shot prompt", "Промпт сцены"), FontSize = 11, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap };
            text.TextChanged += (_, _) => Change(shot, s => s with { Prompt = text.Text ?? "" }); row.Children.Add(text);
            var seconds = new NumericUpDown { Value = items[index].Duration, Minimum = 1, Maximum = 30, FontSize = 11 };
            // A null value falls back to 3, and the int cast truncates, for example 4.7 → 4.
            seconds.ValueChanged += (_, _) => Change(shot, s => s with { Duration = (int)seconds.Value.GetValueOrDefault(3) });
            Grid.SetColumn(seconds, 1); row.Children.Add(seconds);
            // Removal filters by position, not identity. It is not under _editing, so the rows are
            // rebuilt with new indices.
            var remove = Button("×", () => _vm.SetKling4(_vm.Kling4Inputs with { Shots = _vm.Kling4Inputs.Shots!.Where((_, n) => n != shot).ToArray() })); Grid.SetColumn(remove, 2); row.Children.Add(remove);
            stack.Children.Add(row);
        }
        // Appends an empty 3-second shot and creates the list if Shots was null.
        stack.Children.Add(Button(Ui("+ Add shot", "+ Добавить сцену"), () => _vm.SetKling4(_vm.Kling4Inputs with { Shots = (_vm.Kling4Inputs.Shots ?? []).Append(new KlingShotInput(string.Empty, 3)).ToArray() })));
        return stack;
    }
    /// <summary>
    /// Draws one image slot ("first" or "last"). An empty frame opens the file picker; a filled one
    /// opens the preview, and × removes index 0 of the slot.
    /// </summary>
    private Control Frame(string title, string slot, Kling4Asset? asset)
    {
        var panel = new StackPanel { Spacing = 8 };
        var header = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        var left = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
        left.Children.Add(new TextBlock { Text = title, FontSize = 10, FontWeight = FontWeight.Bold, VerticalAlignment = VerticalAlignment.Center });
        left.Children.Add(new RecentReferenceButton { Target = MediaInputTarget.ReferenceImage, FileSelected = path => _vm!.ImportKling4Async(slot, path) });
        header.Children.Add(left);
        var clear = Button("×", () => Remove(slot, 0)); clear.Width = 14; clear.Height = 14; clear.MinHeight = 14; clear.Padding = default; clear.IsVisible = asset is not null;
        Grid.SetColumn(clear, 1); header.Children.Add(clear); panel.Children.Add(header);
        var frame = Button("", () => { if (asset is null) Choose(slot, "image", null); else Preview(asset); });
        frame.Classes.Clear(); frame.Classes.Add("media-drop"); frame.Classes.Add("frame-drop"); frame.Classes.Add("dashed-frame"); frame.Height = 86; frame.MinHeight = 86; frame.Padding = new Thickness(0); frame.CornerRadius = new CornerRadius(8); frame.ClipToBounds = true; frame.HorizontalContentAlignment = HorizontalAlignment.Stretch; frame.VerticalContentAlignment = VerticalAlignment.Stretch;
        if (asset is null)
        {
            var add = new StackPanel { Spacing = 6, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            var icon = new PhosphorIcon { Glyph = "Image", Size = 15, HorizontalAlignment = HorizontalAlignment.Center };
            add.Children.Add(icon);
            var label = new TextBlock { Text = Ui("Add", "Добавить"), FontSize = 10, HorizontalAlignment = HorizontalAlignment.Center };
            label.Classes.Add("secondary");
            add.Children.Add(label); frame.Content = add;
        }
        else
        {
            // Wraps the path in a throwaway GenerationRecord with a fresh Guid only to reuse
            // GalleryItemViewModel's Preview image loading.
            var item = new GalleryItemViewModel(new GenerationRecord { Id = Guid.NewGuid().ToString(), MediaType = "image", LocalPath = asset.Path, PreviewPath = asset.Path, State = "completed", IsInputAsset = true }, null);
            // Only a filled frame can be dragged; it drags as index 0 of its slot.
            frame.Content = new Image { Source = item.Preview, Stretch = Stretch.Uniform }; EnableDrag(frame, slot, 0, null, asset);
        }
        panel.Children.Add(frame);
        if (asset is not null)
        {
            // Any slot other than "first" inserts @last_frame.
            var token = Button(slot == "first" ? "@first_frame" : "@last_frame", () => _vm?.InsertReferenceTokenCommand.Execute(slot == "first" ? "@first_frame" : "@last_frame"));
            token.FontSize = 9; token.Foreground = Brush.Parse("#DFF2E3"); panel.Children.Add(token);
        }
        // The drop target is the whole panel with index 0, so a reorder dropped here targets the
        // first position of the slot.
        EnableDrop(panel, slot, "image", 0);
        AutomationProperties.SetAutomationId(panel, $"Kling4-{slot}");
        return panel;
    }
    /// <summary>
    /// Draws a titled list of assets for one slot, with recent and + Add buttons and a carousel of
    /// cards. elementId routes imports, drops and removals to one element.
    /// </summary>
    private Control Group(string title, string slot, string kind, IReadOnlyList<Kling4Asset> assets, string prefix, int limit, string? help = null, string? elementId = null)
    {
        var stack = new StackPanel { Spacing = 5 };
        var header = new DockPanel();
        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 3 };
        // Any kind other than "image" or "video" maps to the audio target.
        var recent = new RecentReferenceButton { Target = kind == "image" ? MediaInputTarget.ReferenceImage : kind == "video" ? MediaInputTarget.ReferenceVideo : MediaInputTarget.ReferenceAudio, FileSelected = path => _vm!.ImportKling4Async(slot, path, elementId) };
        actions.Children.Add(recent);
        // The header button is disabled once the slot is full. The empty-state button below is
        // disabled only when the limit is 0.
        var add = Button("+ Add", () => Choose(slot, kind, elementId)); add.IsEnabled = assets.Count < limit; actions.Children.Add(add);
        DockPanel.SetDock(actions, Dock.Right); header.Children.Add(actions);
        header.Children.Add(new TextBlock { Text = title, FontSize = 11, VerticalAlignment = VerticalAlignment.Center });
        if (help is not null) ToolTip.SetTip(header, help);
        stack.Children.Add(header);
        if (assets.Count == 0)
        {
            var empty = Button("+ Add", () => Choose(slot, kind, elementId)); empty.Height = 34; empty.IsEnabled = limit > 0; stack.Children.Add(empty);
        }
        else
        {
            var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            for (var index = 0; index < assets.Count; index++)
            {
                var capturedIndex = index;
                var asset = assets[index];
                // "View" gives labels such as "View 2", which Card will not insert because they
                // lack '@'. The first and last slots get no number, and flashVideos numbering
                // starts at 2. Examples: images index 0 → "@Image1", flashVideos index 0 →
                // "@Video2", middle index 1 → "@keyframe_2".
                var token = prefix == "View" ? $"View {index + 1}" : $"@{prefix}{(slot is "first" or "last" ? "" : (index + (slot == "flashVideos" ? 2 : 1)).ToString())}";
                var card = Card(asset, token, () => Remove(slot, capturedIndex, elementId));
                // Each card is both a drag source and a drop target at its own index. The stack
                // below accepts drops with a null index.
                EnableDrop(card, slot, kind, capturedIndex, elementId); EnableDrag(card, slot, capturedIndex, elementId, asset); row.Children.Add(card);
            }
            var carousel = new ReferenceCarousel { Height = kind == "audio" ? 88 : kind == "video" ? 120 : 94, StripContent = row, DragAutoScrollEnabled = true };
            stack.Children.Add(carousel);
            // _reveal is set by a reorder drop and used once by the next Group rendered for that
            // slot. The scroll is posted at Loaded priority so the carousel is laid out before it
            // moves; a drop on the group itself stores int.MaxValue.
            if (_reveal is { } reveal && reveal.Slot == slot)
            {
                _reveal = null;
                Dispatcher.UIThread.Post(() => carousel.ScrollToReference(reveal.Index), DispatcherPriority.Loaded);
            }
        }
        EnableDrop(stack, slot, kind, null, elementId);
        return stack;
    }
    /// <summary>
    /// The slot and index to scroll into view after the next render. It is cleared as soon as it is
    /// used.
    /// </summary>
    private (string Slot, int Index)? _reveal;
    /// <summary>
    /// Builds a thumbnail card with preview and remove buttons, a token button, and a trim button
    /// for anything that is not an image.
    /// </summary>
    private Control Card(Kling4Asset asset, string token, Action remove)
    {
        var box = new Grid { Width = 122, Height = asset.Kind == "audio" ? 34 : 69, ClipToBounds = true };
        // Only images get a PreviewPath up front; video thumbnails are filled in later by
        // LoadVideoPreview.
        var item = new GalleryItemViewModel(new GenerationRecord { Id = Guid.NewGuid().ToString(), MediaType = asset.Kind, LocalPath = asset.Path, PreviewPath = asset.Kind == "image" ? asset.Path : null, State = "completed", IsInputAsset = true }, null);
        var media = new Image { Stretch = Stretch.Uniform, Source = item.Preview };
        box.Children.Add(media);
        // Fire-and-forget: the card appears right away and its image is swapped once the thumbnail
        // is ready.
        if (asset.Kind == "video") _ = LoadVideoPreview(item, media);
        var play = Button(asset.Kind == "image" ? "" : "▶", () => Preview(asset)); play.HorizontalAlignment = HorizontalAlignment.Left; play.VerticalAlignment = VerticalAlignment.Top; play.Background = Brushes.Transparent; box.Children.Add(play);
        var removeButton = Button("×", remove); removeButton.HorizontalAlignment = HorizontalAlignment.Right; removeButton.VerticalAlignment = VerticalAlignment.Top; removeButton.Margin = new Thickness(2); removeButton.MinWidth = 18; removeButton.MinHeight = 18; removeButton.Padding = new Thickness(3, 0); removeButton.Background = new SolidColorBrush(Color.FromArgb(180, 0, 0, 0)); box.Children.Add(removeButton);
        var stack = new StackPanel { Width = 122, Spacing = 3 }; stack.Children.Add(box);
        var codeRow = new DockPanel();
        var code = Button(token, () => _vm?.InsertReferenceTokenCommand.Execute(token));
        // Only labels starting with '@' can be inserted into the prompt.
        code.IsEnabled = token.StartsWith("@", System.StringComparison.Ordinal); code.FontSize = 9; code.Foreground = Brush.Parse(asset.Kind == "video" ? "#F4F0D8" : asset.Kind == "audio" ? "#DFEBF8" : "#DFF2E3");
        codeRow.Children.Add(code); stack.Children.Add(codeRow);
        // Shows the length with one decimal, for example 12.34 → "✂ 12.3s".
        if (asset.Kind != "image") stack.Children.Add(Button($"✂ {asset.Seconds:0.0}s", () => Trim(asset)));
        // The automation name is the token, so cards can be found by it.
        AutomationProperties.SetName(stack, token); return stack;
    }
    /// <summary>
    /// Gets a cached thumbnail into a temp subfolder and refreshes the card image. Any exception is
    /// swallowed, which leaves the placeholder in place.
    /// </summary>
    private static async Task LoadVideoPreview(GalleryItemViewModel item, Image image)
    {
        try
        {
            string? preview = await WindowsVideoThumbnailService.CachedPreviewAsync(item.Record.LocalPath, Path.Combine(Path.GetTempPath(), "TalnoVel-Kling4Previews"));
            item.Record.PreviewPath = preview;
            item.RefreshFromRecord(false); image.Source = item.Preview;
        }
        catch (System.Exception) { }
    }
    /// <summary>
    /// Needs an owning Window. Video and audio go to the trim editor; images open in a modal window
    /// whose bitmap is disposed when it closes.
    /// </summary>
    private async Task Preview(Kling4Asset asset)
    {
        if (TopLevel.GetTopLevel(this) is not Window owner) return;
        if (asset.Kind != "image") { await Trim(asset); return; }
        var bitmap = new Bitmap(asset.Path);
        var window = new Window { Title = "Reference", Width = 900, Height = 700, Content = new Image { Source = bitmap, Stretch = Stretch.Uniform } };
        window.Closed += (_, _) => bitmap.Dispose(); await window.ShowDialog(owner);
    }
    /// <summary>
    /// Hands the asset to the view model's trim editor command. It returns once the command has
    /// been executed, without waiting for the editor.
    /// </summary>
    private async Task Trim(Kling4Asset asset)
    {
        var vm = _vm; if (vm is null) return;
        var item = vm.Kling4TrimItem(asset);
        vm.OpenTrimEditorCommand.Execute(item);
        await Task.CompletedTask;
    }
    private Control Element(Kling4Element element, int index)
    {
        var panel = new StackPanel { Spacing = 7 }; var header = new DockPanel(); header.Children.Add(Button($"@Element{index + 1}", () => _vm?.InsertReferenceTokenCommand.Execute($"@Element{index + 1}")));
        var remove = Button("×", () => _vm?.RemoveKling4("elements", index)); DockPanel.SetDock(remove, Dock.Right); header.Children.Add(remove);
        var categories = new ComboBox { ItemsSource = new[] { "character", "animal", "prop", "costume", "scene", "effect", "others" }, SelectedItem = element.Category, FontSize = 11 };
        // Not wrapped in _editing, so a category change rebuilds the panel, which can show or hide
        // the bind-voice button. A null selection falls back to "character".
        categories.SelectionChanged += (_, _) => EditElement(element.Id, e => e with { Category = categories.SelectedItem?.ToString() ?? "character" });
        if (!_vm!.IsFalKling4) panel.Children.Add(categories);
        var text = new TextBox { Text = element.Description, PlaceholderText = Ui("Description · optional", "Описание · необязательно"), FontSize = 11 };
        // _editing keeps the description box from being replaced after each keystroke.
        text.TextChanged += (_, _) => { _editing = true; EditElement(element.Id, e => e with { Description = text.Text ?? "" }); _editing = false; };
        if (!_vm.IsFalKling4) panel.Children.Add(text);
        // Removing the video clears Element.Video, and the next render shows the views group
        // again.
        if (element.Video is { } video) panel.Children.Add(Card(video, $"@Element{index + 1}", () => EditElement(element.Id, e => e with { Video = null })));
        else panel.Children.Add(Group(Ui("Views · 2–4 images", "Ракурсы · 2–4 фото"), "elementImage", "image", element.Images, "View", 4, null, element.Id));
        if (!_vm.IsKling4Edit || _vm.IsKling4Flash) panel.Children.Add(Button(Ui("Choose character video", "Видео персонажа"), () => Choose("elementVideo", "video", element.Id)));
        // Voice binding is offered only for the "character" category and only when IsFalKling4 is
        // off.
        if (!_vm.IsFalKling4 && element.Category == "character") panel.Children.Add(Button(Ui("Bind voice", "Привязать голос"), () => Choose("elementVoice", "audio", element.Id)));
        if (_vm.IsFalKling4 && !_vm.IsKling4Edit && !_vm.IsKling4Flash)
        {
            var voiceId = new TextBox { Text = element.VoiceId, PlaceholderText = "Voice ID · optional", FontSize = 11 };
            // Sets VoiceId under _editing, the same way the description box does.
            voiceId.TextChanged += (_, _) => { _editing = true; EditElement(element.Id, e => e with { VoiceId = voiceId.Text }); _editing = false; };
            panel.Children.Add(voiceId);
        }
        if (element.Voice is { } voice) panel.Children.Add(Card(voice, Ui("Bound voice", "Голос персонажа"), () => EditElement(element.Id, e => e with { Voice = null })));
        var expander = new Expander { Header = header, Content = panel, HorizontalContentAlignment = HorizontalAlignment.Stretch, FontSize = 11 }; return expander;
    }
    /// <summary>
    /// Rebuilds the Elements list and replaces only the element with a matching Id. If no Id
    /// matches, the list is saved unchanged.
    /// </summary>
    private void EditElement(string id, Func<Kling4Element, Kling4Element> action)
    {
        var full = _vm!.Kling4Inputs; _vm.SetKling4(full with { Elements = [.. full.Elements.Select(e => e.Id == id ? action(e) : e)] });
    }
    /// <summary>
    /// Opens the picker with patterns for the kind. Single-value slots turn multi-select off. Each
    /// file is imported one after another, and files with no local path are skipped.
    /// </summary>
    private async Task Choose(string slot, string kind, string? elementId)
    {
        var storage = TopLevel.GetTopLevel(this)?.StorageProvider; if (storage is null) return;
        var patterns = kind == "image" ? new[] { "*.png", "*.jpg", "*.jpeg", "*.webp", "*.heic" } : kind == "video" ? new[] { "*.mp4", "*.mov", "*.webm" } : new[] { "*.wav", "*.mp3", "*.m4a", "*.aac", "*.flac" };
        var files = await storage.OpenFilePickerAsync(new FilePickerOpenOptions { Title = Ui("Choose references", "Выбрать референсы"), AllowMultiple = slot is not "flashSource" and not "first" and not "last" and not "elementVideo" and not "elementVoice", FileTypeFilter = [new FilePickerFileType("Media") { Patterns = patterns }] });
        foreach (var file in files) { var path = file.TryGetLocalPath(); if (path is not null) await _vm!.ImportKling4Async(slot, path, elementId); }
    }
    private void Remove(string slot, int index, string? elementId = null) => _vm?.RemoveKling4(slot, index, elementId);
    /// <summary>
    /// Handlers are added on the tunnel route with handled events included, so a Button's own press
    /// handling does not hide the press from this code. A release cancels the pending drag.
    /// </summary>
    private void EnableDrag(Control control, string slot, int index, string? elementId, Kling4Asset asset)
    {
        Point origin = default;
        PointerPressedEventArgs? press = null;
        control.AddHandler(InputElement.PointerPressedEvent, (_, e) =>
        {
            if (e.GetCurrentPoint(control).Properties.IsLeftButtonPressed) { press = e; origin = e.GetPosition(control); }
        }, RoutingStrategies.Tunnel, true);
        control.AddHandler(InputElement.PointerReleasedEvent, (_, _) => press = null, RoutingStrategies.Tunnel, true);
        control.AddHandler(InputElement.PointerMovedEvent, async (_, e) =>
        {
            if (press is not { } start || !e.GetCurrentPoint(control).Properties.IsLeftButtonPressed) return;
            // A drag starts only after the pointer moves at least 8 pixels, since the squared
            // distance is compared with 64. For example, a move of (5,5) gives 50 and does not
            // start a drag; (6,6) gives 72 and does.
            var distance = e.GetPosition(control) - origin; if (distance.X * distance.X + distance.Y * distance.Y < 64) return;
            // press is cleared first, so later move events do not start a second drag.
            press = null; e.Handled = true;
            using var transfer = new DataTransfer();
            // A null elementId leaves the middle part empty, for example "images::2".
            transfer.Add(DataTransferItem.Create(OrderFormat, $"{slot}:{elementId}:{index}"));
            var storage = TopLevel.GetTopLevel(this)?.StorageProvider;
            // The file is attached as well, so drop targets that accept files can take the asset
            // too.
            if (storage is not null && await storage.TryGetFileFromPathAsync(asset.Path) is { } file) transfer.Add(DataTransferItem.CreateFile(file));
            await DragDrop.DoDragDropAsync(start, transfer, DragDropEffects.Move | DragDropEffects.Copy);
        }, RoutingStrategies.Tunnel, true);
    }
    /// <summary>
    /// A reorder drag is accepted only when Kling4InputArrangement.Move returns a non-null result
    /// for this source and target. A drag without the order format is always accepted as Copy.
    /// </summary>
    private void EnableDrop(Control control, string slot, string kind, int? index, string? elementId = null)
    {
        DragDrop.SetAllowDrop(control, true);
        control.AddHandler(DragDrop.DragOverEvent, (_, e) =>
        {
            var move = TryReorder(e, out var sourceSlot, out var sourceElement, out var sourceIndex);
            var allowed = !move || (_vm is not null && Kling4InputArrangement.Move(_vm.Kling4Inputs, sourceSlot, sourceIndex, slot, index, sourceElement, elementId) is not null);
            e.DragEffects = allowed ? move ? DragDropEffects.Move : DragDropEffects.Copy : DragDropEffects.None;
            // Toggles the hover style to match whether this target would accept the drag.
            control.Classes.Set("media-input-hover", allowed); e.Handled = true;
        }, RoutingStrategies.Direct | RoutingStrategies.Bubble, false);
        control.AddHandler(DragDrop.DragLeaveEvent, (_, _) => control.Classes.Remove("media-input-hover"), RoutingStrategies.Direct | RoutingStrategies.Bubble, false);
        control.AddHandler(DragDrop.DropEvent, async (_, e) =>
        {
            control.Classes.Remove("media-input-hover"); e.Handled = true;
            if (TryReorder(e, out var sourceSlot, out var sourceElement, out var sourceIndex))
            {
                // Stores the reveal target before the move so the re-render scrolls to it. A null
                // index, meaning a drop on the group itself, is stored as int.MaxValue.
                _reveal = (slot, index ?? int.MaxValue); _vm?.MoveKling4(sourceSlot, sourceIndex, slot, index, sourceElement, elementId); return;
            }
            // A drop without the order format imports every dropped file that has a local path,
            // awaiting each import in turn.
            var files = e.DataTransfer.TryGetFiles() ?? System.Array.Empty<IStorageItem>();
            foreach (var file in files)
            {
                var path = file.TryGetLocalPath();
                if (path is not null) await _vm!.ImportKling4Async(slot, path, elementId);
            }
        }, RoutingStrategies.Direct | RoutingStrategies.Bubble, false);
    }
    private void OnDataContextChanged(object? sender, EventArgs e) => Attach();
    private void OnDetachedFromVisualTree(object? sender, VisualTreeAttachmentEventArgs e)
    {
        if (_vm is not null) _vm.PropertyChanged -= Changed;
    }
    /// <summary>
    /// Parses the order payload. It needs exactly three ':'-separated parts and an integer last
    /// part, for example "elementImage:abc:1" → slot elementImage, element "abc", index 1. An empty
    /// middle part gives a null element. On failure the outputs stay "", null and -1.
    /// </summary>
    internal static bool TryReorder(DragEventArgs e, out string sourceSlot, out string? sourceElement, out int sourceIndex)
    {
        sourceSlot = ""; sourceElement = null; sourceIndex = -1;
        if (e.DataTransfer.TryGetValue(OrderFormat) is not { } value) return false;
        var parts = value.Split(':');
        if (parts.Length != 3 || !int.TryParse(parts[2], out sourceIndex)) return false;
        sourceSlot = parts[0]; sourceElement = parts[1].Length == 0 ? null : parts[1]; return true;
    }
}
