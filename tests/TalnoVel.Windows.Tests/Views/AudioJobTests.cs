using System.Reflection;
using TalnoVel.Windows.Models;
using TalnoVel.Windows.Services;
using TalnoVel.Windows.Tests.Support;
using TalnoVel.Windows.ViewModels;

namespace TalnoVel.Windows.Tests.Views;

/// <summary>A speech job through the stand-in, behind the licence gate.</summary>
[Collection("stand-in")]
public class AudioJobTests(StandInFixture standIn)
{
    /// <summary>The request that made the newest track.</summary>
    private static async Task<System.Text.Json.JsonElement> GenerateTrackAsync(MainWindowViewModel model, string what) =>
        System.Text.Json.JsonDocument.Parse((await Generation.GenerateAsync(model, what)).Record.RequestPayloadJson!).RootElement;

    [Fact]
    public Task TextToSpeechBecomesAGalleryTrack() => HeadlessApp.Run(async () =>
    {
        using var workspace = new ViewModelWorkspace(standIn.Http());
        workspace.Secrets.Write(SecretKeys.FalApiKey, "fal-test-key");
        var model = workspace.Build();
        await model.InitializeAsync();
        model.OnLicenseStatusChanged(true);
        model.SelectAudioCommand.Execute(null);
        model.Prompt = "Welcome back. Your render is ready.";
        var runnable = model.ModelOptions.ToArray().FirstOrDefault(option => { model.SelectedModel = option; return model.GenerateCommand.CanExecute(null); });
        Assert.True(runnable is not null, model.GenerationValidationMessage);
        var track = await Generation.GenerateAsync(model, runnable);
        Assert.True(track.IsAudio, runnable);

        // The track is handed on as the speech of an avatar, then of a lip-sync.
        model.SendAudioToAvatarCommand.Execute(track);
        Assert.True(await AppRuntime.Until(() => model.SourceAudioItem is not null), model.ActivityText);
        Assert.Equal(("Video", "fal.ai", "Kling Avatar Standard"), (model.Mode, model.SelectedProvider, model.SelectedModel));
        var avatarAudio = model.SourceAudioItem;
        Assert.True(await AppRuntime.Until(() =>
        {
            if (ReferenceEquals(model.SourceAudioItem, avatarAudio)) model.SendAudioToLipSyncCommand.Execute(track);
            return model.SelectedModel == "Kling Lip Sync Audio" && !ReferenceEquals(model.SourceAudioItem, avatarAudio);
        }), model.ActivityText);
        model.Shutdown();
    });

    [Fact]
    public Task SpeechSettingsShapeHeyGenAndSunoSpeech() => HeadlessApp.Run(async () =>
    {
        using var workspace = new ViewModelWorkspace(standIn.Http());
        var model = await workspace.BuildLicensedAsync();
        model.SelectAudioCommand.Execute(null);
        model.Prompt = "Welcome aboard the last ferry.";
        // HeyGen: the speech settings' expressiveness, and a speaker's recording in place of the voice.
        model.SelectedModel = "HeyGen Voice";
        Assert.True(model.ShowsSpeech262Settings && model.IsHeygenSpeech);
        model.SpeechExpressiveness = 0.4;
        model.HeygenReferencePath = MediaFiles.Tone(workspace.Paths.DataDirectory, 5, name: "speaker.flac");
        var heygen = await GenerateTrackAsync(model, "HeyGen");
        Assert.Equal(0.4, heygen.GetProperty("expressiveness").GetDouble());
        Assert.StartsWith("https://", heygen.GetProperty("reference_audio_url").GetString());

        model.SelectedProvider = "KIE.ai";
        model.SelectedModel = "Suno Speech";
        Assert.True(model.IsSunoSpeech && !model.ShowsRegularTtsSettings);
        (model.SpeechCreationMode, model.SpeechVariety, model.SpeechGender, model.SpeechBackgroundMusic) = ("Own script", 2, "Female", true);
        var suno = (await GenerateTrackAsync(model, "Suno Speech")).GetProperty("input");
        Assert.Equal((model.Prompt, 2, "f", true), (suno.GetProperty("script").GetString(), suno.GetProperty("variety").GetInt32(),
            suno.GetProperty("gender").GetString(), suno.GetProperty("background_music").GetBoolean()));
        model.Shutdown();
    });

