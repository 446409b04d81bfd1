using System.Reflection;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using TalnoVel.Windows.Models;
using TalnoVel.Windows.Services;
using TalnoVel.Windows.Tests.Support;
using TalnoVel.Windows.ViewModels;
using TalnoVel.Windows.Views;

namespace TalnoVel.Windows.Tests.Views;

/// <summary>Audio jobs from the window's controls, through the stand-in, behind the licence gate.</summary>
[Collection("stand-in")]
public class AudioJobTests(StandInFixture standIn)
{
    /// <summary>App's window over a licensed view model, in audio mode.</summary>
    private static async Task<(MainWindow Window, MainWindowViewModel Model)> AudioWindowAsync(ViewModelWorkspace workspace)
    {
        // OpenWindowAsync writes both providers' keys, switches the licence on, shows the window
        // and dismisses the welcome panel, so the window starts usable.
        var window = await workspace.OpenWindowAsync();
        var model = (MainWindowViewModel)window.DataContext!;
        // Clicking through Ui fails the test if the audio button is hidden, disabled or bound to
        // another command, so the mode switch itself is checked.
        Ui.Click(window, model.SelectAudioCommand);
        return (window, model);
    }

    /// <summary>The request that made the newest track.</summary>
    private static System.Text.Json.JsonElement Request(GalleryItemViewModel track) =>
        System.Text.Json.JsonDocument.Parse(track.Record.RequestPayloadJson!).RootElement;

    /// <summary>Clicks Generate and returns the request that made the new track.</summary>
    private static async Task<System.Text.Json.JsonElement> GenerateTrackAsync(Window window, string what) =>
        Request(await Generation.GenerateAsync(window, what));

    /// <summary>
    /// MiniMax speech with an emotion, then ElevenLabs V4, then the first track handed on to the
    /// avatar and lip-sync models.
    /// </summary>
    [Fact]
    public Task TextToSpeechBecomesAGalleryTrack() => HeadlessApp.Run(async () =>
    {
        using var workspace = new ViewModelWorkspace(standIn.Http());
        var (window, model) = await AudioWindowAsync(workspace);
        // The text goes into the window's box rather than model.Prompt, so the binding between
        // them is exercised too.
        window.PromptBox.Text = "Welcome back. Your render is ready.";
        // Choose fails unless the box listing exactly model.ModelOptions is visible and enabled.
        Ui.Choose(window, model.ModelOptions, "MiniMax Speech 2.8 HD");
        // The voice and language boxes show what is sent after their lists refill.
        var voice = window.FindControl<ComboBox>("VoiceCombo")!;
        // The failure message is the view model's voice id, so a mismatch shows what the model
        // holds against what the box shows.
        Assert.True(await AppRuntime.Until(() => (voice.SelectedItem as AudioVoiceOption)?.Id == model.AudioVoice
            && Equals(window.FindControl<ComboBox>("LanguageCombo")!.SelectedItem, model.AudioLanguage), 5), model.AudioVoice);
        // A speech setting is priced again, so the card keeps the quote the line shows.
        var quote = await Generation.RequotedAsync(model, () => Ui.Choose(window, model.AudioEmotionOptions, "happy"));
        // This MiniMax track is the one handed on below, even though an ElevenLabs track is made
        // after it.
        var track = await Generation.GenerateAsync(window, "MiniMax");
        Assert.True(track.IsAudio);
        Assert.Contains(quote, track.GenerationDetails);
        // The chosen emotion must reach the provider inside the voice_setting object of the stored
        // request.
        Assert.Equal("happy", Request(track).GetProperty("voice_setting").GetProperty("emotion").GetString());
        // ElevenLabs V4 asks for mp3, and its track is kept as one.
        Ui.Choose(window, model.ModelOptions, "ElevenLabs V4");
        // The kept file's extension is read from the record's local path.
        Assert.Equal(".mp3", Path.GetExtension((await Generation.GenerateAsync(window, "ElevenLabs V4")).Record.LocalPath));

        // The track is handed on as the speech of an avatar, then of a lip-sync.
        model.SendAudioToAvatarCommand.Execute(track);
        // Handing the track on imports it as a source; ActivityText explains a failure.
        Assert.True(await AppRuntime.Until(() => model.SourceAudioItem is not null), model.ActivityText);
        // One command changes mode, provider and model together.
        Assert.Equal(("Video", "fal.ai", "Kling Avatar Standard"), (model.Mode, model.SelectedProvider, model.SelectedModel));
        // Kept so the next step can tell when the lip-sync hand-on has put a new item in the slot.
        var avatarAudio = model.SourceAudioItem;
        Assert.True(await AppRuntime.Until(() =>
        {
            // The command is sent again on each poll while the avatar's item is still in place, so
            // a send that has no effect yet is retried; once the item changes, it stops.
            if (ReferenceEquals(model.SourceAudioItem, avatarAudio)) model.SendAudioToLipSyncCommand.Execute(track);
            // Done only when the lip-sync model is selected and the source audio is a new item,
            // not the avatar's one left over.
            return model.SelectedModel == "Kling Lip Sync Audio" && !ReferenceEquals(model.SourceAudioItem, avatarAudio);
        }), model.ActivityText);
        // Each test shuts its view model down itself, before the workspace disposes what it owns.
        model.Shutdown();
    });

