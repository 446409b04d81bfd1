/*
 * Checks that WorkspaceTaskRegistry runs at most one task per id. A second TryRun while the first
 * is in flight returns false, and CancelAsync reaches the work through its token. The first run
 * still returns true after being cancelled, and the id is free again afterwards.
 */
using TalnoVel.Windows.Services;

namespace TalnoVel.Windows.Tests.Services;

public class WorkspaceTaskRegistryTests
{
    [Fact]
    public async Task TryRunSkipsARunOfTheSameIdInFlightAndCancelReachesTheWork()
    {
        var registry = new WorkspaceTaskRegistry();
        var started = new TaskCompletionSource();
        var first = registry.TryRun("window-expenses", async token => { started.SetResult(); await Task.Delay(Timeout.Infinite, token); });
        await started.Task;
        Assert.False(await registry.TryRun("window-expenses", _ => Task.CompletedTask));
        await registry.CancelAsync("window-expenses");
        Assert.True(await first);
        Assert.True(await registry.TryRun("window-expenses", _ => Task.CompletedTask));
    }
}
