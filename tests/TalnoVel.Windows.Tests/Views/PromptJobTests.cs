using Avalonia.Input.Platform;
using TalnoVel.Windows.Models;
using TalnoVel.Windows.Services;
using TalnoVel.Windows.Tests.Support;
using TalnoVel.Windows.ViewModels;

namespace TalnoVel.Windows.Tests.Views;

/// <summary>The prompt library, saving prompts, the prompt helpers and prompt improvement.</summary>
[Collection("stand-in")]
public class PromptJobTests(StandInFixture standIn)
{
    [Fact]
    public Task LibraryKeepsSearchesInsertsClonesAndDeletesPrompts() => HeadlessApp.Run(async () =>
    {
        using var workspace = new ViewModelWorkspace(standIn.Http());
        var model = workspace.Build();
        await model.InitializeAsync();
        Assert.False(model.OpenSavePromptCommand.CanExecute(null));
        model.Prompt = "Golden hour over the harbour";
        model.OpenSavePromptCommand.Execute(null);
        model.SavedPromptDraftName = "Harbour";
        model.CommitSavedPromptCommand.Execute(null);
        model.Prompt = "Neon rain on a city street";
        model.PromptTemplateName = "City";
        model.SavePromptTemplateCommand.Execute(null);

        model.PromptLibrarySearch = "harbour";
        var row = Assert.Single(model.PromptTemplateRows);
        model.ClonePromptTemplateCommand.Execute(row.Template);
        model.Prompt = "";
        model.InsertPromptTemplateCommand.Execute(row.Template);
        Assert.Equal("Golden hour over the harbour", model.Prompt);
        model.DeletePromptTemplateCommand.Execute(model.PromptTemplates.Single(template => template.Name == "City"));
        await model.SaveNowAsync();

        var saved = File.ReadAllText(workspace.Paths.StateFilePath);
        Assert.Contains("Harbour copy", saved);
        Assert.DoesNotContain("Neon rain", saved);
        model.Shutdown();
    });

    [Fact]
    public Task ImprovedPromptComesBackForReviewAndIsApplied() => HeadlessApp.Run(async () =>
    {
        using var workspace = new ViewModelWorkspace(standIn.Http());
        workspace.Secrets.Write(SecretKeys.FalApiKey, "fal-test-key");
        var model = workspace.Build();
        await model.InitializeAsync();
        model.Prompt = "cat   on a  sofa";
        model.ImprovePromptCommand.Execute(null);
        Assert.Equal("Activate your TalnoVel license first.", model.ActivityText);

        model.OnLicenseStatusChanged(true);
        var reference = Path.Combine(workspace.Paths.DataDirectory, "sofa.png");
        File.WriteAllBytes(reference, Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR4nGP4z8DwHwAFAAH/iZk9HQAAAABJRU5ErkJggg=="));
        Assert.Equal(1, await model.ImportMediaFilesAsync(MediaInputTarget.Image, [reference]));
        model.ImprovePromptCommand.Execute(null);
        Assert.True(await AppRuntime.Until(() => model.IsPromptReviewOpen, 30), model.ActivityText);
        Assert.Equal("Cat on a sofa.", model.ImprovedPrompt);
        Assert.EndsWith("1 images / video stills", model.PromptReviewContextText);
        model.CancelPromptEnhancementCommand.Execute(null);
        Assert.Equal("cat   on a  sofa", model.Prompt);
        model.RetryPromptEnhancementCommand.Execute(null);
        Assert.True(await AppRuntime.Until(() => model.IsPromptReviewOpen, 30), model.ActivityText);
        model.ApplyPromptEnhancementCommand.Execute(null);
        Assert.Equal(model.ImprovedPrompt, model.Prompt);
        Assert.False(model.IsPromptReviewOpen);

        model.Prompt = "кот на диване";
        model.TranslatePromptCommand.Execute(null);
        Assert.True(await AppRuntime.Until(() => !model.IsImprovingPrompt, 30), model.ActivityText);
        Assert.False(model.IsPromptReviewOpen);
        Assert.Equal("Кот на диване.", model.Prompt);
        model.Shutdown();
    });

    [Fact]
    public Task EnhancerGuideAndMasterModeAreSaved() => HeadlessApp.Run(async () =>
    {
        using var workspace = new ViewModelWorkspace(standIn.Http());
        var model = workspace.Build();
        await model.InitializeAsync();
        model.MasterModeEnabled = true;
        model.PromptEnhancerSystemPrompt = "Keep every answer under forty words.";
        model.SavePromptEnhancerGuideCommand.Execute(null);
        await model.SaveNowAsync();
        model.Shutdown();

        using var again = new ViewModelWorkspace(standIn.Http(), workspace.Paths, workspace.Secrets);
        var restored = again.Build();
        await restored.InitializeAsync();
        Assert.True(restored.MasterModeEnabled);
        Assert.Equal("Keep every answer under forty words.", restored.PromptEnhancerSystemPrompt);
        restored.Shutdown();
    });

    [Fact]
    public Task PromptHelpersCopyRepairExpandClearAndInsertReferenceTokensAtTheCaret() => HeadlessApp.Run(async () =>
    {
        var window = new AppRuntime().Open(first: true);
        var model = (MainWindowViewModel)window.DataContext!;
        Assert.True(await AppRuntime.Until(() => model.IsWorkspaceReady));
        model.Prompt = "A lighthouse at dusk @removed_image2";
        Assert.Equal("A lighthouse at dusk ", model.Prompt);
        model.CameraPreset = CameraPresetCatalog.Get("Camera")[1].Label;
        Assert.Contains("CAMERA:", model.FinalCompiledPrompt);
        model.CopyCurrentPromptCommand.Execute(null);
        Assert.True(await AppRuntime.Until(() => window.Clipboard!.TryGetTextAsync().Result == "A lighthouse at dusk "));
        model.CopyFinalPromptCommand.Execute(null);
        Assert.True(await AppRuntime.Until(() => window.Clipboard!.TryGetTextAsync().Result == model.FinalCompiledPrompt));

        window.PromptBox.CaretIndex = model.Prompt.Length;
        model.InsertReferenceTokenCommand.Execute("@image1");
        Assert.Equal("A lighthouse at dusk @image1", model.Prompt);
        model.ToggleExpandedPromptCommand.Execute(null);
        Assert.True(model.IsPromptEditorExpanded);
        model.CloseExpandedPromptCommand.Execute(null);
        model.ClearPromptCommand.Execute(null);
        Assert.Equal(("", false), (model.Prompt, model.IsPromptEditorExpanded));
    });
}