    [Fact]
    public Task SoundEffectsSunoMusicAndAPersonaFromIt() => HeadlessApp.Run(async () =>
    {
        using var workspace = new ViewModelWorkspace(standIn.Http());
        var model = await workspace.BuildLicensedAsync();
        model.SelectAudioCommand.Execute(null);

        model.SelectedAudioGenerationMode = "Sound Effects";
        model.Prompt = "Rain on a tin roof";
        Assert.Equal("ElevenLabs Sound Effects V3", (await Generation.GenerateAsync(model, model.SelectedModel)).Record.Model);

        model.SelectedProvider = "KIE.ai";
        model.SelectedAudioGenerationMode = "Music";
        model.Prompt = "A song about the last ferry home";
        Assert.False(model.GenerateCommand.CanExecute(null));
        model.SunoStyle = "slow folk, acoustic guitar";
        model.Prompt = "A song about the last ferry home.";
        Assert.Equal("Suno Music", (await Generation.GenerateAsync(model, model.SelectedModel)).Record.Model);

        // A persona is made from the finished song.
        model.SunoOperation = "persona";
        Assert.False(model.GenerateCommand.CanExecute(null));
        model.SunoPersonaSource = model.SunoPersonaSources[0];
        (model.SunoPersonaName, model.SunoPersonaDescription) = ("Ferry singer", "Warm, low folk voice");
        model.Prompt = "A song about the last ferry home";
        Assert.True(model.GenerateCommand.CanExecute(null), model.GenerationValidationMessage);
        model.GenerateCommand.Execute(null);
        Assert.True(await AppRuntime.Until(() => model.SunoPersonas.Count == 1), model.ActivityText);
        Assert.Equal("Ferry singer", model.SelectedSunoPersona!.Name);
        model.Shutdown();
    });

