/*
 * Keeps the main window's view model in step with a shared workspace session. Workspace-change
 * events are merged into one UI-thread pass that rebuilds the gallery, workflow inputs, selection,
 * prompt templates and shared settings from a rebased snapshot. Running provider calls and other
 * jobs are combined into a single busy flag, and hotkey, bridge and secret calls from the session
 * are forwarded to the view model's own handlers. Shutdown, close and playback-release methods
 * stop timers, cancellation sources and players when the window goes away.
 */
using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using LibVLCSharp.Shared;
using TalnoVel.Windows.Models;
using TalnoVel.Windows.Services;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.IO.Pipes;
using System.Linq;
using System.Net.Http.Headers;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using AvaloniaImage = Avalonia.Controls.Image;
using WindowsKeyboard = Avalonia.Input.Key;
using WindowsModifiers = Avalonia.Input.KeyModifiers;

namespace TalnoVel.Windows.ViewModels;

public sealed partial class MainWindowViewModel : ViewModelBase
{
    public string WanWebURL
    {
        get => _wanWebURL;
        // Only a real change revalidates, so setting the same URL again neither re-raises
        // CanGenerate nor starts another cost estimate.
        set { if (SetProperty(ref _wanWebURL, value)) RefreshWanValidation(); }
    }
    /// <summary>
    /// Thinking and prompt expansion change the price, so each real change starts a new cost
    /// estimate.
    /// </summary>
    public bool WanThinking { get => _wanThinking; set { if (SetProperty(ref _wanThinking, value)) RefreshCostEstimateAsync(); } }
    public bool WanPromptExpansion { get => _wanPromptExpansion; set { if (SetProperty(ref _wanPromptExpansion, value)) RefreshCostEstimateAsync(); } }
    /// <summary>The URL completes the request, so Generate and the price follow it.</summary>
    private void RefreshWanValidation() { RaisePropertyChanged(nameof(CanGenerate)); _ = RefreshCostEstimateAsync(); }
    /// <summary>
    /// Raises every Wan-dependent computed property together, since these getters are derived and
    /// fire no change notifications of their own.
    /// </summary>
    private void RaiseWanProperties()
    {
        foreach (var name in new[] { nameof(IsWan3), nameof(Wan3Mode), nameof(ShowsWanURL), nameof(ShowsWanDocument), nameof(ShowsWanWebpage), nameof(ShowsWanFalSettings), nameof(ShowsWanThinking), nameof(WanURLTitle), nameof(WanURLHint) })
            RaisePropertyChanged(name);
    }

    /// <summary>
    /// Ready only after initialization and before shutdown or window close;
    /// CancelWindowInitialization flips it to false by setting the closing flag.
    /// </summary>
    public bool IsWorkspaceReady => _isInitialized && !_workspaceShutdown && !_workspaceWindowClosing;
    /// <summary>
    /// True while any owned work is running: initialization, a counted provider call, provider
    /// recovery, a generation with a live cancellation entry, or one of the busy flags.
    /// </summary>
    public bool HasOwnedBackgroundWork =>
        _isWorkspaceInitializing || _providerInvocations > 0 || _isProviderRecoveryStarting ||
        _generationCancellation.Count > 0 || IsGeneratingLyrics || IsPreviewingTtsVoice || IsImprovingPrompt ||
        HasVoiceRecordingWork || IsSpeechCleaning;

    public event Action WorkspaceHotkeysChanged;
    public event Action WorkspaceSecretsChanged;

    public void ConfigureWindowSession(WindowStateSession session, WorkspaceTaskRegistry tasks)
    {
        _windowSession = session;
        _workspaceTasks = tasks;
        // Once a window session is configured, this view model stops handling the global hotkey
        // service's HotkeyPressed event directly.
        _globalHotkeyService.HotkeyPressed -= OnGlobalHotkeyPressed;
        session.WorkspaceChanged += ScheduleWorkspaceRefresh;
        // HasOwnedBackgroundWork is computed, so changes to the busy flags it reads are forwarded
        // here as a change of that property.
        PropertyChanged += (_, args) =>
        {
            if (args.PropertyName is nameof(IsGeneratingLyrics) or nameof(IsPreviewingTtsVoice) or nameof(IsImprovingPrompt))
                RaisePropertyChanged(nameof(HasOwnedBackgroundWork));
        };
    }