    [Fact]
    public Task SpeechSettingsShapeHeyGenAndSunoSpeech() => HeadlessApp.Run(async () =>
    {
        using var workspace = new ViewModelWorkspace(standIn.Http());
        var (window, model) = await AudioWindowAsync(workspace);
        window.PromptBox.Text = "Welcome aboard the last ferry.";
        // HeyGen: the speech settings' expressiveness, and a speaker's recording in place of the voice.
        Ui.Choose(window, model.ModelOptions, "HeyGen Voice");
        // Both flags must hold, or the expressiveness and reference settings below would not apply
        // to this model.
        Assert.True(model.ShowsSpeech262Settings && model.IsHeygenSpeech);
        model.SpeechExpressiveness = 0.4;
        // The speaker's recording is a generated tone file in the workspace's data folder.
        model.HeygenReferencePath = MediaFiles.Tone(workspace.Paths.DataDirectory, 5, name: "speaker.flac");
        var heygen = await GenerateTrackAsync(window, "HeyGen");
        Assert.Equal(0.4, heygen.GetProperty("expressiveness").GetDouble());
        // The local file goes out as an https URL, so it was uploaded first rather than sent as a
        // path.
        Assert.StartsWith("https://", heygen.GetProperty("reference_audio_url").GetString());

        // Suno Speech is only offered after the provider switch, so the order of these choices
        // matters.
        Ui.Choose(window, model.ProviderOptions, "KIE.ai");
        Ui.Choose(window, model.ModelOptions, "Suno Speech");
        // Suno Speech replaces the regular TTS settings with its own.
        Assert.True(model.IsSunoSpeech && !model.ShowsRegularTtsSettings);
        (model.SpeechCreationMode, model.SpeechVariety, model.SpeechGender, model.SpeechBackgroundMusic) = ("Own script", 2, "Female", true);
        // Suno's fields sit in an "input" object of the request.
        var suno = (await GenerateTrackAsync(window, "Suno Speech")).GetProperty("input");
        // "Own script" sends the prompt as the script, and "Female" goes out as "f".
        Assert.Equal((model.Prompt, 2, "f", true), (suno.GetProperty("script").GetString(), suno.GetProperty("variety").GetInt32(),
            suno.GetProperty("gender").GetString(), suno.GetProperty("background_music").GetBoolean()));
        model.Shutdown();
    });

