using TalnoVel.Windows.Models;
using TalnoVel.Windows.Services;
using TalnoVel.Windows.Tests.Support;
using TalnoVel.Windows.Themes;
using TalnoVel.Windows.ViewModels;

namespace TalnoVel.Windows.Tests.Views;

/// <summary>The main view model built from the services the way App builds them, against the stand-in.</summary>
[Collection("stand-in")]
public class MainViewModelTests(StandInFixture standIn)
{
    private sealed class Workspace : IDisposable
    {
        public readonly AppPaths Paths = new(Directory.CreateTempSubdirectory("talnovel-workspace-").FullName);
        public readonly InMemorySecretStore Secrets = new();
        private readonly JsonAppStateStore _durable;
        private readonly WorkspaceStateStore _state;
        private readonly List<IDisposable> _owned = [];

        public Workspace(HttpClient http, AppPaths? paths = null, InMemorySecretStore? secrets = null)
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
                fal, new FalPricingService(fal, Paths), license, Secrets, new AvaloniaDesktopIntegration(), playback, sound,
                new WindowsMediaTrimService(Path.Combine(Paths.ReferenceDirectory, "Derived", "Trim")), new NoopGlobalHotkeyService(),
                new FileSystemBifrostBridgeClient(Paths), new FileSystemBridgeInbox(Paths, "1.0.0"), ThemeManager.Apply, LocalizationManager.Apply, storage, Paths.MediaDirectory);
            model.ConfigureWindowSession(session, new WorkspaceTaskRegistry());
            model.ConfigureProviders(router);
            model.ConfigureOfflineFixture(false);
            return model;
        }

        public void Dispose()
        {
            foreach (var owned in _owned) owned.Dispose();
            _state.Dispose();
            _durable.Dispose();
        }
    }

    [Fact]
    public Task WorkspaceIsSavedAndRestored() => HeadlessApp.Run(async () =>
    {
        using var first = new Workspace(standIn.Http());
        var model = first.Build();
        await model.InitializeAsync();
        model.SelectVideoCommand.Execute(null);
        model.Prompt = "A lighthouse at dusk";
        model.Theme = "Deep Blue";
        model.PromptTemplateName = "Dusk";
        model.SavePromptTemplateCommand.Execute(null);
        model.SelectImageCommand.Execute(null);
        var image = Path.Combine(first.Paths.DataDirectory, "input.png");
        File.WriteAllBytes(image, Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR4nGP4z8DwHwAFAAH/iZk9HQAAAABJRU5ErkJggg=="));
        Assert.Equal(1, await model.ImportMediaFilesAsync(MediaInputTarget.Image, [image]));
        model.SelectVideoCommand.Execute(null);
        await model.SaveNowAsync();
        model.Shutdown();

        using var second = new Workspace(standIn.Http(), first.Paths, first.Secrets);
        var restored = second.Build();
        await restored.InitializeAsync();
        Assert.Equal(("Video", "A lighthouse at dusk", "Deep Blue"), (restored.Mode, restored.Prompt, restored.Theme));
        Assert.Equal("Dusk", Assert.Single(restored.PromptTemplates).Name);
        var input = Assert.Single(restored.GalleryItems);
        Assert.True(input.Record.IsInputAsset && input.HasLocalFile);
        Assert.Same(input, Assert.Single(restored.ReferenceImages));
        restored.Shutdown();
    });

    [Fact]
    public Task ImageRequestBecomesAGalleryItemWithItsFile() => HeadlessApp.Run(async () =>
    {
        using var workspace = new Workspace(standIn.Http());
        workspace.Secrets.Write(SecretKeys.FalApiKey, "fal-test-key");
        var model = workspace.Build();
        await model.InitializeAsync();
        // The licence gateway stand-in refuses every key; the job is tried behind the gate.
        model.OnLicenseStatusChanged(true);
        model.Prompt = "A red fox in snow";
        Assert.True(model.GenerateCommand.CanExecute(null), model.ActivityText);
        model.GenerateCommand.Execute(null);
        var deadline = DateTime.UtcNow.AddSeconds(60);
        while (DateTime.UtcNow < deadline && !model.GalleryItems.Any(item => item.IsImage && item.HasLocalFile && item.Record.State == "completed"))
            await Task.Delay(100);
        var result = Assert.Single(model.GalleryItems, item => item.IsImage && !item.Record.IsInputAsset);
        Assert.True(result.HasLocalFile, $"{result.Record.State}: {result.Record.Error} / {model.ActivityText}");
        Assert.StartsWith(workspace.Paths.MediaDirectory, result.Record.LocalPath);
        model.Shutdown();
    });

    [Fact]
    public Task OfflineFixtureLeavesTheLicenceGateInPlace() => HeadlessApp.Run(async () =>
    {
        using var workspace = new Workspace(standIn.Http());
        var model = workspace.Build();
        model.ConfigureOfflineFixture(true);
        await model.InitializeAsync();
        Assert.True(model.IsLicenseGateVisible);
        Assert.False(model.CanGenerate);
        Assert.False(model.IsProviderExecutionLicensed);
        model.OnLicenseStatusChanged(true);
        Assert.True(model.CanGenerate);
        model.Shutdown();
    });
}
