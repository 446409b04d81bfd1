/*
 * Handles each command the editor bridge delivers and exposes the speech cleanup progress. A
 * command is checked first for staleness and then for its exported file. Each refusal sets a
 * localised ActivityText and returns false without saving. Still images are hashed, archived in
 * content-addressed form, prepared, and passed to CommitBridgeFrameDelivery. Video and audio are
 * copied into the media library and become the source clip. Every accepted command ends with an
 * immediate save.
 */
using System.Security.Cryptography;
using TalnoVel.Windows.Models;
using TalnoVel.Windows.Services;

namespace TalnoVel.Windows.ViewModels;

/// <summary>What the editor extensions send through the Bifrost bridge, and the speech cleanup progress.</summary>
public sealed partial class MainWindowViewModel
{
    /// <summary>
    /// Set only through the private setter, which raises the change notification for
    /// SpeechProgress.
    /// </summary>
    private double _speechProgress;

    /// <summary>How far the speech cleanup has come, from 0 to 1.</summary>
    public double SpeechProgress { get => _speechProgress; private set => SetProperty(ref _speechProgress, value); }

    /// <summary>
    /// Takes a transfer from Premiere or DaVinci: a still frame becomes an image input for the
    /// chosen mode, a clip becomes the source video, a sound the source audio. A transfer that
    /// waited too long is refused, since the editor's selection has moved on.
    /// </summary>
    private async Task<bool> HandleBifrostCommandAsync(BridgeCommand command, CancellationToken cancellationToken)
    {
        if (command.IsStale)
        {
            ActivityText = Localized("Bifrost Bridge: the transfer is out of date. Send it again from the editor.", "Bifrost Bridge: передача устарела. Отправьте её из редактора ещё раз.");
            return false;
        }
        if (!File.Exists(command.SourcePath))
        {
            ActivityText = Localized("Bifrost Bridge: the exported file is missing.", "Bifrost Bridge: экспортированный файл не найден.");
            return false;
        }
        switch (command.SourceKind)
        {
            case "image":
            {
                // The hash is taken from the exported file itself. CommitBridgeFrameDelivery uses
                // it to reuse an existing gallery item and to keep duplicate frames out of the
                // bridge frame list.
                string contentHash;
                await using (var source = File.OpenRead(command.SourcePath))
                    contentHash = Convert.ToHexStringLower(await SHA256.HashDataAsync(source, cancellationToken));
                // The archive goes into a "Bifrost" subfolder of the references directory. The
                // preview is then built from this archived copy, not from the editor's export.
                var archived = await ContentAddressedReferenceStore.ImportAsync(command.SourcePath, Path.Combine(ReferencesDirectory, "Bifrost"));
                var preview = await WindowsImageInputPreparer.PrepareReferenceAsync(archived, PreparedImagesDirectory, cancellationToken);
                // If the selected video model's display name is not in the catalog, KlingO3 is
                // used as the model for the snapshot.
                var model = VideoModelCatalog.FindByDisplayName(_selectedVideoModel)?.Id ?? VideoModelId.KlingO3;
                // The null target means no Kling4 slot is forced, so CommitBridgeFrameDelivery
                // keeps the snapshot model.
                CommitBridgeFrameDelivery(command, (CurrentProvider, model), null, contentHash, archived, preview);
                RememberPreviewBridgeInput(command, archived);
                break;
            }
            case "video" or "audio":
            {
                var video = command.SourceKind == "video";
                // Video and audio share one path. The flag only chooses the library import, the
                // item kind, its label and the slot it fills.
                var result = video ? await _mediaLibrary.ImportVideoFileAsync(command.SourcePath, cancellationToken) : await _mediaLibrary.ImportAudioFileAsync(command.SourcePath, cancellationToken);
                // A failed import, or one that reports success but gives no stored path, is
                // refused. The library's own error message is preferred when one exists.
                if (!result.IsSuccess || result.StoredPath is null)
                {
                    ActivityText = "Bifrost Bridge: " + (result.Error ?? Localized("could not import the clip.", "не удалось импортировать клип."));
                    return false;
                }
                var item = video
                    ? AddImportedVideo(result.StoredPath, command.SourceApplication + " clip", command.SourcePath)
                    : AddImportedAudio(result.StoredPath, command.SourceApplication + " audio", command.SourcePath);
                RememberPreviewBridgeInput(command, result.StoredPath);
                // Audio also switches to Video mode, because both land in video inputs.
                Mode = "Video";
                if (video) SourceVideoItem = item; else SourceAudioItem = item;
                // The slot assignments are followed by one raise of the dependent video input
                // properties, which refreshes bindings that derive from them.
                RaiseVideoInputProperties();
                ActivityText = video
                    ? Localized("Bifrost clip is the source video.", "Клип из Bifrost выбран исходным видео.")
                    : Localized("Bifrost audio is the source audio.", "Аудио из Bifrost выбрано исходным.");
                break;
            }
            // Any source kind other than image, video or audio is refused.
            default:
                ActivityText = Localized("Bifrost Bridge: unsupported media.", "Bifrost Bridge: этот тип файла не поддерживается.");
                return false;
        }
        // Reached only after an accepted command. Every refusal above returns before saving.
        await SaveNowAsync(cancellationToken);
        return true;
    }
}