    [Fact]
    public Task SoundEffectsSunoMusicAndAPersonaFromIt() => HeadlessApp.Run(async () =>
    {
        using var workspace = new ViewModelWorkspace(standIn.Http());
        var (window, model) = await AudioWindowAsync(workspace);

        // Sound Effects changes the selected model, which is passed on below as the label for the
        // generation.
        Ui.Choose(window, model.AudioGenerationModeOptions, "Sound Effects");
        window.PromptBox.Text = "Rain on a tin roof";
        // The slider and check box are set on the controls, so their values reach the request only
        // through the bindings.
        window.FindControl<Slider>("EffectSecondsSlider")!.Value = 4;
        window.FindControl<CheckBox>("EffectLoopCheck")!.IsChecked = true;
        var effect = await Generation.GenerateAsync(window, model.SelectedModel);
        // A slider value of 4 must arrive as an integer 4 in duration_seconds, beside the loop
        // flag.
        Assert.Equal(("ElevenLabs Sound Effects V3", 4, true), (effect.Record.Model, Request(effect).GetProperty("duration_seconds").GetInt32(), Request(effect).GetProperty("loop").GetBoolean()));

        // The effect's endpoint is kept to tell when the song's model has taken over the price
        // line.
        var effectEndpoint = model.CurrentEndpointText;
        Ui.Choose(window, model.ProviderOptions, "KIE.ai");
        Ui.Choose(window, model.AudioGenerationModeOptions, "Music");
        window.PromptBox.Text = "A song about the last ferry home";
        // A described song needs a style, lyrics or a reference; the window says so beside Generate.
        Assert.True(await AppRuntime.Until(() => Ui.TextShowing(window, "Add a musical style, lyrics attachment or media reference for Suno Description mode.") is not null, 5));
        // Without a style the song has no price; the style typed then prices it.
        await Generation.PriceSettledAsync(model);
        // "—" is what the price line shows when no price can be quoted.
        Assert.Equal("—", model.GenerationPriceDisplayText);
        window.FindControl<TextBox>("SunoStyleBox")!.Text = "slow folk, acoustic guitar";
        // The song's card keeps its own quote, not the sound effect's charge.
        Assert.True(await AppRuntime.Until(() => model.CurrentEndpointText != effectEndpoint && model.EstimatedCostText != "—"));
        // Waits for repricing to finish so the quote read next is final, not an intermediate one.
        await Generation.PriceSettledAsync(model);
        var quoted = model.EstimatedCostText;
        var song = await Generation.GenerateAsync(window, "song");
        Assert.Equal("Suno Music", song.Record.Model);
        // The song's details hold the quote read before Generate, not the effect's charge.
        Assert.Contains(quoted, song.GenerationDetails);
        // The grid's card reads the price as the line quoted it, in the provider's own units.
        Ui.Click(window, model.ShowGridGalleryCommand);
        // TextShowing needs a block whose text equals the subtitle exactly; the quote must then be
        // part of it.
        Assert.Contains(quoted, Ui.TextShowing(window, song.GallerySubtitle)!.Text);

        // A persona is made from the finished song.
        Ui.Choose(window, model.AudioModelSelectionOptions, "Create Persona");
        // Takes the first entry of the persona sources list.
        Ui.Choose(window, model.SunoPersonaSources, model.SunoPersonaSources[0]);
        window.FindControl<TextBox>("SunoPersonaNameBox")!.Text = "Ferry singer";
        // With a name but no description, the validation line asks for all the missing parts.
        Assert.True(await AppRuntime.Until(() => Ui.TextShowing(window, "Choose a completed Suno track and enter a persona name and description.") is not null, 5));
        window.FindControl<TextBox>("SunoPersonaDescriptionBox")!.Text = "Warm, low folk voice";
        var generate = window.FindControl<Button>("GenerateButton")!;
        // Generate only becomes enabled once the description is typed; the validation message
        // explains a failure.
        Assert.True(await AppRuntime.Until(() => generate.IsEffectivelyEnabled, 5), model.GenerationValidationMessage);
        Ui.Click(generate);
        // The persona request is given a longer wait; ActivityText explains a failure.
        Assert.True(await AppRuntime.Until(() => model.SunoPersonas.Count == 1, 60), model.ActivityText);
        // The new persona is selected and named from the name box.
        Assert.Equal("Ferry singer", model.SelectedSunoPersona!.Name);
        model.Shutdown();
    });

