/*
 * Answers which inputs may be added, and restores a record's references and inpaint mask. It also
 * produces and plays the send, complete and error sounds. A custom sound path holds either a user
 * file or the DefaultSoundSetting marker. When the marker is present or the file is missing, a
 * built-in tone is generated once as a 16-bit mono WAV and then reused. The remaining members
 * raise change notifications for settings, hotkey text and the generate button label.
 */
using System.Security.Cryptography;
using TalnoVel.Windows.Models;
using TalnoVel.Windows.Services;

namespace TalnoVel.Windows.ViewModels;

/// <summary>References and inputs: what may be added, and putting a record's inputs back.</summary>
public sealed partial class MainWindowViewModel
{
    /// <summary>
    /// All three checks defer to the media library's supported-format rules.
    /// </summary>
    private bool CanImportImage(string path) => _mediaLibrary.IsSupportedImage(path);
    private bool CanImportVideo(string path) => _mediaLibrary.IsSupportedVideo(path);
    private bool CanImportAudio(string path) => _mediaLibrary.IsSupportedAudio(path);

    /// <summary>How many reference images the selected image model takes through this provider.</summary>
    public int ImageReferenceLimit => ImageModelCatalog.FindByDisplayName(_selectedImageModel) is { } model
        ? ProviderModelCatalog.ImageReferenceLimit(CurrentProvider, model.Id)
        : 0;

    public bool HasReferenceImage => ReferenceImages.Count > 0;
    public bool IsReferenceImageEmpty => ReferenceImages.Count == 0;
    public bool CanAddImageReference => ReferenceImages.Count < ImageReferenceLimit;

    /// <summary>The reference images a record was made from, where their files remain.</summary>
    private void RestoreReferences(GenerationRecord record)
    {
        ReferenceImages.Clear();
        // Take comes before the gallery lookup, and at least one path is always tried. With a
        // limit of 0 and three importable paths, only the first is tried, and if it has no gallery
        // item nothing is restored.
        foreach (var path in record.ReferencePaths.Where(path => CanImportImage(path)).Take(Math.Max(ImageReferenceLimit, 1)))
            if (FindGalleryItemByPath(path) is { } item) AddReference(item, scheduleSave: false);
    }

    private void RestoreInpaintMask(string? maskPath)
    {
        // A blank path or a missing file clears the mask instead of keeping a dangling path.
        _inpaintMaskPath = !string.IsNullOrWhiteSpace(maskPath) && File.Exists(maskPath) ? maskPath : null;
        RaisePropertyChanged(nameof(HasInpaintMask));
        RaisePropertyChanged(nameof(InpaintMaskPath));
    }

    /// <summary>
    /// This marker is stored in a sound path to mean the built-in tone, not a file.
    /// </summary>
    private const string DefaultSoundSetting = "Default sound";

    /// <summary>Plays the send, complete or error sound: the user's file, else a built-in tone.</summary>
    private async Task PlayNotificationSoundAsync(string kind)
    {
        // Any kind other than "send" or "complete" is treated as the error sound.
        var custom = kind switch { "send" => _sendSoundPath, "complete" => _completeSoundPath, _ => _errorSoundPath };
        try
        {
            // A custom file is used only when it is set, is not the marker, and still exists.
            // Otherwise the built-in tone is used.
            var path = !string.IsNullOrWhiteSpace(custom) && custom != DefaultSoundSetting && File.Exists(custom) ? custom : DefaultSoundFile(kind);
            await _soundPlayback.LoadAsync(path, false);
            _soundPlayback.Toggle();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidOperationException or PlatformNotSupportedException)
        {
            // A sound that can't play never interrupts the job it announces.
        }
    }

    private void ResetNotificationSound(string kind)
    {
        switch (kind)
        {
            // Resetting stores the marker rather than null, and queues a save instead of saving at
            // once.
            case "send": _sendSoundPath = DefaultSoundSetting; RaisePropertyChanged(nameof(SendSoundName)); break;
            case "complete": _completeSoundPath = DefaultSoundSetting; RaisePropertyChanged(nameof(CompleteSoundName)); break;
            default: _errorSoundPath = DefaultSoundSetting; RaisePropertyChanged(nameof(ErrorSoundName)); break;
        }
        QueueSave();
    }

