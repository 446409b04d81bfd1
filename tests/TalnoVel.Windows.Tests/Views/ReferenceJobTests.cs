/*
 * Exercises how reference media enters the view model and how it is kept. The tests cover recent
 * files and favourites across a restart, reordering that rewrites prompt tokens, padding a short
 * source video, and routing dropped or pasted files to the slot the selected model offers. Some
 * tests use only the view model from ViewModelWorkspace.Build; others open the window and go
 * through drag, drop and the clipboard. Media comes from inline bytes or the MediaFiles helpers
 * and is written under the workspace paths, so each test has its own folder. A restart is a second
 * workspace sharing the first one's Paths and Secrets.
 */
using TalnoVel.Windows.Models;
using TalnoVel.Windows.Services;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input.Platform;
using Avalonia.Platform.Storage;
using TalnoVel.Windows.Tests.Support;
using TalnoVel.Windows.ViewModels;

namespace TalnoVel.Windows.Tests.Views;

/// <summary>Reference media: recent files and favourites, arranging inputs, the kind a slot takes, padding short ones.</summary>
[Collection("stand-in")]
public class ReferenceJobTests(StandInFixture standIn)
{
    [Fact]
    public Task RecentFilesAreOfferedAndFavouritesSurviveARestart() => HeadlessApp.Run(async () =>
    {
        using var workspace = new ViewModelWorkspace(standIn.Http());
        var model = workspace.Build();
        await model.InitializeAsync();
        Directory.CreateDirectory(workspace.Paths.ReferenceDirectory);
        var dropped = Path.Combine(workspace.Paths.ReferenceDirectory, "reference-street.png");
        // The file is written straight into the reference directory, not imported, and must still
        // be offered as recent.
        File.WriteAllBytes(dropped, Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR4nGP4z8DwHwAFAAH/iZk9HQAAAABJRU5ErkJggg=="));

        var recent = await model.LoadRecentReferenceItemsAsync(MediaInputTarget.Image);
        var item = Assert.Single(recent, candidate => candidate.Record.LocalPath == dropped);
        // The toggle reports true, and the item then reads as a favourite.
        Assert.True(await model.ToggleReferenceFavoriteAsync(item));
        Assert.True(model.IsReferenceFavorite(item));
        model.Shutdown();

        using var again = new ViewModelWorkspace(standIn.Http(), workspace.Paths, workspace.Secrets);
        var restored = again.Build();
        // The restored model loads the recent list before asking for favourites, and is never
        // given InitializeAsync.
        await restored.LoadRecentReferenceItemsAsync(MediaInputTarget.Image);
        var favourite = Assert.Single(restored.FavoriteReferenceItems(MediaInputTarget.Image));
        Assert.True(File.Exists(favourite.Record.LocalPath));
        // The favourite's file still exists, and importing it yields exactly one reference image.
        Assert.Equal(1, await restored.ImportMediaFilesAsync(MediaInputTarget.Image, [favourite.Record.LocalPath!]));
        Assert.Single(restored.ReferenceImages);
        restored.Shutdown();
    });

    [Fact]
    public Task ReorderingReferencesRenumbersTheirPromptTokens() => HeadlessApp.Run(async () =>
    {
        using var workspace = new ViewModelWorkspace(standIn.Http());
        var model = workspace.Build();
        await model.InitializeAsync();
        model.SelectedProvider = "KIE.ai";
        // Picks a provider and an image model that accept more than one reference image, so two
        // images can be held and numbered.
        model.SelectedModel = model.ModelOptions.First(option => ImageModelCatalog.FindByDisplayName(option) is { } image
            && ProviderModelCatalog.ImageReferenceLimit(AIProvider.Kie, image.Id) > 1);
        var red = Path.Combine(workspace.Paths.DataDirectory, "red.png");
        var blue = Path.Combine(workspace.Paths.DataDirectory, "blue.png");
        File.WriteAllBytes(red, Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR4nGP4z8DwHwAFAAH/iZk9HQAAAABJRU5ErkJggg=="));
        File.WriteAllBytes(blue, Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAIAAACQd1PeAAAADElEQVR4nGNgYPgPAAEDAQAIicLsAAAAAElFTkSuQmCC"));
        Assert.Equal(0, await model.ImportMediaFilesAsync(MediaInputTarget.Image, [MediaFiles.Tone(workspace.Paths.DataDirectory, 1)]));
        // The MediaFiles.Tone file is refused by the image input: nothing is taken and the
        // activity text says why.
        Assert.Equal("This input cannot accept the supplied media.", model.ActivityText);
        Assert.Equal(2, await model.ImportMediaFilesAsync(MediaInputTarget.Image, [red, blue]));
        // The tokens are taken from the model rather than written out, so the test does not depend
        // on their spelling.
        var (first, second) = (model.MultiReferencePromptToken("Image", 1), model.MultiReferencePromptToken("Image", 2));
        model.Prompt = $"The cat from {first} on the sofa from {second}";
        var (redId, blueId) = (model.ReferenceImages[0].Id, model.ReferenceImages[1].Id);

        Assert.True(model.ReorderReference(MediaInputTarget.Image, blueId, redId));
        Assert.Equal([blueId, redId], model.ReferenceImages.Select(item => item.Id));
        // Moving blue before red swaps the list, and the tokens in the prompt swap with it so each
        // still names the same picture.
        Assert.Equal($"The cat from {second} on the sofa from {first}", model.Prompt);
        // An unknown id makes ReorderReference return false.
        Assert.False(model.ReorderReference(MediaInputTarget.Image, "missing", redId));
    });

    [Fact]
    public Task ShortSourceVideoIsPaddedToTheModelsMinimumAndTheOriginalKept() => HeadlessApp.Run(async () =>
    {
        using var workspace = new ViewModelWorkspace(standIn.Http());
        var window = await workspace.OpenWindowAsync();
        var model = (MainWindowViewModel)window.DataContext!;
        Ui.Click(window, model.SelectVideoCommand);
        // This extend model needs a longer source than the clip MediaFiles.Video makes with
        // argument 1, so the prepare button is offered.
        Ui.Choose(window, model.ModelOptions, VideoModelCatalog.Get(VideoModelId.H3TurboExtend).DisplayName);
        await Ui.DropAsync(window, MediaInputTarget.SourceVideo, MediaFiles.Video(workspace.Paths.DataDirectory, 1));
        var original = model.SourceVideoItem!.Record.LocalPath!;

        Ui.Click(window, model.PreparePreviewShortReferencesCommand);
        // Preparing writes a new file and points the slot at it; the wait ends when the slot's
        // path changes.
        Assert.True(await AppRuntime.Until(() => model.SourceVideoItem?.Record.LocalPath != original, 30), model.ActivityText);
        var padded = model.SourceVideoItem!.Record.LocalPath!;
        Assert.True(File.Exists(original));
        // The original file stays on disk, and the padded clip's duration from its metadata must
        // fall between 1.625 and 1.8.
        Assert.InRange((await WindowsInputMetadataReader.VideoAsync(padded))!.Metadata.DurationSeconds!.Value, 1.625, 1.8);
        // Once the clip meets the minimum, the prepare button is no longer shown.
        Assert.True(await AppRuntime.Until(() => !Ui.Visible<Button>(window).Any(button => button.Command == model.PreparePreviewShortReferencesCommand)));
        window.Close();
    });

    [Fact]
    public Task DroppedAndPastedFilesFindTheSlotTheModelShows() => HeadlessApp.Run(async () =>
    {
        using var workspace = new ViewModelWorkspace(standIn.Http());
        var window = await workspace.OpenWindowAsync();
        var model = (MainWindowViewModel)window.DataContext!;
        var directory = workspace.Paths.DataDirectory;
        var image = Path.Combine(directory, "still.png");
        File.WriteAllBytes(image, Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR4nGP4z8DwHwAFAAH/iZk9HQAAAABJRU5ErkJggg=="));
        var (clip, speech) = (MediaFiles.Video(directory, 2), MediaFiles.Tone(directory, 2));

        await Ui.DropAsync(window, MediaInputTarget.Image, image);
        // An image dropped on the image target becomes one reference under the default selection.
        Assert.Single(model.ReferenceImages);
        Ui.Click(window, model.SelectVideoCommand);
        Ui.Choose(window, model.ModelOptions, VideoModelCatalog.Get(VideoModelId.SyncLipSyncV3).DisplayName);
        await Ui.DropAsync(window, MediaInputTarget.Automatic, clip, speech);
        // The lip-sync model shows both a source video slot and a source audio slot; files dropped
        // on the Automatic target must each reach their slot by kind.
        Assert.True(await AppRuntime.Until(() => model.SourceVideoItem is { IsVideo: true } && model.SourceAudioItem is { IsAudio: true }), model.ActivityText);

        // Ctrl+V with a copied file: the model's first free frame takes it.
        Ui.Choose(window, model.ModelOptions, VideoModelCatalog.Get(VideoModelId.Veo31Fast).DisplayName);
        // A storage file for the still image is put on the clipboard, and Ctrl+V is sent as a key
        // press with the physical V key.
        await window.Clipboard!.SetFilesAsync([(await window.StorageProvider.TryGetFileFromPathAsync(image))!]);
        window.KeyPress(Avalonia.Input.Key.V, Avalonia.Input.RawInputModifiers.Control, Avalonia.Input.PhysicalKey.V, "v");
        // The paste lands in the video start frame.
        Assert.True(await AppRuntime.Until(() => model.VideoStartFrameItem is not null), model.ActivityText);

        Ui.Click(window, model.SelectAudioCommand);
        // With audio selected no slot takes an image, so dragging one over the window reports
        // None.
        Assert.Equal(Avalonia.Input.DragDropEffects.None, await Ui.DragOverAsync(window, MediaInputTarget.Automatic, image));
        window.Close();
    });
}
