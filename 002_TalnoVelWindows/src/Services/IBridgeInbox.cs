namespace TalnoVel.Windows.Services;

/// <summary>
/// Interface for receiving Bifrost bridge commands.
/// </summary>
public interface IBridgeInbox
{
    IAsyncEnumerable<BridgeCommand> WatchAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// Commands are identified by their string id when reported as handled.
    /// </summary>
    Task MarkHandledAsync(string commandId, CancellationToken cancellationToken = default);
}
