/*
 * Turns any control into a media drag source, a media drop target, or both, using the attached
 * properties declared here. Setting Target, VideoId, GalleryPath or ReferenceId wires one
 * InputState to the control. That state starts drags from pointer movement and decides drag-over
 * effects and drops by asking the MainWindowViewModel found above the control. A drag carries one
 * of three payloads: a reference identity, a video id, or a local file. A drop can reorder
 * references, move a video input between stacks, import files, or import a bitmap. When a QA
 * fixture flag is set, drag starts and drops append a JSON snapshot of the model's media slots.
 */
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.VisualTree;
using TalnoVel.Windows.Models;
using TalnoVel.Windows.Services;
using TalnoVel.Windows.ViewModels;

namespace TalnoVel.Windows.Controls;

public sealed class MediaInputDrop : AvaloniaObject
{
    // Automatic is the property's default, so setting it raises no change; the control is wired up
    // as the value is set instead, or an Automatic drop area would take no drops.
    public static readonly AttachedProperty<MediaInputTarget> TargetProperty =
        AvaloniaProperty.RegisterAttached<MediaInputDrop, Control, MediaInputTarget>("Target",
            coerce: (target, value) => { if (target is Control control) Attach(control); return value; });
    // Places an existing video output into a VID slot, including its remix.
    public static readonly AttachedProperty<string> VideoIdProperty =
        AvaloniaProperty.RegisterAttached<MediaInputDrop, Control, string>("VideoId");
    /// <summary>
    /// A Button marked with this still lets a press start a drag, unlike other buttons inside the
    /// control. Changes to this property alone do not wire up the control.
    /// </summary>
    public static readonly AttachedProperty<bool> IsVideoDragHandleProperty =
        AvaloniaProperty.RegisterAttached<MediaInputDrop, Control, bool>("IsVideoDragHandle");
    // Source of a local files-tab drag. Kept separate from VideoIdProperty so
    // a source thumbnail's media-sized drag surface does not also become a
    // video-output drag source.
    public static readonly AttachedProperty<string> GalleryPathProperty =
        AvaloniaProperty.RegisterAttached<MediaInputDrop, Control, string>("GalleryPath");
    // A reference dragged within its own reorderable stack (R1/R2/…), so the
    // stack can be re-ordered without importing its file a second time.
    public static readonly AttachedProperty<string> ReferenceIdProperty =
        AvaloniaProperty.RegisterAttached<MediaInputDrop, Control, string>("ReferenceId");
    /// <summary>
    /// This payload is a video output id; it is only ever added by Moved and read by AcceptedEffect
    /// and Drop.
    /// </summary>
    private static readonly DataFormat<string> VideoIdentity =
        DataFormat.CreateInProcessFormat<string>("pro.talnovel.video-input");
    private static readonly DataFormat<ReferenceIdentity> ReferenceFormat =
        DataFormat.CreateInProcessFormat<ReferenceIdentity>("pro.talnovel.reference-order");
    /// <summary>
    /// Keys state by control without keeping the control alive. It also tells Attach whether a
    /// control is already wired.
    /// </summary>
    private static readonly ConditionalWeakTable<Control, InputState> States = new();

    /// <summary>
    /// Compared by value, so the Scope and Group checks in AcceptedEffect are plain equality tests.
    /// Id is the source control's ReferenceId.
    /// </summary>
    private sealed record ReferenceIdentity(
        // np. "style" — scope rozróżnia stacki Vidu styl/zdjęcie/audio, a nie
        // ich Group (Style/Image/Audio).
        string Scope,
        // Stack the reference belongs to (R.. reorder it within, V1/T1/S1 move
        // it across the VEO/Sora and VID slots): a move must carry its origin
        // with it, or it would travel as a plain file and arrive as a new R. A
        // V*/T*/S* reference never turns into an R, so one stack is ordered by
        // one key only.
        MediaInputTarget Group,
        string Id);