    [Fact]
    public Task SunoSongsFromOwnLyricsAsAnInstrumentalAndWithReferences() => HeadlessApp.Run(async () =>
    {
        using var workspace = new ViewModelWorkspace(standIn.Http());
        var (window, model) = await AudioWindowAsync(workspace);
        Ui.Choose(window, model.ProviderOptions, "KIE.ai");
        Ui.Choose(window, model.AudioGenerationModeOptions, "Music");
        // Own lyrics makes title, style and prompt the song's custom fields.
        Ui.Choose(window, model.SunoCreationModeOptions, "Own lyrics");
        window.FindControl<TextBox>("SunoTitleBox")!.Text = "Ferry";
        window.FindControl<TextBox>("SunoStyleBox")!.Text = "slow folk";
        window.PromptBox.Text = "[Verse]\nThe last ferry leaves at nine\n[Chorus]\nTake me home";
        var own = (await GenerateTrackAsync(window, "own lyrics")).GetProperty("input");
        // Own lyrics turns custom_mode on and sends the prompt unchanged as the lyrics.
        Assert.Equal((true, model.Prompt), (own.GetProperty("custom_mode").GetBoolean(), own.GetProperty("lyrics").GetString()));
        Ui.Choose(window, model.SunoCreationModeOptions, "Instrumental");
        var instrumental = (await GenerateTrackAsync(window, "instrumental")).GetProperty("input");
        Assert.True(instrumental.GetProperty("instrumental").GetBoolean());
        // An instrumental leaves the lyrics field out entirely, not merely empty.
        Assert.False(instrumental.TryGetProperty("lyrics", out _));

        // References go with a described song: a picture, a clip and a melody; one taken off again is not sent.
        Ui.Choose(window, model.SunoCreationModeOptions, "Description");
        window.PromptBox.Text = "A song about the harbour lights";
        var cover = Path.Combine(workspace.Paths.DataDirectory, "cover.png");
        // Writes a fixed encoded picture as the song's image reference.
        File.WriteAllBytes(cover, Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR4nGP4z8DwHwAFAAH/iZk9HQAAAABJRU5ErkJggg=="));
        // Each drop waits until an input changes or a refusal is reported, so the drops run in
        // order.
        await Ui.DropAsync(window, MediaInputTarget.SunoImageReferences, cover);
        await Ui.DropAsync(window, MediaInputTarget.SunoVideoReferences, MediaFiles.Video(workspace.Paths.DataDirectory, 3));
        await Ui.DropAsync(window, MediaInputTarget.SunoAudioReferences, MediaFiles.Tone(workspace.Paths.DataDirectory, 8));
        await Ui.DropAsync(window, MediaInputTarget.SunoAudioReferences, MediaFiles.Tone(workspace.Paths.DataDirectory, 7, 220, "second.flac"));
        // Two drops on the same audio slot add to the list rather than replace its entry.
        Assert.True(await AppRuntime.Until(() => model.SunoAudioReferences.Count == 2), model.ActivityText);
        // The remove button bound to the second reference is clicked, so that reference should not
        // be sent.
        Ui.Click(window, model.RemoveSunoReferenceCommand, model.SunoAudioReferences[1]);
        // One that can't be saved is taken back out of the list and the gallery.
        File.Delete(workspace.Paths.StateFilePath);
        // A folder where the state file belongs makes saving fail, so the next import can't be
        // kept.
        Directory.CreateDirectory(workspace.Paths.StateFilePath);
        await Ui.DropAsync(window, MediaInputTarget.SunoAudioReferences, MediaFiles.Tone(workspace.Paths.DataDirectory, 6, 330, "third.flac"));
        // The failed save is reported in ActivityText.
        Assert.True(await AppRuntime.Until(() => model.ActivityText.StartsWith("Could not import media")), model.ActivityText);
        // The folder is removed so later saves work again.
        Directory.Delete(workspace.Paths.StateFilePath);
        // Only the first audio reference is left: the second was removed and the third rolled
        // back.
        Assert.Single(model.SunoAudioReferences);
        // The rolled-back import must not linger in the gallery; it is looked up by its file name,
        // used as its prompt.
        Assert.DoesNotContain(model.GalleryItems, item => item.Record.Prompt == "third.flac");
        var described = (await GenerateTrackAsync(window, "references")).GetProperty("input");
        // One URL per kind: the removed and the rolled-back references are not sent.
        Assert.Equal((1, 1, 1), (described.GetProperty("image_urls").GetArrayLength(), described.GetProperty("video_urls").GetArrayLength(), described.GetProperty("audio_urls").GetArrayLength()));
        model.Shutdown();
    });

    [Fact]
    public Task APerformanceIsCleanedAndRevoicedAndTheMicrophoneSaysWhyNot() => HeadlessApp.Run(async () =>
    {
        using var workspace = new ViewModelWorkspace(new HttpClient(new LoseFirstCleanup { InnerHandler = standIn.Handler() }));
        var (window, model) = await AudioWindowAsync(workspace);
        Ui.Choose(window, model.AudioGenerationModeOptions, "Voice Clone");
        window.PromptBox.Text = "Good evening, and welcome to the show.";
        // Before a performance is given, the window says it is needed.
        Assert.True(await AppRuntime.Until(() => Ui.TextShowing(window, "Record or import the source performance.") is not null, 5));
        // This machine has no microphone: recording takes the code's non-Windows branch.
        Ui.Click(window.FindControl<Button>("SpeechRecordButton")!);
        // The recorder's message shows with the "Microphone: " prefix.
        Assert.True(await AppRuntime.Until(() => Ui.TextShowing(window, "Microphone: Microphone recording requires Windows.") is not null), model.SpeechStatus);

        // The performance goes into the speech-to-speech source slot.
        await Ui.DropAsync(window, MediaInputTarget.S2sSourceAudio, MediaFiles.Tone(workspace.Paths.DataDirectory, 4, 220, "performance.flac"));
        // The first cleanup request is lost on the way; asking again is not refused.
        Ui.Click(window, model.CleanSpeechSourceCommand);
        // The handler's exception message becomes the speech status.
        Assert.True(await AppRuntime.Until(() => model.SpeechStatus == "Connection lost."), model.SpeechStatus);
        Ui.Click(window, model.CleanSpeechSourceCommand);
        // A second click after the failure is accepted and completes the cleanup.
        Assert.True(await AppRuntime.Until(() => model.HasValidSpeechCleanup, 30), model.SpeechStatus);
        // A cleaned performance alone does not enable Generate; a voice sample is still needed.
        Assert.False(window.FindControl<Button>("GenerateButton")!.IsEffectivelyEnabled);
        await Ui.DropAsync(window, MediaInputTarget.SourceAudio, MediaFiles.Tone(workspace.Paths.DataDirectory, 6, name: "voice.flac"));
        // The cleaned performance is uploaded once more for the new voice; it is not cleaned again.
        var sent = (await GenerateTrackAsync(window, "re-voice")).GetProperty("source_audio_url").GetString();
        Assert.StartsWith("https://", sent);
        Assert.Single(standIn.Host.State.Spending("fal"), entry => entry.Endpoint == "veed/clean-audio");
        model.Shutdown();
    });

    /// <summary>Loses the first cleanup request, as a dropped connection does.</summary>
    private sealed class LoseFirstCleanup : DelegatingHandler
    {
        /// <summary>
        /// Set by the first matching request; the handler serves one client of one test.
        /// </summary>
        private bool _lost;

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) =>
            !_lost && request.RequestUri!.AbsolutePath.Contains("veed/clean-audio") && (_lost = true)
                ? throw new HttpRequestException("Connection lost.") : base.SendAsync(request, cancellationToken);
    }

