using System.Reflection;
using System.Text.Json;
using TalnoVel.Windows.Models;
using TalnoVel.Windows.Services;
using TalnoVel.Windows.Tests.Support;
using TalnoVel.Windows.ViewModels;

namespace TalnoVel.Windows.Tests.Views;

/// <summary>Choosing what to generate and the image jobs, behind the licence gate (the test switches the licence on).</summary>
[Collection("stand-in")]
public class ImageJobTests(StandInFixture standIn)
{
    [Fact]
    public Task ProviderAndModelChoicesAreSavedAndRepriced() => HeadlessApp.Run(async () =>
    {
        using var workspace = new ViewModelWorkspace(standIn.Http());
        var model = await workspace.BuildLicensedAsync();
        model.SelectedProvider = "KIE.ai";
        var chosen = model.ModelOptions.Last();
        model.SelectedModel = chosen;
        Assert.True(await AppRuntime.Until(() => model.CurrentEndpointText is { Length: > 0 } && model.EstimatedCostText != "—"));
        var pricedEndpoint = model.CurrentEndpointText;
        await model.SaveNowAsync();
        var settings = JsonDocument.Parse(File.ReadAllText(workspace.Paths.StateFilePath)).RootElement.GetProperty("settings");
        Assert.Equal(("Kie", chosen), (settings.GetProperty("provider").GetString(), settings.GetProperty("selectedImageModel").GetString()));

        model.SelectedModel = model.ModelOptions.First(option => option != chosen);
        Assert.True(await AppRuntime.Until(() => model.CurrentEndpointText != pricedEndpoint));
        model.Shutdown();
    });

