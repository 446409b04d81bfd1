/*
 * Drives the editor bridge end to end through a headless app: JSON jobs dropped into the bridge
 * inbox are picked up by the running workspace, and actions taken in the window come back out as
 * request files and a bridge configuration file. Each test opens a first window on a fresh
 * AppRuntime, waits until the workspace reports ready, and only then touches the bridge folders,
 * whose paths AppPaths derives from the runtime's data directory. The app reads and writes these
 * files asynchronously, so every check polls with AppRuntime.Until and passes the activity or
 * status text as its failure message.
 */
using System.Text.Json;
using Avalonia.Controls;
using TalnoVel.Windows.Models;
using TalnoVel.Windows.Services;
using TalnoVel.Windows.Tests.Support;
using TalnoVel.Windows.ViewModels;

namespace TalnoVel.Windows.Tests.Views;

/// <summary>The editor bridge as the extension sees it: files in the bridge folders.</summary>
public class BridgeJobTests
{
    /// <summary>
    /// The cast assumes the window was opened by AppRuntime with a MainWindowViewModel as
    /// DataContext; any other type throws InvalidCastException.
    /// </summary>
    private static MainWindowViewModel Model(Window window) => (MainWindowViewModel)window.DataContext!;

    /// <summary>
    /// Writes a solid-colour PNG of 32 by 18 pixels to the given folder and returns its full path,
    /// giving tests a real image whose path can later be matched against a gallery record's
    /// ImportedSourcePath.
    /// </summary>
    private static string Frame(string directory, string name)
    {
        var path = Path.Combine(directory, name);
        using var bitmap = new SkiaSharp.SKBitmap(32, 18);
        bitmap.Erase(SkiaSharp.SKColors.OrangeRed);
        // ToArray copies the encoded bytes out before the using declaration disposes the bitmap at
        // the end of the method.
        File.WriteAllBytes(path, bitmap.Encode(SkiaSharp.SKEncodedImageFormat.Png, 100).ToArray());
        return path;
    }

    [Fact]
    public Task FrameFromTheEditorLandsInTheReadyWindowAndStaleOnesAreDropped() => HeadlessApp.Run(async () =>
    {
        var runtime = new AppRuntime();
        var model = Model(runtime.Open(first: true));
        Assert.True(await AppRuntime.Until(() => model.IsWorkspaceReady));
        var paths = new AppPaths(runtime.DataDirectory);
        // The inbox is created here so the test does not depend on the app having made it yet.
        Directory.CreateDirectory(paths.BridgeInboxDirectory);

        // ExportedAt ten minutes in the past makes the app reject this job as out of date; waiting
        // for that message before sending the fresh job means the gallery check at the end proves
        // the stale image was never imported, not merely not imported yet.
        var stale = Frame(runtime.DataDirectory, "old-frame.png");
        File.WriteAllText(Path.Combine(paths.BridgeInboxDirectory, "1-stale.json"), JsonSerializer.Serialize(new
        {
            Action = "generate-image", ImagePath = stale, ExportedAt = DateTimeOffset.UtcNow.AddMinutes(-10).ToString("O"),
        }));
        Assert.True(await AppRuntime.Until(() => model.ActivityText.Contains("out of date")), model.ActivityText);

        var frame = Frame(runtime.DataDirectory, "frame.png");
        File.WriteAllText(Path.Combine(paths.BridgeInboxDirectory, "2-frame.json"), JsonSerializer.Serialize(new
        {
            Action = "generate-image", ImagePath = frame, ExportedAt = DateTimeOffset.UtcNow.ToString("O"),
        }));
        // A current ExportedAt is accepted: the frame appears in the gallery under its source path
        // and the workspace switches to Image mode.
        Assert.True(await AppRuntime.Until(() => model.GalleryItems.Any(item => item.Record.ImportedSourcePath == frame)), model.ActivityText);
        Assert.Equal("Image", model.Mode);
        Assert.DoesNotContain(model.GalleryItems, item => item.Record.ImportedSourcePath == stale);
    });