    [Fact]
    public Task LyricsAreWrittenOnKieAndAppliedAndAVoicePreviewIsPaidOnce() => HeadlessApp.Run(async () =>
    {
        using var workspace = new ViewModelWorkspace(standIn.Http());
        var (window, model) = await AudioWindowAsync(workspace);

        Ui.Click(window, model.OpenLyricsGeneratorCommand);
        // The lyrics Generate button is disabled until a description is typed.
        Assert.False(Ui.Button(window, model.GenerateLyricsCommand).IsEffectivelyEnabled);
        window.FindControl<TextBox>("LyricsBox")!.Text = "The last ferry home, late autumn";
        Ui.Click(window, model.GenerateLyricsCommand);
        // Lyrics generation is given a longer wait; the error text explains a failure.
        Assert.True(await AppRuntime.Until(() => model.HasLyricsCandidates, 60), model.LyricsGenerationError);
        // Each draft shows its title and text, not the record.
        var candidate = model.LyricsCandidates[0];
        Assert.NotNull(Ui.TextShowing(window, candidate.Title));
        Assert.NotNull(Ui.TextShowing(window, candidate.Text));
        // Applying a draft fills the prompt, switches to Own lyrics and closes the generator, as
        // the next check reads.
        Ui.Click(window, model.ApplyLyricsCandidateCommand, candidate);
        Assert.Equal((candidate.Text, "Own lyrics", false), (window.PromptBox.Text, model.SelectedSunoCreationMode, model.IsLyricsGeneratorOpen));

        Ui.Choose(window, model.ProviderOptions, "fal.ai");
        Ui.Choose(window, model.AudioGenerationModeOptions, "Text to Speech");
        // Spending is shared across the collection, so the count before the preview is the
        // baseline.
        var charged = standIn.Host.State.Spending("fal").Length;
        Ui.Click(window, model.PreviewSelectedTtsVoiceCommand);
        Assert.True(await AppRuntime.Until(() => model.TtsVoicePreviewStateText.StartsWith("The saved voice preview could not be played.")), model.TtsVoicePreviewStateText);
        // The first preview costs exactly one charge, even though it can't play.
        Assert.Equal(charged + 1, standIn.Host.State.Spending("fal").Length);
        // The embedded player is the Windows build's, so the kept preview can't play here; asking
        // again reuses it rather than paying for another.
        Ui.Click(window, model.PreviewSelectedTtsVoiceCommand);
        // The second preview ends without a new request, leaving the count unchanged.
        Assert.True(await AppRuntime.Until(() => !model.IsPreviewingTtsVoice));
        Assert.Equal(charged + 1, standIn.Host.State.Spending("fal").Length);
        // The preview state is also shown in the window.
        Assert.NotNull(Ui.TextShowing(window, model.TtsVoicePreviewStateText));
        model.Shutdown();
    });

