/*
 * Prepares the inputs for an audio generation request and then runs it. Depending on the model and
 * mode, it converts the speech source, voice sample or Suno media and uploads local files through
 * the router. Each upload's URL replaces the local path in the options. It then stores the options
 * as recovery context, marks submission as started and saves before generating. It returns a
 * deferred action that applies the outcomes.
 */
using System.Text.Json;
using System.IO;
using System.Net.Http;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using Avalonia.Threading;
using LibVLCSharp.Shared;
using TalnoVel.Windows.Models;
using TalnoVel.Windows.Services;
namespace TalnoVel.Windows.ViewModels;
public sealed partial class MainWindowViewModel : ViewModelBase
{
    /// <summary>
    /// The outcomes are not applied here; the returned action applies them later, whenever the
    /// caller runs it.
    /// </summary>
    private async Task<Action> GenerateAudioAsync(GenerationRecord record, GalleryItemViewModel item, IProviderGenerationRouter router, AIProvider provider, AudioGenerationOptions options, CancellationToken ct)
    {
        if (options.Model == AudioModelId.ChatterboxHdSpeechToSpeech)
        {
            var preparedSource = await PrepareSpeechSourceAsync(options, router, ct);
            options = options with
            {
                SourceAudioUrl = await router.UploadFileAsync(provider, preparedSource.Path, ct),
                SourceAudioDurationSeconds = preparedSource.Metadata.DurationSeconds,
                SpeechCleanupRequired = false
            };
        }
        // Runs only when the voice sample points to an existing local file, so a value that is
        // already remote passes through unchanged.
        if ((options.Mode == AudioGenerationMode.VoiceClone || Release262Audio.IsHeygen(options.Model)) &&
            options.VoiceSampleUrl is { } voicePath && File.Exists(voicePath))
        {
            // The derived copy goes under the references Derived/Audio folder and honours the
            // chosen sample selection.
            var preparedVoice = await WindowsAudioInputPreparer.PrepareAsync(
                voicePath,
                Path.Combine(ReferencesDirectory, "Derived", "Audio"),
                ct,
                selection: options.VoiceSampleSelection);
            options = options with
            {
                VoiceSampleUrl = await router.UploadFileAsync(provider, preparedVoice.Path, ct),
                VoiceSampleDurationSeconds = preparedVoice.Metadata.DurationSeconds
            };
        }
        if (options.Model == AudioModelId.Suno && options.Suno is { } sunoOptions)
        {
            var preparedSuno = await ResolveSunoMediaAsync(sunoOptions, router, ct);
            options = options with { Suno = preparedSuno };
        }
        // Serialized after every upload, so the recovery context holds uploaded URLs rather than
        // local paths.
        record.RecoveryContextJson = JsonSerializer.Serialize(options, GenerationJsonOptions);
        StoreAudioStageRequest(record, provider, options);
        // The started flag and request are saved before the router call begins.
        record.SubmissionStarted = true;
        await SaveNowAsync(ct);
        var outcomes = await router.GenerateAudioVariationsAsync(provider, options, progress => PersistGenerationProgressAsync(item, progress), ct);
        // Elapsed time is computed when this action is built, right after generation returns, not
        // when the caller invokes it.
        return () => ApplyCompletedAudioOutcomes(item, outcomes, DateTimeOffset.UtcNow - record.CreatedAt);
    }
}