    /// <summary>
    /// Attach may run several times per control, from coerce and from these handlers. Only the
    /// first call takes effect.
    /// </summary>
    static MediaInputDrop()
    {
        TargetProperty.Changed.AddClassHandler<Control>((control, _) => Attach(control));
        VideoIdProperty.Changed.AddClassHandler<Control>((control, _) => Attach(control));
        GalleryPathProperty.Changed.AddClassHandler<Control>((control, _) => Attach(control));
        ReferenceIdProperty.Changed.AddClassHandler<Control>((control, _) => Attach(control));
    }

    public static MediaInputTarget GetTarget(Control control) =>
        control.GetValue(TargetProperty);

    public static void SetTarget(Control control, MediaInputTarget value) =>
        control.SetValue(TargetProperty, value);

    public static string GetVideoId(Control control) =>
        control.GetValue(VideoIdProperty);

    public static void SetVideoId(Control control, string value) =>
        control.SetValue(VideoIdProperty, value);

    public static bool GetIsVideoDragHandle(Control control) =>
        control.GetValue(IsVideoDragHandleProperty);

    public static void SetIsVideoDragHandle(Control control, bool value) =>
        control.SetValue(IsVideoDragHandleProperty, value);

    public static string GetGalleryPath(Control control) =>
        control.GetValue(GalleryPathProperty);

    public static void SetGalleryPath(Control control, string value) =>
        control.SetValue(GalleryPathProperty, value);

    public static string GetReferenceId(Control control) =>
        control.GetValue(ReferenceIdProperty);

    public static void SetReferenceId(Control control, string value) =>
        control.SetValue(ReferenceIdProperty, value);

    /// <summary>
    /// Drag events are taken on Direct and Bubble, so a drop landing on any child still reaches
    /// this control. Pointer events are taken on Tunnel, so the press is seen before a child such
    /// as a Button can mark it handled.
    /// </summary>
    private static void Attach(Control control)
    {
        // Without this guard, a second set of handlers would register, and each drop would import
        // twice.
        if (States.TryGetValue(control, out _))
            return;
        var state = new InputState(control);
        States.Add(control, state);
        DragDrop.SetAllowDrop(control, true);
        control.AddHandler(DragDrop.DragEnterEvent, state.DragOver,
            RoutingStrategies.Direct | RoutingStrategies.Bubble);
        control.AddHandler(DragDrop.DragOverEvent, state.DragOver,
            RoutingStrategies.Direct | RoutingStrategies.Bubble);
        control.AddHandler(DragDrop.DragLeaveEvent, state.DragLeave,
            RoutingStrategies.Direct | RoutingStrategies.Bubble);
        control.AddHandler(DragDrop.DropEvent, state.Drop,
            RoutingStrategies.Direct | RoutingStrategies.Bubble);
        control.AddHandler(InputElement.PointerPressedEvent, state.Pressed, RoutingStrategies.Tunnel);
        control.AddHandler(InputElement.PointerMovedEvent, state.Moved, RoutingStrategies.Tunnel);
        control.AddHandler(InputElement.PointerReleasedEvent, state.Released, RoutingStrategies.Tunnel);
        control.AddHandler(InputElement.GotFocusEvent, state.Focused,
            RoutingStrategies.Direct | RoutingStrategies.Bubble);
    }

