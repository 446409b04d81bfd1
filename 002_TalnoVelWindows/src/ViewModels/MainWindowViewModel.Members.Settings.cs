/*
 * Carries out the settings actions. It stores or removes the fal.ai key and refreshes what depends
 * on it, chooses or resets the results and frames folders, sets sound files and Bifrost hotkeys,
 * checks whether the editors are running, clears history and manages saved prompts. Changes that
 * the editor bridge reads rewrite the Bifrost configuration. Most actions end in QueueSave or
 * SaveNowAsync so the workspace file follows them. Errors from file, process and secret-store
 * calls are shown on the status line rather than passed on, within the exception filters each
 * method sets.
 */
using System.ComponentModel;
using System.Diagnostics;
using TalnoVel.Windows.Models;
using TalnoVel.Windows.Services;

namespace TalnoVel.Windows.ViewModels;

/// <summary>The settings actions: keys, storage and frames folders, the editors, saved prompts and history.</summary>
public sealed partial class MainWindowViewModel
{
    /// <summary>
    /// Null is stored as an empty string, so the text box always holds a string.
    /// </summary>
    public string FalApiKeyInput { get => _falApiKeyInput; set => SetProperty(ref _falApiKeyInput, value ?? ""); }
    public string PromptTemplateName { get => _promptTemplateName; set => SetProperty(ref _promptTemplateName, value ?? ""); }
    public string PremiereProcessStatus => _premiereProcessStatus;
    public string DavinciProcessStatus => _davinciProcessStatus;

    /// <summary>
    /// The key is trimmed, and an empty input returns without saving or any message.
    /// </summary>
    private async Task SaveFalApiKeyAsync()
    {
        var key = FalApiKeyInput.Trim();
        if (key.Length == 0) return;
        try
        {
            _secretStore.Write(SecretKeys.FalApiKey, key);
            // The input is cleared only after the key is written, so a failed write leaves the
            // typed key in the box.
            FalApiKeyInput = "";
            WorkspaceSecretsChanged?.Invoke();
            // The balance display is reset before the secret state is read again, so an old amount
            // is not shown for the new key.
            ResetBalancePresentation();
            RefreshSecretState();
            RaiseProviderSecretProperties();
            ActivityText = Localized("fal.ai key saved", "Ключ fal.ai сохранён");
            // The balance is read and awaited, the cost estimate runs in the background, and
            // pending provider tasks resume only after the key is stored.
            await RefreshBalanceAsync(true);
            _ = RefreshCostEstimateAsync();
            await ResumePendingProviderTasksAsync();
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            ActivityText = exception.Message;
        }
    }

    /// <summary>
    /// Unlike saving a key, removal does not read the balance again or resume any tasks.
    /// </summary>
    private void RemoveFalApiKey()
    {
        try
        {
            _secretStore.Remove(SecretKeys.FalApiKey);
            WorkspaceSecretsChanged?.Invoke();
            ResetBalancePresentation();
            RefreshSecretState();
            RaiseProviderSecretProperties();
            ActivityText = Localized("fal.ai key removed", "Ключ fal.ai удалён");
        }
        catch (Exception exception) { ActivityText = exception.Message; }
    }

    private async Task OpenFolderAsync(string directory)
    {
        try
        {
            await _desktopIntegration.OpenDirectoryAsync(directory);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidOperationException or Win32Exception)
        {
            ActivityText = exception.Message;
        }
    }

    private Task OpenGenerationStorageAsync() => OpenFolderAsync(StoragePathText);

    /// <summary>New results go back to the managed media folder.</summary>
    private async Task ResetGenerationStorageAsync()
    {
        // Passing null returns new results to the managed media folder.
        _generationStorageProvider.UseDirectory(null);
        RaisePropertyChanged(nameof(StoragePathText));
        ActivityText = Localized("Results are saved to the default folder", "Результаты сохраняются в папку по умолчанию");
        await SaveNowAsync();
    }

    private Task OpenPremiereFramesAsync() => OpenFolderAsync(PremiereFramesDirectory);

    private async Task ResetPremiereFramesAsync()
    {
        // With no path set, PremiereFramesDirectory falls back to the premiere-bridge frames
        // folder under the data directory.
        _premiereFramesPath = null;
        RaisePropertyChanged(nameof(PremiereFramesPathText));
        // The bridge configuration is written before the workspace is saved, so the extension sees
        // the default folder at once.
        await WriteBifrostConfigurationAsync();
        await SaveNowAsync();
    }

    /// <summary>Deletes the still frames the editor bridge exported; the folder stays.</summary>
    private async Task ClearPremiereFramesAsync()
    {
        // The folder is read before the background work, so the task deletes from the folder
        // chosen when the clear began.
        var directory = PremiereFramesDirectory;
        var removed = 0;
        await Task.Run(() =>
        {
            // A missing folder clears nothing and reports 0.
            if (!Directory.Exists(directory)) return;
            // Only top-level files whose lower-cased extension ReferenceKind classifies as "image"
            // are deleted; for example, ".PNG" is treated like ".png".
            foreach (var file in Directory.EnumerateFiles(directory).Where(file => FileSystemMediaLibrary.ReferenceKind(Path.GetExtension(file).ToLowerInvariant()) == "image"))
            {
                // A file that fails with IOException is skipped and is not counted.
                try { File.Delete(file); removed++; }
                catch (IOException) { }
            }
        });
        // The count is read after the await, so it covers every deletion; for example, three
        // images and one text file give "Cleared 3 exported frames".
        ActivityText = Localized($"Cleared {removed} exported frames", $"Удалено кадров: {removed}");
    }