    [Fact]
    public Task LyricsInterruptedAfterKieTookThemResumeWhenTheGeneratorOpensAgain() => HeadlessApp.Run(async () =>
    {
        // No window here: commands run straight on the view model.
        using var workspace = new ViewModelWorkspace(standIn.Http());
        var model = await workspace.BuildLicensedAsync();
        model.SelectAudioCommand.Execute(null);
        model.OpenLyricsGeneratorCommand.Execute(null);
        model.LyricsGenerationPrompt = "A lighthouse that nobody keeps";
        model.GenerateLyricsCommand.Execute(null);
        // Empty while no state file exists, so the waits below simply keep polling.
        string Saved() => File.Exists(workspace.Paths.StateFilePath) ? File.ReadAllText(workspace.Paths.StateFilePath) : "";
        // Waits until the saved state holds a quoted value beginning "lyrics_", that is, the task
        // is on record.
        Assert.True(await AppRuntime.Until(() => Saved().Contains("\"lyrics_")), model.LyricsGenerationStatus);
        var tasks = standIn.Host.State.Jobs.Count;
        // Shuts down while the lyrics task is still pending.
        model.Shutdown();
        // After shutdown, the saved state marks the task as recovering.
        Assert.True(await AppRuntime.Until(() => Saved().Contains("\"recovering\"")), Saved());

        // A new view model over the same workspace reads the saved state.
        var again = await workspace.BuildLicensedAsync();
        again.SelectAudioCommand.Execute(null);
        again.OpenLyricsGeneratorCommand.Execute(null);
        // Opening the generator resumes the pending task and brings in its drafts.
        Assert.True(await AppRuntime.Until(() => again.HasLyricsCandidates, 30), again.LyricsGenerationError);
        Assert.Contains("lighthouse", again.LyricsCandidates[0].Text, StringComparison.OrdinalIgnoreCase);
        Assert.Equal(tasks, standIn.Host.State.Jobs.Count);
        again.Shutdown();
    });

