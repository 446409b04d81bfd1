/*
 * Lets the user pick or clear an audio file to use as a voice reference, writing its local path
 * into the main window view model that is this control's data context.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using TalnoVel.Windows.ViewModels;

namespace TalnoVel.Windows.Controls;

public partial class Release262SpeechSettings : UserControl
{
    public Release262SpeechSettings()
    {
        InitializeComponent();
    }

    private async void ChooseReference(object? sender, RoutedEventArgs args)
    {
        // Returns without action unless the data context is the main view model and the control
        // sits in a top level with a storage provider.
        if (DataContext is not MainWindowViewModel model ||
            TopLevel.GetTopLevel(this)?.StorageProvider is not { } storage)
            return;

        var files = await storage.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Voice reference",
            AllowMultiple = false,
            FileTypeFilter = new List<FilePickerFileType>
            {
                new("Audio")
                {
                    Patterns = ["*.wav", "*.mp3", "*.m4a", "*.aac", "*.ogg", "*.flac"],
                },
            },
        });
        // A cancelled picker returns no files, and a file without a local path is skipped, so in
        // both cases the stored path stays unchanged.
        if (files.FirstOrDefault()?.TryGetLocalPath() is { } path)
            model.HeygenReferencePath = path;
    }

    private void ClearReference(object? sender, RoutedEventArgs args)
    {
        // Clearing stores an empty string, not null.
        if (DataContext is MainWindowViewModel model)
            model.HeygenReferencePath = "";
    }
}
