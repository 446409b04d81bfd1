/*
 * Checks the settings and money features of the main view model against the fixture's HTTP client.
 * The tests cover saving and removing a provider key and the balance it brings, the expense report
 * and the month's spend, custom currency, settings written to the state file, storage and sound
 * choices, and the panes and outside links. Tests that need rendering open the window and pick
 * settings tabs by index; the others build the view model alone and run commands directly. Saved
 * values are checked by reading the state file after SaveNowAsync, and values fetched over HTTP
 * are awaited with AppRuntime.Until.
 */
using Avalonia.Controls;
using TalnoVel.Windows.Models;
using TalnoVel.Windows.Services;
using TalnoVel.Windows.Tests.Support;
using TalnoVel.Windows.ViewModels;

namespace TalnoVel.Windows.Tests.Views;

/// <summary>Balance, expenses and the settings panes, against the stand-in.</summary>
[Collection("stand-in")]
public class SettingsJobTests(StandInFixture standIn)
{
    [Fact]
    public Task KeySavedInSettingsBringsTheBalanceAndRemovingItAsksForOne() => HeadlessApp.Run(async () =>
    {
        using var workspace = new ViewModelWorkspace(standIn.Http());
        var window = await workspace.OpenWindowAsync(licensed: false);
        var model = (MainWindowViewModel)window.DataContext!;
        // The window is unlicensed and has no key stored, so no billing amount is known yet.
        Assert.False(model.HasBillingAmount);
        Ui.Click(window, model.OpenSettingsCommand);
        // Tab index 3 holds the balance pane and tab index 1 holds the provider keys.
        window.SettingsTabs.SelectedIndex = 3;
        // Without a key the balance pane says which key it needs.
        Assert.NotNull(Ui.TextShowing(window, "Requires fal.ai API Key."));
        window.SettingsTabs.SelectedIndex = 1;
        var row = model.ProviderKeyRows.Single(row => row.Id == AIProvider.Fal);
        // The key box is the visible text box bound to the Fal row.
        var keyBox = Ui.Visible<TextBox>(window).Single(box => ReferenceEquals(box.DataContext, row));
        keyBox.Text = "fal-settings-key";
        // The price line asks the account for its price once the key is saved.
        await Generation.RequotedAsync(model, () => Ui.Click(window, row.SaveCommand));
        // The saved key is stored under SecretKeys.FalApiKey.
        Assert.Equal("fal-settings-key", workspace.Secrets.Read(SecretKeys.FalApiKey));
        // The billing amount arrives in the background once a key exists; BillingError is the
        // failure message if it never does.
        Assert.True(await AppRuntime.Until(() => model.HasBillingAmount), model.BillingError);
        window.SettingsTabs.SelectedIndex = 3;
        Assert.NotNull(Ui.TextShowing(window, model.BalanceText));
        Assert.StartsWith("US$", model.BalanceText);

        // A key saved blank is removed.
        window.SettingsTabs.SelectedIndex = 1;
        keyBox.Text = "";
        Ui.Click(window, row.SaveCommand);
        Assert.Null(workspace.Secrets.Read(SecretKeys.FalApiKey));
        // Saving a blank key deletes it from the store, and the balance text falls back to "API
        // key".
        Assert.True(await AppRuntime.Until(() => model.BalanceText == "API key"), model.BalanceText);
        model.Shutdown();
    });

