using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Platform.Storage;

namespace TalnoVel.Windows.Services;

/// <summary>The file and folder pickers the main window opens, through the window's storage provider.</summary>
public sealed class AvaloniaWindowsDialogService
{
    private static readonly FilePickerFileType Media = new("Images, video and audio")
    {
        Patterns = ["*.png", "*.jpg", "*.jpeg", "*.webp", "*.bmp", "*.heic", "*.mp4", "*.mov", "*.webm", "*.mkv", "*.wav", "*.mp3", "*.m4a", "*.flac", "*.ogg"],
    };

    private static readonly FilePickerFileType Sounds = new("Sounds") { Patterns = ["*.wav", "*.mp3", "*.m4a", "*.ogg", "*.flac"] };

    /// <summary>Local paths of the media files the user picks; none when the dialog is cancelled.</summary>
    public async Task<IReadOnlyList<string>> PickMediaFilesAsync(TopLevel owner, string title, bool multiple = true)
    {
        var files = await owner.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = title,
            AllowMultiple = multiple,
            FileTypeFilter = [Media, FilePickerFileTypes.All],
        });
        return files.Select(file => file.TryGetLocalPath()).OfType<string>().ToArray();
    }

    public async Task<string?> PickSoundFileAsync(TopLevel owner, string title)
    {
        var files = await owner.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions { Title = title, FileTypeFilter = [Sounds] });
        return files.Select(file => file.TryGetLocalPath()).OfType<string>().FirstOrDefault();
    }

    public async Task<string?> PickFolderAsync(TopLevel owner, string title)
    {
        var folders = await owner.StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions { Title = title });
        return folders.Select(folder => folder.TryGetLocalPath()).OfType<string>().FirstOrDefault();
    }
}

/// <summary>
/// Hands a gallery file to a video editor by dragging it out of the window: the drag carries the
/// file itself, which Premiere and DaVinci import where it is dropped.
/// </summary>
public sealed class BifrostHandoff
{
    public async Task<bool> DragFileAsync(PointerPressedEventArgs trigger, TopLevel owner, string path)
    {
        if (!File.Exists(path) || await owner.StorageProvider.TryGetFileFromPathAsync(path) is not { } file) return false;
        using var data = new DataTransfer();
        data.Add(DataTransferItem.CreateFile(file));
        return await DragDrop.DoDragDropAsync(trigger, data, DragDropEffects.Copy) != DragDropEffects.None;
    }
}
