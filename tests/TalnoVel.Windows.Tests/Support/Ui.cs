using System.Windows.Input;
using Avalonia;
using Avalonia.Automation.Peers;
using Avalonia.Automation.Provider;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Platform.Storage;
using Avalonia.VisualTree;
using TalnoVel.Windows.Controls;
using TalnoVel.Windows.Models;

namespace TalnoVel.Windows.Tests.Support;

/// <summary>
/// Finds the window's controls as a user sees them (laid out and visible) and works them, so a
/// lost or unbound control fails the test.
/// </summary>
internal static class Ui
{
    /// <summary>The visible controls of a kind, after the window has been laid out.</summary>
    public static IEnumerable<T> Visible<T>(Visual root) where T : Control
    {
        (TopLevel.GetTopLevel(root) as Layoutable ?? (Layoutable)root).UpdateLayout();
        return root.GetVisualDescendants().OfType<T>().Where(control => control.IsEffectivelyVisible);
    }

    /// <summary>Lays the window out and renders a frame, so pointer input finds what is drawn.</summary>
    public static void Render(Window window)
    {
        window.UpdateLayout();
        for (var frame = 0; frame < 3; frame++)
        {
            Avalonia.Headless.AvaloniaHeadlessPlatform.ForceRenderTimerTick();
            Avalonia.Threading.Dispatcher.UIThread.RunJobs();
        }
    }

    /// <summary>The visible button bound to the command (and parameter, where one is given).</summary>
    public static Button Button(Visual root, ICommand command, object? parameter = null) =>
        Visible<Button>(root).FirstOrDefault(button => ReferenceEquals(button.Command, command) && (parameter is null || Equals(button.CommandParameter, parameter)))
        ?? throw new Xunit.Sdk.XunitException($"No visible button for the command{(parameter is null ? "" : " with " + parameter)}.");

    /// <summary>The visible choice box listing these options.</summary>
    public static ComboBox Choice(Visual root, object options) =>
        Visible<ComboBox>(root).FirstOrDefault(combo => ReferenceEquals(combo.ItemsSource, options))
        ?? throw new Xunit.Sdk.XunitException("No visible choice box for the options.");

    /// <summary>Clicks as a user does: the button must be visible and enabled.</summary>
    public static void Click(Button button)
    {
        Assert.True(button.IsEffectivelyVisible && button.IsEffectivelyEnabled, $"'{button.Content}' can't be clicked.");
        var peer = ControlAutomationPeer.CreatePeerForElement(button);
        if (peer is IToggleProvider toggle) toggle.Toggle();
        else ((IInvokeProvider)peer).Invoke();
    }

    public static void Click(Visual root, ICommand command, object? parameter = null) => Click(Button(root, command, parameter));

    /// <summary>Picks an entry of a visible choice box.</summary>
    public static void Choose(Visual root, object options, object value)
    {
        var combo = Choice(root, options);
        Assert.True(combo.IsEffectivelyEnabled);
        combo.SelectedItem = value;
    }

    /// <summary>The visible text block showing exactly this text.</summary>
    public static TextBlock? TextShowing(Visual root, string text) =>
        Visible<TextBlock>(root).FirstOrDefault(block => block.Text == text);

    /// <summary>The visible drop target of an input slot.</summary>
    public static Control Slot(Visual root, MediaInputTarget target) =>
        Visible<Control>(root).FirstOrDefault(control => control.IsSet(MediaInputDrop.TargetProperty) && MediaInputDrop.GetTarget(control) == target
            && control is not RecentReferenceButton && MediaInputDrop.GetReferenceId(control) is null)
        ?? throw new Xunit.Sdk.XunitException($"No visible {target} slot.");

    private static async Task<DataTransfer> FilesAsync(Visual root, string[] paths)
    {
        var data = new DataTransfer();
        var storage = TopLevel.GetTopLevel(root)!.StorageProvider;
        foreach (var path in paths)
            data.Add(DataTransferItem.CreateFile(await storage.TryGetFileFromPathAsync(path) ?? throw new Xunit.Sdk.XunitException("No storage item for " + path)));
        return data;
    }

    /// <summary>What the slot offers while files are dragged over it (None: it refuses them).</summary>
    public static async Task<DragDropEffects> DragOverAsync(Visual root, MediaInputTarget target, params string[] paths)
    {
        var slot = Slot(root, target);
        var args = new DragEventArgs(DragDrop.DragOverEvent, await FilesAsync(root, paths), slot, default, KeyModifiers.None);
        slot.RaiseEvent(args);
        return args.DragEffects;
    }

    /// <summary>Drops files from the file manager on the slot the window shows, and waits for the import.</summary>
    public static async Task DropAsync(Visual root, MediaInputTarget target, params string[] paths)
    {
        var slot = Slot(root, target);
        var data = await FilesAsync(root, paths);
        var model = (TalnoVel.Windows.ViewModels.MainWindowViewModel)((Control)root).DataContext!;
        var before = Inputs(model);
        model.ActivityText = "";
        slot.RaiseEvent(new DragEventArgs(DragDrop.DropEvent, data, slot, default, KeyModifiers.None));
        // The drop imports in the background: it is done when an input changed or a refusal was reported.
        Assert.True(await AppRuntime.Until(() => Inputs(model) != before || model.ActivityText.Length > 0), $"{target}: nothing happened ({slot.GetType().Name}, accepted: {paths.All(path => model.CanAcceptMediaInput(target, path))})");
    }

    /// <summary>Drags a reference of a list the window shows onto another of the same list, as the pointer does.</summary>
    public static void Reorder(Visual root, MediaInputTarget target, string moved, string onto)
    {
        var model = (TalnoVel.Windows.ViewModels.MainWindowViewModel)((Control)root).DataContext!;
        var card = Visible<Control>(root).First(control => MediaInputDrop.GetTarget(control) == target && MediaInputDrop.GetReferenceId(control) == onto);
        var drop = typeof(MediaInputDrop);
        var flags = System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static;
        var format = drop.GetField("ReferenceFormat", flags)!.GetValue(null)!;
        var identity = Activator.CreateInstance(drop.GetNestedType("ReferenceIdentity", System.Reflection.BindingFlags.NonPublic)!,
            model.ReferenceDragScope, TalnoVel.Windows.ViewModels.MainWindowViewModel.ReferenceGroup(target), moved)!;
        var create = typeof(DataTransferItem).GetMethods().Single(method => method.Name == "Create" && method.IsGenericMethod && method.GetParameters().Length == 2 && method.GetParameters()[1].ParameterType.IsGenericParameter);
        var data = new DataTransfer();
        data.Add((DataTransferItem)create.MakeGenericMethod(identity.GetType()).Invoke(null, [format, identity])!);
        card.RaiseEvent(new DragEventArgs(DragDrop.DropEvent, data, card, default, KeyModifiers.None));
    }

    private static string Inputs(TalnoVel.Windows.ViewModels.MainWindowViewModel model) => string.Join("|",
        new[] { model.ReferenceImages, model.VideoReferenceImages, model.VideoElements, model.VideoReferenceVideos, model.VideoReferenceAudios, model.SunoImageReferences, model.SunoVideoReferences, model.SunoAudioReferences }
            .Select(items => string.Join(",", items.Select(item => item.Id)))
            .Concat(new[] { model.VideoStartFrameItem, model.VideoEndFrameItem, model.SourceVideoItem, model.SourceAudioItem, model.SpeechSourceItem }.Select(item => item?.Id ?? "")));
}
