/*
 * Drives the main window headlessly through its prompt features and checks the view model, the
 * clipboard and the saved state file. Each test builds a fresh ViewModelWorkspace over the
 * fixture's HTTP client, opens the window and reads the MainWindowViewModel from its DataContext.
 * It then acts mostly through Ui.Click on the button bound to a command, so enablement and
 * visibility are exercised as a user would meet them. Background work such as prompt improvement
 * is awaited by polling with AppRuntime.Until, with ActivityText as the failure message. Each step
 * depends on the state left by the ones before it, so the order of steps inside a test matters.
 */
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input.Platform;
using TalnoVel.Windows.Models;
using TalnoVel.Windows.Services;
using TalnoVel.Windows.Tests.Support;
using TalnoVel.Windows.ViewModels;

namespace TalnoVel.Windows.Tests.Views;

/// <summary>The prompt library, saving prompts, the prompt helpers and prompt improvement, from the window's controls.</summary>
[Collection("stand-in")]
public class PromptJobTests(StandInFixture standIn)
{
    [Fact]
    public Task LibrarySavesEditsDuplicatesInsertsAndDeletesPrompts() => HeadlessApp.Run(async () =>
    {
        using var workspace = new ViewModelWorkspace(standIn.Http());
        var window = await workspace.OpenWindowAsync();
        var model = (MainWindowViewModel)window.DataContext!;
        window.PromptBox.Text = "";
        // An empty prompt must leave the save button disabled; IsEffectivelyEnabled also turns
        // false when an ancestor control is disabled.
        Assert.False(Ui.Button(window, model.OpenSavePromptCommand).IsEffectivelyEnabled);
        window.PromptBox.Text = "Golden hour over the harbour";
        Ui.Click(window, model.OpenSavePromptCommand);
        model.SavedPromptDraftName = "Harbour";
        // Committing stores the prompt typed above under the draft name, giving the first of three
        // templates.
        Ui.Click(window, model.CommitSavedPromptCommand);

        Ui.Click(window, model.OpenPromptLibraryCommand);
        window.PromptBox.Text = "Neon rain on a city street";
        model.PromptTemplateName = "City";
        // The second template, City, is saved from the library's own name field rather than from
        // the save dialog.
        Ui.Click(window, model.SavePromptTemplateCommand);
        Ui.Click(window, model.OpenNewPromptCommand);
        model.SavedPromptDraftText = "A quiet pine forest";
        // A new prompt starts as a blank draft whose text is set directly; committing it must also
        // close the add form, so the count is three: Harbour, City and the pine forest.
        Ui.Click(window, model.CommitSavedPromptCommand);
        Assert.False(model.IsAddingPrompt);
        Assert.Equal(3, model.PromptTemplates.Count);

        // Of the three templates, only Harbour holds this word in its name or text, so exactly one
        // row must survive the filter.
        model.PromptLibrarySearch = "harbour";
        var row = Assert.Single(model.PromptTemplateRows);
        // The same command toggles edit mode: this click opens the row's editor, and the second
        // click below commits the typed name and leaves edit mode.
        Ui.Click(window, model.EditPromptTemplateCommand, row);
        // The name box is found by being bound to this row and holding the old name, so it cannot
        // be confused with the main prompt box.
        var nameBox = Ui.Visible<TextBox>(window).Single(box => box.DataContext == row && box.Text == "Harbour");
        nameBox.Text = "Harbour at dusk";
        Ui.Click(window, model.EditPromptTemplateCommand, row);
        Assert.False(row.IsEditing);
        // Duplicating after the rename makes a copy named with a " copy" suffix, which the saved
        // file is checked for below.
        Ui.Click(window, model.DuplicateSavedPromptCommand, row.Template);
        Ui.Click(window, model.InsertPromptTemplateCommand, row.Template);
        // Inserting appends the template text on a new line after the current prompt, which still
        // holds the City text typed earlier.
        Assert.Equal("Neon rain on a city street" + Environment.NewLine + "Golden hour over the harbour", model.Prompt);
        Ui.Click(window, model.OpenPromptLibraryCommand);
        model.PromptLibrarySearch = "";
        // The search is cleared before City is looked up in PromptTemplates and deleted.
        Ui.Click(window, model.DeletePromptTemplateCommand, model.PromptTemplates.Single(template => template.Name == "City"));
        // Saving at once makes the state file on disk reflect every change above before it is
        // read.
        await model.SaveNowAsync();

        var saved = File.ReadAllText(workspace.Paths.StateFilePath);
        Assert.Contains("Harbour at dusk copy", saved);
        Assert.Contains("A quiet pine forest", saved);
        // Quoting the name matches only a whole JSON string value, so text that merely contains
        // the word does not trip the check.
        Assert.DoesNotContain("\"City\"", saved);
        window.Close();
    });

