/*
 * Turns the current form state into a queued video or audio generation job. Each path captures a
 * router session for the provider, checks the model and inputs, and builds the options. It then
 * runs request construction once without sending, so bad input shows up as activity text rather
 * than a failed job. A record is built with a cost estimate and the options as JSON, added as
 * pending, and handed to ExecuteProviderJobAsync with a job delegate. Every rejection sets
 * ActivityText and returns before any record is created.
 */
using Avalonia;
using Avalonia.Media;
using TalnoVel.Windows.Models;
using TalnoVel.Windows.Services;
using System.Text.Json;

namespace TalnoVel.Windows.ViewModels;

public sealed partial class MainWindowViewModel : ViewModelBase
{
    private async Task GenerateAsync()
    {
        // The using scope is disposed on every exit path, including each early return below.
        using var providerInvocation = TrackProviderInvocation();
        var provider = CurrentProvider;
        var model = VideoModelCatalog.FindByDisplayName(SelectedModel);

        // Provider-specific options are applied only to a found model; a null model stays null and
        // is rejected further down.
        model = model is null ? null : ProviderModelCatalog.WithProviderOptions(provider, model);
        if (!CanSubmitGeneration)
        {
            ActivityText = GenerationValidationMessage ?? Localized("Check generation inputs.", "Проверьте данные для генерации.");
            return;
        }
        IProviderGenerationRouter providerRouter;
        try
        {
            // The router session is captured once here and passed to the job, so the job uses the
            // session taken at submit time.
            providerRouter = RequireProviderRouter(provider).CaptureSession(provider);
        }
        catch (Exception exception)
        {
            ActivityText = exception.Message;
            return;
        }
        // Kling Lip Sync Text takes its speech from the lip-sync field rather than the main prompt.
        var prompt = model is not null && model.Id == VideoModelId.KlingLipSyncText
            ? LipSyncText
            : Prompt;
        if (model is null || !ProviderModelCatalog.Supports(provider, model.Id))
        {
            ActivityText = "Video model is unavailable through this provider.";
            return;
        }
        // An empty prompt is allowed in two cases: Manual Kling multi-shot mode with at least one
        // storyboard shot, or Fal Kling 4 with at least one shot. For example, a blank prompt in
        // Manual mode with two storyboard shots passes this check.
        if (model.RequiresPrompt && string.IsNullOrWhiteSpace(prompt) && (!ShowsKlingMultiShotPanel || SelectedKlingShotMode != "Manual" || StoryboardShots.Count == 0) && !(IsFalKling4 && _kling4.Shots is { Count: > 0 }))
        {
            ActivityText = Localized("Write a prompt before generating.", "Напишите промпт перед генерацией.");
            return;
        }
        VideoGenerationOptions options;
        // The compiled prompt goes into the options, while the raw prompt is kept for the record.
        var effectivePrompt = CompiledPrompt(prompt);
        try
        {
            options = CaptureVideoOptions(model, effectivePrompt, prompt);
            // The built request is discarded; only whether construction throws matters here.
            ProviderRequestFactory.CreateVideo(provider, options);
            VideoInputValidator.Validate(provider, options);
            if (VideoGenerationRequestFactory.IsSeedance(options.Model))
                SeedanceReferenceValidator.Validate(provider, options);
            // The seed is trimmed before parsing, so " 42 " passes but "1.5" throws and is
            // reported as activity text.
            if (!string.IsNullOrWhiteSpace(VideoSeed) && ShowsVideoSeed && !int.TryParse(VideoSeed.Trim(), out _))
                throw new ArgumentException("Seed must be a whole number or empty.");
        }
        catch (Exception exception)
        {
            ActivityText = exception.Message;
            return;
        }
        FaceGridSnapshot? faceGridSnapshot = CaptureFaceGridSnapshot(model.Id);
        // The options are unchanged since the check above, so rebuilding the request here is only
        // to read its endpoint.
        var endpoint = ProviderRequestFactory.CreateVideo(provider, options).Endpoint;
        // The quoted estimate is preferred; the static estimator below only fills in when none was
        // captured.
        var capturedEstimate = CaptureLiveEstimate(endpoint, VideoPriceConfiguration(provider, options));

        var record = CaptureGenerationRecord(
            provider,
            "video",
            model.DisplayName,
            prompt,
            options.Prompt);
        // For Fal Seedance 2 variants the duration is automatic only when a source or reference
        // video is given. For example, Seedance2Fast with one reference video gives true. Other
        // models need AutomaticDuration true and no ManualEditDuration.
        record.AutomaticVideoDuration = provider == AIProvider.Fal
            && (options.Model is VideoModelId.Seedance2 or VideoModelId.Seedance2Fast or VideoModelId.Seedance2Omni or VideoModelId.Seedance2AudioImage)
                ? options.SourceVideoUrl is not null || options.ReferenceVideoUrls is { Count: > 0 }
                : options.RequestOptions?.AutomaticDuration == true && options.RequestOptions.ManualEditDuration is null;
        record.VideoDurationSeconds = options.Duration;
        record.NativeAudio = options.NativeAudio;
        // No-speech is recorded only when native audio is on and the option is shown, and never
        // for Seedance models or Kling4Pro.
        record.VideoNoSpeak = options.NativeAudio
            && VideoNoSpeak
            && ShowsNoSpeech
            && !VideoGenerationRequestFactory.IsSeedance(options.Model)
            && options.Model != VideoModelId.Kling4Pro;
        // The fallback estimate is computed with 0 and null as its extra arguments.
        var estimate = capturedEstimate
            ?? ProviderCostEstimator.EstimateVideo(provider, options, 0, null);
        record.EstimatedCost = estimate?.Total;
        record.Currency = estimate?.Currency ?? "USD";
        record.ReferencePaths = LocalVideoInputPaths(options).ToList();
        record.GenerationOptionsJson = JsonSerializer.Serialize(options, GenerationJsonOptions);
        // Both JSON fields hold the same serialized options.
        record.GenerationInputsJson = record.GenerationOptionsJson;
        // The pending item exists before the job starts, and the job delegate receives the
        // cancellation token from ExecuteProviderJobAsync.
        var item = AddPendingGeneration(record);
        await ExecuteProviderJobAsync(item, ct => GenerateVideoJobAsync(record, item, providerRouter, provider, options, faceGridSnapshot, ct), providerRouter);
    }