    /// <summary>
    /// Does nothing unless the process was started with --offline-ui-fixture and
    /// TALNOVEL_DATA_DIRECTORY is non-blank. The null check on model covers the drag-start call,
    /// which passes Model! even when no view model was found.
    /// </summary>
    private static void RecordOfflineTransfer(
        MainWindowViewModel model,
        string phase,
        MediaInputTarget target,
        string? input = null)
    {
        if (model is null || !Environment.GetCommandLineArgs().Contains("--offline-ui-fixture"))
            return;
        var directory = Environment.GetEnvironmentVariable("TALNOVEL_DATA_DIRECTORY");
        if (string.IsNullOrWhiteSpace(directory))
            return;
        try
        {
            // Writes one JSON object per call, which is one line of the .jsonl file. It records
            // the phase, the target name, the optional input and a snapshot of every source and
            // reference slot.
            var line = JsonSerializer.Serialize(new
            {
                phase,
                target = target.ToString(),
                input,
                recordedAt = DateTimeOffset.UtcNow,
                sourceVideo = Transfer(model.SourceVideoItem),
                referenceVideos = model.VideoReferenceVideos.Select(Transfer).ToArray(),
                referenceImages = model.VideoReferenceImages.Select(Transfer).ToArray(),
                referenceAudios = model.VideoReferenceAudios.Select(Transfer).ToArray(),
                styleReferences = model.ReferenceImages.Select(Transfer).ToArray(),
                sourceAudio = Transfer(model.SourceAudioItem),
                startFrame = Transfer(model.VideoStartFrameItem),
                endFrame = Transfer(model.VideoEndFrameItem)
            });
            File.AppendAllText(
                Path.Combine(directory, "qa-reference-transfer.jsonl"),
                line + Environment.NewLine);
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }

        // An empty slot is recorded as null. A filled slot is recorded as its item id, local path
        // and source selection.
        static object? Transfer(GalleryItemViewModel? item) =>
            item is null
                ? null
                : new
                {
                    editorItemId = item.Id,
                    path = item.Record.LocalPath,
                    sourceSelection = item.Record.SourceSelection
                };
    }

    /// <summary>
    /// Holds the state of one control between pointer events. _press is the pending press that arms
    /// a drag, and _origin is where that press happened. _dragging blocks a second drag from
    /// starting while DoDragDropAsync is still awaited.
    /// </summary>
    private sealed class InputState
    {
        private readonly Control _control;
        private PointerPressedEventArgs? _press;
        private Point _origin;
        private bool _dragging;

