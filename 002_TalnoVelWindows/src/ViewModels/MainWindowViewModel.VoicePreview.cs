/*
 * Plays a paid sample of the selected text-to-speech voice through fal or KIE, reusing a cached
 * sample when the preview service reports one. The command's can-execute state follows
 * CanPreviewTtsVoice and is re-raised when the busy flag or any listed input changes.
 * PreviewSelectedTtsVoiceAsync validates, builds options, requests the sample with UI-thread
 * progress updates, then plays it in one lazily created VLC controller. The running request's
 * cancellation source is kept in _voicePreviewCancellation so ShutdownTtsVoicePreview can cancel
 * it and dispose the player.
 */
using System.Windows.Input;
using Avalonia.Controls;
using TalnoVel.Windows.Models;
using TalnoVel.Windows.Services;

namespace TalnoVel.Windows.ViewModels;

public sealed partial class MainWindowViewModel
{
    public ICommand PreviewSelectedTtsVoiceCommand { get; private set; } = null!;
    public bool IsPreviewingTtsVoice
    {
        get => _isPreviewingTtsVoice;
        // Only a real change re-raises preview availability and the command state.
        private set { if (SetProperty(ref _isPreviewingTtsVoice, value)) RaiseTtsVoicePreviewProperties(); }
    }
    public bool CanPreviewTtsVoice => CanGenerate && !IsPreviewingTtsVoice &&
        CurrentProvider is AIProvider.Fal or AIProvider.Kie && CurrentAudioMode == AudioGenerationMode.TextToSpeech &&
        IsProviderConfigured && !string.IsNullOrWhiteSpace(AudioVoice);
    public string TtsVoicePreviewStateText
    {
        get => _ttsVoicePreviewStateText;
        private set => SetProperty(ref _ttsVoicePreviewStateText, value);
    }
    private void InitializeTtsVoicePreview()
    {
        PreviewSelectedTtsVoiceCommand = new RelayCommand(
            () => _ = PreviewSelectedTtsVoiceAsync(), () => CanPreviewTtsVoice);
        PropertyChanged += (_, args) =>
        {
            if (args.PropertyName is nameof(CurrentProvider) or nameof(SelectedModel) or nameof(AudioLanguage)
                or nameof(SelectedAudioStudioModel) or nameof(AudioVoice) or nameof(SelectedAudioGenerationMode)
                or nameof(IsProviderConfigured) or nameof(CanGenerate))
                RaiseTtsVoicePreviewProperties();
        };
    }

    private void RaiseTtsVoicePreviewProperties()
    {
        RaisePropertyChanged(nameof(CanPreviewTtsVoice));
        (PreviewSelectedTtsVoiceCommand as RelayCommand)?.RaiseCanExecuteChanged();
    }

    public async Task PreviewSelectedTtsVoiceAsync()
    {
        // A second call while one runs does nothing.
        if (IsPreviewingTtsVoice) return;
        if (!CanGenerate)
        {
            ActivityText = Localized("Activate a license to generate.", "Активируйте лицензию для генерации.");
            return;
        }
        if (CurrentAudioMode != AudioGenerationMode.TextToSpeech)
        {
            ActivityText = "Voice preview is available for Text to Speech models.";
            return;
        }
        if (CurrentProvider is not (AIProvider.Fal or AIProvider.Kie))
        {
            ActivityText = "Voice preview is available through fal.ai and KIE.ai.";
            return;
        }

        // SelectedAudioStudioModel is the localized catalog display name; never compare it
        // against the raw identifier.
        var model = AudioModelCatalog.FindByDisplayName(SelectedAudioStudioModel);
        if (model is null || _voicePreviewService is null) return;
        var provider = CurrentProvider;
        AudioGenerationOptions previewOptions;
        // Router and option errors are reported before the busy flag is set, so nothing needs
        // undoing.
        try
        {
            RequireProviderRouter(provider);
            previewOptions = AudioTtsCatalog.PreviewOptions(
                model.Id, AudioVoice, AudioLanguage, AudioStability, AudioTemperature);
        }
        catch (Exception exception)
        {
            ActivityText = exception.Message;
            return;
        }

        IsPreviewingTtsVoice = true;
        using var cancellation = new CancellationTokenSource();
        // Published for ShutdownTtsVoicePreview; the using disposes it when the method exits.
        _voicePreviewCancellation = cancellation;
        TtsVoicePreviewStateText = Localized("Generating paid voice preview once…", "Однократная платная генерация образца голоса…");
        ActivityText = TtsVoicePreviewStateText;
        try
        {
            var outcome = await _voicePreviewService.GetAsync(provider, previewOptions, async progress =>
            {
                // Progress may arrive off the UI thread, so bound text is updated through the
                // dispatcher.
                await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
                {
                    TtsVoicePreviewStateText = progress.Message;
                    ActivityText = progress.Message;
                });
            }, cancellation.Token);
            // A cancellation that did not surface from GetAsync still stops playback here, and its
            // message goes to the catch below.
            cancellation.Token.ThrowIfCancellationRequested();
            // One controller is created on first use and reused for later previews.
            var playback = _voicePreviewPlayback ??= new VlcPlaybackController();
            // Starting the preview again while the same sample plays pauses it instead of
            // restarting.
            if (playback.LoadedPath == outcome.LocalPath && playback.IsPlaying)
            {
                playback.Toggle();
                TtsVoicePreviewStateText = Localized("Voice preview paused", "Образец голоса приостановлен");
                ActivityText = TtsVoicePreviewStateText;
                return;
            }
            await playback.LoadAsync(outcome.LocalPath, false, cancellation.Token);
            // Rewound so a reloaded sample starts from the beginning.
            playback.Position = 0;
            // Toggle reports whether playback started; false ends in the catch with this message.
            if (!playback.Toggle())
                throw new InvalidOperationException(
                    "The saved voice preview could not be played. It is retained, so playback retry will not submit another paid generation.");
            TtsVoicePreviewStateText = outcome.WasCached
                ? Localized("Playing cached voice preview", "Воспроизведение сохранённого образца голоса")
                : Localized("Voice preview cached", "Образец голоса сохранён");
            ActivityText = TtsVoicePreviewStateText;
            // Only a fresh generation is paid, so only then is the balance refreshed.
            if (!outcome.WasCached)
                await RefreshBalanceAsync(userInitiated: true);
        }
        catch (Exception exception)
        {
            TtsVoicePreviewStateText = exception.Message;
            ActivityText = exception.Message;
        }
        finally
        {
            // Cleared only while the field still holds this call's source.
            if (ReferenceEquals(_voicePreviewCancellation, cancellation)) _voicePreviewCancellation = null;
            IsPreviewingTtsVoice = false;
        }
    }

    private void ShutdownTtsVoicePreview()
    {
        _voicePreviewCancellation?.Cancel();
        _voicePreviewPlayback?.Dispose();
    }
}