    [Fact]
    public Task SunoSongsFromOwnLyricsAsAnInstrumentalAndWithReferences() => HeadlessApp.Run(async () =>
    {
        using var workspace = new ViewModelWorkspace(standIn.Http());
        var model = await workspace.BuildLicensedAsync();
        model.SelectAudioCommand.Execute(null);
        model.SelectedProvider = "KIE.ai";
        model.SelectedAudioGenerationMode = "Music";
        model.SelectedSunoCreationMode = "Own lyrics";
        (model.SunoTitle, model.SunoStyle) = ("Ferry", "slow folk");
        model.Prompt = "[Verse]\nThe last ferry leaves at nine\n[Chorus]\nTake me home";
        var own = (await GenerateTrackAsync(model, "own lyrics")).GetProperty("input");
        Assert.Equal((true, model.Prompt), (own.GetProperty("custom_mode").GetBoolean(), own.GetProperty("lyrics").GetString()));
        model.SelectedSunoCreationMode = "Instrumental";
        var instrumental = (await GenerateTrackAsync(model, "instrumental")).GetProperty("input");
        Assert.True(instrumental.GetProperty("instrumental").GetBoolean());
        Assert.False(instrumental.TryGetProperty("lyrics", out _));

        // References go with a described song: a picture, a clip and a melody.
        model.SelectedSunoCreationMode = "Description";
        model.Prompt = "A song about the harbour lights";
        var cover = Path.Combine(workspace.Paths.DataDirectory, "cover.png");
        File.WriteAllBytes(cover, Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR4nGP4z8DwHwAFAAH/iZk9HQAAAABJRU5ErkJggg=="));
        Assert.Equal(1, await model.ImportMediaFilesAsync(MediaInputTarget.SunoImageReferences, [cover]));
        Assert.Equal(1, await model.ImportMediaFilesAsync(MediaInputTarget.SunoVideoReferences, [MediaFiles.Video(workspace.Paths.DataDirectory, 3)]));
        Assert.Equal(1, await model.ImportMediaFilesAsync(MediaInputTarget.SunoAudioReferences, [MediaFiles.Tone(workspace.Paths.DataDirectory, 8)]));
        var described = (await GenerateTrackAsync(model, "references")).GetProperty("input");
        Assert.Equal((1, 1, 1), (described.GetProperty("image_urls").GetArrayLength(), described.GetProperty("video_urls").GetArrayLength(), described.GetProperty("audio_urls").GetArrayLength()));
        model.Shutdown();
    });

    [Fact]
    public Task APerformanceIsCleanedAndRevoicedAndTheMicrophoneSaysWhyNot() => HeadlessApp.Run(async () =>
    {
        using var workspace = new ViewModelWorkspace(standIn.Http());
        var model = await workspace.BuildLicensedAsync();
        model.SelectAudioCommand.Execute(null);
        model.SelectedAudioGenerationMode = "Voice Clone";
        model.Prompt = "Good evening, and welcome to the show.";
        Assert.True(model.IsSpeechToSpeechMode);
        Assert.Equal("Record or import the source performance.", model.GenerationValidationMessage);
        // This machine has no microphone: recording takes the code's non-Windows branch.
        model.ToggleSpeechRecordingCommand.Execute(null);
        Assert.True(await AppRuntime.Until(() => model.SpeechStatus.Length > 0), model.ActivityText);
        Assert.Equal("Microphone: Microphone recording requires Windows.", model.SpeechStatus);

        Assert.Equal(1, await model.ImportMediaFilesAsync(MediaInputTarget.S2sSourceAudio, [MediaFiles.Tone(workspace.Paths.DataDirectory, 4, 220, "performance.flac")]));
        model.CleanSpeechSourceCommand.Execute(null);
        Assert.True(await AppRuntime.Until(() => model.HasValidSpeechCleanup, 30), model.SpeechStatus);
        Assert.False(model.GenerateCommand.CanExecute(null));
        Assert.Equal(1, await model.ImportMediaFilesAsync(MediaInputTarget.SourceAudio, [MediaFiles.Tone(workspace.Paths.DataDirectory, 6, name: "voice.flac")]));
        // The cleaned performance is uploaded once more for the new voice; it is not cleaned again.
        var sent = (await GenerateTrackAsync(model, "re-voice")).GetProperty("source_audio_url").GetString();
        Assert.StartsWith("https://", sent);
        Assert.Single(standIn.Host.State.Spending("fal"), entry => entry.Endpoint == "veed/clean-audio");
        model.Shutdown();
    });

    [Fact]
    public Task LyricsAreWrittenOnKieAndAppliedAndAVoicePreviewIsPaidOnce() => HeadlessApp.Run(async () =>
    {
        using var workspace = new ViewModelWorkspace(standIn.Http());
        var model = await workspace.BuildLicensedAsync();
        model.SelectAudioCommand.Execute(null);

        model.OpenLyricsGeneratorCommand.Execute(null);
        Assert.False(model.GenerateLyricsCommand.CanExecute(null));
        model.LyricsGenerationPrompt = "The last ferry home, late autumn";
        model.GenerateLyricsCommand.Execute(null);
        Assert.True(await AppRuntime.Until(() => model.HasLyricsCandidates, 60), model.LyricsGenerationError);
        var candidate = model.LyricsCandidates[0];
        model.ApplyLyricsCandidateCommand.Execute(candidate);
        Assert.Equal((candidate.Text, "Own lyrics", false), (model.Prompt, model.SelectedSunoCreationMode, model.IsLyricsGeneratorOpen));

        model.SelectedProvider = "fal.ai";
        model.SelectedAudioGenerationMode = "Text to Speech";
        Assert.True(model.PreviewSelectedTtsVoiceCommand.CanExecute(null));
        var charged = standIn.Host.State.Spending("fal").Length;
        await model.PreviewSelectedTtsVoiceAsync();
        Assert.Equal(charged + 1, standIn.Host.State.Spending("fal").Length);
        // The embedded player is the Windows build's, so the kept preview can't play here; asking
        // again reuses it rather than paying for another.
        await model.PreviewSelectedTtsVoiceAsync();
        Assert.Equal(charged + 1, standIn.Host.State.Spending("fal").Length);
        Assert.StartsWith("The saved voice preview could not be played.", model.TtsVoicePreviewStateText);
        model.Shutdown();
    });

    [Fact]
    public Task LyricsInterruptedAfterKieTookThemResumeWhenTheGeneratorOpensAgain() => HeadlessApp.Run(async () =>
    {
        using var workspace = new ViewModelWorkspace(standIn.Http());
        var model = await workspace.BuildLicensedAsync();
        model.SelectAudioCommand.Execute(null);
        model.OpenLyricsGeneratorCommand.Execute(null);
        model.LyricsGenerationPrompt = "A lighthouse that nobody keeps";
        model.GenerateLyricsCommand.Execute(null);
        string Saved() => File.Exists(workspace.Paths.StateFilePath) ? File.ReadAllText(workspace.Paths.StateFilePath) : "";
        Assert.True(await AppRuntime.Until(() => Saved().Contains("\"lyrics_")), model.LyricsGenerationStatus);
        var tasks = standIn.Host.State.Jobs.Count;
        model.Shutdown();
        Assert.True(await AppRuntime.Until(() => Saved().Contains("\"recovering\"")), Saved());

        var again = await workspace.BuildLicensedAsync();
        again.SelectAudioCommand.Execute(null);
        again.OpenLyricsGeneratorCommand.Execute(null);
        Assert.True(await AppRuntime.Until(() => again.HasLyricsCandidates, 30), again.LyricsGenerationError);
        Assert.Contains("lighthouse", again.LyricsCandidates[0].Text, StringComparison.OrdinalIgnoreCase);
        Assert.Equal(tasks, standIn.Host.State.Jobs.Count);
        again.Shutdown();
    });

    [Fact]
    public Task AudioStudioKeepsTheTextStyleAndAFavouriteVoice() => HeadlessApp.Run(async () =>
    {
        using var workspace = new ViewModelWorkspace(standIn.Http());
        var model = workspace.Build();
        await model.InitializeAsync();
        model.SelectAudioCommand.Execute(null);
        model.SelectedModel = "ElevenLabs V3";
        Assert.NotEmpty(model.VoiceTags);
        model.OpenAudioStudioCommand.Execute(null);
        model.AudioStudioDraft = "Welcome aboard. " + model.VoiceTags[0].Token + " Please take your seats.";
        model.AudioStudioStyleDraft = "Calm captain on the intercom";
        model.CancelAudioStudioCommand.Execute(null);
        Assert.Equal("", model.Prompt);
        model.OpenAudioStudioCommand.Execute(null);
        model.AudioStudioDraft = "Welcome aboard. " + model.VoiceTags[0].Token + " Please take your seats.";
        model.AudioStudioStyleDraft = "Calm captain on the intercom";
        model.ApplyAudioStudioCommand.Execute(null);
        Assert.Equal(("Welcome aboard. " + model.VoiceTags[0].Token + " Please take your seats.", "Calm captain on the intercom"), (model.Prompt, model.AudioStyleInstructions));

        Assert.False(model.IsSelectedVoiceFavorite);
        model.ToggleFavoriteVoiceCommand.Execute(null);
        Assert.True(model.IsSelectedVoiceFavorite);
        Assert.Contains(model.FavoriteVoiceOptions, option => option.Id == model.AudioVoice);
        await model.SaveNowAsync();
        model.Shutdown();

        using var again = new ViewModelWorkspace(standIn.Http(), workspace.Paths, workspace.Secrets);
        var restored = again.Build();
        await restored.InitializeAsync();
        Assert.Equal("Calm captain on the intercom", restored.AudioStyleInstructions);
        Assert.True(restored.IsSelectedVoiceFavorite);
        restored.Shutdown();
    });

    [Fact]
    public Task RussianLyricsTakeStressMarksBehindTheLicenceAndInvisibleSymbols() => HeadlessApp.Run(async () =>
    {
        using var workspace = new ViewModelWorkspace(standIn.Http());
        workspace.Secrets.Write(SecretKeys.ForProvider(AIProvider.Kie), "kie-test-key");
        var model = workspace.Build();
        await model.InitializeAsync();
        model.SelectAudioCommand.Execute(null);
        model.SelectedProvider = "KIE.ai";
        model.SelectedAudioGenerationMode = "Music";
        model.SelectedSunoCreationMode = "Own lyrics";
        model.Prompt = "Я иду домой по тёмной улице";
        Assert.True(model.CanEditSunoLyricsTools);

        model.SunoLyricsStressCommand.Execute(null);
        Assert.True(await AppRuntime.Until(() => model.ActivityText == "Сначала активируйте лицензию TalnoVel."), model.ActivityText);
        Assert.Equal("Я иду домой по тёмной улице", model.Prompt);

        // The view model asks for stress marks through its own product client, which goes out
        // through the machine's proxy; here its handler is the stand-in's.
        var product = (HttpClient)typeof(MainWindowViewModel).GetField("ProductHttpClient", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!;
        var handler = typeof(HttpMessageInvoker).GetField("_handler", BindingFlags.NonPublic | BindingFlags.Instance)!;
        var machine = handler.GetValue(product);
        handler.SetValue(product, handler.GetValue(workspace.Http));
        try
        {
            model.OnLicenseStatusChanged(true);
            model.SunoLyricsStressCommand.Execute(null);
            Assert.True(await AppRuntime.Until(() => model.IsSunoLyricsStressReviewOpen), model.ActivityText);
        }
        finally { handler.SetValue(product, machine); }
        // The stand-in stresses each word's last vowel: "иду", "домой" and "улице" get a mark; "тёмной" is left out.
        Assert.Equal("Я иду\u0301 домо\u0301й по тёмной улице\u0301", model.SunoLyricsStressPreview);
        Assert.Equal("Я иду домой по тёмной улице", model.Prompt);
        model.ApplySunoLyricsStressCommand.Execute(null);
        Assert.Equal("Я иду\u0301 домо\u0301й по тёмной улице\u0301", model.Prompt);
        model.Prompt = "Я иду домой по тёмной улице";
        model.SunoLyricsSymbolsCommand.Execute(null);
        Assert.NotEqual("Я иду домой по тёмной улице", model.Prompt);
        Assert.Equal("Я иду домой по тёмной улице", new string(model.Prompt.Where(character => !char.IsControl(character) && char.GetUnicodeCategory(character) != System.Globalization.UnicodeCategory.Format).ToArray()));
        model.Shutdown();
    });
}