    [Fact]
    public Task AudioStudioKeepsTheTextStyleAndAFavouriteVoice() => HeadlessApp.Run(async () =>
    {
        using var workspace = new ViewModelWorkspace(standIn.Http());
        var (window, model) = await AudioWindowAsync(workspace);
        Ui.Choose(window, model.ModelOptions, "Gemini 3.1 Flash TTS");
        Ui.Click(window, model.OpenAudioStudioCommand);
        var (studio, style) = (window.FindControl<TextBox>("AudioStudioTextBox")!, window.FindControl<TextBox>("AudioStudioStyleBox")!);
        studio.Text = "Welcome aboard.";
        style.Text = "Calm captain on the intercom";
        // Cancelling discards the studio's text, so the prompt stays empty.
        Ui.Click(window, model.CancelAudioStudioCommand);
        // A null prompt text counts as empty here.
        Assert.Equal("", window.PromptBox.Text ?? "");
        Ui.Choose(window, model.ModelOptions, "ElevenLabs V3");
        Ui.Click(window, model.OpenAudioStudioCommand);
        studio.Text = "Welcome aboard. ";
        // The caret goes to the end, where the tag below is inserted.
        studio.CaretIndex = studio.Text.Length;
        // A voice tag goes into the studio's text at the caret.
        var tag = model.VoiceTags[0].Token;
        Ui.Click(window, model.InsertLyricsTokenCommand, tag);
        Assert.Equal("Welcome aboard. " + tag, studio.Text);
        Ui.Click(window, model.ApplyAudioStudioCommand);
        // Applying copies the studio's text, tag included, into the prompt.
        Assert.Equal("Welcome aboard. " + tag, window.PromptBox.Text);
        Ui.Choose(window, model.ModelOptions, "Gemini 3.1 Flash TTS");
        Ui.Click(window, model.OpenAudioStudioCommand);
        style.Text = "Calm captain on the intercom";
        Ui.Click(window, model.ApplyAudioStudioCommand);
        // For Gemini, the studio's style goes into the style instructions, not the prompt.
        Assert.Equal("Calm captain on the intercom", model.AudioStyleInstructions);

        Assert.False(model.IsSelectedVoiceFavorite);
        Ui.Click(window, model.ToggleFavoriteVoiceCommand);
        Assert.True(model.IsSelectedVoiceFavorite);
        Assert.Contains(model.FavoriteVoiceOptions, option => option.Id == model.AudioVoice);
        // Saved before shutdown, so the second workspace reads these settings from disk.
        await model.SaveNowAsync();
        model.Shutdown();

        // Same data folder and secrets, but a fresh state store, task list and view model.
        using var again = new ViewModelWorkspace(standIn.Http(), workspace.Paths, workspace.Secrets);
        var restored = again.Build();
        await restored.InitializeAsync();
        Assert.Equal("Calm captain on the intercom", restored.AudioStyleInstructions);
        // The favourite voice survives the restart along with the style.
        Assert.True(restored.IsSelectedVoiceFavorite);
        restored.Shutdown();
    });

