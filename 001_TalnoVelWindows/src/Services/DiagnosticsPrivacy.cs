using System.Diagnostics.CodeAnalysis;
using System.Text;

namespace TalnoVel.Windows.Services;

/// <summary>
/// Makes text safe to show or send in a diagnostic: secret values (keys, device ids) are replaced,
/// local paths are cut to their file name, control characters become spaces, and the result is
/// capped at a maximum length.
/// </summary>
public static class DiagnosticsPrivacy
{
    public const string Redacted = "[redacted]";

    [return: NotNullIfNotNull(nameof(value))]
    public static string? Sanitize(string? value, int maximumLength, IEnumerable<string?> secretValues, IEnumerable<string?>? paths = null)
    {
        if (value is null) return null;
        var text = value;
        // Longer secrets go first, so a secret that contains a shorter one is removed whole.
        foreach (var secret in secretValues.Where(x => !string.IsNullOrWhiteSpace(x)).Select(x => x!.Trim()).Distinct().OrderByDescending(x => x.Length))
            text = text.Replace(secret, Redacted, StringComparison.OrdinalIgnoreCase);
        foreach (var path in (paths ?? []).Where(x => !string.IsNullOrWhiteSpace(x)).Select(x => x!.Trim()).Distinct().OrderByDescending(x => x.Length))
            text = text.Replace(path, Path.GetFileName(path.TrimEnd('/', '\\')), StringComparison.OrdinalIgnoreCase);
        var builder = new StringBuilder(text.Length);
        foreach (var character in text) builder.Append(char.IsControl(character) && character != '\n' ? ' ' : character);
        text = builder.ToString();
        if (maximumLength <= 0) return "";
        return text.Length <= maximumLength ? text : text[..(maximumLength - 1)] + "…";
    }
}
