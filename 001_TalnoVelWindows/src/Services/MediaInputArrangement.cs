/*
 * Holds an optional source item and an ordered list of reference IDs, and derives prompt labels
 * from that order. Moving exchanges an item between the source slot and the references. Tokens
 * numbers the items from 1, and RemapPrompt uses token maps taken before and after a change to
 * rewrite label mentions in prompt text. Every method returns a new value or its input unchanged.
 */
using System.Text.RegularExpressions;

namespace TalnoVel.Windows.Services;

/// <summary>
/// Presents the uploaded media as one canonical arrangement with the start frame first.
/// Labels derive from that arrangement.
/// </summary>
public sealed record MediaInputArrangement(
    string? Source,
    IReadOnlyList<string> References)
{
    /// <summary>
    /// Moving an item into the source slot swaps it with the old source. With Source S and
    /// references [a, b], Moving(b, true) gives Source b and references [a, S]. Moving the source
    /// out appends it to the end of the references.
    /// </summary>
    public MediaInputArrangement Moving(string id, bool toSource)
    {
        var references = References.ToList();
        if (toSource)
        {
            var index = references.IndexOf(id);
            if (index < 0) return this;
            var oldSource = Source;
            if (oldSource is null)
            {
                references.RemoveAt(index);
            }
            else
            {
                references[index] = oldSource;
            }
            return new MediaInputArrangement(id, references);
        }

        if (Source != id) return this;
        references.Add(id);
        return new MediaInputArrangement(null, references);
    }

    /// <summary>
    /// Numbering includes the source first only when it is indexed. TryAdd keeps an ID's first
    /// label if it repeats, but the counter still advances.
    /// </summary>
    public IReadOnlyDictionary<string, string> Tokens(bool sourceIsIndexed, Func<int, string> label)
    {
        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        var ordinal = 0;
        if (sourceIsIndexed && Source is { } source)
            result.TryAdd(source, label(++ordinal));
        foreach (var reference in References)
            result.TryAdd(reference, label(++ordinal));
        return result;
    }

    public static string RemapPrompt(
        string prompt,
        IReadOnlyDictionary<string, string> before,
        IReadOnlyDictionary<string, string> after)
    {
        // Tokens that differ only in case collapse into one key, and the first one found wins.
        var substitutions = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var (id, oldToken) in before)
        {
            if (after.TryGetValue(id, out var newToken))
                substitutions.TryAdd(oldToken, newToken);
        }
        if (substitutions.Count == 0) return prompt;

        // The longest tokens come first so that a token is preferred over a shorter token that is
        // its prefix.
        var pattern = string.Join("|", substitutions.Keys
            .OrderByDescending(x => x.Length)
            .Select(Regex.Escape));
        // A single pass applies every substitution at once, so swapped labels such as 1→2 and 2→1
        // do not cascade. A match must not touch a letter, digit or underscore. Taking more than
        // one second throws RegexMatchTimeoutException.
        return Regex.Replace(
            prompt,
            @"(?<![\p{L}\p{N}_])(?:" + pattern + @")(?![\p{L}\p{N}_])",
            match => substitutions[match.Value],
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant,
            TimeSpan.FromSeconds(1));
    }

    /// <summary>
    /// A null target moves the item to the end. Otherwise it takes the target's index after
    /// removal: in [a, b, c], moving a to c gives [b, c, a], and moving c to a gives [c, a, b]. An
    /// unknown ID or target returns the input unchanged.
    /// </summary>
    public static IReadOnlyList<string> Reordered(IReadOnlyList<string> values, string id, string? target)
    {
        var from = values.ToList().IndexOf(id);
        var to = target is null ? values.Count - 1 : values.ToList().IndexOf(target);
        if (from < 0 || to < 0 || from == to) return values;
        var result = values.ToList();
        result.RemoveAt(from);
        result.Insert(to, id);
        return result;
    }

    public static bool Fits(
        MediaInputArrangement arrangement,
        bool sourceIsIndexed,
        int videoLimit,
        int totalLimit,
        int imageCount,
        int audioCount,
        bool rejectsCombinedSourceReferences)
    {
        // Some setups accept a source or references but not both.
        if (rejectsCombinedSourceReferences && arrangement.Source is not null && arrangement.References.Count > 0)
            return false;
        // The source counts against the video limit only when it is indexed. Images and audio
        // count only toward the total limit.
        if (arrangement.References.Count + (sourceIsIndexed && arrangement.Source is not null ? 1 : 0) > videoLimit)
            return false;
        return arrangement.References.Count +
            (sourceIsIndexed && arrangement.Source is not null ? 1 : 0) +
            imageCount + audioCount <= totalLimit;
    }

}
