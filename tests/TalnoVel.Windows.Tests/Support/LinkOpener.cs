namespace TalnoVel.Windows.Tests.Support;

/// <summary>
/// An xdg-open first on PATH that writes down each file, folder or link the program hands to the
/// desktop, in place of the browser, mail client or file manager this machine lacks.
/// </summary>
internal sealed class LinkOpener : IDisposable
{
    private readonly string _directory = Directory.CreateTempSubdirectory("talnovel-opener-").FullName;
    private readonly string? _path = Environment.GetEnvironmentVariable("PATH");

    public LinkOpener()
    {
        var script = Path.Combine(_directory, "xdg-open");
        File.WriteAllText(script, $"#!/bin/sh\nprintf '%s\\n' \"$1\" >> '{LogPath}'\n");
        File.SetUnixFileMode(script, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        Environment.SetEnvironmentVariable("PATH", _directory + Path.PathSeparator + _path);
    }

    private string LogPath => Path.Combine(_directory, "opened.txt");

    /// <summary>What was opened so far, once at least the given number of targets arrived.</summary>
    public async Task<string[]> OpenedAsync(int count)
    {
        string[] Read() => File.Exists(LogPath) ? File.ReadAllLines(LogPath) : [];
        await AppRuntime.Until(() => Read().Length >= count);
        return Read();
    }

    public void Dispose() => Environment.SetEnvironmentVariable("PATH", _path);
}