    /// <summary>
    /// Merges bursts of session changes: if three WorkspaceChanged events arrive before the
    /// dispatcher runs, the queued flag lets only the first post, and ApplyWorkspaceState runs
    /// once.
    /// </summary>
    private void ScheduleWorkspaceRefresh()
    {
        if (_workspaceShutdown || _workspaceRefreshQueued) return;
        _workspaceRefreshQueued = true;
        Dispatcher.UIThread.Post(() =>
        {
            _workspaceRefreshQueued = false;
            if (!_workspaceShutdown && _isInitialized) ApplyWorkspaceState();
        });
    }

    /// <summary>
    /// Rebases the current snapshot onto the session, then reconciles the live collections in place
    /// instead of replacing them. The flag is raised for the whole pass and cleared in finally,
    /// even if a step throws.
    /// </summary>
    private void ApplyWorkspaceState()
    {
        if (_windowSession == null || !_isInitialized || _workspaceShutdown) return;
        var snapshot = _windowSession.Rebase(CreateSnapshot());
        _isApplyingWorkspaceState = true;
        try
        {
            // ToDictionary throws on a repeated Id, so gallery ids must be unique in both the
            // snapshot and the live list.
            var records = snapshot.Gallery.ToDictionary(record => record.Id, StringComparer.Ordinal);
            var itemsById = GalleryItems.ToDictionary(item => item.Id, StringComparer.Ordinal);
            foreach (var removed in GalleryItems.Where(item => !records.ContainsKey(item.Id)).ToArray())
                GalleryItems.Remove(removed);
            foreach (var record in snapshot.Gallery)
            {
                itemsById.TryGetValue(record.Id, out var item);
                if (item == null) { GalleryItems.Add(CreateGalleryItemViewModel(record)); continue; }
                if (WorkspaceStateValues.Same(item.Record, record)) continue;
                var locationChanged = item.Record.PreviewPath != record.PreviewPath || item.Record.LocalPath != record.LocalPath;
                // Copies every writable GenerationRecord property onto the existing record, so the
                // item keeps its identity. RefreshFromRecord is told whether a preview or local
                // path changed.
                foreach (var property in typeof(GenerationRecord).GetProperties().Where(property => property.CanWrite)) property.SetValue(item.Record, property.GetValue(record));
                item.RefreshFromRecord(locationChanged);
            }
            // After removal and insertion the live ids match the snapshot's, so every lookup below
            // succeeds. Example: live [A,B,C] and snapshot [C,A,B]: C moves from 2 to 0, indexes
            // 0..2 are rewritten, and A and B are then in place.
            var indexes = GalleryItems.Select((item, index) => (item.Id, index)).ToDictionary(item => item.Id, item => item.index, StringComparer.Ordinal);
            for (var desired = 0; desired < snapshot.Gallery.Count; desired++)
            {
                var current = indexes[snapshot.Gallery[desired].Id];
                if (current == desired) continue;
                GalleryItems.Move(current, desired);
                for (var index = Math.Min(current, desired); index <= Math.Max(current, desired); index++) indexes[GalleryItems[index].Id] = index;
            }
            // Workflow inputs and reference lists may point at records that are gone. Distinct is
            // needed because the same id can appear in several inputs.
            foreach (var inputId in AllWorkflowInputs().Where(item => !records.ContainsKey(item.Id)).Select(item => item.Id).Distinct().ToArray())
                RemoveWorkflowInput(inputId);
            foreach (var collection in new[] { ReferenceImages, VideoReferenceImages, VideoReferenceVideos, VideoReferenceAudios, VideoElements })
                foreach (var removed in collection.Where(item => !records.ContainsKey(item.Id)).ToArray()) collection.Remove(removed);
            if (SourceVideoItem is not null && !records.ContainsKey(SourceVideoItem.Id)) SourceVideoItem = null;
            if (SourceAudioItem is not null && !records.ContainsKey(SourceAudioItem.Id)) SourceAudioItem = null;
            if (VideoStartFrameItem is not null && !records.ContainsKey(VideoStartFrameItem.Id)) VideoStartFrameItem = null;
            if (VideoEndFrameItem is not null && !records.ContainsKey(VideoEndFrameItem.Id)) VideoEndFrameItem = null;
            // An input asset may not stay selected. The first non-input item replaces it; if there
            // is none, the selection is cleared and playback unloaded.
            if (SelectedGalleryItem is not null && (!records.ContainsKey(SelectedGalleryItem.Id) || SelectedGalleryItem.Record.IsInputAsset))
            {
                var replacement = GalleryItems.FirstOrDefault(item => !item.Record.IsInputAsset);
                if (replacement != null) SelectGalleryItem(replacement, false);
                else { SelectedGalleryItem = null; Playback.Unload(); }
            }
            var templateIds = snapshot.PromptTemplates.ToDictionary(template => template.Id, StringComparer.Ordinal);
            foreach (var removed in PromptTemplates.Where(template => !templateIds.ContainsKey(template.Id)).ToArray()) PromptTemplates.Remove(removed);
            // Templates follow the same pattern: an id not found is inserted at its snapshot
            // position, and a changed Name, Text or CreatedAt replaces the entry. Then the entry
            // is moved to the snapshot index.
            for (var index = 0; index < snapshot.PromptTemplates.Count; index++)
            {
                var template = snapshot.PromptTemplates[index];
                var currentIndex = PromptTemplates.ToList().FindIndex(item => item.Id == template.Id);
                if (currentIndex < 0) { PromptTemplates.Insert(index, template); continue; }
                var existing = PromptTemplates[currentIndex];
                if (existing.Name != template.Name || existing.Text != template.Text || existing.CreatedAt != template.CreatedAt) PromptTemplates[currentIndex] = template;
                if (currentIndex != index) PromptTemplates.Move(currentIndex, index);
            }
            ApplyWorkspacePreferences(snapshot.Settings);
            RefreshGalleryFilter();
            RaiseActiveJobsProperties();
            RaiseExpenseProperties();
        }
        finally { _isApplyingWorkspaceState = false; }
    }