    /// <summary>Whether Premiere Pro and DaVinci Resolve are running.</summary>
    private void RefreshIntegrationStatus()
    {
        // The match is a case-insensitive substring of the process name, so "Premiere" matches any
        // process whose name contains it. Every process object is disposed after it is checked.
        static bool Running(params string[] names) => Process.GetProcesses().Any(process =>
        {
            try { return names.Any(name => process.ProcessName.Contains(name, StringComparison.OrdinalIgnoreCase)); }
            catch (InvalidOperationException) { return false; }
            finally { process.Dispose(); }
        });
        _premiereProcessStatus = Running("Adobe Premiere Pro", "Premiere") ? "Running" : "Not running";
        _davinciProcessStatus = Running("Resolve") ? "Running" : "Not running";
        RaisePropertyChanged(nameof(PremiereProcessStatus));
        RaisePropertyChanged(nameof(DavinciProcessStatus));
        // The bridge configuration is rewritten without waiting for it.
        _ = WriteBifrostConfigurationAsync();
    }

    /// <summary>Removes finished and failed results from the gallery; favourites, inputs and running jobs stay, and no file is deleted.</summary>
    private async Task ClearHistoryAsync()
    {
        // The list is materialised before any removal, so the gallery is never changed while it is
        // being enumerated.
        var removed = GalleryItems.Where(item => !item.IsPending && !item.IsFavorite && !item.Record.IsInputAsset).ToArray();
        foreach (var item in removed)
        {
            // If the selected card is removed, the selection is cleared and the player unloaded
            // first.
            if (ReferenceEquals(SelectedGalleryItem, item)) { SelectedGalleryItem = null; Playback.Unload(); }
            GalleryItems.Remove(item);
        }
        RefreshGalleryFilter();
        // Pending cards are never removed, but the active-job state and the timer are raised again
        // anyway.
        RaiseActiveJobsProperties();
        RaiseExpenseProperties();
        ActivityText = Localized($"Removed {removed.Length} items from history", $"Из истории удалено: {removed.Length}");
        // As Delete does, the journal keeps each removed record's last state, so a restart does
        // not bring one back.
        await SaveTaskJournalSafelyAsync(removed.Select(item => item.Record.Snapshot()));
        // The workspace is saved immediately rather than debounced.
        await SaveNowAsync();
    }

    private void SavePromptTemplate()
    {
        // An empty prompt saves nothing. The name is trimmed and may be empty, and the newest
        // template goes to the top of the list.
        var text = Prompt.Trim();
        if (text.Length == 0) return;
        PromptTemplates.Insert(0, new PromptTemplate { Name = PromptTemplateName.Trim(), Text = text });
        PromptTemplateName = "";
        ActivityText = Localized("Prompt saved", "Промпт сохранён");
        QueueSave();
    }

    /// <summary>A saved prompt fills an empty prompt, or is added after the text already there.</summary>
    private void InsertPromptTemplate(PromptTemplate? template)
    {
        if (template is null) return;
        // For example, a prompt "a cat  " and a template "at dusk" give "a cat", a line break,
        // then "at dusk".
        Prompt = string.IsNullOrWhiteSpace(Prompt) ? template.Text : Prompt.TrimEnd() + Environment.NewLine + template.Text;
        IsPromptLibraryOpen = false;
    }

    private void ClonePromptTemplate(PromptTemplate? template)
    {
        // Cloning goes through DuplicateSavedPromptCommand with the template as its parameter.
        if (template is not null) DuplicateSavedPromptCommand.Execute(template);
    }

    private void DeletePromptTemplate(PromptTemplate? template)
    {
        // A template not in the list returns without queueing a save.
        if (template is null || !PromptTemplates.Remove(template)) return;
        QueueSave();
    }
}

public sealed partial class MainWindowViewModel
{
    /// <summary>New results go to the folder the user chose.</summary>
    public async Task UseGenerationStorageAsync(string folder)
    {
        try
        {
            // The folder and any missing parents are created first. If that fails, the storage
            // folder is left unchanged.
            Directory.CreateDirectory(folder);
            _generationStorageProvider.UseDirectory(folder);
            RaisePropertyChanged(nameof(StoragePathText));
            ActivityText = Localized("New results are saved to ", "Новые результаты сохраняются в ") + folder;
            await SaveNowAsync();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException)
        {
            ActivityText = exception.Message;
        }
    }

    /// <summary>The editor extension exports its still frames to the folder the user chose.</summary>
    public async Task UsePremiereFramesFolderAsync(string folder)
    {
        // The folder is taken as given and is not checked or created here.
        _premiereFramesPath = folder;
        RaisePropertyChanged(nameof(PremiereFramesPathText));
        await WriteBifrostConfigurationAsync();
        await SaveNowAsync();
    }

    /// <summary>The user's own file for the send, complete or error sound.</summary>
    public void UseNotificationSound(string kind, string path)
    {
        // Any kind other than "send" or "complete", including an unknown one, sets the error
        // sound.
        switch (kind)
        {
            case "send": _sendSoundPath = path; RaisePropertyChanged(nameof(SendSoundName)); break;
            case "complete": _completeSoundPath = path; RaisePropertyChanged(nameof(CompleteSoundName)); break;
            default: _errorSoundPath = path; RaisePropertyChanged(nameof(ErrorSoundName)); break;
        }
        QueueSave();
    }

    /// <summary>A key combination the window recorded for a Bifrost action, kept like a reset one.</summary>
    public void RecordBifrostHotkey(BifrostHotkeyAction action, BifrostHotkeyBinding binding)
    {
        // The binding is stored, then applied, then the bridge configuration is rewritten in the
        // background, then a save is queued.
        SetHotkey(action, binding);
        ApplyBifrostHotkeys();
        _ = WriteBifrostConfigurationAsync();
        QueueSave();
    }
}