        public InputState(Control control) => _control = control;
        /// <summary>
        /// Re-evaluated on each access. It takes the nearest MainWindowViewModel DataContext,
        /// starting from the control itself and walking up, then falls back to the top-level
        /// DataContext. It yields null when the control is detached.
        /// </summary>
        private MainWindowViewModel? Model =>
            _control.GetVisualAncestors().Prepend(_control).OfType<Control>()
                .Select(candidate => candidate.DataContext).OfType<MainWindowViewModel>().FirstOrDefault()
            ?? TopLevel.GetTopLevel(_control)?.DataContext as MainWindowViewModel;
        private MediaInputTarget Target => GetTarget(_control);
        /// <summary>
        /// Walks from the pressed element up to, but not including, this control. A hit on a text
        /// box, slider, combo box or ordinary button means the press belongs to that child and must
        /// not start a drag.
        /// </summary>
        private bool IsInteractiveChild(object? source)
        {
            if (source is not Visual visual)
                return false;
            return visual.GetVisualAncestors().Prepend(visual)
                .TakeWhile(node => !ReferenceEquals(node, _control))
                .Any(node => node is TextBox or Slider or ComboBox
                    || node is Button button && !GetIsVideoDragHandle(button));
        }
        /// <summary>
        /// A files-tab tile is a source only: it neither activates a target nor accepts drops.
        /// </summary>
        private bool IsGalleryDrag =>
            !string.IsNullOrEmpty(MediaInputDrop.GetGalleryPath(_control));
        public void Focused(object? sender, RoutedEventArgs args)
        {
            if (!IsGalleryDrag)
                Model?.ActivateMediaInputTarget(Target);
        }
        /// <summary>
        /// Any press activates the slot. Only a left press outside interactive children, on a
        /// control that has something to drag, arms a drag.
        /// </summary>
        public void Pressed(object? sender, PointerPressedEventArgs args)
        {
            if (!IsGalleryDrag)
                Model?.ActivateMediaInputTarget(Target);
            if (!args.GetCurrentPoint(_control).Properties.IsLeftButtonPressed
                || IsInteractiveChild(args.Source))
                return;
            if (string.IsNullOrEmpty(MediaInputDrop.GetGalleryPath(_control))
                && string.IsNullOrEmpty(MediaInputDrop.GetVideoId(_control))
                && string.IsNullOrEmpty(MediaInputDrop.GetReferenceId(_control)))
                return;
            _press = args;
            _origin = args.GetPosition(_control);
        }
        /// <summary>
        /// Clearing the press means a later move with the button up cannot start a drag.
        /// </summary>
        public void Released(object? sender, PointerReleasedEventArgs args) => _press = null;
        /// <summary>
        /// async void because it is an event handler. Exceptions not listed in the filter below are
        /// not caught here.
        /// </summary>
        public async void Moved(object? sender, PointerEventArgs args)
        {
            if (!_dragging && _press is { } press
                && args.GetCurrentPoint(_control).Properties.IsLeftButtonPressed)
            {
                var delta = args.GetPosition(_control) - _origin;
                var videoId = MediaInputDrop.GetVideoId(_control);
                var referenceId = MediaInputDrop.GetReferenceId(_control);
                var path = MediaInputDrop.GetGalleryPath(_control);
                // The threshold is a squared distance of 64, which is 8 pixels. For example, a
                // move of (6, 6) gives 36 + 36 = 72 and starts a drag, while (5, 5) gives 50 and
                // does not.
                if (delta.X * delta.X + delta.Y * delta.Y >= 64
                    && (!string.IsNullOrWhiteSpace(path)
                        || !string.IsNullOrWhiteSpace(videoId)
                        || !string.IsNullOrWhiteSpace(referenceId)))
                {
                    // Both fields are updated before the first await, so pointer moves arriving
                    // during the drag skip this block.
                    _press = null;
                    _dragging = true;
                    try
                    {
                        _control.Focus();
                        // Releases any pointer capture taken by the press before the drag-and-drop
                        // operation begins.
                        press.Pointer.Capture(null);
                        args.Handled = true;
                        RecordOfflineTransfer(Model!, "drag-start", Target, path ?? videoId);
                        using var data = new DataTransfer();
                        // Only one payload is sent, chosen in this priority: reference id first,
                        // then gallery path, then video id.
                        if (!string.IsNullOrEmpty(referenceId) && Model is not null)
                        {
                            // Własny format przy każdej wędrówce — w obrębie
                            // stacka przeuporządkowuje referencje, na R1/R2/ZDJ
                            // przenosi je, a ze stacka wynosi je w puste miejsce
                            // (jak VID→Gotowe).
                            data.Add(DataTransferItem.Create(ReferenceFormat,
                                new ReferenceIdentity(
                                    Model.ReferenceDragScope,
                                    MainWindowViewModel.ReferenceGroup(Target),
                                    referenceId)));
                            await DragDrop.DoDragDropAsync(press, data, DragDropEffects.Move);
                        }
                        else if (!string.IsNullOrWhiteSpace(path))
                        {
                            // Jedyne wyjątki — DragEffects.Copy w handlerach obok.
                            if (!File.Exists(path))
                                return;
                            var storage = TopLevel.GetTopLevel(_control)?.StorageProvider;
                            if (storage is null)
                                return;
                            var file = await storage.TryGetFileFromPathAsync(path);
                            if (file is null)
                                return;
                            data.Add(DataTransferItem.CreateFile(file));
                            // The file is offered as Copy because the gallery keeps its own copy.
                            await DragDrop.DoDragDropAsync(press, data, DragDropEffects.Copy);
                        }
                        else if (!string.IsNullOrEmpty(videoId))
                        {
                            data.Add(DataTransferItem.Create(VideoIdentity, videoId));
                            await DragDrop.DoDragDropAsync(press, data, DragDropEffects.Move);
                        }
                    }
                    catch (OperationCanceledException) { }
                    catch (Exception exception)
                        when (exception is IOException or UnauthorizedAccessException
                              or InvalidOperationException or NotSupportedException
                              or COMException or ArgumentException)
                    {
                        Model?.ReportActivity("Could not drag video input: " + exception.Message);
                    }
                    finally
                    {
                        // Runs on every path, including the early returns, so the next press can
                        // drag again and no hover highlight stays behind.
                        _dragging = false;
                        _control.Classes.Remove("media-input-hover");
                    }
                }
            }
        }
        /// <summary>
        /// Dropped items without a local path are skipped. A drop with no files yields an empty
        /// sequence.
        /// </summary>
        private static IEnumerable<string> FilePaths(DragEventArgs args) =>
            args.DataTransfer.TryGetFiles()?.Select(file => file.TryGetLocalPath()).OfType<string>()
            ?? [];
        /// <summary>
        /// true means the VEO/Sora reference stack, where video moves into the source side, and
        /// false means the VID stack. Any other target returns null, meaning it takes no video
        /// moves.
        /// </summary>
        private bool? MovesToSource => Target switch
        {
            MediaInputTarget.ReferenceVideoVeo => true,
            MediaInputTarget.ReferenceVideoVid => false,
            _ => null
        };
        /// <summary>
        /// These are the failures the drop path treats as expected, so they are reported or
        /// rejected instead of thrown.
        /// </summary>
        private static bool IsMediaInputFailure(Exception exception) =>
            exception is IOException or UnauthorizedAccessException
                or InvalidOperationException or ArgumentException
                or COMException;
        /// <summary>
        /// Reading drag data can throw while the data is being offered. Such a throw becomes a
        /// rejected drop rather than an exception out of DragOver or Drop.
        /// </summary>
        private DragDropEffects Effect(DragEventArgs args)
        {
            try
            {
                return AcceptedEffect(args);
            }
            // Nie blokuje dostępu do danych (blokada to IOException /
            // UnauthorizedAccessException) — odrzuć upuszczenie.
            catch (OperationCanceledException) { return DragDropEffects.None; }
            catch (Exception exception)
                when (IsMediaInputFailure(exception))
            { return DragDropEffects.None; }
        }