    /// <summary>
    /// Copies only the shared setting names, by reflection, onto public view-model properties with
    /// a public setter and the same type. Any property that fails these checks is skipped.
    /// </summary>
    private void ApplyWorkspacePreferences(AppSettings settings)
    {
        foreach (var property in typeof(AppSettings).GetProperties().Where(property => WorkspaceStateStore.SharedSettingNames.Contains(property.Name)))
        {
            var name = property.Name switch { "InterfaceDesign" => nameof(SelectedInterfaceDesign), "Language" => nameof(AppLanguage), _ => property.Name };
            var target = GetType().GetProperty(name, BindingFlags.Instance | BindingFlags.Public);
            if (target?.SetMethod?.IsPublic != true || target.PropertyType != property.PropertyType) continue;
            // The stored code "ru" shows as "Русский"; every other language value shows as
            // "English".
            var value = property.Name == "Language" ? settings.Language == "ru" ? "Русский" : "English" : property.GetValue(settings);
            target.SetValue(this, value);
        }
        _premiereFramesPath = settings.PremiereFramesPath;
        _sendSoundPath = settings.SendSoundPath;
        _completeSoundPath = settings.CompleteSoundPath;
        _errorSoundPath = settings.ErrorSoundPath;
        // Hotkey bindings are copied, so later edits here do not change the settings object.
        _bifrostImageToImageHotkey = settings.BifrostImageToImageHotkey.Copy();
        _bifrostImageToVideoHotkey = settings.BifrostImageToVideoHotkey.Copy();
        _bifrostVideoToVideoHotkey = settings.BifrostVideoToVideoHotkey.Copy();
        RestoreAudioVoiceSelections(settings);
        // A null favorites map becomes empty, and each voice array is copied.
        _favoriteAudioVoices = (settings.FavoriteAudioVoices ?? new Dictionary<string, string[]>()).ToDictionary(pair => pair.Key, pair => pair.Value.ToArray());
        RefreshFavoriteVoiceOptions();
        RestoreFaceGridSettings(settings);
        foreach (var name in new[] { nameof(StoragePathText), nameof(PremiereFramesPathText), nameof(SendSoundName), nameof(CompleteSoundName), nameof(ErrorSoundName) }) RaisePropertyChanged(name);
        RaiseHotkeyProperties();
        RefreshCurrencyDisplays();
    }

