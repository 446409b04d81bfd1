/*
 * Two helpers for retrying a rejected speech request. The first matches an exception message
 * against fixed fragments. The second rewrites the prompt: it replaces every standalone occurrence
 * of a capitalized leading word with a fixed placeholder, then swaps listed phrases for neutral
 * ones. Input that is blank after trimming is returned unchanged; other results come back trimmed.
 */
using System.Text.RegularExpressions;

namespace TalnoVel.Windows.Services;

/// <summary>
/// Recognizes Gemini TTS rejections caused by prompts that name real people
/// or mention private information, and neutralizes the transient instruction
/// text for a retry.
/// </summary>
public static class GeminiTtsSafetyAnonymizer
{
    public static bool IsPersonalInfoRejection(Exception exception)
    {
        // The fragments are lowercase, so lowering the message lets them match in any casing.
        // Matching is by substring.
        var message = exception.Message.ToLowerInvariant();
        return new[]
        {
            "content_policy_violation",
            "likenesses of real people",
            "private information",
            "identifiable",
            "partner_validation_failed"
        }.Any(message.Contains);
    }

    public static string Anonymized(string text)
    {
        var result = text.Trim();
        if (result.Length == 0)
        {
            return text;
        }

        // Matches a Latin or Cyrillic capital followed by two or more letters or hyphens. The
        // lookahead requires whitespace or punctuation after it, so a text made of one bare word
        // matches nothing. Example: in "Anna, read this", each standalone "Anna" is replaced, but
        // "Annabel" is not.
        const string namePattern = "[A-ZА-ЯЁ][A-Za-zА-Яа-яЁё-]{2,}";
        var leadingName = Regex.Match(
            result,
            $@"^\s*({namePattern})(?=[\s\.,:;!?])",
            RegexOptions.CultureInvariant);
        if (leadingName.Success)
        {
            result = Regex.Replace(
                result,
                @"(?<![A-Za-zА-Яа-яЁё-])" + Regex.Escape(leadingName.Groups[1].Value) + @"(?![A-Za-zА-Яа-яЁё-])",
                "персонаж",
                RegexOptions.CultureInvariant);
        }

        foreach (var (source, destination) in new[]
                 {
                     ("Сильные стороны", "Положительные качества"),
                     ("сильные стороны", "положительные качества"),
                     ("Слабые стороны", "Нейтральные особенности"),
                     ("слабые стороны", "нейтральные особенности"),
                     ("personal data", "description"),
                     ("private information", "description")
                 })
        {
            // Ordinal replacement is case-sensitive, which is why capitalized and lowercase forms
            // are listed separately.
            result = result.Replace(source, destination, StringComparison.Ordinal);
        }

        return result.Length > 0 ? result : text;
    }
}