    private async Task GenerateAudioAsync()
    {
        // Suno persona creation skips invocation tracking and every check below.
        if (IsSunoPersona)
        {
            await CreateSunoPersonaAsync(false);
            return;
        }

        using var providerInvocation = TrackProviderInvocation();
        var provider = CurrentProvider;
        var model = AudioModelCatalog.FindByDisplayName(SelectedModel);
        if (!CanSubmitGeneration)
        {
            ActivityText = GenerationValidationMessage ?? Localized("Check generation inputs.", "Проверьте данные для генерации.");
            return;
        }
        IProviderGenerationRouter providerRouter;
        try
        {
            providerRouter = RequireProviderRouter(provider).CaptureSession(provider);
        }
        catch (Exception exception)
        {
            ActivityText = exception.Message;
            return;
        }
        // In speech-to-speech mode the prompt is a label built from the source file name; with no
        // source item the name part is empty.
        var prompt = IsSpeechToSpeechMode ? $"Speech-to-Speech · {Path.GetFileName(SpeechSourceItem?.Record.LocalPath)}" : Prompt;
        if (model is null || !ProviderModelCatalog.Supports(provider, model.Id))
        {
            ActivityText = "Audio model is unavailable through this provider.";
            return;
        }
        // A voice sample selection is attached only in voice-clone mode.
        var options = BuildAudioGenerationOptions(model, prompt) with
        {
            VoiceSampleSelection = IsVoiceCloneMode
                ? MediaSelectionPlanner.Normalize(SourceAudioItem?.Record.SourceSelection)
                : null
        };
        // IndexTTS2 needs a voice sample path that exists as a local file.
        if (options.Mode == AudioGenerationMode.IndexTTS2
            && (options.VoiceSampleUrl is null || !File.Exists(options.VoiceSampleUrl)))
        {
            ActivityText = Localized("Add a voice sample.", "Добавьте образец голоса.");
            return;
        }
        if (Release262Audio.IsHeygen(options.Model))
        {
            var validationPath = options.VoiceSampleUrl;
            // Heygen allows no voice reference at all, but rejects a path whose file is gone.
            if (validationPath is not null && !File.Exists(validationPath))
            {
                ActivityText = Localized(
                    "Voice reference is missing. Choose it again.",
                    "Референс голоса отсутствует. Выберите его заново.");
                return;
            }
        }
        if (options.Mode == AudioGenerationMode.IndexTTS2)
        {
            // The null-forgiving operator holds because the IndexTTS2 check above already required
            // a non-null, existing sample. Missing metadata leaves the sample duration null.
            var metadata = await WindowsInputMetadataReader.AudioAsync(options.VoiceSampleUrl!);
            var captured = options with { VoiceSampleDurationSeconds = metadata?.DurationSeconds };
            options = captured;
        }
        try
        {
            // Null speaker embedding URL and cloned voice id are filled from fixed values for this
            // check only. Only the other options decide whether it throws, and the real options
            // keep their nulls.
            ProviderRequestFactory.CreateAudio(provider, options with
            {
                SpeakerEmbeddingUrl = options.SpeakerEmbeddingUrl
                    ?? "https://fal.media/validation/embedding",
                ClonedVoiceId = options.ClonedVoiceId ?? "validation-voice"
            });
        }
        catch (Exception exception)
        {
            ActivityText = exception.Message;
            return;
        }
        var record = CaptureGenerationRecord(
            provider,
            "audio",
            model.DisplayName,
            prompt,
            options.Text);
        // Audio pricing uses its own speech pricing endpoint, not the request endpoint.
        var endpoint = ProviderRequestFactory.AudioSpeechPricingEndpoint(provider, options);
        var estimate = CaptureLiveEstimate(endpoint, AudioPriceConfiguration(provider, options))
            ?? ProviderCostEstimator.EstimateAudio(provider, options, null);
        record.EstimatedCost = estimate?.Total;
        record.Currency = estimate?.Currency ?? "USD";
        record.SunoOperation = options.Suno?.Operation;
        record.SunoModelVersion = options.Suno?.ModelVersion;
        record.AudioVoice = options.Voice;
        record.AudioLanguage = options.Language;
        record.AudioStyleInstructions = options.StyleInstructions;
        record.AudioEmotion = options.Emotion;
        record.AudioSpeed = options.Speed;
        record.AudioPitch = options.Pitch;
        record.AudioStability = options.Stability;
        record.AudioTemperature = options.Temperature;
        // InfiniteTalk records the source audio and the voice sample; OfType drops a null source.
        if (options.VoiceSampleUrl is not null) record.ReferencePaths = (options.Model == AudioModelId.InfiniteTalk ? new []{options.SourceAudioUrl,options.VoiceSampleUrl} : new []{options.VoiceSampleUrl}).OfType<string>().ToList();
        // Suno reference paths replace any set on the previous line, in the order images, videos,
        // audio.
        if (options.Suno is not null) record.ReferencePaths = (options.Suno.ImageUrls ?? Enumerable.Empty<string>()).Concat(options.Suno.VideoUrls ?? Enumerable.Empty<string>()).Concat(options.Suno.AudioUrls ?? Enumerable.Empty<string>()).ToList();
        record.GenerationOptionsJson = JsonSerializer.Serialize(options, GenerationJsonOptions);
        var item = AddPendingGeneration(record);
        // This calls the job overload of GenerateAudioAsync that takes the record and router, not
        // this method.
        await ExecuteProviderJobAsync(item, ct => GenerateAudioAsync(record, item, providerRouter, provider, options, ct), providerRouter);
    }
}