    [Fact]
    public Task ImprovedPromptComesBackForReviewAndIsApplied() => HeadlessApp.Run(async () =>
    {
        using var workspace = new ViewModelWorkspace(standIn.Http());
        // The key is stored before the window opens, but the window is unlicensed, so the first
        // improvement must be refused with the activation message.
        workspace.Secrets.Write(SecretKeys.FalApiKey, "fal-test-key");
        var window = await workspace.OpenWindowAsync(licensed: false);
        var model = (MainWindowViewModel)window.DataContext!;
        // The uneven spacing lets the tidied result be told apart from the input, and lets Cancel
        // be checked to restore it exactly.
        window.PromptBox.Text = "cat   on a  sofa";
        Ui.Click(window, model.ImprovePromptCommand);
        Assert.Equal("Activate your TalnoVel license first.", model.ActivityText);

        // Licensing is switched on by calling the handler directly instead of going through
        // activation.
        model.OnLicenseStatusChanged(true);
        var reference = Path.Combine(workspace.Paths.DataDirectory, "sofa.png");
        File.WriteAllBytes(reference, Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR4nGP4z8DwHwAFAAH/iZk9HQAAAABJRU5ErkJggg=="));
        // One reference image is imported; the call returns how many files were taken, and the
        // review's context line counts it.
        Assert.Equal(1, await model.ImportMediaFilesAsync(MediaInputTarget.Image, [reference]));
        Ui.Click(window, model.ImprovePromptCommand);
        // Waits, with a limit of 30, for the review dialog; ActivityText becomes the failure
        // message if it never opens.
        Assert.True(await AppRuntime.Until(() => model.IsPromptReviewOpen, 30), model.ActivityText);
        Assert.NotNull(Ui.TextShowing(window, model.PromptReviewContextText));
        Assert.Equal("Cat on a sofa.", model.ImprovedPrompt);
        Assert.EndsWith("1 images / video stills", model.PromptReviewContextText);
        Ui.Click(window, model.RetryPromptEnhancementCommand);
        // Waiting for the dialog to be open and IsImprovingPrompt to be false makes sure the
        // retried round has finished before it is cancelled.
        Assert.True(await AppRuntime.Until(() => model.IsPromptReviewOpen && !model.IsImprovingPrompt, 30), model.ActivityText);
        Ui.Click(window, model.CancelPromptEnhancementCommand);
        // Cancel leaves the original prompt untouched, spacing and all.
        Assert.Equal("cat   on a  sofa", model.Prompt);
        Ui.Click(window, model.ImprovePromptCommand);
        Assert.True(await AppRuntime.Until(() => model.IsPromptReviewOpen, 30), model.ActivityText);
        Ui.Click(window, model.ApplyPromptEnhancementCommand);
        // Applying copies ImprovedPrompt into Prompt and closes the review.
        Assert.Equal(model.ImprovedPrompt, model.Prompt);
        Assert.False(model.IsPromptReviewOpen);

        window.PromptBox.Text = "кот на диване";
        // Text typed into the box reaches Prompt through binding, so the test waits for it before
        // translating.
        Assert.True(await AppRuntime.Until(() => model.Prompt == "кот на диване"));
        Ui.Click(window, model.TranslatePromptCommand);
        Assert.True(await AppRuntime.Until(() => !model.IsImprovingPrompt, 30), model.ActivityText);
        Assert.False(model.IsPromptReviewOpen);
        // Translation sets the same IsImprovingPrompt flag but opens no review: its result
        // replaces the prompt directly.
        Assert.Equal("Кот на диване.", model.Prompt);
        window.Close();
    });

    [Fact]
    public Task EnhancerGuideShowsInMasterModeIsSavedAndReset() => HeadlessApp.Run(async () =>
    {
        using var workspace = new ViewModelWorkspace(standIn.Http());
        var window = await workspace.OpenWindowAsync();
        var model = (MainWindowViewModel)window.DataContext!;
        Ui.Click(window, model.OpenSettingsCommand);
        // Selecting tab index 2 brings the guide box and the MASTER mode check box into view;
        // Ui.Visible finds only shown controls.
        window.FindControl<TabControl>("SettingsTabs")!.SelectedIndex = 2;
        var guide = window.FindControl<TextBox>("PromptEnhancerGuideBox")!;
        // The check box has no name, so it is found by its text among the visible check boxes.
        var master = Ui.Visible<CheckBox>(window).Single(box => box.Content as string == "MASTER mode");
        master.IsChecked = false;
        Assert.False(guide.IsEffectivelyVisible);
        master.IsChecked = true;
        // The guide box is visible only while MASTER mode is on.
        Assert.True(guide.IsEffectivelyVisible);
        guide.Text = "Keep every answer under forty words.";
        Ui.Click(window, model.ResetPromptEnhancerGuideCommand);
        // Reset replaces the typed guide with the text that PromptEnhancementService.Policy
        // returns for "Video".
        Assert.Equal(PromptEnhancementService.Policy("Video"), guide.Text);
        guide.Text = "Keep every answer under forty words.";
        // Saving the guide stores the typed text as PromptEnhancerSystemPrompt, and SaveNowAsync
        // persists it together with MASTER mode.
        Ui.Click(window, model.SavePromptEnhancerGuideCommand);
        await model.SaveNowAsync();
        window.Close();

        // A second workspace over the same paths and secrets models a restart; a view model
        // without a window is enough to check what was restored.
        using var again = new ViewModelWorkspace(standIn.Http(), workspace.Paths, workspace.Secrets);
        var restored = again.Build();
        await restored.InitializeAsync();
        Assert.True(restored.MasterModeEnabled);
        Assert.Equal("Keep every answer under forty words.", restored.PromptEnhancerSystemPrompt);
        restored.Shutdown();
    });

    [Fact]
    public Task PromptHelpersCopyRepairExpandRecallClearAndInsertReferenceTokensAtTheCaret() => HeadlessApp.Run(async () =>
    {
        using var workspace = new ViewModelWorkspace(standIn.Http());
        var window = await workspace.OpenWindowAsync();
        var model = (MainWindowViewModel)window.DataContext!;
        window.PromptBox.Text = "A red fox in snow";
        // A first generation puts "A red fox in snow" into history, which the recent prompts box
        // recalls near the end.
        await Generation.GenerateAsync(model, model.SelectedModel);

        window.PromptBox.Text = "A lighthouse at dusk @removed_image2";
        // No second image is attached, so the token is dropped from Prompt and the trailing space
        // stays.
        Assert.True(await AppRuntime.Until(() => model.Prompt == "A lighthouse at dusk "));
        // "A lighthouse at dusk " counts as 21 characters, the trailing space included.
        Assert.True(await AppRuntime.Until(() => Ui.TextShowing(window, "21 characters") is not null));
        // A camera preset makes the final compiled prompt differ from the typed one, so the two
        // copy commands can be told apart.
        model.CameraPreset = CameraPresetCatalog.Get("Camera")[1].Label;
        Ui.Click(window, model.CopyCurrentPromptCommand);
        // The clipboard is polled because the copy may finish after the click returns.
        Assert.True(await AppRuntime.Until(() => window.Clipboard!.TryGetTextAsync().Result == "A lighthouse at dusk "));
        Ui.Click(window, model.CopyFinalPromptCommand);
        Assert.True(await AppRuntime.Until(() => window.Clipboard!.TryGetTextAsync().Result == model.FinalCompiledPrompt));
        Assert.Contains("CAMERA:", model.FinalCompiledPrompt);

        window.PromptBox.CaretIndex = model.Prompt.Length;
        model.InsertReferenceTokenCommand.Execute("@image1");
        // With the caret at the end, the token lands right after the trailing space; the command
        // is executed directly rather than clicked.
        Assert.Equal("A lighthouse at dusk @image1", model.Prompt);
        Ui.Click(window, model.ToggleExpandedPromptCommand);
        var large = window.FindControl<TextBox>("ExpandedPromptBox")!;
        Assert.True(large.IsEffectivelyVisible);
        Assert.Equal(model.Prompt, large.Text);
        // What is typed in one prompt box shows in the others (main, large editor, storyboard's shared prompt), and none drops it.
        large.Focus();
        // Text typed into the focused large editor must show up in the main prompt box.
        large.CaretIndex = large.Text!.Length;
        window.KeyTextInput(" tonight");
        Assert.True(await AppRuntime.Until(() => window.PromptBox.Text == "A lighthouse at dusk @image1 tonight"), window.PromptBox.Text);
        Ui.Click(window, model.CloseExpandedPromptCommand);
        window.PromptBox.Focus();
        window.PromptBox.CaretIndex = window.PromptBox.Text!.Length;
        window.KeyTextInput("!");
        // Text typed in the main box must also reach the storyboard's shared prompt box.
        Assert.True(await AppRuntime.Until(() => window.FindControl<TextBox>("StoryboardSharedPromptBox")!.Text == "A lighthouse at dusk @image1 tonight!"));
        Ui.Click(window, model.ToggleExpandedPromptCommand);
        // Reopening the large editor must show the text typed in the main box while the editor was
        // closed.
        Assert.Equal("A lighthouse at dusk @image1 tonight!", large.Text);
        Ui.Click(window, model.CloseExpandedPromptCommand);

        var history = window.FindControl<ComboBox>("RecentPromptsBox")!;
        history.IsDropDownOpen = true;
        // The history holds a single record, the fox prompt; selecting it replaces the current
        // prompt.
        history.SelectedItem = Assert.Single(Assert.IsAssignableFrom<IEnumerable<GenerationRecord>>(history.ItemsSource));
        Assert.Equal("A red fox in snow", model.Prompt);
        Ui.Click(window, model.ClearPromptCommand);
        // Clear empties the prompt and also collapses the large editor.
        Assert.Equal(("", false), (model.Prompt, model.IsPromptEditorExpanded));
        window.Close();
    });
}
