/*
 * Declares the outgoing side of the Bifrost bridge: writing hotkey bindings out as configuration,
 * and sending hotkey or file-import requests to a target application, all asynchronous and
 * cancellable.
 */
using TalnoVel.Windows.Models;

namespace TalnoVel.Windows.Services;

/// <summary>
/// Client for communicating with Bifrost.
/// </summary>
public interface IBifrostBridgeClient
{
    Task WriteConfigurationAsync(
        IReadOnlyDictionary<BifrostHotkeyAction, BifrostHotkeyBinding> bindings,
        CancellationToken cancellationToken = default,
        string? premiereFrameExportPath = null);

    /// <summary>
    /// Callers that give no target send the request to "premiere".
    /// </summary>
    Task SendHotkeyRequestAsync(
        BifrostHotkeyAction action,
        string targetApplication = "premiere",
        CancellationToken cancellationToken = default);

    Task SendImportRequestAsync(
        string filePath,
        string mediaKind,
        string targetApplication,
        CancellationToken cancellationToken = default);
}
