/*
 * Drives video generation end to end through the main window's controls. Each test builds a
 * workspace over the fixture's HTTP client and opens the window in video mode. It then picks a
 * provider and model, drops files or types into the matching slots, and waits for validation text
 * or a price quote. Finally it clicks Generate and inspects the gallery record's model, endpoint,
 * reference paths and JSON request payload. The helpers build on one another: VideoWindowAsync
 * opens the window and switches mode, Choose sets both top-bar combos, and MakeAsync chains
 * Choose, the drops and GenerateVideoAsync. View-model work settles asynchronously, so assertions
 * poll with AppRuntime.Until instead of reading state at once.
 */
using Avalonia.Controls;
using Avalonia.Headless;
using TalnoVel.Windows.Controls;
using TalnoVel.Windows.Models;
using TalnoVel.Windows.Services;
using TalnoVel.Windows.Tests.Support;
using TalnoVel.Windows.ViewModels;
using TalnoVel.Windows.Views;

namespace TalnoVel.Windows.Tests.Views;

/// <summary>Video jobs from the window's controls, through the stand-in, behind the licence gate.</summary>
[Collection("stand-in")]
public class VideoJobTests(StandInFixture standIn)
{
    /// <summary>App's window over a licensed view model, in video mode.</summary>
    private static async Task<(MainWindow Window, MainWindowViewModel Model)> VideoWindowAsync(ViewModelWorkspace workspace)
    {
        var window = await workspace.OpenWindowAsync();
        // The window's DataContext is the view model its controls bind to, so later property reads
        // see what the controls changed.
        var model = (MainWindowViewModel)window.DataContext!;
        Ui.Click(window, model.SelectVideoCommand);
        return (window, model);
    }

    /// <summary>A licensed view model in video mode.</summary>
    private static async Task<MainWindowViewModel> LicensedVideoAsync(ViewModelWorkspace workspace)
    {
        // No window exists here, so the mode is switched by executing the command directly, and
        // callers drive properties instead of controls.
        var model = await workspace.BuildLicensedAsync();
        model.SelectVideoCommand.Execute(null);
        return model;
    }

    /// <summary>Chooses the provider and model in the top bar.</summary>
    private static void Choose(Window window, MainWindowViewModel model, string provider, VideoModelId family)
    {
        // The provider is chosen first because the model list is read after it; the model is then
        // matched by its catalog display name.
        Ui.Choose(window, model.ProviderOptions, provider);
        Ui.Choose(window, model.ModelOptions, VideoModelCatalog.Get(family).DisplayName);
    }

    /// <summary>Clicks Generate and waits for the new result, which must be a video file.</summary>
    private static async Task<GalleryItemViewModel> GenerateVideoAsync(Window window, string what)
    {
        // The label doubles as the assertion message, so a failing case names its job.
        var video = await Generation.GenerateAsync(window, what);
        Assert.True(video.IsVideo, what);
        return video;
    }

