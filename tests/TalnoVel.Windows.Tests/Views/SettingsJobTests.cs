using TalnoVel.Windows.Models;
using TalnoVel.Windows.Services;
using TalnoVel.Windows.Tests.Support;

namespace TalnoVel.Windows.Tests.Views;

/// <summary>Balance, expenses and the settings panes, against the stand-in.</summary>
[Collection("stand-in")]
public class SettingsJobTests(StandInFixture standIn)
{
    [Fact]
    public Task KeySavedInSettingsBringsTheBalanceAndRemovingItAsksForOne() => HeadlessApp.Run(async () =>
    {
        using var workspace = new ViewModelWorkspace(standIn.Http());
        var model = workspace.Build();
        await model.InitializeAsync();
        Assert.False(model.HasBillingAmount);
        var row = model.ProviderKeyRows.Single(row => row.Id == AIProvider.Fal);
        row.KeyInput = "fal-settings-key";
        row.SaveCommand.Execute(null);
        Assert.Equal("fal-settings-key", workspace.Secrets.Read(SecretKeys.FalApiKey));
        Assert.True(await AppRuntime.Until(() => model.HasBillingAmount), model.BillingError);
        Assert.StartsWith("US$", model.BalanceText);

        model.RemoveProviderApiKeyCommand.Execute(null);
        Assert.Null(workspace.Secrets.Read(SecretKeys.FalApiKey));
        Assert.Equal("API key", model.BalanceText);
        model.Shutdown();
    });

    [Fact]
    public Task ExpensesComeFromTheUsageReportAndTheMonthsSpend() => HeadlessApp.Run(async () =>
    {
        using var workspace = new ViewModelWorkspace(standIn.Http());
        workspace.Secrets.Write(SecretKeys.FalApiKey, "fal-test-key");
        var model = workspace.Build();
        await model.InitializeAsync();
        model.OpenExpensesCommand.Execute(null);
        Assert.True(await AppRuntime.Until(() => model.ExpenseTodayText != "—" && !model.IsRefreshingExpenses), model.ExpenseError);
        Assert.Equal("", model.ExpenseError);

        var usage = new FalUsageService(workspace.Http, new SecretStoreProvider(workspace.Secrets), workspace.Paths.UsageCacheFilePath);
        await model.SetAuthoritativeExpensesAsync(usage.LoadCurrentMonthUsd());
        Assert.StartsWith("This month: ", model.MonthExpensesText);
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
        File.WriteAllBytes(sound, [0]);
        model.UseNotificationSound("complete", sound);
        Assert.Equal("ding.wav", model.CompleteSoundName);
        model.DefaultEditingApplication = "DaVinci";
        await model.SaveNowAsync();

        var saved = File.ReadAllText(workspace.Paths.StateFilePath);
        Assert.Contains("Results elsewhere", saved);
        Assert.Contains("\"davinci\"", saved);
        model.ResetCompleteSoundCommand.Execute(null);
        model.ResetGenerationStorageCommand.Execute(null);
        Assert.Equal("Default", model.CompleteSoundName);
        Assert.Equal(workspace.Paths.MediaDirectory, model.StoragePathText);
        model.TestCompleteSoundCommand.Execute(null);
        var tone = Path.Combine(AppPaths.ForCurrentUser().DataDirectory, "Sounds", "complete.wav");
        Assert.True(await AppRuntime.Until(() => File.Exists(tone)));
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
        Assert.Equal("Сохранено · 0", model.SavedPromptCountText);
        model.UiScale = 1.25;
        model.RawPromptEnabled = true;
        model.DiagnosticsEnabled = false;
        model.SelectedInterfaceDesign = "Classic";
        model.IdentityRealismLockEnabled = true;
        Assert.Equal("ВЫКЛ", model.IdentityRealismLockStatus);
        await model.SaveNowAsync();
        var settings = System.Text.Json.JsonDocument.Parse(File.ReadAllText(workspace.Paths.StateFilePath)).RootElement.GetProperty("settings");
        Assert.Equal(("ru", 1.25, true, false), (settings.GetProperty("language").GetString(), settings.GetProperty("uiScale").GetDouble(),
            settings.GetProperty("rawPromptEnabled").GetBoolean(), settings.GetProperty("diagnosticsEnabled").GetBoolean()));
        Assert.Equal(("Classic", true), (settings.GetProperty("interfaceDesign").GetString(), settings.GetProperty("identityRealismLockEnabled").GetBoolean()));
        model.Shutdown();
    });

    [Fact]
    public Task PriceAndBalanceShowInTheCustomCurrencyAndTheBalanceFollowsAJob() => HeadlessApp.Run(async () =>
    {
        using var workspace = new ViewModelWorkspace(standIn.Http());
        workspace.Secrets.Write(SecretKeys.FalApiKey, "fal-test-key");
        var model = workspace.Build();
        await model.InitializeAsync();
        model.RefreshBalanceCommand.Execute(null);
        Assert.True(await AppRuntime.Until(() => model.EstimatedCostText.StartsWith("US$") && model.HasBillingAmount), model.BillingError);
        var price = double.Parse(model.EstimatedCostText[3..], System.Globalization.CultureInfo.CurrentCulture);

        (model.CustomCurrencyCode, model.CustomCurrencySymbol, model.CustomCurrencyRate, model.CustomCurrencyEnabled) = ("EUR", "€", 2, true);
        Assert.Equal((price * 2).ToString("0.##", System.Globalization.CultureInfo.CurrentCulture) + " €", model.EstimatedCostText);
        Assert.EndsWith(" €", model.BalanceText);
        model.CustomCurrencyEnabled = false;

        var before = model.BalanceText;
        model.OnLicenseStatusChanged(true);
        model.Prompt = "A paper boat on a pond";
        model.GenerateCommand.Execute(null);
        Assert.True(await AppRuntime.Until(() => model.BalanceText != before, 60), model.ActivityText);
        Assert.StartsWith("US$", model.BalanceText);
        model.Shutdown();
    });

    [Fact]
    public Task SettingsPanesOpenAndTheProviderPagesFolderAndIntegrationStatusFollow() => HeadlessApp.Run(async () =>
    {
        using var opener = new LinkOpener();
        using var workspace = new ViewModelWorkspace(standIn.Http());
        var model = workspace.Build();
        await model.InitializeAsync();
        model.OpenSettingsCommand.Execute(null);
        model.SelectSettingsPaneCommand.Execute("updates");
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
        Assert.Equal([ProviderModelCatalog.Get(AIProvider.Kie).ApiKeysUrl, ProviderModelCatalog.Get(AIProvider.Fal).BillingUrl, model.StoragePathText],
            await opener.OpenedAsync(3));
        Assert.False(model.ProviderKeyRows.First(row => row.IsComingSoon).OpenKeysCommand.CanExecute(null));

        model.RefreshIntegrationsCommand.Execute(null);
        Assert.Equal(("Not running", "Not running"), (model.PremiereProcessStatus, model.DavinciProcessStatus));
        model.Shutdown();
    });
}
