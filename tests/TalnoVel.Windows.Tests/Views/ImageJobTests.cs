/*
 * Drives the main view model and window headlessly through image work. The tests cover saving the
 * provider and model choice and repricing, an image request with a reference that reaches the
 * gallery and the task journal, and the camera builder feeding the compiled prompt. They also
 * cover a prompt-less upscale, drawing and keeping a Flux Inpaint mask, and diagnostics that leave
 * out keys. Each test makes its own ViewModelWorkspace over the fixture's HTTP client, then either
 * builds a licensed model or opens a window, and ends with Shutdown or Close. Pricing, saving and
 * journal writes finish asynchronously, so the checks poll with AppRuntime.Until.
 */
using System.Reflection;
using System.Text.Json;
using Avalonia.Controls;
using Avalonia;
using Avalonia.Headless;
using TalnoVel.Windows.Models;
using TalnoVel.Windows.Services;
using TalnoVel.Windows.Tests.Support;
using TalnoVel.Windows.ViewModels;

namespace TalnoVel.Windows.Tests.Views;

/// <summary>Choosing what to generate and the image jobs, behind the licence gate (the test switches the licence on).</summary>
[Collection("stand-in")]
public class ImageJobTests(StandInFixture standIn)
{
    /// <summary>
    /// Choosing the last model under KIE.ai must produce an endpoint and a price, be saved to the
    /// state file, and move the endpoint when another model is chosen.
    /// </summary>
    [Fact]
    public Task ProviderAndModelChoicesAreSavedAndRepriced() => HeadlessApp.Run(async () =>
    {
        using var workspace = new ViewModelWorkspace(standIn.Http());
        var model = await workspace.BuildLicensedAsync();
        model.SelectedProvider = "KIE.ai";
        var chosen = model.ModelOptions.Last();
        model.SelectedModel = chosen;
        // The endpoint and estimate fill in after the setters return, so the wait ends only once
        // the estimate differs from "—".
        Assert.True(await AppRuntime.Until(() => model.CurrentEndpointText is { Length: > 0 } && model.EstimatedCostText != "—"));
        var pricedEndpoint = model.CurrentEndpointText;
        // SaveNowAsync writes the state file before it is read, so the file holds these choices
        // rather than an earlier save.
        await model.SaveNowAsync();
        var settings = JsonDocument.Parse(File.ReadAllText(workspace.Paths.StateFilePath)).RootElement.GetProperty("settings");
        // The provider shown as "KIE.ai" is stored as "Kie", while the model is stored as the same
        // string ModelOptions shows.
        Assert.Equal(("Kie", chosen), (settings.GetProperty("provider").GetString(), settings.GetProperty("selectedImageModel").GetString()));

        // Any other option must move CurrentEndpointText off the value recorded for the chosen
        // model; waiting on inequality allows for a late update.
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
        // Takes the first option that has a catalog image entry and accepts at least one reference
        // image on Kie; options with no entry fail the pattern and are skipped.
        model.SelectedModel = model.ModelOptions.First(option => ImageModelCatalog.FindByDisplayName(option) is { } image
            && ProviderModelCatalog.ImageReferenceLimit(AIProvider.Kie, image.Id) > 0);
        var reference = Path.Combine(workspace.Paths.DataDirectory, "reference.png");
        // Writes the literal's decoded bytes as a reference file inside the workspace's data
        // directory.
        File.WriteAllBytes(reference, Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR4nGP4z8DwHwAFAAH/iZk9HQAAAABJRU5ErkJggg=="));
        // The return value is the count of files accepted, so 1 means the reference is now
        // attached to the image input.
        Assert.Equal(1, await model.ImportMediaFilesAsync(MediaInputTarget.Image, [reference]));

        // An empty prompt must disable Generate and give a validation message, even though a
        // reference is attached.
        model.Prompt = "";
        Assert.False(model.GenerateCommand.CanExecute(null));
        Assert.NotNull(model.GenerationValidationMessage);

        model.Prompt = "The same cat, now in a spacesuit";
        var result = await Generation.GenerateAsync(model, model.SelectedModel);
        Assert.Equal("Kie", result.Record.Provider);
        // The record keeps exactly the one imported reference.
        Assert.Single(result.Record.ReferencePaths);
        var journal = Path.Combine(workspace.Paths.DataDirectory, "generation-task-journal.json");
        // The journal is written after the job, so the test polls until the file exists and names
        // this record's RequestId.
        Assert.True(await AppRuntime.Until(() => File.Exists(journal) && File.ReadAllText(journal).Contains(result.Record.RequestId!)));
        model.Shutdown();
    });

    /// <summary>
    /// Applies the first "Camera" preset from the builder, cycles to the second, and checks that
    /// the summary control mirrors the model and that the compiled prompt carries a camera section.
    /// </summary>
    [Fact]
    public Task CameraBuilderIsAppliedCycledResetAndCompiledIntoThePrompt() => HeadlessApp.Run(async () =>
    {
        using var workspace = new ViewModelWorkspace(standIn.Http());
        var window = await workspace.OpenWindowAsync();
        var model = (MainWindowViewModel)window.DataContext!;
        Ui.Click(window, model.OpenCameraBuilderCommand);
        Ui.Choose(window, model.CameraOptions, CameraPresetCatalog.Get("Camera")[0].Label);
        Ui.Click(window, model.ApplyCameraBuilderCommand);
        Assert.Equal(CameraPresetCatalog.Get("Camera")[0].Label, model.CameraPreset);
        // The parameter "Camera:1" selects index 1 of the "Camera" group, as the next assertion
        // confirms.
        Ui.Click(window, model.CycleCameraPresetCommand, "Camera:1");
        Assert.Equal(CameraPresetCatalog.Get("Camera")[1].Label, model.CameraPreset);
        Assert.Equal(model.ModernCameraBuilderSummary, window.FindControl<TextBlock>("CameraSummaryText")!.Text);
        // The summary must differ from its idle text once a preset is in use.
        Assert.NotEqual("Not in use · Default", model.ModernCameraBuilderSummary);

        // Master mode is switched on before "Show final prompt" is ticked, so a read-only box
        // shows the compiled prompt.
        model.MasterModeEnabled = true;
        Ui.Visible<CheckBox>(window).Single(box => box.Content as string == "Show final prompt").IsChecked = true;
        window.PromptBox.Text = "A street market at night";
        // Polls until a visible read-only TextBox contains "CAMERA:", because the compiled prompt
        // is rebuilt after the text change.
        Assert.True(await AppRuntime.Until(() => Ui.Visible<TextBox>(window).Any(box => box.IsReadOnly && box.Text!.Contains("CAMERA:"))));
        var result = await Generation.GenerateAsync(model, model.SelectedModel);
        Assert.Contains("CAMERA:", result.Record.CompiledPrompt);

        Ui.Click(window, model.ResetCameraBuilderCommand);
        // Reset returns the preset to "Default".
        Assert.Equal("Default", model.CameraPreset);
        window.Close();
    });

    /// <summary>
    /// Writes a 64 by 48 PNG in one colour with SkiaSharp and imports it as the image reference,
    /// just as a drop on the reference slot would.
    /// </summary>
    private static async Task AddReferenceAsync(ViewModelWorkspace workspace, MainWindowViewModel model)
    {
        var reference = Path.Combine(workspace.Paths.DataDirectory, "reference.png");
        // The using block disposes the bitmap once its PNG bytes are on disk and before the import
        // reads the file.
        using (var bitmap = new SkiaSharp.SKBitmap(64, 48))
        {
            bitmap.Erase(SkiaSharp.SKColors.SteelBlue);
            File.WriteAllBytes(reference, bitmap.Encode(SkiaSharp.SKEncodedImageFormat.Png, 100).ToArray());
        }
        // As a drop on the window's reference slot does.
        Assert.Equal(1, await model.ImportMediaFilesAsync(MediaInputTarget.Image, [reference]));
    }

    /// <summary>
    /// Topaz Image Enhance hides the prompt and aspect ratio, asks for a source image and stays
    /// disabled until one is added; it then quotes and makes a single image.
    /// </summary>
    [Fact]
    public Task TopazUpscalesItsSourceImageWithoutAPrompt() => HeadlessApp.Run(async () =>
    {
        using var workspace = new ViewModelWorkspace(standIn.Http());
        var window = await workspace.OpenWindowAsync();
        var model = (MainWindowViewModel)window.DataContext!;
        Ui.Choose(window, model.ProviderOptions, "KIE.ai");
        // A count of 2 is chosen before the model so the later "For 1 image(s)" check shows that
        // Topaz overrides it.
        Ui.Choose(window, model.ImageCountOptions, 2);
        Ui.Choose(window, model.ModelOptions, "Topaz Image Enhance");
        Assert.False(window.PromptBox.IsEffectivelyVisible);
        Assert.NotNull(Ui.TextShowing(window, "Upscale"));
        // Ui.Choice throws an xUnit failure when no aspect-ratio chooser is visible, which is the
        // expected outcome here.
        Assert.Throws<Xunit.Sdk.XunitException>(() => Ui.Choice(window, model.AspectRatioOptions));
        Assert.NotNull(Ui.TextShowing(window, "Source image"));
        Assert.False(window.FindControl<Button>("GenerateButton")!.IsEffectivelyEnabled);
        Assert.True(window.FindControl<TextBlock>("GenerationValidationText")!.IsEffectivelyVisible);

        await AddReferenceAsync(workspace, model);
        Assert.True(await AppRuntime.Until(() => window.FindControl<Button>("GenerateButton")!.IsEffectivelyEnabled));
        // One image is made and priced, whatever count was chosen for another model.
        Assert.True(await AppRuntime.Until(() => Ui.TextShowing(window, "For 1 image(s)") is not null && model.EstimatedCostText != "—"));
        // The quote is captured only after PriceSettledAsync returns, so the job's details are
        // compared with the settled figure.
        await Generation.PriceSettledAsync(model);
        var quoted = model.EstimatedCostText;
        var result = await Generation.GenerateAsync(model, model.SelectedModel);
        // The record has provider "Kie" and an empty compiled prompt, because no prompt is taken.
        Assert.Equal(("Kie", ""), (result.Record.Provider, result.Record.CompiledPrompt));
        // The job's details must contain the exact quote shown before generating.
        Assert.Contains(quoted, result.GenerationDetails);
        Assert.Single(result.Record.ReferencePaths);
        window.Close();
    });

    [Fact]
    public Task GalleryImageOpensInFluxInpaintAndTheMaskIsDrawnAndKept() => HeadlessApp.Run(async () =>
    {
        using var workspace = new ViewModelWorkspace(standIn.Http());
        var window = await workspace.OpenWindowAsync();
        var model = (MainWindowViewModel)window.DataContext!;
        // With Flux Inpaint chosen and no reference, the mask button only reports the missing
        // reference through ActivityText.
        model.SelectedModel = "Flux Inpaint";
        Ui.Click(window.FindControl<Button>("InpaintMaskButton")!);
        Assert.Equal("Add a reference image before drawing a mask.", model.ActivityText);

        model.SelectedModel = model.ModelOptions[0];
        window.PromptBox.Text = "A teapot on a table";
        var image = await Generation.GenerateAsync(model, model.SelectedModel);
        // The button is matched by its DataContext being this result, so it is the one on that
        // image's gallery card.
        Ui.Click(Ui.Visible<Button>(window).First(button => button.DataContext == image && button.Content as string == "Edit in Flux Inpaint"));
        Assert.True(model.IsFluxInpaint && model.CanEditInpaintMask);
        // Editing makes the same gallery item object the single reference.
        Assert.Same(image, Assert.Single(model.ReferenceImages));

        Ui.Click(window.FindControl<Button>("InpaintMaskButton")!);
        Assert.True(model.IsMaskEditorOpen);
        var canvas = window.FindControl<Canvas>("MaskCanvas")!;
        // Render runs layout so the canvas has bounds before its centre is computed.
        Ui.Render(window);
        // The centre is translated into window coordinates because MouseDown and MouseUp act on
        // the window, not the canvas.
        var centre = canvas.TranslatePoint(new Avalonia.Point(canvas.Bounds.Width / 2, canvas.Bounds.Height / 2), window)!.Value;
        window.MouseDown(centre, Avalonia.Input.MouseButton.Left);
        window.MouseUp(centre, Avalonia.Input.MouseButton.Left);
        // One click inside the canvas adds exactly one child to it.
        Assert.Single(canvas.Children);
        // Clear removes every child; the second click then draws the mask that Apply keeps.
        Ui.Click(window.FindControl<Button>("MaskClearButton")!);
        Assert.Empty(canvas.Children);
        window.MouseDown(centre, Avalonia.Input.MouseButton.Left);
        window.MouseUp(centre, Avalonia.Input.MouseButton.Left);
        Ui.Click(window.FindControl<Button>("MaskApplyButton")!);
        Assert.True(model.HasInpaintMask && !model.IsMaskEditorOpen);
        // After the mask is applied, the validation text reports that Fal can't run this model.
        Assert.Equal("This image model is unavailable through Fal.", window.FindControl<TextBlock>("GenerationValidationText")!.Text);
        await model.SaveNowAsync();
        // The saved state names the mask file, so the mask path is part of the persisted state.
        Assert.Contains(Path.GetFileName(model.InpaintMaskPath), File.ReadAllText(workspace.Paths.StateFilePath));
        window.Close();
    });

    [Fact]
    public Task FinishedJobSendsItsDiagnosticsWithoutTheKeys() => HeadlessApp.Run(async () =>
    {
        using var workspace = new ViewModelWorkspace(standIn.Http());
        var model = await workspace.BuildLicensedAsync();
        // The program's diagnostics client goes out through the machine's proxy; here through the stand-in's.
        typeof(MainWindowViewModel).GetField("_diagnosticsClient", BindingFlags.NonPublic | BindingFlags.Instance)!
            .SetValue(model, new DiagnosticsClient(workspace.Http));
        // Activates a licence whose key must not appear in what is sent.
        model.OnLicenseActivationChanged(new LicenseActivation("TV-1111-2222-3333-4444", "Pro", null, null, 2, 1, "activation-token", 2, DateTimeOffset.UtcNow));
        model.DiagnosticsEnabled = true;
        model.SelectedProvider = "fal.ai";
        // The prompt contains the fal key's text, so the sent record must keep "A fox at dawn" yet
        // drop the key.
        model.Prompt = "A fox at dawn, key fal-test-key";
        var result = await Generation.GenerateAsync(model, model.SelectedModel);

        // Diagnostics received on the fixture's side are appended as lines of this JSONL file
        // under the fixture's directory.
        var kept = Path.Combine(standIn.Directory, "stand-in", "diagnostics.jsonl");
        bool Sent() => File.Exists(kept) && File.ReadLines(kept).Any(line => line.Contains("A fox at dawn"));
        Assert.True(await AppRuntime.Until(Sent));
        // Last picks the newest line that matches, since the fixture directory is shared across
        // runs.
        var sent = File.ReadLines(kept).Last(line => line.Contains("A fox at dawn"));
        Assert.Contains(result.Record.Endpoint!, sent);
        Assert.DoesNotContain("fal-test-key", sent);
        Assert.DoesNotContain("TV-1111-2222-3333-4444", sent);
        model.Shutdown();
    });
}
