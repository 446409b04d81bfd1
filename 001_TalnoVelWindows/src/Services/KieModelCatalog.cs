/*
 * Turns a per-unit tariff into English or Russian text for users, with prices shown in US dollars
 * through KieModelContract.USD. KieTariffPresentation.Create translates the unit, builds a main
 * price line, and picks the details and scope text from the token rates that are set.
 * KieVerifiedPrice is a plain data record of price attributes with init-only properties.
 */
using System.Globalization;

namespace TalnoVel.Windows.Services;

/// <summary>
/// The two optional per-million-token rates change Create's wording: with both set it shows a text
/// and image input breakdown, and with only the input rate set it adds a second charge.
/// </summary>
public sealed record KieTariff(
    double CreditsPerUnit,
    string Unit,
    double? InputCreditsPerMillionTokens = null,
    double? ImageInputCreditsPerMillionTokens = null);

/// <summary>User-facing text for one tariff.</summary>
public sealed record KieTariffDisplay(string Caption, string Value, string Details, string Scope);

public static class KieTariffPresentation
{
    public static KieTariffDisplay Create(
        KieTariff tariff,
        bool russian,
        CultureInfo? culture = null)
    {
        // A null culture falls back to the current culture, so number separators follow the
        // machine's locale.
        culture ??= CultureInfo.CurrentCulture;
        // Known unit names are shortened or translated; any other unit string is shown unchanged
        // in both languages.
        var unit = tariff.Unit switch
        {
            "second" => russian ? "с" : "s",
            "1K characters" => russian ? "1000 симв." : "1K chars",
            "minute" => russian ? "мин" : "min",
            "1M image output tokens" => russian ? "млн токенов изображения на выходе" : "1M image output tokens",
            _ => tariff.Unit
        };
        var primary = Money(tariff.CreditsPerUnit, culture) + " / " + unit;
        // This branch runs only when both token rates are set; an image rate on its own falls
        // through and is not shown.
        if (tariff.ImageInputCreditsPerMillionTokens is { } imageCredits && tariff.InputCreditsPerMillionTokens is { } textCredits)
        {
            var rates = russian
                ? $"За миллион входных токенов: текст {Money(textCredits, culture)}, изображения {Money(imageCredits, culture)}"
                : $"Per million input tokens: text {Money(textCredits, culture)}, images {Money(imageCredits, culture)}";
            return new KieTariffDisplay(
                russian ? "Тариф" : "Tariff",
                primary,
                $"{primary}. {rates}",
                russian ? "Итог зависит от токенов на входе и выходе" : "Final charge depends on input and output tokens");
        }

        // When only the input-token rate is set, it becomes an added charge shown after the main
        // price and as the scope.
        var outputAddition = tariff.InputCreditsPerMillionTokens is { } outputCredits
            ? Money(outputCredits, culture) + (russian ? " / 1M входных токенов" : " / 1M input tokens")
            : null;
        // The scope checks run in order: added input charge, then character units, then units
        // containing "unit" or "token" (case-insensitive), then everything else. For example, Unit
        // "second" with no token rates gives "Total after adding source video".
        var scope = outputAddition != null
            ? "+ " + outputAddition
            : tariff.Unit == "1K characters"
                ? russian ? "Введите текст для расчёта стоимости" : "Enter text to calculate the total"
                : tariff.Unit.Contains("unit", StringComparison.OrdinalIgnoreCase) ||
                  tariff.Unit.Contains("token", StringComparison.OrdinalIgnoreCase)
                    ? russian
                        ? "Итог зависит от фактического расхода единиц провайдера"
                        : "Total depends on actual provider billing units"
                    : russian
                    ? "Итог после добавления исходного видео"
                    : "Total after adding source video";
        return new KieTariffDisplay(
            russian ? "Тариф" : "Tariff",
            primary,
            outputAddition == null ? primary : primary + " + " + outputAddition,
            scope);
    }

    /// <summary>
    /// The format keeps two to seven decimals, so a converted value of 0.5 prints "US$0.50" and
    /// 0.00125 prints "US$0.00125".
    /// </summary>
    private static string Money(double credits, CultureInfo culture) =>
        "US$" + KieModelContract.USD(credits).ToString("0.00#####", culture);
}

/// <summary>
/// The non-nullable string and array properties default to empty rather than null, while nullable
/// properties leave a condition unset.
/// </summary>
public sealed record KieVerifiedPrice
{
    public string Mode { get; init; } = "";
    public string[] ModelIDs { get; init; } = Array.Empty<string>();
    public string? Resolution { get; init; }
    public bool? NativeAudio { get; init; }
    public bool? HasVideoInput { get; init; }
    public int? DurationSeconds { get; init; }
    public string? Quality { get; init; }
    public double CreditPrice { get; init; }
    public string BillingUnit { get; init; } = "";
    public string? Component { get; init; }
    public int? FreeImageCount { get; init; }
    public string Source { get; init; } = "";
    public string VerifiedAt { get; init; } = "";
    public string Verification { get; init; } = "";
    public string? ModelDescription { get; init; }
    public string? CreditUnit { get; init; }
    public DateTimeOffset? ValidUntil { get; init; }
}