    [Fact]
    public Task RussianLyricsTakeStressMarksBehindTheLicenceAndInvisibleSymbols() => HeadlessApp.Run(async () =>
    {
        using var workspace = new ViewModelWorkspace(standIn.Http());
        var (window, model) = await AudioWindowAsync(workspace);
        Ui.Choose(window, model.ProviderOptions, "KIE.ai");
        Ui.Choose(window, model.AudioGenerationModeOptions, "Music");
        Ui.Choose(window, model.SunoCreationModeOptions, "Own lyrics");
        window.PromptBox.Text = "Hello world";
        // Kept so the same button can be clicked again after the licence changes.
        var stress = Ui.Button(window, model.SunoLyricsStressCommand);
        Ui.Click(stress);
        // Text with no Russian words yields the message that none need stress.
        Assert.True(await AppRuntime.Until(() => Ui.TextShowing(window, "Нет русских слов, которым нужно добавить ударение") is not null), model.ActivityText);
        window.PromptBox.Text = "Я иду домой по тёмной улице";
        model.OnLicenseStatusChanged(false);
        // Executed on the view model directly, with the licence off.
        model.SunoLyricsStressCommand.Execute(null);
        Assert.True(await AppRuntime.Until(() => model.ActivityText == "Сначала активируйте лицензию TalnoVel."), model.ActivityText);
        // The refused request leaves the prompt unchanged.
        Assert.Equal("Я иду домой по тёмной улице", model.Prompt);

        // The view model asks for stress marks through its own product client, which goes out
        // through the machine's proxy; here its handler is the stand-in's.
        var product = (HttpClient)typeof(MainWindowViewModel).GetField("ProductHttpClient", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!;
        // The private handler field of HttpMessageInvoker, which HttpClient derives from, is read
        // and set by reflection.
        var handler = typeof(HttpMessageInvoker).GetField("_handler", BindingFlags.NonPublic | BindingFlags.Instance)!;
        // The product client's own handler is kept to be put back afterwards.
        var machine = handler.GetValue(product);
        handler.SetValue(product, handler.GetValue(workspace.Http));
        try
        {
            model.OnLicenseStatusChanged(true);
            Ui.Click(stress);
            // With the licence back, the stress request opens the review instead of being refused.
            Assert.True(await AppRuntime.Until(() => model.IsSunoLyricsStressReviewOpen), model.ActivityText);
        }
        finally { handler.SetValue(product, machine); }
        // The stand-in stresses each word's last vowel: "иду", "домой" and "улице" get a mark; "тёмной" is left out.
        Assert.Equal("Я иду\u0301 домо\u0301й по тёмной улице\u0301", window.FindControl<TextBox>("StressPreviewBox")!.Text);
        // The review only previews; the prompt keeps the lyrics until they are applied.
        Assert.Equal("Я иду домой по тёмной улице", window.PromptBox.Text);
        Ui.Click(window, model.ApplySunoLyricsStressCommand);
        // Applying copies the marked text into the prompt.
        Assert.Equal("Я иду\u0301 домо\u0301й по тёмной улице\u0301", window.PromptBox.Text);
        // As the status says, Ctrl+Z in the prompt box brings the lyrics back.
        window.PromptBox.Focus();
        // Ctrl+Z is pressed and released in the focused prompt box, as a keyboard would.
        window.KeyPressQwerty(PhysicalKey.Z, RawInputModifiers.Control);
        window.KeyReleaseQwerty(PhysicalKey.Z, RawInputModifiers.Control);
        Assert.Equal("Я иду домой по тёмной улице", window.PromptBox.Text);
        // The view model's prompt follows the box after the undo.
        Assert.True(await AppRuntime.Until(() => model.Prompt == "Я иду домой по тёмной улице"));
        Ui.Click(window, model.SunoLyricsSymbolsCommand);
        // The symbols command changes the text.
        Assert.NotEqual("Я иду домой по тёмной улице", window.PromptBox.Text);
        // Removing control and format characters gives back the original lyrics, so only invisible
        // characters were added.
        Assert.Equal("Я иду домой по тёмной улице", new string(window.PromptBox.Text!.Where(character => !char.IsControl(character) && char.GetUnicodeCategory(character) != System.Globalization.UnicodeCategory.Format).ToArray()));
        model.Shutdown();
    });
}
