/*
 * Builds the localized price text for the preview. Breakdown turns one provider's estimate into a
 * length line plus a billed line. Compare prices the same options on fal and KIE side by side.
 * Both divide KIE amounts by 200 before printing them with a dollar sign. Both fall back to a
 * notice or null when the duration is automatic or an estimate is missing, non-positive or not
 * finite.
 */
using TalnoVel.Windows.Models;
using System.Globalization;

namespace TalnoVel.Windows.Services;

public static class PreviewPriceDetails
{
    public static string Breakdown(VideoGenerationOptions options,
        double inputSeconds, GenerationCostEstimate estimate, bool russian)
    {
        // The invariant culture keeps a period as the decimal mark, and "0.###" prints at most
        // three decimals, so 5.0 shows as "5" and 2.4567 as "2.457".
        string N(double n) => n.ToString("0.###", CultureInfo.InvariantCulture);
        var head = russian
            ? $"Результат: {N(options.Duration)} с · Видео на входе: {N(Math.Max(0,inputSeconds))} с"
            : $"Output: {N(options.Duration)} s · Video input: {N(Math.Max(0,inputSeconds))} s";
        // With automatic duration and no manual edit length, only this notice is returned, without
        // the head line.
        if (options.RequestOptions?.AutomaticDuration == true &&
            options.RequestOptions.ManualEditDuration is null)
            return russian
                ? "Автодлительность: длина и итоговая сумма заранее неизвестны."
                : "Auto duration: output length and final charge are unknown.";
        if (estimate is null || estimate.UnitPrice <= 0 || estimate.Total <= 0 ||
            !double.IsFinite(estimate.Total) || !double.IsFinite(estimate.UnitPrice)) return head + "\n" +
            (russian ? "Оценка недоступна." : "Estimate unavailable.");
        // The unit count is derived as Total / UnitPrice; for example, a KIE estimate with
        // UnitPrice 20 and Total 100 prints 5 units × $0.10 ≈ $0.50.
        var rateDivisor = estimate.Currency=="KIE" ? 200.0 : 1.0;
        return head + "\n" +
            (russian ? "Расчёт: " : "Billed: ") +
            $"{N(estimate.Total / estimate.UnitPrice)} {estimate.Unit} × ${(estimate.UnitPrice / rateDivisor).ToString("0.00####", CultureInfo.InvariantCulture)} ≈ ${(estimate.Total / rateDivisor).ToString("0.00##", CultureInfo.InvariantCulture)}";
    }

    public static string? Compare(VideoGenerationOptions options,
        double inputSeconds, bool russian)
    {
        static double USD(GenerationCostEstimate estimate) =>
            estimate.Total / (estimate.Currency == "KIE" ? 200.0 : 1);
        // Because && binds tighter than ||, Seedance25Edit qualifies only with the "reference"
        // task, and draft or automatic-duration requests never get a comparison.
        if (options.RequestOptions?.SeedanceDraft == true ||
            options.RequestOptions?.AutomaticDuration == true ||
            !(Wan3Contract.IsWan3(options.Model) ||
              options.Model == VideoModelId.Seedance25 ||
              options.Model == VideoModelId.Seedance25Edit &&
              options.RequestOptions?.SeedanceTask == "reference")) return null;
        var fal = ProviderCostEstimator.EstimateVideo(AIProvider.Fal, options, inputSeconds);
        var kie = ProviderCostEstimator.EstimateVideo(AIProvider.Kie, options, inputSeconds);
        if (fal is null || fal.Total <= 0 || kie is null ||
            kie.Total <= 0 || !double.IsFinite(fal.Total) ||
            !double.IsFinite(kie.Total)) return null;
        return $"fal ≈ ${USD(fal).ToString("0.00##", CultureInfo.InvariantCulture)} · " +
            $"KIE ≈ ${USD(kie).ToString("0.00##", CultureInfo.InvariantCulture)}\n" +
            (russian ? "Та же модель и настройки. Итог определяет провайдер."
                     : "Same model and settings. Final charge is determined by the provider.");
    }
}
