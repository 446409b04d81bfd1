using System.Reflection;
using Avalonia.Controls.ApplicationLifetimes;
using TalnoVel.Windows.Views;

namespace TalnoVel.Windows.Tests.Support;

/// <summary>
/// App's desktop runtime (the services it shares between windows) over a fresh data folder, as
/// App.OnFrameworkInitializationCompleted starts it; Open makes a window as Ctrl+N does.
/// </summary>
internal sealed class AppRuntime
{
    private static readonly Type RuntimeType = typeof(App).GetNestedType("DesktopWorkspaceRuntime", BindingFlags.NonPublic)!;
    private readonly object _runtime;

    public AppRuntime()
    {
        DataDirectory = Directory.CreateTempSubdirectory("talnovel-app-").FullName;
        Environment.SetEnvironmentVariable("TALNOVEL_DATA_DIRECTORY", DataDirectory);
        _runtime = Activator.CreateInstance(RuntimeType, new ClassicDesktopStyleApplicationLifetime(), false)!;
    }

    public string DataDirectory { get; }

    public MainWindow Open(bool first = false) =>
        (MainWindow)RuntimeType.GetMethod("CreateWindow", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(_runtime, [first])!;

    /// <summary>Waits on the UI thread until the condition holds or the time is up.</summary>
    public static async Task<bool> Until(Func<bool> condition, double seconds = 15)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition() && DateTime.UtcNow < deadline) await Task.Delay(50);
        return condition();
    }
}
