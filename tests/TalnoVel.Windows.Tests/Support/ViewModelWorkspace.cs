using TalnoVel.Windows.Models;
using TalnoVel.Windows.Services;
using TalnoVel.Windows.Themes;
using TalnoVel.Windows.ViewModels;
using TalnoVel.Windows.Views;

namespace TalnoVel.Windows.Tests.Support;

/// <summary>
/// View models built from the services the way App builds them, over their own data folder; those
/// built from one workspace share its state and task list, as App's windows do.
/// </summary>
internal sealed class ViewModelWorkspace : IDisposable
{
    public readonly AppPaths Paths = new(Directory.CreateTempSubdirectory("talnovel-workspace-").FullName);
    public readonly InMemorySecretStore Secrets = new();
    private readonly JsonAppStateStore _durable;
    private readonly WorkspaceStateStore _state;
    private readonly List<IDisposable> _owned = [];
    private readonly WorkspaceTaskRegistry _tasks = new();
    // The desktop whose main window the desktop integration copies through, as App's is.
    private readonly Avalonia.Controls.ApplicationLifetimes.ClassicDesktopStyleApplicationLifetime _desktop = new();

    public ViewModelWorkspace(HttpClient http, AppPaths? paths = null, InMemorySecretStore? secrets = null)
    {
        Paths = paths ?? Paths;
        Secrets = secrets ?? Secrets;
        _durable = new JsonAppStateStore(Paths);
        _state = new WorkspaceStateStore(_durable);
        Http = http;
    }

    public HttpClient Http { get; }

    public MainWindowViewModel Build()
    {
        var storage = new GenerationStorageProvider(Paths.DefaultGenerationStorageDirectory);
        var media = new FileSystemMediaLibrary(Paths, storage);
        var secretProvider = new SecretStoreProvider(Secrets);
        var fal = new FalApiClient(Http, secretProvider.GetFalApiKey);
        var queue = new FalQueueRunner(fal);
        var assets = new FileSystemGeneratedAssetStore(storage);
        var router = new ProviderGenerationRouter(Http, secretProvider, fal, queue, assets, cache: new(Paths.KiePricingCacheFilePath));
        var license = new LicenseManager(new LicenseClient(Http, baseUri: new Uri("https://license-gateway.example")), new CredentialActivationStore(Secrets),
            new LicenseTokenVerifier(), secretProvider, new DeviceIdentityProvider(Paths), "1.0.0");
        var session = _state.CreateSession();
        var playback = new VlcPlaybackController();
        var sound = new VlcPlaybackController();
        _owned.AddRange([session, playback, sound]);
        var model = new MainWindowViewModel(session, media, new FalImageGenerationService(fal, queue, assets, secretProvider), new FalMediaGenerationService(queue, fal, assets),
            fal, new FalPricingService(fal, Paths), license, Secrets, new AvaloniaDesktopIntegration(_desktop), playback, sound,
            new WindowsMediaTrimService(Path.Combine(Paths.ReferenceDirectory, "Derived", "Trim")), new NoopGlobalHotkeyService(),
            new FileSystemBifrostBridgeClient(Paths), new FileSystemBridgeInbox(Paths, "1.0.0"), ThemeManager.Apply, LocalizationManager.Apply, storage, Paths.MediaDirectory);
        model.ConfigureWindowSession(session, _tasks);
        model.ConfigureProviders(router);
        model.ConfigurePromptEnhancement(new PromptEnhancementService(Http, secretProvider.GetFalApiKey));
        model.ConfigureExpenseService(new FalUsageService(Http, secretProvider, Paths.UsageCacheFilePath));
        model.ConfigureOfflineFixture(false);
        return model;
    }

    /// <summary>
    /// A view model with both providers' keys, started, with the licence switched on by the test
    /// (as a real activation would do) until the view model's next licence check.
    /// </summary>
    public async Task<MainWindowViewModel> BuildLicensedAsync()
    {
        Secrets.Write(SecretKeys.FalApiKey, "fal-test-key");
        Secrets.Write(SecretKeys.ForProvider(AIProvider.Kie), "kie-test-key");
        var model = Build();
        await model.InitializeAsync();
        model.OnLicenseStatusChanged(true);
        return model;
    }

    /// <summary>
    /// App's main window over a view model of this workspace (licensed unless asked otherwise),
    /// shown at its default size, as App's runtime makes it; the tests reach the stand-in through
    /// this workspace's client.
    /// </summary>
    public async Task<MainWindow> OpenWindowAsync(bool licensed = true)
    {
        MainWindowViewModel model;
        if (licensed) model = await BuildLicensedAsync();
        else { model = Build(); await model.InitializeAsync(); }
        var sound = new VlcPlaybackController();
        _owned.Add(sound);
        var window = new MainWindow(model, model.Playback, sound, new AvaloniaWindowsDialogService(), new BifrostHandoff(), new AvaloniaDesktopIntegration(_desktop));
        _desktop.MainWindow = window;
        window.Show();
        if (model.IsWelcomeOpen) Ui.Click(window, model.DismissWelcomeCommand);
        return window;
    }

    public void Dispose()
    {
        foreach (var owned in _owned) owned.Dispose();
        _state.Dispose();
        _durable.Dispose();
    }
}