    public Task DispatchWorkspaceHotkeyAsync(BifrostHotkeyAction action) => SendBifrostHotkeyRequestAsync(action);
    public Task<bool> DispatchWorkspaceBridgeAsync(BridgeCommand command, CancellationToken token) => HandleBifrostCommandAsync(command, token);
    /// <summary>
    /// Callers get copies of the bindings, so changing them leaves the current bindings untouched.
    /// </summary>
    public IReadOnlyDictionary<BifrostHotkeyAction, BifrostHotkeyBinding> WorkspaceHotkeyBindings =>
        CurrentHotkeyBindings().ToDictionary(pair => pair.Key, pair => pair.Value.Copy());
    /// <summary>
    /// No errors clears the status; otherwise the errors are joined with spaces.
    /// </summary>
    public void SetWorkspaceHotkeyStatus(HotkeyRegistrationReport report) =>
        HotkeyStatusText = report.Errors.Count == 0 ? "" : string.Join(' ', report.Errors);
    /// <summary>
    /// Does nothing after shutdown. Otherwise it reloads secrets, provider rows and balance
    /// display, and starts an uncancelled license check.
    /// </summary>
    public void RefreshWorkspaceSecrets()
    {
        if (_workspaceShutdown) return;
        RefreshSecretState();
        RaiseProviderSecretProperties();
        RefreshProviderSettingsRows();
        ResetBalancePresentation();
        _ = RefreshLicenseStatusAsync(CancellationToken.None);
    }
    /// <summary>
    /// Counts one provider call until the returned scope runs its callback, which decrements the
    /// count. Each change re-raises the busy flag.
    /// </summary>
    private IDisposable TrackProviderInvocation()
    {
        _providerInvocations++;
        NotifyWorkspaceOwnedWork();
        return new InvocationScope(() => { _providerInvocations--; NotifyWorkspaceOwnedWork(); });
    }
    private void NotifyWorkspaceOwnedWork() => RaisePropertyChanged(nameof(HasOwnedBackgroundWork));
    /// <summary>
    /// Sets the shutdown flag first, so a refresh already posted to the dispatcher returns without
    /// applying.
    /// </summary>
    private void ShutdownWorkspaceSession()
    {
        _workspaceShutdown = true;
        _workspaceInitialization.Cancel();
        _globalHotkeyService.HotkeyPressed -= OnGlobalHotkeyPressed;
        if (_windowSession != null) _windowSession.WorkspaceChanged -= ScheduleWorkspaceRefresh;
        _saveDebounce?.Cancel();
        _typingValidation.Stop();
        _editorPromptRefresh.Stop();
        CancelPromptCostEstimate();
    }
    public void CancelWindowInitialization()
    {
        _workspaceWindowClosing = true;
        _workspaceInitialization.Cancel();
        RaisePropertyChanged(nameof(IsWorkspaceReady));
    }
    /// <summary>
    /// Stops gallery provider work, cancels a pending playback load and pauses both players.
    /// </summary>
    public void ReleaseWindowPlayback()
    {
        ShutdownGalleryProviderExecution();
        _playbackLoadCancellation?.Cancel();
        Playback.Pause();
        _soundPlayback.Pause();
    }
}
