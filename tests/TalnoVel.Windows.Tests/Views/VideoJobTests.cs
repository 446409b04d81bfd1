using TalnoVel.Windows.Models;
using TalnoVel.Windows.Services;
using TalnoVel.Windows.Tests.Support;
using TalnoVel.Windows.ViewModels;

namespace TalnoVel.Windows.Tests.Views;

/// <summary>A video job through the stand-in, behind the licence gate.</summary>
[Collection("stand-in")]
public class VideoJobTests(StandInFixture standIn)
{
    /// <summary>A licensed view model in video mode.</summary>
    private static async Task<MainWindowViewModel> LicensedVideoAsync(ViewModelWorkspace workspace)
    {
        var model = await workspace.BuildLicensedAsync();
        model.SelectVideoCommand.Execute(null);
        return model;
    }

    /// <summary>Generates and waits for the new result, which must be a video file.</summary>
    private static async Task<GalleryItemViewModel> GenerateVideoAsync(MainWindowViewModel model, string what)
    {
        var video = await Generation.GenerateAsync(model, what);
        Assert.True(video.IsVideo, what);
        return video;
    }

    [Fact]
    public Task TextToVideoBecomesAGalleryVideo() => HeadlessApp.Run(async () =>
    {
        using var workspace = new ViewModelWorkspace(standIn.Http());
        var model = await LicensedVideoAsync(workspace);
        model.Prompt = "A slow pan across a misty forest";
        var candidates = model.ModelOptions.ToArray();
        var runnable = candidates.FirstOrDefault(option => { model.SelectedModel = option; return model.GenerateCommand.CanExecute(null); });
        Assert.True(runnable is not null, model.GenerationValidationMessage);
        var video = await GenerateVideoAsync(model, runnable);
        Assert.Equal(runnable, video.Record.Model);

        // The embedded player is the Windows build's; here the video goes to the default application.
        using var opener = new LinkOpener();
        model.ToggleGalleryPlaybackCommand.Execute(video);
        Assert.Same(video, model.SelectedGalleryItem);
        Assert.Equal([video.Record.LocalPath!], await opener.OpenedAsync(1));

        model.SetAsSourceVideoCommand.Execute(video);
        Assert.True(await AppRuntime.Until(() => model.SourceVideoItem is not null), model.ActivityText);
        Assert.NotEqual(video.Record.LocalPath, model.SourceVideoItem!.Record.LocalPath);
        // A gallery action that arrives while the last one is still saving is ignored, so it is sent until it lands.
        Assert.True(await AppRuntime.Until(() =>
        {
            if (model.SelectedModel == runnable) model.EnhanceGalleryVideoCommand.Execute(video);
            return model.SelectedModel != runnable && model.SourceVideoItem is not null;
        }), model.ActivityText);
        model.Shutdown();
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
            foreach (var option in model.ModelOptions.ToArray())
            {
                model.SelectedModel = option;
                // Availability is worked out on the UI thread after each choice; a model whose
                // request can't be built must say why rather than fail there.
                await Task.Delay(1);
                Assert.True(model.GenerateCommand.CanExecute(null) || !string.IsNullOrWhiteSpace(model.GenerationValidationMessage), $"{provider} {option}");
            }
        }
        model.Shutdown();
    });

    [Fact]
    public Task AvatarFromAPortraitAndLipSyncFromAFilmedFaceTakeTheSpeech() => HeadlessApp.Run(async () =>
    {
        using var workspace = new ViewModelWorkspace(standIn.Http());
        var model = await LicensedVideoAsync(workspace);
        model.SelectedModel = VideoModelCatalog.Get(VideoModelId.KlingAvatarStandard).DisplayName;
        var portrait = Path.Combine(workspace.Paths.DataDirectory, "portrait.png");
        File.WriteAllBytes(portrait, Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR4nGP4z8DwHwAFAAH/iZk9HQAAAABJRU5ErkJggg=="));
        Assert.Equal(1, await model.ImportMediaFilesAsync(MediaInputTarget.VideoAvatarImage, [portrait]));
        Assert.False(model.GenerateCommand.CanExecute(null));
        Assert.Equal("Talking image requires a portrait image and an audio file.", model.GenerationValidationMessage);

        Assert.Equal(1, await model.ImportMediaFilesAsync(MediaInputTarget.VideoAvatarAudio, [MediaFiles.Tone(workspace.Paths.DataDirectory, 2)]));
        var avatar = await GenerateVideoAsync(model, "avatar");
        Assert.Equal("fal-ai/kling-video/ai-avatar/v2/standard", avatar.Record.Endpoint);

        // The same speech moves the lips of a filmed face; the speech can't be recorded here (no microphone).
        model.SelectedModel = VideoModelCatalog.Get(VideoModelId.KlingLipSyncAudio).DisplayName;
        model.ToggleReferenceRecordingCommand.Execute(null);
        Assert.True(await AppRuntime.Until(() => model.SpeechStatus.Length > 0), model.ActivityText);
        Assert.Equal("Microphone: Microphone recording requires Windows.", model.SpeechStatus);
        Assert.Equal(1, await model.ImportMediaFilesAsync(MediaInputTarget.VideoLipSourceVideo, [MediaFiles.Video(workspace.Paths.DataDirectory, 3)]));
        Assert.Equal(1, await model.ImportMediaFilesAsync(MediaInputTarget.VideoLipAudio, [MediaFiles.Tone(workspace.Paths.DataDirectory, 2, name: "speech.flac")]));
        var lipSync = await GenerateVideoAsync(model, "lip-sync");
        Assert.Equal("Kling Lip Sync Audio", lipSync.Record.Model);
        model.Shutdown();
    });

    [Fact]
    public Task FramesAreSwappedAndClearedAndAFramedVideoIsMadeOnEachProvider() => HeadlessApp.Run(async () =>
    {
        using var workspace = new ViewModelWorkspace(standIn.Http());
        var model = await LicensedVideoAsync(workspace);
        var (start, end) = (Path.Combine(workspace.Paths.DataDirectory, "start.png"), Path.Combine(workspace.Paths.DataDirectory, "end.png"));
        File.WriteAllBytes(start, Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR4nGP4z8DwHwAFAAH/iZk9HQAAAABJRU5ErkJggg=="));
        File.WriteAllBytes(end, Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAIAAACQd1PeAAAADElEQVR4nGNgYPgPAAEDAQAIicLsAAAAAElFTkSuQmCC"));
        model.Prompt = "The tide comes in over the rocks";
        foreach (var (provider, family) in new[] { ("fal.ai", VideoModelId.Veo31Fast), ("KIE.ai", VideoModelId.Kling21Pro) })
        {
            model.SelectedProvider = provider;
            model.SelectedModel = VideoModelCatalog.Get(family).DisplayName;
            Assert.Equal(1, await model.ImportMediaFilesAsync(MediaInputTarget.VideoStartFrame, [start]));
            Assert.Equal(1, await model.ImportMediaFilesAsync(MediaInputTarget.VideoEndFrame, [end]));
            var (first, last) = (model.VideoStartFrameItem, model.VideoEndFrameItem);
            model.SwapVideoFramesCommand.Execute(null);
            Assert.Equal((last, first), (model.VideoStartFrameItem, model.VideoEndFrameItem));
            model.ClearVideoStartFrameCommand.Execute(null);
            Assert.False(model.GenerateCommand.CanExecute(null), provider);
            Assert.False(string.IsNullOrWhiteSpace(model.GenerationValidationMessage));
            model.ClearVideoEndFrameCommand.Execute(null);
            Assert.Equal(1, await model.ImportMediaFilesAsync(MediaInputTarget.VideoStartFrame, [start]));
            var video = await GenerateVideoAsync(model, provider);
            Assert.Single(video.Record.ReferencePaths);
            model.ClearVideoStartFrameCommand.Execute(null);
        }
        model.Shutdown();
    });

    [Fact]
    public Task StoryboardShotsAreArrangedAndSentAsOneKlingGeneration() => HeadlessApp.Run(async () =>
    {
        using var workspace = new ViewModelWorkspace(standIn.Http());
        var model = await LicensedVideoAsync(workspace);
        model.SelectedModel = VideoModelCatalog.Get(VideoModelId.Kling30).DisplayName;
        Assert.True(model.ShowsKlingMultiShotPanel);
        model.SelectedKlingShotMode = "Manual";
        model.OpenStoryboardCommand.Execute(null);
        model.StoryboardShots[0].Prompt = "A lighthouse keeper wakes before dawn";
        model.AddStoryboardShotCommand.Execute(null);
        model.StoryboardShots[1].Prompt = "He climbs the spiral stairs";
        model.StoryboardShots[1].Duration = 4;
        model.DuplicateStoryboardShotCommand.Execute(null);
        Assert.Equal(3, model.StoryboardShots.Count);
        model.StoryboardShots[2].Prompt = "The lamp turns over the sea";
        model.MoveStoryboardShotEarlierCommand.Execute(null);
        Assert.Equal(["A lighthouse keeper wakes before dawn", "The lamp turns over the sea", "He climbs the spiral stairs"], model.StoryboardShots.Select(shot => shot.Prompt));
        model.CloseStoryboardCommand.Execute(null);

        model.Prompt = "";
        Assert.False(model.GenerateCommand.CanExecute(null));
        Assert.Equal("Multi-Shot is unavailable through this provider.", model.GenerationValidationMessage);
        model.SelectedProvider = "KIE.ai";
        model.SelectedModel = VideoModelCatalog.Get(VideoModelId.Kling30).DisplayName;
        var video = await GenerateVideoAsync(model, "storyboard");
        var payload = System.Text.Json.JsonDocument.Parse(video.Record.RequestPayloadJson!).RootElement;
        Assert.Equal(3, payload.GetProperty("input").GetProperty("multi_prompt").GetArrayLength());
        model.Shutdown();
    });

    /// <summary>Chooses the model, fills its inputs and makes the video.</summary>
    private static async Task MakeAsync(MainWindowViewModel model, string provider, VideoModelId family, params (MediaInputTarget Target, string File)[] inputs)
    {
        model.SelectedProvider = provider;
        model.SelectedModel = VideoModelCatalog.Get(family).DisplayName;
        foreach (var (target, file) in inputs)
            Assert.Equal(1, await model.ImportMediaFilesAsync(target, [file]));
        await GenerateVideoAsync(model, family.ToString());
    }

    // The licence switched on by a test lasts until the view model's one-minute licence check, so
    // each of these tests stays well under a minute.
    [Fact]
    public Task MotionLipSyncAvatarAndEnhanceJobsTakeTheirOwnInputs() => HeadlessApp.Run(async () =>
    {
        using var workspace = new ViewModelWorkspace(standIn.Http());
        var model = await LicensedVideoAsync(workspace);
        var portrait = Path.Combine(workspace.Paths.DataDirectory, "portrait.png");
        File.WriteAllBytes(portrait, Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR4nGP4z8DwHwAFAAH/iZk9HQAAAABJRU5ErkJggg=="));
        var (clip, speech) = (MediaFiles.Video(workspace.Paths.DataDirectory, 4), MediaFiles.Tone(workspace.Paths.DataDirectory, 3));
        model.Prompt = "A dancer on a rooftop";
        model.SelectedProvider = "KIE.ai";
        model.SelectedModel = VideoModelCatalog.Get(VideoModelId.Kling26MotionControl).DisplayName;
        Assert.Equal(1, await model.ImportMediaFilesAsync(MediaInputTarget.VideoMotionVideo, [clip]));
        Assert.Equal("Add a character image for Motion Transfer.", model.GenerationValidationMessage);
        await MakeAsync(model, "KIE.ai", VideoModelId.Kling26MotionControl, (MediaInputTarget.VideoMotionReference, portrait));
        await MakeAsync(model, "fal.ai", VideoModelId.SyncLipSyncV3, (MediaInputTarget.VideoLipSourceVideo, clip), (MediaInputTarget.VideoLipAudio, speech));
        await MakeAsync(model, "fal.ai", VideoModelId.OmniHuman15, (MediaInputTarget.VideoAvatarImage, portrait), (MediaInputTarget.VideoAvatarAudio, speech));
        await MakeAsync(model, "KIE.ai", VideoModelId.TopazVideoEnhance, (MediaInputTarget.SourceVideo, clip));
        model.Shutdown();
    });

    [Fact]
    public Task DocumentWebpageElementsAndOmniJobsTakeTheirOwnInputs() => HeadlessApp.Run(async () =>
    {
        using var workspace = new ViewModelWorkspace(standIn.Http());
        var model = await LicensedVideoAsync(workspace);
        var portrait = Path.Combine(workspace.Paths.DataDirectory, "portrait.png");
        File.WriteAllBytes(portrait, Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR4nGP4z8DwHwAFAAH/iZk9HQAAAABJRU5ErkJggg=="));
        model.Prompt = "A harbour festival at night";
        model.SelectedModel = VideoModelCatalog.Get(VideoModelId.Wan3File).DisplayName;
        Assert.Equal("Enter a public document URL (http or https).", model.GenerationValidationMessage);
        model.WanDocumentURL = "https://docs.example/brief.pdf";
        await MakeAsync(model, "fal.ai", VideoModelId.Wan3File);
        model.WanWebURL = "https://news.example/harbour-festival";
        await MakeAsync(model, "fal.ai", VideoModelId.Wan3Link);
        await MakeAsync(model, "fal.ai", VideoModelId.KlingO3Elements, (MediaInputTarget.VideoElements, portrait), (MediaInputTarget.VideoElements, MediaFiles.Video(workspace.Paths.DataDirectory, 3)));
        await MakeAsync(model, "KIE.ai", VideoModelId.GeminiOmniFlash);
        model.Shutdown();
    });

    [Fact]
    public Task SeedanceEditCarriesACustomFaceGridOnItsReferenceAndTheGridIsKept() => HeadlessApp.Run(async () =>
    {
        using var workspace = new ViewModelWorkspace(standIn.Http());
        var model = await LicensedVideoAsync(workspace);
        model.SelectedModel = VideoModelCatalog.Get(VideoModelId.Seedance20Edit).DisplayName;
        var face = Path.Combine(workspace.Paths.DataDirectory, "face.png");
        File.WriteAllBytes(face, Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR4nGP4z8DwHwAFAAH/iZk9HQAAAABJRU5ErkJggg=="));
        Assert.Equal(1, await model.ImportMediaFilesAsync(MediaInputTarget.SourceVideo, [MediaFiles.Video(workspace.Paths.DataDirectory, 4)]));
        Assert.Equal(1, await model.ImportMediaFilesAsync(MediaInputTarget.VideoReferenceImages, [face]));
        model.SeedanceFaceGridEnabled = true;
        var notAPicture = Path.Combine(workspace.Paths.DataDirectory, "not-a-picture.png");
        File.WriteAllText(notAPicture, "not a picture");
        await model.SetFaceGridPngAsync(notAPicture);
        Assert.True(model.HasFaceGridError);
        var overlay = Path.Combine(workspace.Paths.DataDirectory, "overlay.png");
        File.WriteAllBytes(overlay, Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAABAAAAAQCAYAAAAf8/9hAAAAGklEQVR4nGP4//9/AyWYYdSAUQNGDRguBgAAFOl9LooJWGUAAAAASUVORK5CYII="));
        await model.SetFaceGridPngAsync(overlay);
        Assert.Equal(("custom", false), (model.SeedanceFaceGridStyle, model.HasFaceGridError));
        model.SeedanceFaceGridOpacity = 0.5;
        model.Prompt = "Replace the jacket with a red raincoat";
        await GenerateVideoAsync(model, "Seedance edit");
        Assert.NotEmpty(Directory.GetFiles(Path.Combine(workspace.Paths.ReferenceDirectory, "Derived", "FaceGrid"), "*", SearchOption.AllDirectories));
        await model.SaveNowAsync();
        model.Shutdown();

        using var again = new ViewModelWorkspace(standIn.Http(), workspace.Paths, workspace.Secrets);
        var restored = again.Build();
        await restored.InitializeAsync();
        Assert.Equal(("custom", 0.5, true), (restored.SeedanceFaceGridStyle, restored.SeedanceFaceGridOpacity, restored.SeedanceFaceGridEnabled));
        restored.Shutdown();
    });

    [Fact]
    public Task SeedanceExtendVariantContinuesTheSourceVideo() => HeadlessApp.Run(async () =>
    {
        using var workspace = new ViewModelWorkspace(standIn.Http());
        var model = await LicensedVideoAsync(workspace);
        model.SelectedModel = VideoModelCatalog.Get(VideoModelId.Seedance25Edit).DisplayName;
        model.SelectedVideoVariant = Assert.Single(model.VideoVariantOptions, label => label.EndsWith("Extend"));
        Assert.Equal("extension", model.SeedanceTask);
        model.Prompt = "The car drives on into the night";
        Assert.False(model.GenerateCommand.CanExecute(null));
        Assert.Equal("Add at least one reference image, video, or audio.", model.GenerationValidationMessage);
        Assert.Equal(1, await model.ImportMediaFilesAsync(MediaInputTarget.SourceVideo, [MediaFiles.Video(workspace.Paths.DataDirectory, 4)]));
        var video = await GenerateVideoAsync(model, "Seedance extension");
        var payload = System.Text.Json.JsonDocument.Parse(video.Record.RequestPayloadJson!).RootElement;
        Assert.Equal(("extension", 1), (payload.GetProperty("task").GetString(), payload.GetProperty("video_urls").GetArrayLength()));
        model.Shutdown();
    });

    // Two runs of the Kling 4 panel, each inside the licence check's minute: frames and references,
    // then the edit sources.
    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public Task Kling4PanelTakesFramesReferencesAndEditSources(bool edits) => HeadlessApp.Run(async () =>
    {
        using var workspace = new ViewModelWorkspace(standIn.Http());
        var model = await LicensedVideoAsync(workspace);
        // Kling 4 takes images of 300 px a side and more: one frame of the test pattern.
        var frame = MediaFiles.Video(workspace.Paths.DataDirectory, 0.04, 640, 360, audio: false, name: "frame.png");
        model.Prompt = "A paper crane unfolds itself";
        var clip = MediaFiles.Video(workspace.Paths.DataDirectory, 4, 1280, 720);
        var runs = edits
            ? new[] { ("fal.ai", VideoModelId.Kling4Edit, "videos", clip), ("fal.ai", VideoModelId.Kling4FlashEdit, "flashSource", clip) }
            : new[] { ("fal.ai", VideoModelId.Kling4Image, "first", frame), ("fal.ai", VideoModelId.Kling4References, "images", frame), ("KIE.ai", VideoModelId.Kling4Keyframes, "first", frame) };
        foreach (var (provider, family, slot, file) in runs)
        {
            model.SelectedProvider = provider;
            model.SelectedModel = VideoModelCatalog.Get(family).DisplayName;
            Assert.True(model.ShowsKling4Inputs);
            if (family == VideoModelId.Kling4Image) Assert.Equal("Add the Start frame.", model.GenerationValidationMessage);
            Assert.True(await model.ImportKling4Async(slot, file), model.ActivityText);
            await GenerateVideoAsync(model, family.ToString());
            model.RemoveKling4(slot, 0);
        }
        model.Shutdown();
    });

    [Fact]
    public Task ReferencesOfEveryKindAreSentWithTheirAudioPitchShifted() => HeadlessApp.Run(async () =>
    {
        using var workspace = new ViewModelWorkspace(standIn.Http());
        var model = await LicensedVideoAsync(workspace);
        model.SelectedModel = VideoModelCatalog.Get(VideoModelId.H3TurboReferences).DisplayName;
        model.Prompt = "The singer steps into the light";
        Assert.Equal("Add an image, video or audio reference.", model.GenerationValidationMessage);
        var still = Path.Combine(workspace.Paths.DataDirectory, "still.png");
        File.WriteAllBytes(still, Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR4nGP4z8DwHwAFAAH/iZk9HQAAAABJRU5ErkJggg=="));
        Assert.Equal(1, await model.ImportMediaFilesAsync(MediaInputTarget.VideoReferenceImages, [still]));
        Assert.Equal(1, await model.ImportMediaFilesAsync(MediaInputTarget.VideoReferenceVideos, [MediaFiles.Video(workspace.Paths.DataDirectory, 3)]));
        Assert.Equal(1, await model.ImportMediaFilesAsync(MediaInputTarget.VideoReferenceAudios, [MediaFiles.Tone(workspace.Paths.DataDirectory, 3, 440)]));
        Assert.True(model.ShowsReferenceAudioPitch);
        (model.ReferenceAudioPitchEnabled, model.ReferenceAudioPitchCents) = (true, 200);
        var video = await GenerateVideoAsync(model, "H3 Turbo references");
        Assert.Equal(3, video.Record.ReferencePaths.Count);
        // Two hundred cents up: 440 Hz comes out near 494 Hz.
        var shifted = Assert.Single(Directory.GetFiles(Path.Combine(workspace.Paths.ReferenceDirectory, "Derived", "AudioPitch"), "*.wav"));
        Assert.InRange(MediaFiles.Frequency(shifted), 480, 508);
        model.Shutdown();
    });
}
