/*
 * Runs two text tools over the Suno custom lyrics held in Prompt: one adds invisible symbols at
 * once, the other asks a fal or KIE model to place Russian stress marks and opens a review before
 * anything is written. InitializeSunoLyricsTools must run first, since it creates the four
 * commands and wires the notification for CanEditSunoLyricsTools. The stress flow snapshots the
 * prompt and a settings fingerprint, stores them when the result arrives, and the apply command
 * compares against them again. Both tools write through ReplaceSunoLyricsText.
 */
using System;
using System.Threading.Tasks;
using TalnoVel.Windows.Models;
using TalnoVel.Windows.Services;

namespace TalnoVel.Windows.ViewModels;

public sealed partial class MainWindowViewModel
{
    private void InitializeSunoLyricsTools()
    {
        // Fire-and-forget; AccentuateSunoLyricsAsync catches its own exceptions and reports them
        // in ActivityText.
        SunoLyricsStressCommand = new RelayCommand(() => _ = AccentuateSunoLyricsAsync());
        SunoLyricsSymbolsCommand = new RelayCommand(() =>
        {
            if (!CanEditSunoLyricsTools)
                return;
            var original = Prompt;
            var updated = SunoLyricsTextTools.AddInvisibleSymbols(original);
            if (original == updated)
                return;
            ReplaceSunoLyricsText(original, updated);
            ActivityText = "Символы добавлены; отменить — Ctrl+Z";
        });
        CancelSunoLyricsStressCommand = new RelayCommand(() => IsSunoLyricsStressReviewOpen = false);
        ApplySunoLyricsStressCommand = new RelayCommand(() =>
        {
            // Applying is refused if custom lyrics mode was left, the prompt was edited, or a
            // fingerprinted setting changed since the preview was built, so the preview never
            // overwrites newer text.
            if (!IsSunoCustomLyricsMode || Prompt != _sunoLyricsStressOriginal ||
                SunoLyricsToolsFingerprint() != _sunoLyricsStressFingerprint)
            {
                ActivityText = "Текст или настройки Suno изменились. Повторите расстановку ударений.";
                return;
            }
            ReplaceSunoLyricsText(_sunoLyricsStressOriginal, SunoLyricsStressPreview);
            IsSunoLyricsStressReviewOpen = false;
            ActivityText = "Ударения применены; отменить — Ctrl+Z";
        });
        // CanEditSunoLyricsTools is computed, so it is re-announced whenever one of these inputs
        // changes, including the busy flag set during accentuation.
        PropertyChanged += (_, args) =>
        {
            if (args.PropertyName is nameof(Prompt) or nameof(IsAccentuatingSunoLyrics) or nameof(IsSunoCustomLyricsMode))
                RaisePropertyChanged(nameof(CanEditSunoLyricsTools));
        };
    }
    private void ReplaceSunoLyricsText(string original, string replacement)
    {
        // A subscribed handler does the replacement itself; without one, Prompt is set only if it
        // still equals original, so a stale result is dropped.
        if (LyricsTextReplacementRequested is { } replace)
            replace(original, replacement);
        else if (Prompt == original)
            Prompt = replacement;
    }
    /// <summary>
    /// Six settings joined with '|'; changing any one of them, such as the provider or Suno model
    /// version, yields a different string.
    /// </summary>
    private string SunoLyricsToolsFingerprint() =>
        $"{Mode}|{SelectedAudioGenerationMode}|{SunoOperation}|{SelectedSunoCreationMode}|{CurrentProvider}|{SunoModelVersion}";
    private async Task AccentuateSunoLyricsAsync()
    {
        if (!CanEditSunoLyricsTools) return;
        var original = Prompt;
        // The plan is built locally; an empty word list means no request is sent.
        var plan = SunoLyricsTextTools.CreateStressPlan(original);
        if (plan.Words.Count == 0)
        {
            ActivityText = "Нет русских слов, которым нужно добавить ударение";
            return;
        }
        if (!IsProviderExecutionLicensed)
        {
            ActivityText = "Сначала активируйте лицензию TalnoVel.";
            return;
        }
        var provider = CurrentProvider;
        if (provider is not (AIProvider.Fal or AIProvider.Kie))
            return;
        // The key is trimmed, so a whitespace-only secret counts as missing.
        var key = _secretStore.Read(SecretKeys.ForProvider(provider))?.Trim();
        if (string.IsNullOrEmpty(key))
        {
            ActivityText = "Добавьте API-ключ " + SelectedProvider + " для расстановки ударений.";
            return;
        }
        var fingerprint = SunoLyricsToolsFingerprint();
        IsAccentuatingSunoLyrics = true;
        ActivityText = "Расставляем ударения по смыслу…";
        try
        {
            var service = new SunoLyricsStressService(ProductHttpClient);
            var result = await service.AccentuateAsync(plan, provider, key, _productServicesCancellation.Token);
            // Checked again after the await because text or settings can change while the request
            // runs.
            if (!IsSunoCustomLyricsMode || Prompt != original || SunoLyricsToolsFingerprint() != fingerprint)
            {
                ActivityText = "Текст или настройки изменились. Исходный текст сохранён.";
                return;
            }
            _sunoLyricsStressOriginal = original;
            _sunoLyricsStressFingerprint = fingerprint;
            SunoLyricsStressPreview = result.Lyrics.Text;
            SunoLyricsStressProvider = result.ProviderLabel;
            // An ActualUsd of 0.0123 shows as US$0.0123 with four decimals; no reported cost
            // leaves the label empty.
            SunoLyricsStressCost = result.ActualUsd is { } actualUsd ? $"US${actualUsd:F4}" : "";
            SunoLyricsStressUnresolved = result.Lyrics.Unresolved > 0
                ? $"Неоднозначных слов без изменений: {result.Lyrics.Unresolved}."
                : "";
            IsSunoLyricsStressReviewOpen = true;
            ActivityText = "Ударения расставлены — проверьте перед применением";
        }
        catch (Exception exception)
        {
            ActivityText = exception.Message;
        }
        finally
        {
            IsAccentuatingSunoLyrics = false;
        }
    }
}
