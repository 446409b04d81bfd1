/*
 * Holds helpers for Seedance timing. They decide whether a request is an edit, choose a duration,
 * wrap an editing prompt, and recognise provider rejections about duration or ratio. They can also
 * tell whether a Kie failure of that kind consumed no credits.
 */
using System.Text.RegularExpressions;
using System.Text.Json;
using TalnoVel.Windows.Models;

namespace TalnoVel.Windows.Services;

public static class SeedanceTiming
{
    /// <summary>
    /// Both a source and a non-extension task are required. Then either the task is "editing", or
    /// the prompt contains an edit word. English words must match whole words, while the Russian
    /// stems match anywhere.
    /// </summary>
    public static bool UsesEdit(string task, bool source, string prompt) =>
        source && task != "extension" &&
        (task == "editing" || Regex.IsMatch(prompt, @"\b(?:edit|replace|swap|remove|repaint|restyle|transform|change)\b|отредактир|редактир|замен[иа]|замени|убери|удали|перекрас|преврат|измени", RegexOptions.IgnoreCase));

    /// <summary>
    /// Example: not automatic, requested 10, source 7.99 gives floor(8.01) = 8, so the result is 8.
    /// A request of 2 is raised to 4.
    /// </summary>
    public static double SelectedDuration(double source, int requested, bool automatic) =>
        automatic ? Math.Max(4, source) : Math.Min(Math.Max(4, requested), Math.Max(4, Math.Floor(source + .02)));

    public static string EditingPrompt(string text) =>
        $"Edit @Video1. Apply the following changes to this source clip, preserving its timeline and duration.\n{text}";

    /// <summary>
    /// &amp;&amp; binds tighter than ||, so either the duration pair or the ratio/adaptive triple
    /// is enough to match.
    /// </summary>
    public static bool IsTimingRejection(string message) =>
        message.Contains("duration", StringComparison.OrdinalIgnoreCase) &&
        (message.Contains("must be -1", StringComparison.OrdinalIgnoreCase) ||
         message.Contains("must be '-1'", StringComparison.OrdinalIgnoreCase)) ||
        message.Contains("ratio", StringComparison.OrdinalIgnoreCase) &&
        message.Contains("must be", StringComparison.OrdinalIgnoreCase) &&
        message.Contains("adaptive", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// This returns true only for a Kie error that has a request id, a timing message, and a JSON
    /// body whose data.state is "fail" with a numeric creditsConsumed of exactly 0. Missing
    /// properties or bad JSON give false.
    /// </summary>
    public static bool CanCorrectUnchargedFailure(ProviderApiException error)
    {
        if (error.Provider != AIProvider.Kie || string.IsNullOrWhiteSpace(error.RequestId) ||
            !IsTimingRejection(error.Message) || error.ResponseBody is null) return false;
        try
        {
            using var document = JsonDocument.Parse(error.ResponseBody);
            var data = document.RootElement.GetProperty("data");
            return data.GetProperty("state").GetString() == "fail" &&
                   data.TryGetProperty("creditsConsumed", out var credits) &&
                   credits.TryGetDouble(out var consumed) && consumed == 0;
        }
        catch (Exception ex) when (ex is JsonException or KeyNotFoundException or InvalidOperationException) { return false; }
    }
}
