/*
 * Starts the Avalonia desktop app. When launched with --offline-ui-fixture, it first sends Trace
 * output to qa-binding.log in a data directory named by an environment variable. LogToTrace also
 * routes Avalonia's own log messages into that same file.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Media;
using TalnoVel.Windows.Services;
using System.Diagnostics;

namespace TalnoVel.Windows;

internal static class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        PreviewWindowsIdentity.Configure();
        if (args.Contains("--offline-ui-fixture"))
        {
            // Preview mode decides which variable is read. If the variable is unset or empty, no
            // listener is added and the app starts without a log file.
            var dataDirectory = Environment.GetEnvironmentVariable(
                PreviewRuntime.IsEnabled
                    ? "TALNOVEL_PREVIEW_DATA_DIRECTORY"
                    : "TALNOVEL_DATA_DIRECTORY");
            if (!string.IsNullOrEmpty(dataDirectory))
            {
                // The directory must exist before the listener opens qa-binding.log inside it.
                Directory.CreateDirectory(dataDirectory);
                Trace.Listeners.Add(new TextWriterTraceListener(
                    Path.Combine(dataDirectory, "qa-binding.log")));
                // With AutoFlush, each trace line reaches the file immediately instead of waiting
                // in a buffer.
                Trace.AutoFlush = true;
            }
        }
        BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
    }

    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .WithInterFont()
            .With(new FontManagerOptions { DefaultFamilyName = "fonts:Inter#Inter" })
            .LogToTrace();
}