    [Fact]
    public Task ExpensesComeFromTheUsageReportAndTheMonthsSpend() => HeadlessApp.Run(async () =>
    {
        using var workspace = new ViewModelWorkspace(standIn.Http());
        var window = await workspace.OpenWindowAsync();
        var model = (MainWindowViewModel)window.DataContext!;
        // The month's spend is read when a window opens: once before the job, again after it.
        var usage = new FalUsageService(workspace.Http, new SecretStoreProvider(workspace.Secrets), workspace.Paths.UsageCacheFilePath);
        await model.SetAuthoritativeExpensesAsync(usage.LoadCurrentMonthUsd());
        var before = model.MonthExpensesText;
        window.PromptBox.Text = "A paper boat on a pond";
        // The image job adds spend that the report and the month total must then reflect.
        var image = await Generation.GenerateAsync(window, "image");
        Ui.Click(window, model.OpenExpensesCommand);
        // Opening expenses starts a refresh; "—" remains the today figure until data arrives, and
        // the error must stay empty.
        Assert.True(await AppRuntime.Until(() => model.ExpenseTodayText != "—" && !model.IsRefreshingExpenses), model.ExpenseError);
        Assert.Equal("", model.ExpenseError);
        // The report's rows show: a category, the day and the endpoint of the job.
        Assert.True(await AppRuntime.Until(() => Ui.TextShowing(window, image.Record.Endpoint!) is not null && Ui.TextShowing(window, model.ExpenseReportRowsText) is not null), model.ExpenseReportRowsText);
        Assert.NotNull(Ui.TextShowing(window, "Images"));
        var week = model.ExpensePeriodText;
        Ui.Choose(window, model.ExpensePeriodOptions, "30 days");
        // Switching to 30 days must change the period label and show the new one.
        Assert.True(await AppRuntime.Until(() => model.ExpensePeriodText != week && Ui.TextShowing(window, model.ExpensePeriodText) is not null), model.ExpensePeriodText);
        Ui.Click(window, model.RefreshExpensesCommand!);
        // A manual refresh must finish and show when the data was fetched.
        Assert.True(await AppRuntime.Until(() => !model.IsRefreshingExpenses && Ui.TextShowing(window, model.ExpenseFetchedText) is not null));

        await model.SetAuthoritativeExpensesAsync(usage.LoadCurrentMonthUsd());
        Assert.StartsWith("This month: ", model.MonthExpensesText);
        // The month total after the job must differ from the one read before it.
        Assert.NotEqual(before, model.MonthExpensesText);
        Assert.NotNull(Ui.TextShowing(window, model.MonthExpensesText));
        // It follows the custom currency at once.
        (model.CustomCurrencyCode, model.CustomCurrencySymbol, model.CustomCurrencyRate) = ("EUR", "€", 2);
        Ui.Click(window, model.OpenSettingsCommand);
        window.SettingsTabs.SelectedIndex = 3;
        // Code, symbol and rate are set on the model first, and the check box turns them on; the
        // month total must end in the symbol as soon as settings close.
        window.FindControl<CheckBox>("CustomCurrencyCheck")!.IsChecked = true;
        Ui.Click(window, model.CloseSettingsCommand);
        Assert.True(Ui.Visible<TextBlock>(window).Any(text => text.Text?.StartsWith("This month: ") == true && text.Text.EndsWith(" €")));
        model.Shutdown();
    });

    [Fact]
    public Task StorageSoundsAndEditorChoicesAreKept() => HeadlessApp.Run(async () =>
    {
        using var workspace = new ViewModelWorkspace(standIn.Http());
        var model = workspace.Build();
        await model.InitializeAsync();
        var folder = Path.Combine(workspace.Paths.DataDirectory, "Results elsewhere");
        await model.UseGenerationStorageAsync(folder);
        Assert.Equal(folder, model.StoragePathText);
        var sound = Path.Combine(workspace.Paths.DataDirectory, "ding.wav");
        // A single byte is enough, since only the file name is checked.
        File.WriteAllBytes(sound, [0]);
        model.UseNotificationSound("complete", sound);
        Assert.Equal("ding.wav", model.CompleteSoundName);
        model.DefaultEditingApplication = "DaVinci";
        await model.SaveNowAsync();

        var saved = File.ReadAllText(workspace.Paths.StateFilePath);
        Assert.Contains("Results elsewhere", saved);
        // The editing application is written to the state file as a lower-case string.
        Assert.Contains("\"davinci\"", saved);
        model.ResetCompleteSoundCommand.Execute(null);
        model.ResetGenerationStorageCommand.Execute(null);
        Assert.Equal("Default", model.CompleteSoundName);
        // Resets bring back the default sound name and the workspace's media directory as storage.
        Assert.Equal(workspace.Paths.MediaDirectory, model.StoragePathText);
        model.TestCompleteSoundCommand.Execute(null);
        var tone = Path.Combine(AppPaths.ForCurrentUser().DataDirectory, "Sounds", "complete.wav");
        Assert.True(await AppRuntime.Until(() => File.Exists(tone)));
        // Testing the default sound writes a WAV file under the current user's data directory
        // rather than the workspace's, and it must start with the RIFF header.
        Assert.Equal("RIFF", System.Text.Encoding.ASCII.GetString(File.ReadAllBytes(tone), 0, 4));
        model.Shutdown();
    });

    [Fact]
    public Task LanguageScaleAndPromptOptionsAreAppliedAndSaved() => HeadlessApp.Run(async () =>
    {
        using var workspace = new ViewModelWorkspace(standIn.Http());
        var model = workspace.Build();
        await model.InitializeAsync();
        model.AppLanguage = "Русский";
        Assert.True(model.IsRussianLanguage);
        // Choosing the Russian name switches the language at once, so the saved-prompt count
        // already shows its Russian text, with zero prompts saved.
        Assert.Equal("Сохранено · 0", model.SavedPromptCountText);
        model.UiScale = 1.25;
        model.RawPromptEnabled = true;
        model.DiagnosticsEnabled = false;
        model.SelectedInterfaceDesign = "Classic";
        model.IdentityRealismLockEnabled = true;
        Assert.Equal("ВЫКЛ", model.IdentityRealismLockStatus);
        await model.SaveNowAsync();
        var settings = System.Text.Json.JsonDocument.Parse(File.ReadAllText(workspace.Paths.StateFilePath)).RootElement.GetProperty("settings");
        // In the state file's settings object the language is stored as "ru", and the other values
        // as they were set.
        Assert.Equal(("ru", 1.25, true, false), (settings.GetProperty("language").GetString(), settings.GetProperty("uiScale").GetDouble(),
            settings.GetProperty("rawPromptEnabled").GetBoolean(), settings.GetProperty("diagnosticsEnabled").GetBoolean()));
        Assert.Equal(("Classic", true), (settings.GetProperty("interfaceDesign").GetString(), settings.GetProperty("identityRealismLockEnabled").GetBoolean()));
        model.Shutdown();
    });

