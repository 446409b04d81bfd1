/*
 * Drives microphone recording, audio import and remote cleanup of the speech source for the
 * speech-to-speech view. Recorder events are posted to the UI dispatcher, and a finished take is
 * imported into the media library. The take then goes to the speech source or to an audio slot,
 * according to the destination fixed when recording started. Cleanup results are keyed by a hash
 * of the source file and its settings in _speechCleanupJobs, a checkpoint map saved before and
 * after each remote request so that a sent request can be recovered instead of resent.
 * RestoreSpeechSettings and CaptureSpeechSettings copy this state to and from AppSettings, and
 * RaiseSpeechProperties refreshes dependent bindings and command states after each change.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Windows.Input;
using Avalonia.Threading;
using TalnoVel.Windows.Models;
using TalnoVel.Windows.Services;

namespace TalnoVel.Windows.ViewModels;

public sealed partial class MainWindowViewModel
{
    /// <summary>
    /// Wires the commands, recorder event handlers and a property watcher, then fills the device
    /// list once at the end.
    /// </summary>
    private void InitializeSpeechToSpeech()
    {
        ToggleSpeechRecordingCommand = new RelayCommand(() => _ = ToggleSpeechRecordingAsync(VoiceRecordingDestination.SpeechSource), () => CanToggleVoiceRecording);
        // The destination is chosen at click time: avatar audio while the avatar panel is shown,
        // otherwise the lip-sync slot. ImportRecordedVoiceAsync later routes the take by this
        // value, not by whatever is shown when recording stops.
        ToggleReferenceRecordingCommand = new RelayCommand(() => _ = ToggleSpeechRecordingAsync(ShowsKlingAvatarPanel ? VoiceRecordingDestination.AvatarAudio : VoiceRecordingDestination.LipSyncAudio), () => CanToggleVoiceRecording && IsVideoMode && (ShowsLipSyncAudioSlot || ShowsKlingAvatarPanel));
        ClearSpeechSourceCommand = new RelayCommand(() => SpeechSourceItem = null, () => CanEditSpeechInputs && HasSpeechSource);
        CleanSpeechSourceCommand = new RelayCommand(() => _ = CleanSpeechSourceAsync(), () => CanEditSpeechInputs && HasSpeechSource && !HasValidSpeechCleanup && IsProviderConfigured);
        RefreshSpeechDevicesCommand = new RelayCommand(RefreshSpeechDevices, () => !HasVoiceRecordingWork);
        // Each recorder handler posts its change to the UI dispatcher before touching bound state.
        _speechRecorder.MeterChanged += level => Dispatcher.UIThread.Post(() => { _speechMeter = level; RaisePropertyChanged(nameof(SpeechRecordingLevel)); });
        // Minutes are not wrapped at 60: 75 seconds shows as "1:15", and 3725 seconds shows as
        // "62:05".
        _speechRecorder.ElapsedChanged += elapsed => Dispatcher.UIThread.Post(() => { _speechRecordingTime = $"{(int)elapsed.TotalMinutes}:{elapsed.Seconds:00}"; RaisePropertyChanged(nameof(SpeechRecordingTime)); });
        _speechRecorder.ClippingChanged += clipping => { if (clipping) Dispatcher.UIThread.Post(() => SpeechStatus = Localized("Input is clipping. Move away from the microphone or reduce its gain.", "Перегрузка микрофона. Говорите дальше от него или уменьшите усиление.")); };
        _speechRecorder.Error += message => Dispatcher.UIThread.Post(() => SpeechStatus = message);
        // A take is imported only when it has a path, that path differs from the last imported
        // one, and the workspace is not shutting down. A stop reported twice for the same file
        // therefore imports it once.
        _speechRecorder.RecordingStopped += take => Dispatcher.UIThread.Post(() => { RaiseSpeechProperties(); if (take.Path is { } path && path != _lastRecordedSpeechPath && !_workspaceShutdown) { _lastRecordedSpeechPath = path; _ = ImportRecordedVoiceAsync(take); } });
        PropertyChanged += (_, args) =>
        {
            // A change of mode, model or audio generation mode stops a running recording.
            if (args.PropertyName is nameof(Mode) or nameof(SelectedModel) or nameof(SelectedAudioGenerationMode) && IsSpeechRecording)
                _ = _speechRecorder.StopAsync();
            // The same changes, plus language and the source audio item, refresh the speech
            // bindings whether or not a recording is running.
            if (args.PropertyName is nameof(Mode) or nameof(SelectedModel) or nameof(SelectedAudioGenerationMode) or nameof(AppLanguage) or nameof(SourceAudioItem))
                RaiseSpeechProperties();
        };
        RefreshSpeechDevices();
    }
    private void RefreshSpeechDevices()
    {
        try
        {
            SpeechRecordingDevices.Clear();
            foreach (var device in _speechRecorder.GetDevices()) SpeechRecordingDevices.Add(device);
            // Keeps the saved device id if that device is still listed, else takes the first
            // device, or null when the list is empty. Any error from enumeration shows up as the
            // status text.
            SelectedSpeechRecordingDevice = SpeechRecordingDevices.FirstOrDefault(device => device.Id == _speechDeviceId) ?? SpeechRecordingDevices.FirstOrDefault();
        }
        catch (Exception ex) { SpeechStatus = ex.Message; }
    }
    private async Task ToggleSpeechRecordingAsync(VoiceRecordingDestination destination)
    {
        // The transition flag is set for the whole start or stop and is reset in finally, even
        // when the recorder throws.
        if (!CanToggleVoiceRecording) return;
        _isRecordingTransition = true;
        RaiseSpeechProperties();
        try
        {
            if (IsSpeechRecording) await _speechRecorder.StopAsync();
            else
            {
                SpeechStatus = "";
                // Mode, model and audio mode are captured before the await. If any of them changes
                // while the recorder is starting, the property watcher may already have run, so
                // the recording is stopped here instead.
                var startedMode = Mode;
                var startedModel = SelectedModel;
                var startedAudioMode = SelectedAudioGenerationMode;
                // Uses the device id "default" when no device is selected, and writes takes under
                // ReferencesDirectory/VoiceRecordings.
                await _speechRecorder.StartAsync(SelectedSpeechRecordingDevice?.Id ?? "default", Path.Combine(ReferencesDirectory, "VoiceRecordings"), destination: destination);
                if (Mode != startedMode || SelectedModel != startedModel || SelectedAudioGenerationMode != startedAudioMode) await _speechRecorder.StopAsync();
            }
        }
        catch (Exception ex) { SpeechStatus = Localized("Microphone: ", "Микрофон: ") + ex.Message; }
        finally { _isRecordingTransition = false; RaiseSpeechProperties(); }
    }
    private async Task ImportRecordedVoiceAsync(VoiceRecordingResult take)
    {
        var path = take.Path; if (path is null) return;
        // _recordingImports is a counter rather than a flag, so overlapping imports each hold it
        // until their own finally.
        _recordingImports++; RaiseSpeechProperties();
        try
        {
            var imported = await _mediaLibrary.ImportAudioFileAsync(path);
            // A failed import throws so that the catch below reports it; the recorded file stays
            // where the recorder wrote it.
            if (!imported.IsSuccess || imported.StoredPath is null) throw new IOException(imported.Error ?? Localized("Could not import the recording.", "Не удалось загрузить запись."));
            var item = AddImportedAudio(imported.StoredPath, Path.GetFileName(path), path);
            if (take.Destination == VoiceRecordingDestination.SpeechSource)
            {
                SpeechSourceItem = item;
                await RefreshSpeechSourceMetadataAsync();
            }
            else
            {
                // The take goes straight into SourceAudioItem only when its slot ("avatar" or
                // "lip-sync") is the active one. Otherwise it is stored in _audioSourceSlots under
                // that key.
                var activeKey = take.Destination == VoiceRecordingDestination.AvatarAudio ? "avatar" : "lip-sync";
                if (_activeAudioSourceSlot == activeKey) SourceAudioItem = item;
                else _audioSourceSlots[activeKey] = item;
            }
            SpeechStatus = Localized("Recording is ready", "Запись готова");
            // Saves at once rather than queueing, so the new item and its routing are persisted
            // right away.
            await SaveNowAsync();
        }
        catch (Exception ex) { SpeechStatus = Localized("Recording was kept, but could not be imported: ", "Запись сохранена, но её не удалось загрузить: ") + ex.Message; }
        finally { _recordingImports--; RaiseSpeechProperties(); }
    }
    /// <summary>
    /// Refuses, returning false, while cleaning or recording. It returns true only after the item
    /// is set, its metadata read and the workspace saved. A failed import sets the status and
    /// returns false without throwing.
    /// </summary>
    public async Task<bool> ImportSpeechSourceFileAsync(string path, CancellationToken cancellationToken = default)
    {
        if (IsSpeechCleaning || IsSpeechRecording) return false;
        var imported = await _mediaLibrary.ImportAudioFileAsync(path, cancellationToken);
        if (!imported.IsSuccess || imported.StoredPath is null) { SpeechStatus = imported.Error ?? Localized("Could not import audio.", "Не удалось загрузить аудио."); return false; }
        SpeechSourceItem = AddImportedAudio(imported.StoredPath, Path.GetFileName(path), path);
        await RefreshSpeechSourceMetadataAsync();
        SpeechStatus = Localized("Source recording is ready", "Исходная запись готова");
        await SaveNowAsync(cancellationToken);
        return true;
    }
    /// <summary>
    /// When the source item's Duration changes, bindings are re-raised and the file metadata is
    /// read again.
    /// </summary>
    private void OnSpeechSourceChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs args)
    { if (args.PropertyName == nameof(GalleryItemViewModel.Duration)) { RaiseSpeechProperties(); _ = RefreshSpeechSourceMetadataAsync(); } }
    private async Task RefreshSpeechSourceMetadataAsync()
    {
        try
        {
            // Returns quietly when there is no source or its file is gone. Any error while reading
            // is swallowed by the empty catch below.
            if (SpeechSourceItem?.Record.LocalPath is not { } path || !File.Exists(path)) return;
            var metadata = await WindowsInputMetadataReader.AudioAsync(path);
            // Writes the duration only if the source is still the same file, since the user may
            // switch sources while metadata is being read.
            // A source without a selected fragment takes its length from the file.
            if (SpeechSourceItem?.Record.LocalPath == path)
            {
                SpeechSourceItem.DurationText = WindowsInputMetadataReader.FormatDuration(metadata?.DurationSeconds, metadata?.DurationSeconds);
                // ??= keeps a duration that is already set, such as one from a selected fragment,
                // and fills it from the file only when it is empty.
                _speechSourceDuration ??= metadata?.DurationSeconds;
            }
            RaiseSpeechProperties();
        }
        catch { }
    }
    /// <summary>
    /// Builds the cleanup cache key: a hex SHA-256 of JSON holding the full path, file length, last
    /// write time, selection and cleanup strength. Editing the file, changing the fragment or
    /// changing the strength therefore yields a new key. Returns null when the file is missing.
    /// </summary>
    private static string? SpeechIdentity(AudioGenerationOptions options)
    {
        var path = options.SourceAudioUrl; if (path is null || !File.Exists(path)) return null;
        var info = new FileInfo(path);
        var payload = JsonSerializer.Serialize(new { path = Path.GetFullPath(path), length = info.Length, modified = info.LastWriteTimeUtc.Ticks, selection = options.SourceAudioSelection, strength = options.SpeechCleanupStrength }, GenerationJsonOptions);
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(payload)));
    }
    private string? CurrentSpeechIdentity()
    {
        if (SpeechSourceItem is not null)
            // The model/anchor/truncation parameters do not affect cleanup.
            // They must not invalidate or duplicate the stored source WAV.
            return SpeechIdentity(new AudioGenerationOptions(
                AudioModelId.FalZyphraVoiceCloning, "", "", "", "", "", 1, 0, 0.5, 1,
                AudioGenerationMode.VoiceClone,
                SourceAudioUrl: SpeechSourceItem.Record.LocalPath,
                SourceAudioSelection: SpeechSourceItem.Record.SourceSelection,
                SpeechCleanupEnabled: true,
                SpeechCleanupStrength: SpeechCleanupStrength));
        // Without a source there is no identity, so no cleanup can match.
        return null;
    }

    /// <summary>
    /// Reattaches a finished cleanup to the current source when a checkpoint for its identity
    /// points at an existing file. Otherwise it leaves the cleaned item as it is.
    /// </summary>
    private void RestoreCurrentSpeechCleanup()
    {
        var identity = CurrentSpeechIdentity();
        if (identity is not null
            && _speechCleanupJobs.TryGetValue(identity, out var job)
            && job.Path is { Length: > 0 } path
            && File.Exists(path))
        {
            _speechCleanedIdentity = identity;
            _speechCleanedItem = CreateGalleryItemViewModel(new GenerationRecord { MediaType = "audio", Model = "Cleaned recording", State = "completed", LocalPath = path, IsInputAsset = true });
        }
    }
    /// <summary>
    /// Runs for the clean command. It builds options for the speech-to-speech model with cleanup
    /// forced on and goes through the same preparation path that generation uses. The invocation is
    /// held by the using for the whole call.
    /// </summary>
    private async Task CleanSpeechSourceAsync()
    {
        if (!CanEditSpeechInputs || !HasSpeechSource) return;
        using var invocation = TrackProviderInvocation();
        try
        {
            var options = BuildAudioGenerationOptions(AudioModelCatalog.Get(AudioModelId.ChatterboxHdSpeechToSpeech), "") with { SpeechCleanupEnabled = true };
            // Captures a provider session and passes it on as the router for the upload and the
            // request.
            var capturedSession = RequireProviderRouter(AIProvider.Fal).CaptureSession(AIProvider.Fal);
            await PrepareSpeechSourceAsync(options, capturedSession, CancellationToken.None);
            await SaveNowAsync();
        }
        catch (Exception ex) { SpeechStatus = ex.Message; }
    }
    /// <summary>
    /// Prepares the local input and validates its duration; without cleanup, that prepared file is
    /// the result. With cleanup, it tries in order: the in-memory cleaned item, a completed
    /// checkpoint, recovery of a recorded submission, then a new request.
    /// </summary>
    private async Task<PreparedAudioInput> PrepareSpeechSourceAsync(AudioGenerationOptions options, IProviderGenerationRouter router, CancellationToken token)
    {
        var prepared = await WindowsAudioInputPreparer.PrepareAsync(options.SourceAudioUrl ?? throw new ArgumentException("Add the source recording."), Path.Combine(ReferencesDirectory, "Derived", "Speech"), token, options.SourceAudioSelection);
        SpeechToSpeechContract.ValidateDuration(prepared.Metadata.DurationSeconds, options.SpeechCleanupEnabled);
        if (!options.SpeechCleanupEnabled) return prepared;
        // 536870912 bytes is the 512 MB named in the message.
        if (prepared.Metadata.ByteCount > 536870912L) throw new ArgumentException("Trim the source recording below 512 MB before cleaning.");
        var identity = SpeechIdentity(options) ?? throw new ArgumentException("The source recording is unavailable.");
        if (_speechCleanedIdentity == identity && _speechCleanedItem?.Record.LocalPath is { Length: > 0 } cached && File.Exists(cached))
        {
            var cachedMetadata = await WindowsInputMetadataReader.AudioAsync(cached, token);
            return new PreparedAudioInput(cached, cachedMetadata ?? throw new IOException("The cleaned audio is unreadable."));
        }
        // Only one cleanup runs at a time; a second caller gets an error instead of waiting.
        if (IsSpeechCleaning) throw new InvalidOperationException(Localized("Wait for audio cleanup to finish.", "Дождитесь завершения очистки аудио."));
        IsSpeechCleaning = true;
        // The checkpoint whose request this call sends, until its result is kept.
        SpeechCleanupJobState? sent = null;
        try
        {
            // The checkpoint is stored before any upload or request, so later steps can record
            // progress on it.
            if (!_speechCleanupJobs.TryGetValue(identity, out var checkpoint))
                _speechCleanupJobs[identity] = checkpoint = new SpeechCleanupJobState { Identity = identity, Strength = options.SpeechCleanupStrength };
            if (checkpoint.Path is { Length: > 0 } completedPath && File.Exists(completedPath))
            {
                var completedMetadata = await WindowsInputMetadataReader.AudioAsync(completedPath, token);
                return new PreparedAudioInput(completedPath, completedMetadata ?? throw new IOException("The cleaned audio is unreadable."));
            }
            // Submitted with no Submission means a request was marked as sent and saved, but no
            // handle came back. Sending again could start a second job, so this throws instead.
            if (checkpoint.Submitted && checkpoint.Submission is null) throw new InvalidOperationException("Cleanup submission could not be confirmed. Check fal.ai tasks before requesting cleanup again.");
            SpeechStatus = Localized("Cleaning source recording…", "Очистка исходной записи…");
            // ??= reuses an upload URL kept in the checkpoint, so a retry skips the upload.
            var uploaded = checkpoint.UploadedSourceUrl ??= await router.UploadFileAsync(AIProvider.Fal, prepared.Path, token);
            var request = SpeechToSpeechContract.Cleanup(uploaded, checkpoint.Strength);
            var recovered = checkpoint.Submission;
            MediaGenerationOutcome outcome;
            // Remote progress maps onto 0.2–0.95: 0 gives 0.2, 0.5 gives 0.575, and 1 gives 0.95.
            // A missing value counts as 0.
            if (recovered is not null)
                outcome = await router.RecoverAsync(AIProvider.Fal, request, recovered, async progress => await RunOnUiThreadAsync(() => { SpeechProgress = Math.Clamp(0.2 + (progress.Progress ?? 0) * 0.75, 0, 0.95); SpeechStatus = AIGenerationService.FalProgressMessage(progress.Status, progress.QueuePosition); }), token);
            else
            {
                // Submitted is saved before the request goes out. If the app stops mid-request,
                // the saved checkpoint then blocks a blind resend. sent marks this call as the one
                // that sent it.
                checkpoint.Submitted = true;
                sent = checkpoint;
                await SaveNowAsync(token);
                outcome = await router.GenerateRequestAsync(AIProvider.Fal, request, async progress => await RunOnUiThreadAsync(() => { SpeechProgress = Math.Clamp(0.2 + (progress.Progress ?? 0) * 0.75, 0, 0.95); SpeechStatus = AIGenerationService.FalProgressMessage(progress.Status, progress.QueuePosition); }), token);
            }
            var metadata = await WindowsInputMetadataReader.AudioAsync(outcome.LocalPath, token) ?? throw new IOException("The cleaned audio is unreadable.");
            var after = metadata.DurationSeconds;
            var before = prepared.Metadata.DurationSeconds;
            // Tolerance is the larger of 0.2 s or 1% of the original length. A 10 s source allows
            // 0.2 s of drift and a 60 s source allows 0.6 s. A missing duration on either side
            // also fails.
            if (after is null || before is null || Math.Abs(after.Value - before.Value) > Math.Max(0.2, before.Value * 0.01))
                throw new InvalidOperationException("Cleanup changed the recording duration. Use the original or try again.");
            checkpoint.Path = outcome.LocalPath;
            // Ensure the completed per-speech mapping is durable before the UI
            // may surface it. If this is the last in-flight job to finish, a
            // debounce-only save could race app shutdown.
            await SaveNowAsync(token);
            // The result is shown only if the source and strength are unchanged since the request
            // began. Otherwise it stays in the checkpoint map, where RestoreCurrentSpeechCleanup
            // can find it later.
            if (CurrentSpeechIdentity() == identity)
            {
                _speechCleanedIdentity = identity;
                _speechCleanedItem = CreateGalleryItemViewModel(new GenerationRecord { MediaType = "audio", Model = "Cleaned recording", State = "completed", LocalPath = outcome.LocalPath, IsInputAsset = true, DurationText = FormatMediaTime(after.Value) });
            }
            SpeechStatus = Localized("Cleaned audio is ready", "Очищенная запись готова");
            QueueSave();
            return new PreparedAudioInput(outcome.LocalPath, metadata);
        }
        // A request that came back failed, or a result refused for its length, leaves no job of
        // it running, so the next cleanup may ask again; a cancelled one may still be running.
        catch when (sent is { Path: null } && !token.IsCancellationRequested)
        {
            // Clears Submitted so the next attempt sends a new request; the bare throw keeps the
            // original exception.
            sent.Submitted = false;
            QueueSave();
            throw;
        }
        finally { IsSpeechCleaning = false; RaiseSpeechProperties(); RefreshCostEstimateAsync(); }
    }
    private void RestoreSpeechToSpeechOptions(AudioGenerationOptions options)
    {
        // Restoring a speech-to-speech generation selects that model by display name, then imports
        // the source and the voice sample again with their saved selections.
        SelectedModel = AudioModelCatalog.Get(AudioModelId.ChatterboxHdSpeechToSpeech).DisplayName;
        SpeechSourceItem = ImportSelectedAudio(options.SourceAudioUrl, options.SourceAudioSelection);
        SourceAudioItem = ImportSelectedAudio(options.VoiceSampleUrl, options.VoiceSampleSelection);
        SpeechCleanupEnabled = options.SpeechCleanupEnabled;
        SpeechCleanupStrength = options.SpeechCleanupStrength;
        RaiseSpeechProperties();
    }
    private void RestoreSpeechSettings(AppSettings settings)
    {
        _speechCleanupEnabled = settings.SpeechCleanupEnabled;
        // A non-finite strength (NaN or infinity) falls back to 0.874; any other value is clamped
        // into 0–1, so 1.3 becomes 1.
        _speechCleanupStrength = double.IsFinite(settings.SpeechCleanupStrength) ? Math.Clamp(settings.SpeechCleanupStrength, 0, 1) : 0.874;
        _speechDeviceId = settings.SpeechRecordingDeviceId;
        // Checkpoints are replaced wholesale. Each is copied with `with { }`, entries with a blank
        // identity are skipped, and a later duplicate identity overwrites an earlier one.
        _speechCleanupJobs.Clear();
        foreach (var checkpoint in settings.SpeechCleanupJobs ?? [])
            if (!string.IsNullOrWhiteSpace(checkpoint.Identity)) _speechCleanupJobs[checkpoint.Identity] = checkpoint with { };
        // The source comes back only if the gallery still holds an audio item with that id and a
        // local file.
        SpeechSourceItem = GalleryItems.FirstOrDefault(item => item.Id == settings.SpeechSourceId && item.IsAudio && item.HasLocalFile);
        // The cleaned item is restored only when its file exists; its saved identity is taken as
        // is and compared against the current source later.
        if (settings.SpeechCleanedPath is { Length: > 0 } path && File.Exists(path))
        {
            _speechCleanedItem = CreateGalleryItemViewModel(new GenerationRecord { MediaType = "audio", Model = "Cleaned recording", State = "completed", LocalPath = path, IsInputAsset = true });
            _speechCleanedIdentity = settings.SpeechCleanedIdentity;
        }
        SelectedSpeechRecordingDevice = SpeechRecordingDevices.FirstOrDefault(device => device.Id == _speechDeviceId) ?? SpeechRecordingDevices.FirstOrDefault();
        RaiseSpeechProperties();
    }
    private void CaptureSpeechSettings(AppSettings settings)
    {
        settings.SpeechSourceId = SpeechSourceItem?.Id;
        settings.SpeechCleanupEnabled = SpeechCleanupEnabled;
        settings.SpeechCleanupStrength = SpeechCleanupStrength;
        settings.SpeechCleanedPath = _speechCleanedItem?.Record.LocalPath;
        settings.SpeechCleanedIdentity = _speechCleanedIdentity;
        settings.SpeechRecordingDeviceId = _speechDeviceId;
        // Captures copies, so later changes to live checkpoints do not alter the captured
        // settings.
        settings.SpeechCleanupJobs = _speechCleanupJobs.Values.Select(checkpoint => checkpoint with { }).ToList();
    }
    /// <summary>
    /// Re-raises all speech bindings and the CanExecute state of the five speech commands together,
    /// so callers need not track which of them a change touched.
    /// </summary>
    private void RaiseSpeechProperties()
    {
        foreach (var name in new[] { nameof(IsSpeechToSpeechMode), nameof(HasSpeechSource), nameof(IsSpeechSourceEmpty), nameof(SpeechSourceDescription), nameof(SpeechSourceFileName), nameof(SpeechCleanedItem), nameof(HasValidSpeechCleanup), nameof(CanEditSpeechInputs), nameof(IsSpeechRecording), nameof(SpeechRecordButtonText), nameof(SpeechCleanupStrengthLabel), nameof(SpeechCleanButtonLabel), nameof(SpeechSourceLabel), nameof(SpeechTargetLabel), nameof(SpeechImportLabel), nameof(SpeechMicrophoneLabel), nameof(SpeechCleanupLabel), nameof(SpeechOriginalLabel), nameof(SpeechCleanedLabel), nameof(SpeechCloneHint), nameof(ShowsPromptEditorPanel) })
            RaisePropertyChanged(name);
        foreach (var command in new ICommand[] { ToggleSpeechRecordingCommand, ToggleReferenceRecordingCommand, ClearSpeechSourceCommand, CleanSpeechSourceCommand, RefreshSpeechDevicesCommand })
            (command as RelayCommand)?.RaiseCanExecuteChanged();
        RaisePropertyChanged(nameof(HasOwnedBackgroundWork));
    }
    private void ShutdownSpeechToSpeech()
    {
        _speechRecorder.DisposeAsync();
    }
}