        /// <summary>
        /// Checks payloads in a fixed order: reference identity, then video id, then files, then
        /// bitmap. The first payload present decides the result, even if it is rejected.
        /// </summary>
        private DragDropEffects AcceptedEffect(DragEventArgs args)
        {
            // Local file-tab items are drag sources only; they never accept
            // a drop.
            if (IsGalleryDrag
                || Model is not { } model)
                return DragDropEffects.None;
            // Reorder within the same stack (only its own stack accepts it).
            if (args.DataTransfer.TryGetValue(ReferenceFormat) is { } identity)
            {
                // A reference from another scope is refused outright, even if its group matches.
                if (identity.Scope != model.ReferenceDragScope)
                    return DragDropEffects.None;
                // The anchor is this control's own ReferenceId. It is null when the drop lands on
                // the slot rather than on a specific card.
                if (identity.Group == MainWindowViewModel.ReferenceGroup(Target))
                    return model.CanReorderReference(Target, identity.Id,
                               MediaInputDrop.GetReferenceId(_control))
                        ? DragDropEffects.Move : DragDropEffects.None;
                // VID reference moved onto the VEO/Sora stack.
                return identity.Group == MediaInputTarget.ReferenceVideoVid
                       && MovesToSource is true
                       && model.CanMoveVideoInput(identity.Id, toSource: true)
                    ? DragDropEffects.Move : DragDropEffects.None;
            }
            // Only the two reference-video stacks accept a video id, and only if the model agrees
            // to the move.
            if (args.DataTransfer.TryGetValue(VideoIdentity) is { } id)
            {
                // Video output (or VID reference) into a reference stack.
                if (MovesToSource is not bool toSource
                    || !model.CanMoveVideoInput(id, toSource))
                    return DragDropEffects.None;
                return DragDropEffects.Move;
            }
            // One acceptable path is enough. For example, if one of three dropped files fits, the
            // drop shows Copy, and ImportMediaFilesAsync is then given all three.
            if (FilePaths(args).Any(path => model.CanAcceptMediaInput(Target, path)))
                return DragDropEffects.Copy;
            // A raw bitmap is judged as if it were a file named clipboard.png.
            return args.DataTransfer.Contains(DataFormat.Bitmap)
                && model.CanAcceptMediaInput(Target, "clipboard.png")
                    ? DragDropEffects.Copy
                    : DragDropEffects.None;
        }
        /// <summary>
        /// Serves both DragEnter and DragOver. The hover class mirrors whether the drop would be
        /// accepted. Marking the event handled keeps an enclosing drop area from handling it too.
        /// </summary>
        public void DragOver(object? sender, DragEventArgs args)
        {
            args.DragEffects = Effect(args);
            _control.Classes.Set("media-input-hover", args.DragEffects != DragDropEffects.None);
            args.Handled = true;
        }
        public void DragLeave(object? sender, DragEventArgs args) =>
            _control.Classes.Remove("media-input-hover");
        /// <summary>
        /// Recomputes the effect, so only a payload that DragOver would accept is acted on. The
        /// branches below follow the same payload order as AcceptedEffect.
        /// </summary>
        public async void Drop(object? sender, DragEventArgs args)
        {
            args.Handled = true;
            _control.Classes.Remove("media-input-hover");
            if (Effect(args) == DragDropEffects.None || Model is not { } model)
                return;
            model.ActivateMediaInputTarget(Target);
            RecordOfflineTransfer(model, "drop-before", Target);
            try
            {
                // On the VEO/Sora stack an accepted reference can only be a cross-stack move.
                // Everywhere else it is a reorder within its own stack.
                if (args.DataTransfer.TryGetValue(ReferenceFormat) is { } order)
                {
                    var moved = MovesToSource is true
                        ? model.MoveVideoInput(order.Id, toSource: true)
                        : model.ReorderReference(Target, order.Id,
                            MediaInputDrop.GetReferenceId(_control));
                    RecordOfflineTransfer(model,
                        moved ? "reorder-completed" : "reorder-rejected", Target, order.Id);
                    return;
                }
                if (args.DataTransfer.TryGetValue(VideoIdentity) is { } videoId
                    && MovesToSource is bool sourceMove)
                {
                    var moved = model.MoveVideoInput(videoId, sourceMove);
                    // Only moves into the VID stack are reordered afterwards. A move to the source
                    // side leaves the order as the model set it.
                    if (moved && !sourceMove)
                    {
                        // Slot drops append, but a drag released on a
                        // specific R card must land before that card.
                        if (MediaInputDrop.GetReferenceId(_control) is { } slotId)
                            model.ReorderReference(Target, videoId, slotId);
                    }
                    RecordOfflineTransfer(model,
                        moved ? "move-completed" : "move-rejected", Target, videoId);
                    return;
                }
                // The log records only the first path. Success means at least one file was
                // imported.
                var paths = FilePaths(args).ToArray();
                if (paths.Length > 0)
                {
                    var imported = await model.ImportMediaFilesAsync(Target, paths);
                    RecordOfflineTransfer(model,
                        imported > 0 ? "copy-completed" : "copy-rejected", Target, paths[0]);
                    return;
                }
                // The bitmap is written to a memory stream and rewound to position 0 so the import
                // reads it from the start. Both are disposed once the import finishes.
                var bitmap = args.DataTransfer.TryGetBitmap();
                if (bitmap is null)
                    return;
                using (bitmap)
                using (var stream = new MemoryStream())
                {
                    bitmap.Save(stream);
                    stream.Position = 0;
                    await model.ImportMediaImageStreamAsync(
                        Target, stream, "Dropped image");
                }
            }
            catch (OperationCanceledException) { }
            catch (Exception exception)
                when (IsMediaInputFailure(exception))
            {
                // Import failures go to the activity log instead of escaping the async void
                // handler.
                model.ReportActivity("Could not import media: " + exception.Message);
            }
        }
    }
}
