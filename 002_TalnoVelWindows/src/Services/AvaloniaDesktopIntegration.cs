/*
 * Carries out desktop actions for the app. Clipboard writes and link launches go through Avalonia
 * on the UI thread via the main window, while files and folders are handed to the operating system
 * in a separate process. Each public method checks its input first, then either completes through
 * Avalonia or falls back to the shared Open helper, which turns a missing handler into
 * InvalidOperationException.
 */
using System.Diagnostics;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input.Platform;
using Avalonia.Threading;

namespace TalnoVel.Windows.Services;

/// <summary>
/// The desktop around the program: the clipboard of the main window, and opening files, folders
/// and links with the system's default applications (Explorer on Windows, xdg-open elsewhere).
/// The main window is the given desktop's, else the running application's.
/// </summary>
public sealed class AvaloniaDesktopIntegration(IClassicDesktopStyleApplicationLifetime? desktop = null) : IDesktopIntegration
{
    /// <summary>
    /// Resolved on every access, so it is null before a main window exists; clipboard actions then
    /// throw and link launches fall back.
    /// </summary>
    private TopLevel? MainTopLevel =>
        (desktop ?? Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow;

    public Task CopyTextAsync(string text, CancellationToken cancellationToken = default) =>
        Dispatcher.UIThread.InvokeAsync(async () =>
        {
            // Runs inside the UI-thread dispatch because Avalonia's clipboard belongs to the
            // window's thread.
            if (MainTopLevel?.Clipboard is not { } clipboard) throw new InvalidOperationException("The clipboard is not available.");
            await clipboard.SetTextAsync(text);
        });

    public Task OpenFileAsync(string path, CancellationToken cancellationToken = default)
    {
        if (!File.Exists(path)) throw new FileNotFoundException("The file no longer exists.", path);
        return Open(path);
    }

    public Task OpenDirectoryAsync(string path, CancellationToken cancellationToken = default)
    {
        // Creating the folder first means a folder that does not exist yet opens empty instead of
        // failing; an existing folder is left as it is.
        Directory.CreateDirectory(path);
        return Open(path);
    }

    /// <summary>Windows selects the file in Explorer; elsewhere its folder is opened.</summary>
    public Task RevealFileAsync(string path, CancellationToken cancellationToken = default)
    {
        if (!File.Exists(path)) throw new FileNotFoundException("The file no longer exists.", path);
        if (OperatingSystem.IsWindows())
        {
            // Explorer needs "/select," and the full path joined as one argument, e.g.
            // "/select,C:\out\clip.mp4".
            Process.Start(new ProcessStartInfo("explorer.exe") { ArgumentList = { "/select," + Path.GetFullPath(path) }, UseShellExecute = false });
            return Task.CompletedTask;
        }
        return Open(Path.GetDirectoryName(Path.GetFullPath(path))!);
    }

    public async Task OpenUriAsync(Uri uri, CancellationToken cancellationToken = default)
    {
        if (uri.Scheme is not ("http" or "https" or "mailto")) throw new ArgumentException("Only web and mail links are opened.", nameof(uri));
        // Yields false when there is no main window or the launcher declines, and then the URI
        // goes to the system opener.
        var launched = await Dispatcher.UIThread.InvokeAsync(() => MainTopLevel?.Launcher.LaunchUriAsync(uri) ?? Task.FromResult(false));
        if (!launched) await Open(uri.ToString());
    }

    private static Task Open(string target)
    {
        var start = OperatingSystem.IsWindows()
            ? new ProcessStartInfo(target) { UseShellExecute = true }
            : new ProcessStartInfo(OperatingSystem.IsMacOS() ? "open" : "xdg-open") { ArgumentList = { target }, UseShellExecute = false };
        try
        {
            // The process handle is disposed at once; the call does not wait for the opened
            // application.
            using var process = Process.Start(start);
        }
        catch (System.ComponentModel.Win32Exception exception)
        {
            throw new InvalidOperationException("No application is set up to open this: " + exception.Message, exception);
        }
        return Task.CompletedTask;
    }
}
