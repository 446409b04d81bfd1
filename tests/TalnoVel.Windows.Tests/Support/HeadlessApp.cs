using Avalonia;
using Avalonia.Headless;

namespace TalnoVel.Windows.Tests.Support;

/// <summary>
/// The program's App under Avalonia's headless platform; Run executes on its UI thread, where the
/// view model and windows expect to be used.
/// </summary>
public static class HeadlessApp
{
    private static readonly HeadlessUnitTestSession Session = HeadlessUnitTestSession.StartNew(typeof(HeadlessApp));

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());

    public static Task Run(Func<Task> action) => Session.Dispatch(async () => { await action(); return true; }, CancellationToken.None);

    public static Task Run(Action action) => Session.Dispatch(action, CancellationToken.None);
}