    [Fact]
    public Task PriceAndBalanceShowInTheCustomCurrencyAndTheBalanceFollowsAJob() => HeadlessApp.Run(async () =>
    {
        using var workspace = new ViewModelWorkspace(standIn.Http());
        var window = await workspace.OpenWindowAsync();
        var model = (MainWindowViewModel)window.DataContext!;
        window.PromptBox.Text = "A paper boat on a pond";
        // Waits until the price line is in US$ and the billing amount is known.
        Assert.True(await AppRuntime.Until(() => model.EstimatedCostText.StartsWith("US$") && model.HasBillingAmount), model.BillingError);
        await Generation.PriceSettledAsync(model);
        // The number after the three-character "US$" prefix is parsed in the current culture, the
        // same culture that formats the euro text below.
        var price = double.Parse(model.EstimatedCostText[3..], System.Globalization.CultureInfo.CurrentCulture);
        var before = model.BalanceText;
        var card = await Generation.GenerateAsync(window, "image");
        // The balance must change after the job, within a limit of 60.
        Assert.True(await AppRuntime.Until(() => model.BalanceText != before, 60), model.ActivityText);
        Assert.StartsWith("US$", model.BalanceText);

        (model.CustomCurrencyCode, model.CustomCurrencySymbol, model.CustomCurrencyRate) = ("EUR", "€", 2);
        Ui.Click(window, model.OpenSettingsCommand);
        window.SettingsTabs.SelectedIndex = 3;
        window.FindControl<CheckBox>("CustomCurrencyCheck")!.IsChecked = true;
        Ui.Click(window, model.CloseSettingsCommand);
        // The price line, the balance and the cards already made take the currency at once.
        var inEuros = (price * 2).ToString("0.##", System.Globalization.CultureInfo.CurrentCulture) + " €";
        Assert.NotNull(Ui.TextShowing(window, inEuros));
        Assert.EndsWith(" €", model.BalanceText);
        // The details of the card made before the switch must also end with the converted price.
        Assert.EndsWith(inEuros, Ui.TextShowing(window, card.GenerationDetails)?.Text);
        model.Shutdown();
    });

    [Fact]
    public Task SettingsPanesOpenAndTheProviderPagesFolderAndIntegrationStatusFollow() => HeadlessApp.Run(async () =>
    {
        // LinkOpener records each target the commands open; OpenedAsync(n) waits until n have been
        // opened and returns them in order.
        using var opener = new LinkOpener();
        using var workspace = new ViewModelWorkspace(standIn.Http());
        var model = workspace.Build();
        await model.InitializeAsync();
        model.OpenSettingsCommand.Execute(null);
        model.SelectSettingsPaneCommand.Execute("updates");
        // Panes are picked by a key string, and each sets its own pane flag while settings are
        // open.
        Assert.True(model.IsSettingsOpen && model.IsUpdatesSettingsPane);
        model.SelectSettingsPaneCommand.Execute("balance");
        Assert.True(model.IsBalanceSettingsPane);
        model.CloseSettingsCommand.Execute(null);
        Assert.False(model.IsSettingsOpen);

        model.ProviderKeyRows.Single(row => row.Id == AIProvider.Kie).OpenKeysCommand.Execute(null);
        await opener.OpenedAsync(1);
        model.OpenFalBillingCommand.Execute(null);
        await opener.OpenedAsync(2);
        model.OpenGenerationStorageCommand.Execute(null);
        // The provider's API keys page, the billing page and the storage folder must be opened in
        // exactly this order.
        Assert.Equal([ProviderModelCatalog.Get(AIProvider.Kie).ApiKeysUrl, ProviderModelCatalog.Get(AIProvider.Fal).BillingUrl, model.StoragePathText],
            await opener.OpenedAsync(3));
        // A provider marked as coming soon has its keys link disabled.
        Assert.False(model.ProviderKeyRows.First(row => row.IsComingSoon).OpenKeysCommand.CanExecute(null));

        model.RefreshIntegrationsCommand.Execute(null);
        // With neither editor running, both process statuses read "Not running".
        Assert.Equal(("Not running", "Not running"), (model.PremiereProcessStatus, model.DavinciProcessStatus));
        model.Shutdown();
    });
}