    private static string Picture(ViewModelWorkspace workspace, string name = "portrait.png")
    {
        // Writes the fixed image bytes into the workspace data directory under the given name,
        // overwriting any file of that name, and returns the path for drops.
        var path = Path.Combine(workspace.Paths.DataDirectory, name);
        File.WriteAllBytes(path, Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR4nGP4z8DwHwAFAAH/iZk9HQAAAABJRU5ErkJggg=="));
        return path;
    }

    [Fact]
    public Task TextToVideoBecomesAGalleryVideo() => HeadlessApp.Run(async () =>
    {
        using var workspace = new ViewModelWorkspace(standIn.Http());
        var (window, model) = await VideoWindowAsync(workspace);
        window.PromptBox.Text = "A slow pan across a misty forest";
        var candidates = model.ModelOptions.ToArray();
        // Selects each option in turn until GenerateCommand accepts one; FirstOrDefault stops
        // there, so SelectedModel stays on that option. If none runs, the message from the last
        // one tried explains why.
        var runnable = candidates.FirstOrDefault(option => { model.SelectedModel = option; return model.GenerateCommand.CanExecute(null); });
        Assert.True(runnable is not null, model.GenerationValidationMessage);
        var video = await GenerateVideoAsync(window, runnable);
        // runnable is the model's display string, used both as the label and as the expected Model
        // on the record.
        Assert.Equal(runnable, video.Record.Model);

        // The embedded player is the Windows build's; here the video goes to the default application.
        using var opener = new LinkOpener();
        // LinkOpener captures openings; OpenedAsync(1) waits for one and returns its paths, which
        // must be the video's own local file.
        model.ToggleGalleryPlaybackCommand.Execute(video);
        Assert.Same(video, model.SelectedGalleryItem);
        Assert.Equal([video.Record.LocalPath!], await opener.OpenedAsync(1));

        model.SetAsSourceVideoCommand.Execute(video);
        Assert.True(await AppRuntime.Until(() => model.SourceVideoItem is not null), model.ActivityText);
        // The source item gets its own file instead of pointing at the gallery video's path.
        Assert.NotEqual(video.Record.LocalPath, model.SourceVideoItem!.Record.LocalPath);
        // A gallery action that arrives while the last one is still saving is ignored, so it is sent until it lands.
        Assert.True(await AppRuntime.Until(() =>
        {
            // Enhance moves the selected model away from runnable, so the guard stops re-sending
            // once a send has landed; the poll ends when that change and a source are both
            // present.
            if (model.SelectedModel == runnable) model.EnhanceGalleryVideoCommand.Execute(video);
            return model.SelectedModel != runnable && model.SourceVideoItem is not null;
        }), model.ActivityText);
        window.Close();
    });

    [Fact]
    public Task EveryVideoModelOfBothProvidersIsCheckedWithoutFailing() => HeadlessApp.Run(async () =>
    {
        using var workspace = new ViewModelWorkspace(standIn.Http());
        var model = await LicensedVideoAsync(workspace);
        model.Prompt = "A slow pan across a misty forest";
        foreach (var provider in new[] { "fal.ai", "KIE.ai" })
        {
            model.SelectedProvider = provider;
            // ToArray takes a snapshot, so selecting models cannot disturb the collection being
            // iterated.
            foreach (var option in model.ModelOptions.ToArray())
            {
                model.SelectedModel = option;
                // Availability is worked out on the UI thread after each choice; a model whose
                // request can't be built must say why rather than fail there.
                await Task.Delay(1);
                // A model passes if it can generate or gives a non-blank reason; the message names
                // the provider and model that failed.
                Assert.True(model.GenerateCommand.CanExecute(null) || !string.IsNullOrWhiteSpace(model.GenerationValidationMessage), $"{provider} {option}");
            }
        }
        // No window was opened, so the view model is shut down directly.
        model.Shutdown();
    });

    [Fact]
    public Task AvatarFromAPortraitAndLipSyncFromAFilmedFaceTakeTheSpeech() => HeadlessApp.Run(async () =>
    {
        using var workspace = new ViewModelWorkspace(standIn.Http());
        var (window, model) = await VideoWindowAsync(workspace);
        Choose(window, model, "fal.ai", VideoModelId.KlingAvatarStandard);
        await Ui.DropAsync(window, MediaInputTarget.VideoAvatarImage, Picture(workspace));
        // With only the portrait dropped, the validation text must name the missing audio.
        Assert.True(await AppRuntime.Until(() => window.FindControl<TextBlock>("GenerationValidationText")!.Text == "Talking image requires a portrait image and an audio file."));
        await Ui.DropAsync(window, MediaInputTarget.VideoAvatarAudio, MediaFiles.Tone(workspace.Paths.DataDirectory, 2));
        var avatar = await GenerateVideoAsync(window, "avatar");
        // The record keeps the endpoint, which ties the avatar family to its exact route on the
        // first provider.
        Assert.Equal("fal-ai/kling-video/ai-avatar/v2/standard", avatar.Record.Endpoint);

        // The same speech moves the lips of a filmed face; the speech can't be recorded here (no microphone).
        Choose(window, model, "fal.ai", VideoModelId.KlingLipSyncAudio);
        Ui.Click(window, model.ToggleReferenceRecordingCommand);
        // The request goes through the record button; the status must report that recording is
        // impossible, and the speech is then supplied as a file.
        Assert.True(await AppRuntime.Until(() => Ui.TextShowing(window, "Microphone: Microphone recording requires Windows.") is not null), model.SpeechStatus);
        await Ui.DropAsync(window, MediaInputTarget.SourceVideo, MediaFiles.Video(workspace.Paths.DataDirectory, 3));
        await Ui.DropAsync(window, MediaInputTarget.VideoLipAudio, MediaFiles.Tone(workspace.Paths.DataDirectory, 2, name: "speech.flac"));
        var lipSync = await GenerateVideoAsync(window, "lip-sync");
        Assert.Equal("Kling Lip Sync Audio", lipSync.Record.Model);
        window.Close();
    });

    [Fact]
    public Task FramesAreSwappedAndClearedAndAFramedVideoIsMadeOnEachProvider() => HeadlessApp.Run(async () =>
    {
        using var workspace = new ViewModelWorkspace(standIn.Http());
        var (window, model) = await VideoWindowAsync(workspace);
        var (start, end) = (Picture(workspace, "start.png"), Path.Combine(workspace.Paths.DataDirectory, "end.png"));
        // end gets other bytes than start, so the two frame files differ.
        File.WriteAllBytes(end, Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAIAAACQd1PeAAAADElEQVR4nGNgYPgPAAEDAQAIicLsAAAAAElFTkSuQmCC"));
        window.PromptBox.Text = "The tide comes in over the rocks";
        foreach (var (provider, family) in new[] { ("fal.ai", VideoModelId.Veo31Fast), ("KIE.ai", VideoModelId.Kling21Pro) })
        {
            Choose(window, model, provider, family);
            await Ui.DropAsync(window, MediaInputTarget.VideoStartFrame, start);
            await Ui.DropAsync(window, MediaInputTarget.VideoEndFrame, end);
            // Captured so the swap can be checked as an exchange of the same two items.
            var (first, last) = (model.VideoStartFrameItem, model.VideoEndFrameItem);
            Ui.Click(window, model.SwapVideoFramesCommand);
            Assert.Equal((last, first), (model.VideoStartFrameItem, model.VideoEndFrameItem));
            Ui.Click(window, model.ClearVideoStartFrameCommand);
            // With only an end frame left, the validation text must become visible: an end frame
            // alone is not accepted.
            Assert.True(await AppRuntime.Until(() => window.FindControl<TextBlock>("GenerationValidationText")!.IsEffectivelyVisible), provider);
            Ui.Click(window, model.ClearVideoEndFrameCommand);
            await Ui.DropAsync(window, MediaInputTarget.VideoStartFrame, start);
            var video = await GenerateVideoAsync(window, provider);
            // Only the start frame was dropped again, so exactly one reference path is sent.
            Assert.Single(video.Record.ReferencePaths);
            // Cleared so the next provider's pass starts with no frame.
            Ui.Click(window, model.ClearVideoStartFrameCommand);
        }
        window.Close();
    });

    [Fact]
    public Task StoryboardShotsAreArrangedAndSentAsOneKlingGeneration() => HeadlessApp.Run(async () =>
    {
        using var workspace = new ViewModelWorkspace(standIn.Http());
        var (window, model) = await VideoWindowAsync(workspace);
        Choose(window, model, "fal.ai", VideoModelId.Kling30);
        Ui.Click(window, model.OpenStoryboardCommand);
        // Shots are shown, and sent, in Manual mode only; the other modes say what they make.
        var shot = window.FindControl<TextBox>("StoryboardShotPromptBox")!;
        // Before a mode is picked, the shot box is hidden and the mode hint shows; choosing Manual
        // reverses both.
        Assert.DoesNotContain(shot, Ui.Visible<TextBox>(window));
        Assert.NotNull(Ui.TextShowing(window, model.StoryboardModeHint));
        Ui.Click(window, model.SelectStoryboardModeCommand, "Manual");
        Assert.Contains(shot, Ui.Visible<TextBox>(window));
        Assert.Null(Ui.TextShowing(window, model.StoryboardModeHint));
        shot.Text = "A lighthouse keeper wakes before dawn";
        Ui.Click(window, model.AddStoryboardShotCommand);
        shot.Text = "He climbs the spiral stairs";
        // A duration that isn't selected yet, so the change can be seen.
        var length = model.StoryboardShotDurationChoices.First(choice => !choice.IsSelected);
        Ui.Click(window, model.SetStoryboardShotDurationCommand, length.Value);
        // The duration lands on index 1, the shot just added.
        Assert.Equal(length.Value, model.StoryboardShots[1].Duration.ToString());
        Ui.Click(window, model.DuplicateStoryboardShotCommand);
        // Count 3 after one add and one duplicate means the storyboard began with a single shot.
        Assert.Equal(3, model.StoryboardShots.Count);
        shot.Text = "The lamp turns over the sea";
        Ui.Click(window, model.MoveStoryboardShotEarlierCommand);
        Ui.Click(window, model.AddStoryboardShotCommand);
        Ui.Click(window, model.RemoveStoryboardShotCommand, model.StoryboardShots[3]);
        // Trace: one shot, then two after the add, then three after the duplicate is retitled.
        // Moving it earlier puts the lamp shot in the middle, the add makes four, and removing
        // index 3 leaves the three asserted.
        Assert.Equal(["A lighthouse keeper wakes before dawn", "The lamp turns over the sea", "He climbs the spiral stairs"], model.StoryboardShots.Select(shot => shot.Prompt));
        Ui.Click(window, model.CloseStoryboardCommand);

        window.PromptBox.Text = "";
        // Clearing the main prompt leaves the shots as the only description, so the first
        // provider's refusal of Multi-Shot is what shows.
        Assert.True(await AppRuntime.Until(() => Ui.TextShowing(window, "Multi-Shot is unavailable through this provider.") is not null, 5), model.GenerationValidationMessage);
        Choose(window, model, "KIE.ai", VideoModelId.Kling30);
        // Describing an added shot prices the request again (without a description it has no price).
        Ui.Click(window, model.OpenStoryboardCommand);
        Ui.Click(window, model.AddStoryboardShotCommand);
        // RequotedAsync makes the edit and waits for a fresh quote; the empty new shot stays
        // unpriced until it has text.
        await Generation.RequotedAsync(model, () => shot.Text = "The keeper sleeps at noon");
        Ui.Click(window, model.CloseStoryboardCommand);
        var video = await GenerateVideoAsync(window, "storyboard");
        var payload = System.Text.Json.JsonDocument.Parse(video.Record.RequestPayloadJson!).RootElement;
        // Three arranged shots plus the one added here give four multi_prompt entries.
        Assert.Equal(4, payload.GetProperty("input").GetProperty("multi_prompt").GetArrayLength());
        // Unticking Multi-Shot makes the next video a single shot of the chosen duration, priced so.
        var shotsPrice = model.GenerationPriceDisplayText;
        Ui.Visible<CheckBox>(window).Single(box => Equals(box.Content, "Multi-Shot")).IsChecked = false;
        // Unticking the box is reflected in SelectedKlingShotMode straight away.
        Assert.Equal("Single shot", model.SelectedKlingShotMode);
        Assert.Null(Ui.TextShowing(window, model.ManualVideoDurationText));
        Assert.True(await AppRuntime.Until(() => model.GenerationPriceDisplayText != shotsPrice, 5), shotsPrice);
        model.Shutdown();
    });

    /// <summary>Chooses the model, drops its inputs on their slots and makes the video.</summary>
    private static async Task<GalleryItemViewModel> MakeAsync(MainWindow window, MainWindowViewModel model, string provider, VideoModelId family, params (MediaInputTarget Target, string File)[] inputs)
    {
        // Inputs are dropped in the order given, so repeated targets such as VideoElements gather
        // in that order; the family name becomes the label.
        Choose(window, model, provider, family);
        foreach (var (target, file) in inputs) await Ui.DropAsync(window, target, file);
        return await GenerateVideoAsync(window, family.ToString());
    }

    // The licence switched on by a test lasts until the view model's one-minute licence check, so
    // each of these tests stays well under a minute.
    [Fact]
    public Task MotionAndLipSyncJobsTakeTheirOwnInputs() => HeadlessApp.Run(async () =>
    {
        using var workspace = new ViewModelWorkspace(standIn.Http());
        var (window, model) = await VideoWindowAsync(workspace);
        var portrait = Picture(workspace);
        var (clip, speech) = (MediaFiles.Video(workspace.Paths.DataDirectory, 4), MediaFiles.Tone(workspace.Paths.DataDirectory, 3));
        window.PromptBox.Text = "A dancer on a rooftop";
        Choose(window, model, "KIE.ai", VideoModelId.Kling26MotionControl);
        await Ui.DropAsync(window, MediaInputTarget.SourceVideo, clip);
        // With only the clip dropped, validation names the missing character image; MakeAsync then
        // re-chooses the same model and adds the portrait.
        Assert.True(await AppRuntime.Until(() => window.FindControl<TextBlock>("GenerationValidationText")!.Text == "Add a character image for Motion Transfer."));
        await MakeAsync(window, model, "KIE.ai", VideoModelId.Kling26MotionControl, (MediaInputTarget.VideoMotionReference, portrait));
        // The same clip and tone feed an audio lip-sync on the other provider.
        await MakeAsync(window, model, "fal.ai", VideoModelId.SyncLipSyncV3, (MediaInputTarget.SourceVideo, clip), (MediaInputTarget.VideoLipAudio, speech));
        // An audio lip-sync carries no speech text, so no box asks for one.
        Assert.DoesNotContain(Ui.Visible<TextBox>(window), box => box.PlaceholderText == model.LipSyncSpeechLabel);
        // The text lip-sync speaks what its Speech Text box holds, priced by the source video's length.
        var audioPrice = model.GenerationPriceDisplayText;
        Choose(window, model, "fal.ai", VideoModelId.KlingLipSyncText);
        Ui.Visible<TextBox>(window).Single(box => box.PlaceholderText == model.LipSyncSpeechLabel).Text = "Hello there";
        // The price must become a real quote, not the "—" placeholder, and must differ from the
        // audio lip-sync's.
        Assert.True(await AppRuntime.Until(() => model.GenerationPriceDisplayText != "—" && model.GenerationPriceDisplayText != audioPrice), model.GenerationValidationMessage);
        var spoken = await GenerateVideoAsync(window, "Kling Lip Sync Text");
        // The typed speech travels as the payload's top-level text field.
        Assert.Equal("Hello there", System.Text.Json.JsonDocument.Parse(spoken.Record.RequestPayloadJson!).RootElement.GetProperty("text").GetString());
        Assert.NotNull(spoken.Record.EstimatedCost);
        // A provider switch shows the panels of the model it moves to, as choosing that model does:
        // Vidu Q4 Image takes a start frame only; the source video left from the lip-sync is not sent.
        Ui.Choose(window, model.ProviderOptions, "KIE.ai");
        Assert.Equal("Vidu Q4 Image", model.SelectedModel);
        Assert.Single(Ui.Visible<CheckBox>(window), box => Equals(box.Content, "Native audio"));
        // Ui.Slot fails with an XunitException when no such slot is showing, so catching it proves
        // the slot is hidden.
        Assert.Throws<Xunit.Sdk.XunitException>(() => Ui.Slot(window, MediaInputTarget.SourceVideo));
        Assert.Throws<Xunit.Sdk.XunitException>(() => Ui.Slot(window, MediaInputTarget.VideoEndFrame));
        // KIE.ai takes the duration box's value; fal.ai is sent no audio flag, so its box can't be changed there.
        await Ui.DropAsync(window, MediaInputTarget.VideoStartFrame, portrait);
        Ui.Choose(window, model.VideoDurationSelectorOptions, "6");
        var vidu = await GenerateVideoAsync(window, "Vidu Q4 Image");
        // The chosen 6 must reach the payload as the integer input.duration.
        Assert.Equal(6, System.Text.Json.JsonDocument.Parse(vidu.Record.RequestPayloadJson!).RootElement.GetProperty("input").GetProperty("duration").GetInt32());
        Choose(window, model, "fal.ai", VideoModelId.ViduQ4Image);
        // On the first provider the audio box stays visible but disabled.
        Assert.False(Ui.Visible<CheckBox>(window).Single(box => Equals(box.Content, model.VideoAudioOptionLabel)).IsEffectivelyEnabled);
        window.Close();
    });

    [Fact]
    public Task AvatarEditAndEnhanceJobsTakeTheirOwnInputs() => HeadlessApp.Run(async () =>
    {
        using var workspace = new ViewModelWorkspace(standIn.Http());
        var (window, model) = await VideoWindowAsync(workspace);
        var (clip, speech) = (MediaFiles.Video(workspace.Paths.DataDirectory, 4), MediaFiles.Tone(workspace.Paths.DataDirectory, 3));
        window.PromptBox.Text = "A dancer on a rooftop";
        // Each job gets only its own inputs, each dropped on its own slot.
        await MakeAsync(window, model, "fal.ai", VideoModelId.OmniHuman15, (MediaInputTarget.VideoAvatarImage, Picture(workspace)), (MediaInputTarget.VideoAvatarAudio, speech));
        await MakeAsync(window, model, "KIE.ai", VideoModelId.TopazVideoEnhance, (MediaInputTarget.SourceVideo, clip));
        // Kling O3 Edit takes a video from the general drop area as its source, and is priced by its length.
        Choose(window, model, "fal.ai", VideoModelId.KlingO3Edit);
        // Clearing first means the source must come from the Automatic drop, not the clip left by
        // the enhance job.
        Ui.Click(window, model.ClearSourceVideoCommand);
        await Ui.DropAsync(window, MediaInputTarget.Automatic, MediaFiles.Video(workspace.Paths.DataDirectory, 3, name: "take.mp4"));
        Assert.True(await AppRuntime.Until(() => model.GenerationPriceDisplayText != "—"), model.GenerationValidationMessage);
        // A real quote here is a US$ amount.
        Assert.StartsWith("US$", model.GenerationPriceDisplayText);
        // The audio line says what the Keep audio box says.
        var keep = Ui.Visible<CheckBox>(window).Single(box => Equals(box.Content, "Keep audio"));
        // The loop ends with the box unticked, so the edit is generated with audio off.
        foreach (var on in new[] { true, false })
        {
            keep.IsChecked = on;
            Assert.NotNull(Ui.TextShowing(window, on ? "On" : "Off"));
        }
        Assert.Equal("Kling O3 Standard Edit", (await GenerateVideoAsync(window, "Kling O3 edit")).Record.Model);
        window.Close();
    });

    [Fact]
    public Task DocumentWebpageElementsAndOmniJobsTakeTheirOwnInputs() => HeadlessApp.Run(async () =>
    {
        using var workspace = new ViewModelWorkspace(standIn.Http());
        var (window, model) = await VideoWindowAsync(workspace);
        window.PromptBox.Text = "A harbour festival at night";
        Choose(window, model, "fal.ai", VideoModelId.Wan3File);
        var document = window.FindControl<TextBox>("WanDocumentUrlBox")!;
        // Emptying the URL box brings up the URL requirement message.
        document.Text = "";
        Assert.True(await AppRuntime.Until(() => window.FindControl<TextBlock>("GenerationValidationText")!.Text == "Enter a public document URL (http or https)."));
        document.Text = "https://docs.example/brief.pdf";
        // With no inputs passed, MakeAsync only re-chooses the model and generates from the typed
        // URL.
        await MakeAsync(window, model, "fal.ai", VideoModelId.Wan3File);
        Choose(window, model, "fal.ai", VideoModelId.Wan3Link);
        window.FindControl<TextBox>("WanWebUrlBox")!.Text = "https://news.example/harbour-festival";
        // The URL completes the request, which is then priced; the card shows the price quoted.
        Assert.True(await AppRuntime.Until(() => model.GenerationPriceDisplayText != "—"), model.GenerationValidationMessage);
        // A seed typed after the quote is priced again, so the card keeps the quote.
        var quoted = await Generation.RequotedAsync(model, () => window.FindControl<TextBox>("VideoSeedBox")!.Text = "12345");
        // The text returned by RequotedAsync must appear in the card's GenerationDetails.
        Assert.Contains(quoted, (await MakeAsync(window, model, "fal.ai", VideoModelId.Wan3Link)).GenerationDetails);
        // Two element files, an image and a video, give VideoElements two entries.
        await MakeAsync(window, model, "fal.ai", VideoModelId.KlingO3Elements, (MediaInputTarget.VideoElements, Picture(workspace)), (MediaInputTarget.VideoElements, MediaFiles.Video(workspace.Paths.DataDirectory, 3)));
        // Removing index 1 leaves only the image element.
        Ui.Click(window, model.RemoveVideoElementCommand, model.VideoElements[1]);
        Assert.Single(model.VideoElements);
        // A Kling edit sends the image element left here as a reference: its list shows it, with its removal.
        Choose(window, model, "fal.ai", VideoModelId.KlingO3Edit);
        // The edit model lists the leftover image element; removing it empties the list.
        Ui.Click(window, model.RemoveVideoElementCommand, model.VideoElements[0]);
        Assert.Empty(model.VideoElements);
        // Generates with the typed prompt and whatever settings earlier steps left.
        await MakeAsync(window, model, "KIE.ai", VideoModelId.GeminiOmniFlash);
        window.Close();
    });

    [Fact]
    public Task SeedanceEditCarriesACustomFaceGridOnItsReferenceAndTheGridIsKept() => HeadlessApp.Run(async () =>
    {
        using var workspace = new ViewModelWorkspace(standIn.Http());
        var (window, model) = await VideoWindowAsync(workspace);
        Choose(window, model, "fal.ai", VideoModelId.Seedance20Edit);
        await Ui.DropAsync(window, MediaInputTarget.SourceVideo, MediaFiles.Video(workspace.Paths.DataDirectory, 4));
        await Ui.DropAsync(window, MediaInputTarget.VideoReferenceImages, Picture(workspace, "face.png"));
        // The face grid is switched on before any PNG is chosen.
        window.FindControl<CheckBox>("FaceGridCheck")!.IsChecked = true;
        // The PNG button hands the picked file to the view model, as here.
        var notAPicture = Path.Combine(workspace.Paths.DataDirectory, "not-a-picture.png");
        File.WriteAllText(notAPicture, "not a picture");
        // Text saved as .png must be refused with an error shown, not thrown.
        await model.SetFaceGridPngAsync(notAPicture);
        Assert.True(await AppRuntime.Until(() => Ui.TextShowing(window, model.SeedanceFaceGridError) is not null));
        var overlay = Path.Combine(workspace.Paths.DataDirectory, "overlay.png");
        File.WriteAllBytes(overlay, Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAABAAAAAQCAYAAAAf8/9hAAAAGklEQVR4nGP4//9/AyWYYdSAUQNGDRguBgAAFOl9LooJWGUAAAAASUVORK5CYII="));
        await model.SetFaceGridPngAsync(overlay);
        // A valid PNG switches the style to custom and clears the error.
        Assert.Equal(("custom", false), (model.SeedanceFaceGridStyle, model.HasFaceGridError));
        Assert.True(await AppRuntime.Until(() => window.FindControl<ComboBox>("FaceGridStyleCombo")!.SelectedItem as string == "Custom PNG"));
        window.FindControl<Slider>("FaceGridOpacitySlider")!.Value = 0.5;
        window.PromptBox.Text = "Replace the jacket with a red raincoat";
        await GenerateVideoAsync(window, "Seedance edit");
        // The job must leave a derived face-grid file under Derived/FaceGrid in the reference
        // directory.
        Assert.NotEmpty(Directory.GetFiles(Path.Combine(workspace.Paths.ReferenceDirectory, "Derived", "FaceGrid"), "*", SearchOption.AllDirectories));
        // Saving before closing persists the settings; a new workspace over the same paths and
        // secrets then reads them back.
        await model.SaveNowAsync();
        window.Close();

        using var again = new ViewModelWorkspace(standIn.Http(), workspace.Paths, workspace.Secrets);
        var restored = again.Build();
        await restored.InitializeAsync();
        // Style, the 0.5 opacity and the enabled flag all survive the restart.
        Assert.Equal(("custom", 0.5, true), (restored.SeedanceFaceGridStyle, restored.SeedanceFaceGridOpacity, restored.SeedanceFaceGridEnabled));
        restored.Shutdown();
    });

    [Fact]
    public Task SeedanceExtendVariantContinuesTheSourceVideo() => HeadlessApp.Run(async () =>
    {
        using var workspace = new ViewModelWorkspace(standIn.Http());
        var (window, model) = await VideoWindowAsync(workspace);
        Choose(window, model, "fal.ai", VideoModelId.Seedance25Edit);
        var variant = window.FindControl<ComboBox>("VideoVariantCombo")!;
        // Waits until the combo shows the model's variant before switching to the Extend one.
        Assert.True(await AppRuntime.Until(() => Equals(model.SelectedVideoVariant, variant.SelectedItem)));
        variant.SelectedItem = Assert.Single(model.VideoVariantOptions, label => label.EndsWith("Extend"));
        // Choosing the Extend label sets SeedanceTask to extension.
        Assert.Equal("extension", model.SeedanceTask);
        window.PromptBox.Text = "The car drives on into the night";
        // Extension needs a reference; the source video counts, since the payload carries one
        // video_urls entry.
        Assert.True(await AppRuntime.Until(() => window.FindControl<TextBlock>("GenerationValidationText")!.Text == "Add at least one reference image, video, or audio."));
        await Ui.DropAsync(window, MediaInputTarget.SourceVideo, MediaFiles.Video(workspace.Paths.DataDirectory, 4));
        var video = await GenerateVideoAsync(window, "Seedance extension");
        var payload = System.Text.Json.JsonDocument.Parse(video.Record.RequestPayloadJson!).RootElement;
        Assert.Equal(("extension", 1), (payload.GetProperty("task").GetString(), payload.GetProperty("video_urls").GetArrayLength()));
        window.Close();
    });

    // Two runs of the Kling 4 panel, each inside the licence check's minute: frames and references,
    // then the edit sources. The panel shows the parts of the chosen mode.
    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public Task Kling4PanelTakesFramesReferencesAndEditSources(bool edits) => HeadlessApp.Run(async () =>
    {
        using var workspace = new ViewModelWorkspace(standIn.Http());
        var (window, model) = await VideoWindowAsync(workspace);
        // Kling 4 takes images of 300 px a side and more: one frame of the test pattern.
        var frame = MediaFiles.Video(workspace.Paths.DataDirectory, 0.04, 640, 360, audio: false, name: "frame.png");
        window.PromptBox.Text = "A paper crane unfolds itself";
        var clip = MediaFiles.Video(workspace.Paths.DataDirectory, 4, 1280, 720);
        // Each run gives the provider, the family, the slot key used by ImportKling4Async and
        // RemoveKling4, the file, and the text a panel label must start with. Edit runs share the
        // 1280×720 clip; the others share the 640×360 frame.
        var runs = edits
            ? new[] { ("fal.ai", VideoModelId.Kling4Edit, "videos", clip, "Source video"), ("fal.ai", VideoModelId.Kling4FlashEdit, "flashSource", clip, "Source video") }
            : new[] { ("fal.ai", VideoModelId.Kling4Image, "first", frame, "Start frame"), ("fal.ai", VideoModelId.Kling4References, "images", frame, "Image refs"), ("KIE.ai", VideoModelId.Kling4Keyframes, "first", frame, "Middle frames · in order") };
        foreach (var (provider, family, slot, file, part) in runs)
        {
            Choose(window, model, provider, family);
            // Exactly one Kling4 panel is visible for each family.
            var panel = Assert.Single(Ui.Visible<Kling4InputPanel>(window));
            Assert.True(await AppRuntime.Until(() => Ui.Visible<TextBlock>(panel).Any(text => text.Text?.StartsWith(part) == true)), $"{family}: no {part}");
            // Before anything is imported, the Kling4Image family names its missing start frame.
            if (family == VideoModelId.Kling4Image) Assert.Equal("Add the Start frame.", model.GenerationValidationMessage);
            // As the panel's own drop and picker do.
            Assert.True(await model.ImportKling4Async(slot, file), model.ActivityText);
            Assert.True(await AppRuntime.Until(() => model.GenerationPriceDisplayText != "—"), $"{family}: {model.GenerationValidationMessage}");
            // The keyframe run generates inside this block and skips the removal below through
            // continue.
            if (family == VideoModelId.Kling4Keyframes)
            {
                Assert.Contains(Ui.Visible<TextBlock>(Assert.Single(Ui.Visible<Kling4InputPanel>(window))), text => text.Text?.StartsWith("Keyframes · 1/") == true);
                // An end frame is quoted again, and the card records that quote.
                var requoted = false;
                // The flag turns true on any change of the price text, which the end frame import
                // must cause.
                model.PropertyChanged += (_, change) => requoted |= change.PropertyName == nameof(model.GenerationPriceDisplayText);
                Assert.True(await model.ImportKling4Async("last", MediaFiles.Video(workspace.Paths.DataDirectory, 0.04, 640, 400, audio: false, name: "last.png")), model.ActivityText);
                Assert.True(await AppRuntime.Until(() => requoted, 5));
                // Waits for quoting to settle, so the text read next is the final quote the card
                // should carry.
                await Generation.PriceSettledAsync(model);
                var quoted = model.GenerationPriceDisplayText;
                Assert.Contains(quoted, (await GenerateVideoAsync(window, family.ToString())).GenerationDetails);
                continue;
            }
            await GenerateVideoAsync(window, family.ToString());
            // Removes the item at index 0 of this slot, so the next family starts without it.
            model.RemoveKling4(slot, 0);
        }
        if (!edits)
        {
            // Typing into an element and then adding another keeps what was typed.
            Choose(window, model, "KIE.ai", VideoModelId.Kling4References);
            await Generation.PriceSettledAsync(model);
            // Finds the add button in the DockPanel header whose text starts with Elements; the
            // panel is looked up fresh on each call.
            Button AddElement() => Ui.Visible<Button>(Assert.Single(Ui.Visible<Kling4InputPanel>(window))).Single(button => button.Parent is DockPanel header && header.Children.OfType<TextBlock>().Any(text => text.Text!.StartsWith("Elements")));
            Ui.Click(AddElement());
            Ui.Visible<Expander>(Assert.Single(Ui.Visible<Kling4InputPanel>(window))).Single().IsExpanded = true;
            Ui.Visible<TextBox>(Assert.Single(Ui.Visible<Kling4InputPanel>(window))).Single(box => box.PlaceholderText == "Description · optional").Focus();
            // Types through the window's keyboard input into the focused description box.
            window.KeyTextInput("A red kite");
            Assert.True(await AppRuntime.Until(() => model.Kling4Inputs.Elements[0].Description == "A red kite", 5));
            Ui.Click(AddElement());
            // Adding a second element keeps the first description, and the new element starts
            // empty.
            Assert.Equal(["A red kite", ""], model.Kling4Inputs.Elements.Select(element => element.Description));
        }
        Choose(window, model, "fal.ai", VideoModelId.Kling4Text);
        Assert.True(await AppRuntime.Until(() => model.GenerationPriceDisplayText != "—"), model.GenerationValidationMessage);
        // The text-only family shows its own variant label in the combo.
        Assert.Equal("4.0 · Text", window.FindControl<ComboBox>("VideoVariantCombo")!.SelectedItem);
        window.Close();
    });

    [Fact]
    public Task ReferencesOfEveryKindAreSentWithTheirAudioPitchShifted() => HeadlessApp.Run(async () =>
    {
        using var workspace = new ViewModelWorkspace(standIn.Http());
        var (window, model) = await VideoWindowAsync(workspace);
        Choose(window, model, "fal.ai", VideoModelId.H3TurboReferences);
        window.PromptBox.Text = "The singer steps into the light";
        Assert.True(await AppRuntime.Until(() => window.FindControl<TextBlock>("GenerationValidationText")!.Text == "Add an image, video or audio reference."));
        await Ui.DropAsync(window, MediaInputTarget.VideoReferenceImages, Picture(workspace, "still.png"));
        // A 64×64 single-frame output named .png serves as the second image.
        await Ui.DropAsync(window, MediaInputTarget.VideoReferenceImages, MediaFiles.Video(workspace.Paths.DataDirectory, 0.04, 64, 64, audio: false, name: "second.png"));
        // Dragging the second image onto the first puts it first.
        var (still, second) = (model.VideoReferenceImages[0].Id, model.VideoReferenceImages[1].Id);
        // Dragging second onto still puts second first, as the ids show.
        Ui.Reorder(window, MediaInputTarget.VideoReferenceImages, second, still);
        Assert.Equal([second, still], model.VideoReferenceImages.Select(item => item.Id));
        // Index 0 is now second, so its removal leaves still.
        Ui.Click(window, model.RemoveVideoReferenceCommand, model.VideoReferenceImages[0]);
        await Ui.DropAsync(window, MediaInputTarget.VideoReferenceVideos, MediaFiles.Video(workspace.Paths.DataDirectory, 3));
        await Ui.DropAsync(window, MediaInputTarget.VideoReferenceAudios, MediaFiles.Tone(workspace.Paths.DataDirectory, 3, 440));
        await Ui.DropAsync(window, MediaInputTarget.VideoReferenceAudios, MediaFiles.Tone(workspace.Paths.DataDirectory, 2, 330, "second.flac"));
        // Removes the second tone, leaving only the 440 Hz one.
        Ui.Click(window, model.RemoveVideoReferenceAudioCommand, model.VideoReferenceAudios[1]);
        Assert.Single(model.VideoReferenceAudios);
        Ui.Visible<Expander>(window).Single().IsExpanded = true;
        window.FindControl<CheckBox>("ReferencePitchCheck")!.IsChecked = true;
        window.FindControl<Slider>("ReferencePitchSlider")!.Value = 200;
        var video = await GenerateVideoAsync(window, "H3 Turbo references");
        // Three reference paths: the remaining image, the video and one audio.
        Assert.Equal(3, video.Record.ReferencePaths.Count);
        // Two hundred cents up: 440 Hz comes out near 494 Hz.
        var shifted = Assert.Single(Directory.GetFiles(Path.Combine(workspace.Paths.ReferenceDirectory, "Derived", "AudioPitch"), "*.wav"));
        // 200 cents is two semitones, so 440 × 2^(200/1200) ≈ 493.9 Hz, which the 480–508 range
        // brackets.
        Assert.InRange(MediaFiles.Frequency(shifted), 480, 508);
        window.Close();
    });
}