    [Fact]
    public Task ImageWithAReferenceOnKieLandsInTheGalleryAndTheJournal() => HeadlessApp.Run(async () =>
    {
        using var workspace = new ViewModelWorkspace(standIn.Http());
        var model = await workspace.BuildLicensedAsync();
        model.SelectedProvider = "KIE.ai";
        model.SelectedModel = model.ModelOptions.First(option => ImageModelCatalog.FindByDisplayName(option) is { } image
            && ProviderModelCatalog.ImageReferenceLimit(AIProvider.Kie, image.Id) > 0);
        var reference = Path.Combine(workspace.Paths.DataDirectory, "reference.png");
        File.WriteAllBytes(reference, Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR4nGP4z8DwHwAFAAH/iZk9HQAAAABJRU5ErkJggg=="));
        Assert.Equal(1, await model.ImportMediaFilesAsync(MediaInputTarget.Image, [reference]));

        model.Prompt = "";
        Assert.False(model.GenerateCommand.CanExecute(null));
        Assert.NotNull(model.GenerationValidationMessage);

        model.Prompt = "The same cat, now in a spacesuit";
        var result = await Generation.GenerateAsync(model, model.SelectedModel);
        Assert.Equal("Kie", result.Record.Provider);
        Assert.Single(result.Record.ReferencePaths);
        var journal = Path.Combine(workspace.Paths.DataDirectory, "generation-task-journal.json");
        Assert.True(await AppRuntime.Until(() => File.Exists(journal) && File.ReadAllText(journal).Contains(result.Record.RequestId!)));
        model.Shutdown();
    });

    [Fact]
    public Task CameraPresetsAreAppliedCycledResetAndCompiledIntoThePrompt() => HeadlessApp.Run(async () =>
    {
        using var workspace = new ViewModelWorkspace(standIn.Http());
        var model = await workspace.BuildLicensedAsync();
        model.OpenCameraBuilderCommand.Execute(null);
        model.CameraBuilderDraftCamera = CameraPresetCatalog.Get("Camera")[0].Label;
        model.ApplyCameraBuilderCommand.Execute(null);
        Assert.Equal(CameraPresetCatalog.Get("Camera")[0].Label, model.CameraPreset);
        model.CycleCameraPresetCommand.Execute("Camera:1");
        Assert.Equal(CameraPresetCatalog.Get("Camera")[1].Label, model.CameraPreset);

        model.Prompt = "A street market at night";
        var result = await Generation.GenerateAsync(model, model.SelectedModel);
        Assert.Contains("CAMERA:", result.Record.CompiledPrompt);

        model.ResetCameraBuilderCommand.Execute(null);
        Assert.Equal("Default", model.CameraPreset);
        model.Shutdown();
    });

    private static async Task AddReferenceAsync(ViewModelWorkspace workspace, MainWindowViewModel model)
    {
        var reference = Path.Combine(workspace.Paths.DataDirectory, "reference.png");
        using (var bitmap = new SkiaSharp.SKBitmap(64, 48))
        {
            bitmap.Erase(SkiaSharp.SKColors.SteelBlue);
            File.WriteAllBytes(reference, bitmap.Encode(SkiaSharp.SKEncodedImageFormat.Png, 100).ToArray());
        }
        Assert.Equal(1, await model.ImportMediaFilesAsync(MediaInputTarget.Image, [reference]));
    }

    [Fact]
    public Task UpscaleTakesTheFirstReference() => HeadlessApp.Run(async () =>
    {
        using var workspace = new ViewModelWorkspace(standIn.Http());
        var model = await workspace.BuildLicensedAsync();
        model.SelectedProvider = "KIE.ai";
        model.SelectedModel = "Topaz Image Enhance";
        Assert.False(model.GenerateCommand.CanExecute(null));
        await AddReferenceAsync(workspace, model);
        model.Prompt = "Sharper, twice the size";
        var result = await Generation.GenerateAsync(model, model.SelectedModel);
        Assert.Equal("Kie", result.Record.Provider);
        Assert.Single(result.Record.ReferencePaths);
        model.Shutdown();
    });

    [Fact]
    public Task InpaintMaskIsDrawnOnlyOverAReferenceAndKept() => HeadlessApp.Run(async () =>
    {
        using var workspace = new ViewModelWorkspace(standIn.Http());
        var model = await workspace.BuildLicensedAsync();
        model.SelectedModel = "Flux Inpaint";
        Assert.False(model.OpenInpaintMaskEditor());
        Assert.Equal("Add a reference image before drawing a mask.", model.ActivityText);
        await AddReferenceAsync(workspace, model);
        Assert.True(model.OpenInpaintMaskEditor());
        var mask = model.CreateInpaintMaskFilePath();
        File.WriteAllBytes(mask, [137, 80, 78, 71]);
        model.CommitInpaintMask(mask);
        Assert.True(model.HasInpaintMask && !model.IsMaskEditorOpen);
        await model.SaveNowAsync();
        Assert.Contains(Path.GetFileName(mask), File.ReadAllText(workspace.Paths.StateFilePath));
        model.Shutdown();
    });

    [Fact]
    public Task FinishedJobSendsItsDiagnosticsWithoutTheKeys() => HeadlessApp.Run(async () =>
    {
        using var workspace = new ViewModelWorkspace(standIn.Http());
        var model = await workspace.BuildLicensedAsync();
        // The program's diagnostics client goes out through the machine's proxy; here through the stand-in's.
        typeof(MainWindowViewModel).GetField("_diagnosticsClient", BindingFlags.NonPublic | BindingFlags.Instance)!
            .SetValue(model, new DiagnosticsClient(workspace.Http));
        model.OnLicenseActivationChanged(new LicenseActivation("TV-1111-2222-3333-4444", "Pro", null, null, 2, 1, "activation-token", 2, DateTimeOffset.UtcNow));
        model.DiagnosticsEnabled = true;
        model.SelectedProvider = "fal.ai";
        model.Prompt = "A fox at dawn, key fal-test-key";
        var result = await Generation.GenerateAsync(model, model.SelectedModel);

        var kept = Path.Combine(standIn.Directory, "stand-in", "diagnostics.jsonl");
        bool Sent() => File.Exists(kept) && File.ReadLines(kept).Any(line => line.Contains("A fox at dawn"));
        Assert.True(await AppRuntime.Until(Sent));
        var sent = File.ReadLines(kept).Last(line => line.Contains("A fox at dawn"));
        Assert.Contains(result.Record.Endpoint!, sent);
        Assert.DoesNotContain("fal-test-key", sent);
        Assert.DoesNotContain("TV-1111-2222-3333-4444", sent);
        model.Shutdown();
    });
}
