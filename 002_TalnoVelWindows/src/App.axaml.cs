/*
 * Builds one shared set of services for the whole desktop session and opens any number of
 * workspace windows over them. The nested runtime tracks each window in an entry with a dispatch
 * counter and closed, releasing and disposed flags. It routes global hotkeys and bridge-inbox
 * commands to the ready window in focus. A closed window is saved and disposed only after its work
 * drains. A desktop shutdown request is cancelled and turned into closing every window; the last
 * close runs ShutdownAsync, which saves everything before the real shutdown, and Exit then
 * disposes the runtime.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using TalnoVel.Windows.Models;
using TalnoVel.Windows.Services;
using TalnoVel.Windows.Themes;
using TalnoVel.Windows.ViewModels;
using TalnoVel.Windows.Views;

namespace TalnoVel.Windows;

public partial class App : Avalonia.Application
{
    /// <summary>
    /// Created only under a classic desktop lifetime; otherwise it stays null and the two internal
    /// calls below do nothing.
    /// </summary>
    private DesktopWorkspaceRuntime? _workspaceRuntime;

    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
        // Defaults applied before any window exists; the same two Apply methods are later handed
        // to every window's view model as delegates.
        LocalizationManager.Apply("English");
        ThemeManager.Apply("Bifrost");
    }

    /// <summary>Another workspace window sharing this session's services (Ctrl+N).</summary>
    internal void OpenWorkspaceWindow() => _workspaceRuntime?.CreateWindow(applyStartupView: false);

    /// <summary>Registers or suspends the global hotkeys after a window starts or stops recording one.</summary>
    internal void RefreshHotkeys() => _workspaceRuntime?.RefreshHotkeys();

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            // Exact, case-sensitive match, unlike the startup-view switches, which ignore case.
            var offline = Environment.GetCommandLineArgs().Contains("--offline-ui-fixture");
            _workspaceRuntime = new DesktopWorkspaceRuntime(desktop, offline);
            // Only this first window takes the command-line startup view; Ctrl+N windows pass
            // false.
            _workspaceRuntime.CreateWindow(applyStartupView: true);
        }

        base.OnFrameworkInitializationCompleted();
    }

    /// <summary>
    /// Only one branch runs: the settings switches win over audio studio, which wins over prompts.
    /// With "--open-storage-settings --settings-pane=x", settings opens, pane x is selected, and
    /// then "generation" replaces it.
    /// </summary>
    private static void ApplyStartupView(MainWindowViewModel viewModel)
    {
        var arguments = Environment.GetCommandLineArgs();
        if (arguments.Contains("--open-settings", StringComparer.OrdinalIgnoreCase) ||
            arguments.Contains("--open-storage-settings", StringComparer.OrdinalIgnoreCase))
        {
            viewModel.OpenSettingsCommand.Execute(null);
            var paneArgument = arguments.FirstOrDefault(static argument =>
                argument.StartsWith("--settings-pane=", StringComparison.OrdinalIgnoreCase));
            if (paneArgument is not null)
            {
                // Passes everything after the first '=', so "--settings-pane=" alone passes an
                // empty string.
                viewModel.SelectSettingsPaneCommand.Execute(paneArgument[(paneArgument.IndexOf('=') + 1)..]);
            }

            if (arguments.Contains("--open-storage-settings", StringComparer.OrdinalIgnoreCase))
            {
                viewModel.SelectSettingsPaneCommand.Execute("generation");
            }
        }
        else if (arguments.Contains("--open-audio-studio", StringComparer.OrdinalIgnoreCase))
        {
            viewModel.OpenAudioStudioCommand.Execute(null);
        }
        else if (arguments.Contains("--open-prompts", StringComparer.OrdinalIgnoreCase))
        {
            viewModel.OpenPromptLibraryCommand.Execute(null);
        }
    }

    /// <summary>
    /// Every key lookup returns null, so fixture runs never see a credential.
    /// </summary>
    private sealed class OfflineFixtureSecretProvider : ISecretProvider
    {
        public string? GetFalApiKey() => null;
        public string? GetLicenseKey() => null;
        public string? GetApiKey(AIProvider provider) => null;
    }

    private sealed class DesktopWorkspaceRuntime : IDisposable
    {
        /// <summary>
        /// Applying this empty map registers no hotkeys at all; it is used whenever hotkeys must be
        /// suspended.
        /// </summary>
        private static readonly IReadOnlyDictionary<BifrostHotkeyAction, BifrostHotkeyBinding> EmptyHotkeys =
            new Dictionary<BifrostHotkeyAction, BifrostHotkeyBinding>();
        private readonly Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime _desktop;
        private readonly AppPaths _paths;
        private readonly JsonAppStateStore _durableState;
        private readonly WorkspaceStateStore _state;
        private readonly WorkspaceTaskRegistry _tasks;
        private readonly GenerationStorageProvider _storage;
        private readonly FileSystemMediaLibrary _media;
        private readonly ISecretStore _secrets;
        private readonly ISecretProvider _secretProvider;
        private readonly HttpClient _http;
        private readonly HttpClient _licenseHttp;
        private readonly FalApiClient _fal;
        private readonly FalQueueRunner _queue;
        private readonly FalPricingService _pricing;
        private readonly LicenseManager _license;
        private readonly FileSystemGeneratedAssetStore _assets;
        private readonly FalImageGenerationService _images;
        private readonly FalMediaGenerationService _generation;
        private readonly ProviderGenerationRouter _router;
        private readonly PromptEnhancementService _enhancement;
        private readonly FalUsageService _expenses;
        private readonly WindowsMediaTrimService _trim;
        private readonly IGlobalHotkeyService _hotkeys;
        private readonly FileSystemBifrostBridgeClient _bridge;
        private readonly FileSystemBridgeInbox _inbox;
        private readonly AvaloniaDesktopIntegration _integration;
        private readonly bool _offline;
        /// <summary>
        /// Cancelled by ShutdownAsync and Dispose; it ends bridge polling, the update wait loop and
        /// offline window initialization.
        /// </summary>
        private readonly CancellationTokenSource _lifetime = new();
        /// <summary>
        /// Closed entries stay listed until ReleaseClosedAsync removes them or Dispose clears the
        /// list, so loops over it check Closed where that matters.
        /// </summary>
        private readonly List<WindowEntry> _windows = [];
        private WindowEntry? _active;
        private bool _shuttingDown;
        private bool _disposed;
        private bool _preparingUpdate;
        /// <summary>
        /// Read by OnHotkey before it posts to the UI thread, so it is declared volatile.
        /// </summary>
        private volatile bool _capturingHotkey;
        /// <summary>
        /// Bumped on every change of capture state; a hotkey press records it and drops its posted
        /// dispatch if it changed in between.
        /// </summary>
        private int _hotkeyCaptureEpoch;

        public DesktopWorkspaceRuntime(Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime desktop, bool offline)
        {
            _paths = AppPaths.ForCurrentUser();
            _tasks = new();
            _integration = new(desktop);
            _desktop = desktop;
            _offline = offline;
            _durableState = new(_paths);
            _state = new(_durableState);
            _storage = new(_paths.DefaultGenerationStorageDirectory);
            _media = new(_paths, _storage);
            // Offline runs get an empty in-memory store, Windows uses the credential store, and
            // other systems load secrets from the environment.
            _secrets = offline ? new InMemorySecretStore() :
                OperatingSystem.IsWindows() ? new WindowsCredentialStore() : InMemorySecretStore.FromEnvironment();
            // The preview wrapper is never applied in offline mode.
            if (!offline && PreviewRuntime.IsEnabled)
            {
                _secrets = new PreviewSecretStore(_secrets);
            }

            _secretProvider = offline ? new OfflineFixtureSecretProvider() : new SecretStoreProvider(_secrets);
            // Generation traffic gets a six-minute timeout; the license client below gets no
            // client timeout, no redirects and no cookies.
            _http = new(offline ? new OfflineFixtureHttpHandler() : new HttpClientHandler()) { Timeout = TimeSpan.FromMinutes(6) };
            _licenseHttp = new(offline ? new OfflineFixtureHttpHandler() : new HttpClientHandler
            {
                AllowAutoRedirect = false,
                UseCookies = false
            }) { Timeout = Timeout.InfiniteTimeSpan };
            // The key getter is passed as a delegate, not as a key value.
            _fal = new(_http, _secretProvider.GetFalApiKey);
            _queue = new(_fal);
            _pricing = new(_fal, _paths);
            _assets = new(_storage);
            _images = new(_fal, _queue, _assets, _secretProvider);
            _generation = new(_queue, _fal, _assets);
            _router = new(_http, _secretProvider, _fal, _queue, _assets, cache: new(_paths.KiePricingCacheFilePath));
            _enhancement = new(_http, _secretProvider.GetFalApiKey);
            _expenses = new(_http, _secretProvider, _paths.UsageCacheFilePath);
            _trim = new(Path.Combine(_paths.ReferenceDirectory, "Derived", "Trim"));
            _hotkeys = OperatingSystem.IsWindows() ? new WindowsGlobalHotkeyService() : new NoopGlobalHotkeyService();
            _bridge = new(_paths);
            _inbox = new(_paths, typeof(App).Assembly.GetName().Version?.ToString() ?? "windows-beta");
            // In offline mode the license client's handler answers every call itself, so license
            // calls never reach the gateway.
            _license = new(new LicenseClient(_licenseHttp, baseUri: new Uri("https://license-gateway.example")), new CredentialActivationStore(_secrets),
                new("MFkwEwHOZpYVsq4RBSBNKoMCpu0TGQsPXzPMu05gqfo8tUhdki6QC2tZUtWehfW6hDJdj3KuNiOP6oeV/t/W2wlmkCaqzYQsKikFb9837pl7BredoR4tcrL0sm==", "api.license-issuer.example"), _secretProvider, new(_paths), typeof(App).Assembly.GetName().Version?.ToString() ?? "windows-beta");

            // Closing the last window does not end the process; only ShutdownAsync calls Shutdown.
            desktop.ShutdownMode = Avalonia.Controls.ShutdownMode.OnExplicitShutdown;
            _hotkeys.HotkeyPressed += OnHotkey;
            // The first request is cancelled and becomes CloseAll. Once _shuttingDown is set,
            // requests pass through, including the one raised by ShutdownAsync's own Shutdown
            // call.
            desktop.ShutdownRequested += (_, args) =>
            {
                if (_shuttingDown)
                {
                    return;
                }

                args.Cancel = true;
                CloseAll();
            };
            desktop.Exit += (_, _) => Dispose();
            // Fire-and-forget; it stops when _lifetime is cancelled.
            _ = PollBridgeAsync(_lifetime.Token);
        }

        /// <summary>
        /// Prefers the last activated window if it is open and ready, otherwise the most recently
        /// created open ready window, otherwise null.
        /// </summary>
        private WindowEntry? ActiveReady =>
            _active is { Closed: false, Model.IsWorkspaceReady: true }
                ? _active
                : _windows.LastOrDefault(entry => !entry.Closed && entry.Model.IsWorkspaceReady);

        /// <summary>
        /// Re-registers the global hotkeys from the ready window in focus, or clears them all. It
        /// is called after every event that can change which window that is or whether hotkeys may
        /// run.
        /// </summary>
        private void ApplyHotkeys()
        {
            if (_disposed)
            {
                return;
            }

            // Any open window recording a new binding suspends all hotkeys so the keystroke
            // reaches the recorder.
            var capturing = _windows.Any(static current => !current.Closed && current.Window.IsHotkeyRecording);
            if (_capturingHotkey != capturing)
            {
                _capturingHotkey = capturing;
                Interlocked.Increment(ref _hotkeyCaptureEpoch);
            }

            // Shutdown, update preparation, recording or no ready window all register the empty
            // map.
            if ((_shuttingDown || _preparingUpdate || capturing) || ActiveReady is not { } active)
            {
                _hotkeys.ApplyBindings(EmptyHotkeys);
                return;
            }

            // Bindings come from one window only, but the registration report goes to every entry,
            // closed ones included.
            var report = _hotkeys.ApplyBindings(active.Model.WorkspaceHotkeyBindings);
            foreach (var entry in _windows)
            {
                entry.Model.SetWorkspaceHotkeyStatus(report);
            }
        }

        /// <summary>
        /// Runs when the hotkey service raises a press; the work itself is posted to the UI thread.
        /// </summary>
        private void OnHotkey(BifrostHotkeyAction action)
        {
            if (_capturingHotkey || _preparingUpdate)
            {
                return;
            }

            var epoch = Volatile.Read(ref _hotkeyCaptureEpoch);
            Avalonia.Threading.Dispatcher.UIThread.Post(async () =>
            {
                // Conditions are checked again on the UI thread; a changed epoch means recording
                // started or stopped after the press, so it is dropped.
                if (_capturingHotkey || _preparingUpdate || epoch != Volatile.Read(ref _hotkeyCaptureEpoch) ||
                    ActiveReady is not { } entry)
                {
                    return;
                }

                // A positive count keeps a closed window from being released while its handler
                // runs; the finally block lowers it and retries the release.
                entry.Dispatches++;
                try
                {
                    await entry.Model.DispatchWorkspaceHotkeyAsync(action);
                }
                finally
                {
                    entry.Dispatches--;
                    TryReleaseClosed(entry);
                }
            });
        }

        /// <summary>
        /// Each command goes to whichever window is ready when it arrives; commands arriving with
        /// no ready window are skipped. All entry and model access is marshalled to the UI thread.
        /// </summary>
        private async Task PollBridgeAsync(CancellationToken token)
        {
            try
            {
                await foreach (var command in _inbox.WatchAsync(token))
                {
                    var entry = await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() => ActiveReady);
                    if (entry is null)
                    {
                        continue;
                    }

                    await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() => entry.Dispatches++);
                    try
                    {
                        // The Func<Task> overload of InvokeAsync completes when the dispatch task
                        // completes, so the counter stays raised for the whole dispatch.
                        await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
                            entry.Model.DispatchWorkspaceBridgeAsync(command, token));
                    }
                    catch (Exception exception) when (exception is not OperationCanceledException)
                    {
                        // Failures are reported to the window ready at that moment, which may
                        // differ from the one that failed; cancellation is not caught here, so it
                        // ends the loop through the outer catch.
                        await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
                            ActiveReady?.Model.ReportActivity($"Bifrost Bridge: {exception.Message}"));
                    }
                    finally
                    {
                        await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
                        {
                            entry.Dispatches--;
                            TryReleaseClosed(entry);
                        });
                    }
                }
            }
            catch (OperationCanceledException)
            {
            }
        }

        internal void RefreshHotkeys() => ApplyHotkeys();

        /// <summary>
        /// Each window gets its own state session and two VLC controllers; every other service is
        /// shared by all windows.
        /// </summary>
        internal MainWindow CreateWindow(bool applyStartupView)
        {
            var state = _state.CreateSession();
            var playback = new VlcPlaybackController();
            var sound = new VlcPlaybackController();
            var model = new MainWindowViewModel(state, _media, _images, _generation, _fal, _pricing, _license, _secrets, _integration,
                playback, sound, _trim, _hotkeys, _bridge, _inbox, ThemeManager.Apply, LocalizationManager.Apply, _storage, _paths.MediaDirectory);
            model.ConfigureWindowSession(state, _tasks);
            model.ConfigureProviders(_router);
            model.ConfigureExpenseService(_expenses);
            model.ConfigurePromptEnhancement(_enhancement);
            model.ConfigureUpdateInstaller((release, installer) => InstallUpdateAsync(release, installer));
            model.ConfigureOfflineFixture(_offline);
            var window = new MainWindow(model, playback, sound, new AvaloniaWindowsDialogService(),
                bifrostHandoff: new BifrostHandoff(), desktopIntegration: _integration);
            var entry = new WindowEntry(window, model, state, playback, sound);
            // Ignored during update preparation. Otherwise, the opened window becomes active and
            // the desktop's main window, and hotkeys are re-applied. Initialization then starts;
            // offline windows always apply startup state and tie initialization to the session
            // lifetime.
            window.Opened += (_, _) =>
            {
                if (_preparingUpdate)
                {
                    return;
                }

                _active = entry;
                _desktop.MainWindow = window;
                ApplyHotkeys();
                _ = StartAsync();
                async Task StartAsync()
                {
                    await model.InitializeAsync(_offline ? _lifetime.Token : default, applyStartupState: _offline || applyStartupView);
                    // The first window also takes the dialog switches the program was started with.
                    if (applyStartupView) ApplyStartupView(model);
                }
            };
            window.Closed += (_, _) => OnWindowClosed(entry);
            // A changed or reset hotkey binding is registered again at once.
            model.WorkspaceHotkeysChanged += ApplyHotkeys;
            // The window that changed a secret already has it; every other window, closed ones
            // included, reloads. ToArray takes a snapshot of the list.
            model.WorkspaceSecretsChanged += () =>
            {
                foreach (var other in _windows.ToArray().Where(candidate => candidate != entry))
                {
                    other.Model.RefreshWorkspaceSecrets();
                }
            };
            model.PropertyChanged += (_, args) =>
            {
                if (args.PropertyName == nameof(MainWindowViewModel.IsWorkspaceReady))
                {
                    ApplyHotkeys();
                }

                // Background work ending on a closed window may be the last thing holding back its
                // release.
                if (args.PropertyName == nameof(MainWindowViewModel.HasOwnedBackgroundWork))
                {
                    TryReleaseClosed(entry);
                }
            };
            _windows.Add(entry);
            // Set before Show so the ApplyHotkeys call below already sees this window.
            _active = entry;
            // Both task keys contain only the offline flag, so they are the same for every window
            // in a session.
            _ = _tasks.TryRun($"{_offline}-window-expenses", token => model.SetAuthoritativeExpensesAsync(_expenses.LoadCurrentMonthUsd(token)));
            _ = _tasks.TryRun($"{_offline}-window-pricing", token => model.RefreshPricingCatalogAsync(token));
            window.Show();
            ApplyHotkeys();
            return window;
        }

        /// <summary>
        /// Stops the window's initialization and playback at once; saving and disposal wait for
        /// TryReleaseClosed.
        /// </summary>
        private void OnWindowClosed(WindowEntry entry)
        {
            entry.Closed = true;
            entry.Model.CancelWindowInitialization();
            entry.Model.ReleaseWindowPlayback();
            if (ReferenceEquals(_active, entry))
            {
                // Falls back to the newest open window, which may not be ready yet.
                _active = _windows.LastOrDefault(current => !current.Closed);
            }
            if (_active is not null)
            {
                _desktop.MainWindow = _active.Window;
            }
            TryReleaseClosed(entry);
            ApplyHotkeys();
            // The last window closing starts the shutdown.
            if (_windows.All(current => current.Closed))
            {
                _ = ShutdownAsync();
            }
        }

        /// <summary>
        /// Release starts only for a closed window with no running dispatches or background work,
        /// outside shutdown, and only once. Every site that lowers one of those blockers calls this
        /// again.
        /// </summary>
        private void TryReleaseClosed(WindowEntry entry)
        {
            if (!entry.Closed || entry.Dispatches > 0 || entry.Model.HasOwnedBackgroundWork || _shuttingDown || entry.Releasing)
            {
                return;
            }

            entry.Releasing = true;
            entry.ReleaseTask = ReleaseClosedAsync(entry);
        }

        /// <summary>
        /// Save failures from file access are ignored so disposal still happens. If shutdown began
        /// during the save, the entry is left for ShutdownAsync and Dispose.
        /// </summary>
        private async Task ReleaseClosedAsync(WindowEntry entry)
        {
            try
            {
                await entry.Model.SaveNowAsync();
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
            }

            if (_shuttingDown)
            {
                return;
            }

            DisposeEntry(entry);
            _windows.Remove(entry);
        }

        /// <summary>
        /// The Disposed flag makes this idempotent, since both ReleaseClosedAsync and Dispose may
        /// reach the same entry.
        /// </summary>
        private static void DisposeEntry(WindowEntry entry)
        {
            if (entry.Disposed)
            {
                return;
            }

            entry.Disposed = true;
            entry.Model.Shutdown();
            entry.State.Dispose();
            entry.Playback.Dispose();
            entry.Sound.Dispose();
        }

        /// <summary>
        /// Handed to each view model as its update installer. In order, it blocks hotkeys and
        /// window activation, waits for all work to drain, saves every window, and keeps a state
        /// restore point. It then starts the installer helper and finally closes every window.
        /// </summary>
        private async Task InstallUpdateAsync(WindowsRelease release, string installerPath)
        {
            if (_offline || _shuttingDown || _preparingUpdate)
            {
                throw new InvalidOperationException("An update cannot be installed right now.");
            }

            _preparingUpdate = true;
            foreach (var entry in _windows.ToArray())
            {
                entry.Model.SetUpdateShutdownPending(true);
            }

            ApplyHotkeys();
            try
            {
                // Polls every 100 ms with no deadline; cancelling _lifetime throws out of the
                // delay into the catch below.
                while (_windows.Any(entry => entry.Dispatches > 0 || entry.Model.HasOwnedBackgroundWork ||
                    entry.Model.HasActiveJobs))
                {
                    await Task.Delay(100, _lifetime.Token);
                }

                foreach (var entry in _windows.ToArray())
                {
                    await entry.Model.SaveNowAsync(_lifetime.Token);
                }

                var restorePoints = Path.Combine(_paths.DataDirectory, "Updates");
                Directory.CreateDirectory(restorePoints);
                if (File.Exists(_paths.StateFilePath))
                {
                    // The name carries version, build and UTC time to the second; with overwrite
                    // false, an existing file of that name throws and aborts the update through
                    // the catch.
                    File.Copy(_paths.StateFilePath, Path.Combine(restorePoints,
                        $"state-before-{release.AppVersion}-{release.Build}-{DateTimeOffset.UtcNow:yyyyMMdd-HHmmss}.json"),
                        overwrite: false);
                }

                // The helper is launched before any window closes, so a launch failure leaves the
                // session running.
                await WindowsUpdateInstaller.LaunchHelperAsync(release, installerPath, restorePoints, _lifetime.Token);
                CloseAll();
            }
            catch
            {
                // Any failure undoes the pending state on every window and restores hotkeys before
                // the exception reaches the caller.
                _preparingUpdate = false;
                foreach (var entry in _windows.ToArray())
                {
                    entry.Model.SetUpdateShutdownPending(false);
                }

                ApplyHotkeys();
                throw;
            }
        }

        /// <summary>
        /// Closes newest windows first. Each Close raises Closed, and the last one starts
        /// ShutdownAsync; the check below covers a call when no window was open.
        /// </summary>
        private void CloseAll()
        {
            foreach (var entry in _windows.Where(static entry => !entry.Closed).ToArray().Reverse())
            {
                entry.Window.Close();
            }

            if (_windows.All(static entry => entry.Closed))
            {
                _ = ShutdownAsync();
            }
        }

        /// <summary>
        /// Runs once. It cancels the lifetime, shuts every model down and awaits releases already
        /// started. It waits up to 10 seconds, polling every 25 ms, for dispatches and background
        /// work, then saves every window, ignoring file-access errors, before ending the
        /// application.
        /// </summary>
        private async Task ShutdownAsync()
        {
            if (_shuttingDown)
            {
                return;
            }

            _shuttingDown = true;
            _lifetime.Cancel();
            foreach (var entry in _windows.ToArray())
            {
                entry.Model.Shutdown();
            }

            await Task.WhenAll(_windows.Where(static entry => entry.ReleaseTask is not null).Select(static entry => entry.ReleaseTask!));
            var deadline = DateTimeOffset.UtcNow.AddSeconds(10);
            while (_windows.Any(static entry => entry.Dispatches > 0 || entry.Model.HasOwnedBackgroundWork) &&
                DateTimeOffset.UtcNow < deadline)
            {
                await Task.Delay(25);
            }

            foreach (var entry in _windows.ToArray())
            {
                try
                {
                    await entry.Model.SaveNowAsync();
                }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
                {
                }
            }

            _desktop.Shutdown();
        }

        /// <summary>
        /// Called from the Exit event. It disposes every entry, then the shared services it owns,
        /// and cancels and disposes the lifetime source last.
        /// </summary>
        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            _lifetime.Cancel();
            foreach (var entry in _windows.ToArray())
            {
                DisposeEntry(entry);
            }

            _windows.Clear();
            _hotkeys.HotkeyPressed -= OnHotkey;
            _hotkeys.Dispose();
            _pricing.Dispose();
            _licenseHttp.Dispose();
            _http.Dispose();
            _state.Dispose();
            _durableState.Dispose();
            _lifetime.Dispose();
        }

        /// <summary>
        /// Per-window bookkeeping. In the code above, Dispatches is only changed inside UI-thread
        /// callbacks. Closed, Releasing and Disposed only ever go from false to true.
        /// </summary>
        private sealed class WindowEntry(MainWindow window, MainWindowViewModel model, WindowStateSession state, VlcPlaybackController playback, VlcPlaybackController sound)
        {
            public readonly MainWindow Window = window;
            public readonly MainWindowViewModel Model = model;
            public readonly WindowStateSession State = state;
            public readonly VlcPlaybackController Playback = playback;
            public readonly VlcPlaybackController Sound = sound;
            public bool Closed;
            public bool Releasing;
            public bool Disposed;
            public Task? ReleaseTask;
            public int Dispatches;
        }
    }
}