    [Fact]
    public Task ResultsAndHotkeysAreSentAsRequestFilesAndBindingsAreWritten() => HeadlessApp.Run(async () =>
    {
        var runtime = new AppRuntime();
        var window = runtime.Open(first: true);
        var model = Model(window);
        Assert.True(await AppRuntime.Until(() => model.IsWorkspaceReady));
        var paths = new AppPaths(runtime.DataDirectory);
        // The return value counts imported files; this one image becomes the first gallery item,
        // which SendToEditorCommand sends below.
        Assert.Equal(1, await model.ImportMediaFilesAsync(MediaInputTarget.Image, [Frame(runtime.DataDirectory, "result.png")]));

        // Settings › Integrations chooses where the result returns to in Premiere; the request carries it.
        Ui.Click(window, model.OpenSettingsCommand);
        window.SettingsTabs.SelectedIndex = 7;
        // The box is found among visible ComboBoxes by its item list, so the Settings tab must be
        // selected first for it to be visible at all.
        var placement = Ui.Visible<ComboBox>(window).Single(combo => combo.ItemsSource is string[] options && options.Contains("Timeline · playhead"));
        placement.SelectedItem = "Timeline · playhead";
        Assert.Equal("playhead", model.PremiereReturnMode);
        // A language change gives the box its list anew; the choice stays.
        model.AppLanguage = "Русский";
        model.AppLanguage = "English";
        Assert.True(await AppRuntime.Until(() => Equals(placement.SelectedItem, "Timeline · playhead")), $"{placement.SelectedItem}");
        Ui.Click(window, model.CloseSettingsCommand);
        // Sending writes exactly one JSON request, whose preview_target.mode carries the placement
        // chosen above, "playhead".
        model.SendToEditorCommand.Execute(model.GalleryItems[0]);
        Assert.True(await AppRuntime.Until(() => Directory.Exists(paths.BridgeImportRequestsDirectory) && Directory.GetFiles(paths.BridgeImportRequestsDirectory, "*.json").Length == 1), model.ActivityText);
        Assert.Equal("playhead", JsonDocument.Parse(File.ReadAllText(Directory.GetFiles(paths.BridgeImportRequestsDirectory, "*.json")[0])).RootElement.GetProperty("preview_target").GetProperty("mode").GetString());
        // A dispatched hotkey becomes a single file in the hotkey requests folder that names its
        // action.
        await model.DispatchWorkspaceHotkeyAsync(BifrostHotkeyAction.ImageToVideo);
        Assert.Contains("\"ImageToVideo\"", File.ReadAllText(Assert.Single(Directory.GetFiles(paths.BridgeHotkeyRequestsDirectory))));

        // The binding Control and Alt with key "7" is expected to reach the bridge configuration
        // as the accelerator "Control+Alt+7": modifiers first, then the key.
        model.RecordBifrostHotkey(BifrostHotkeyAction.ImageToImage, new BifrostHotkeyBinding { Key = "7", Control = true, Alt = true, Windows = false });
        // Returns an empty string while the configuration file does not exist yet, so polling can
        // begin before the first write.
        string Accelerator() => File.Exists(paths.BridgeConfigurationFilePath)
            ? JsonDocument.Parse(File.ReadAllText(paths.BridgeConfigurationFilePath)).RootElement.GetProperty("hotkeys").GetProperty("ImageToImage").GetProperty("accelerator").GetString() ?? ""
            : "";
        Assert.True(await AppRuntime.Until(() => Accelerator() == "Control+Alt+7"), Accelerator());
        // App registers the binding again at once (here the answer names it: no global hotkeys off Windows), and again after Reset.
        var recorded = model.BifrostImageToImageHotkeyText;
        Assert.True(await AppRuntime.Until(() => model.HotkeyStatusText.Contains(recorded)), model.HotkeyStatusText);
        Ui.Click(window, model.OpenSettingsCommand);
        window.SettingsTabs.SelectedIndex = 7;
        // The command parameter names the action whose binding is reset.
        Ui.Click(window, model.ResetBifrostHotkeyCommand, "ImageToImage");
        Assert.True(await AppRuntime.Until(() => model.HotkeyStatusText.Contains(model.BifrostImageToImageHotkeyText) && !model.HotkeyStatusText.Contains(recorded)), model.HotkeyStatusText);
        // The reset binding is written to the bridge too (without being awaited), before the frames folder below.
        Assert.True(await AppRuntime.Until(() => Accelerator() != "Control+Alt+7"), Accelerator());
        Ui.Click(window, model.CloseSettingsCommand);

        var frames = Directory.CreateDirectory(Path.Combine(runtime.DataDirectory, "Exported frames")).FullName;
        // Choosing a frames folder writes its path into the bridge configuration, checked here by
        // the folder's name.
        await model.UsePremiereFramesFolderAsync(frames);
        Assert.Contains("Exported frames", File.ReadAllText(paths.BridgeConfigurationFilePath));
        Frame(frames, "still.png");
        // Clearing deletes the files in the folder but leaves the folder itself, which GetFiles
        // still reads; Reset then moves the path text away from the chosen folder.
        model.ClearPremiereFramesCommand.Execute(null);
        Assert.True(await AppRuntime.Until(() => Directory.GetFiles(frames).Length == 0));
        model.ResetPremiereFramesCommand.Execute(null);
        Assert.NotEqual(frames, model.PremiereFramesPathText);
    });
}