    /// <summary>A short tone written once to the data folder: rising for send, two notes for complete, low for error.</summary>
    private static string DefaultSoundFile(string kind)
    {
        // Once the file exists it is reused as is and never regenerated.
        var path = Path.Combine(AppPaths.ForCurrentUser().DataDirectory, "Sounds", kind + ".wav");
        if (File.Exists(path)) return path;
        // Two frequencies in hertz per kind, played one after the other.
        double[] notes = kind switch { "send" => [660, 880], "complete" => [880, 1320], _ => [330, 247] };
        const int rate = 44100;
        // 44100 / 8 = 5512 samples per note, about an eighth of a second.
        var samplesPerNote = rate / 8;
        using var data = new MemoryStream();
        using (var writer = new BinaryWriter(data, System.Text.Encoding.ASCII, leaveOpen: true))
        {
            // Two notes give 11024 samples. At 2 bytes each the data chunk is 22048 bytes, and the
            // RIFF size is 36 + 22048 = 22084.
            var count = samplesPerNote * notes.Length;
            writer.Write("RIFF"u8); writer.Write(36 + count * 2); writer.Write("WAVE"u8);
            // Format tag 1 (PCM), 1 channel, 44100 Hz, byte rate 88200, block align 2 and 16 bits
            // per sample, matching the 2 bytes written per sample below.
            writer.Write("fmt "u8); writer.Write(16); writer.Write((short)1); writer.Write((short)1); writer.Write(rate); writer.Write(rate * 2); writer.Write((short)2); writer.Write((short)16);
            writer.Write("data"u8); writer.Write(count * 2);
            for (var index = 0; index < count; index++)
            {
                // Integer division picks the note. Samples 0 to 5511 use the first note and 5512
                // onward the second.
                var note = notes[index / samplesPerNote];
                var position = index % samplesPerNote;
                // Fades in and out over 400 samples at each note edge. Position 200 gives 0.5, and
                // from 400 samples away from both edges it is full volume.
                var envelope = Math.Min(1, Math.Min(position, samplesPerNote - position) / 400.0);
                // The phase uses the global index, not the position within the note. The peak of
                // 9000 stays well inside the 16-bit range.
                writer.Write((short)(Math.Sin(2 * Math.PI * note * index / rate) * envelope * 9000));
            }
        }
        // The folder is created only when a file has to be written, and the whole WAV is written
        // in one call.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, data.ToArray());
        return path;
    }

    /// <summary>Reads whether each provider's key is stored, for the settings rows and the generate button.</summary>
    private void RefreshSecretState()
    {
        // Only notifications are raised here. Bindings re-read each property, and the properties
        // decide what "configured" means.
        RefreshProviderSettingsRows();
        RaisePropertyChanged(nameof(IsProviderConfigured));
        RaisePropertyChanged(nameof(IsFalConfigured));
        RaisePropertyChanged(nameof(ProviderConnectionText));
        RaisePropertyChanged(nameof(CanRefreshBilling));
    }

    /// <summary>
    /// The texts come straight from the stored hotkey objects.
    /// </summary>
    public string BifrostImageToImageHotkeyText => _bifrostImageToImageHotkey.DisplayText;
    public string BifrostImageToVideoHotkeyText => _bifrostImageToVideoHotkey.DisplayText;
    public string BifrostVideoToVideoHotkeyText => _bifrostVideoToVideoHotkey.DisplayText;

    /// <summary>
    /// Audio mode is checked first, then video. Any other mode is labelled as image generation.
    /// </summary>
    public string GenerateButtonText => IsAudioMode
        ? Localized("Generate audio", "Создать аудио")
        : IsVideoMode ? Localized("Generate video", "Создать видео") : Localized("Generate image", "Создать изображение");
}
