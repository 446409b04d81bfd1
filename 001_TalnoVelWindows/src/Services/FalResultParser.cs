/*
 * Pulls media URLs out of fal result JSON without assuming one fixed shape. GetImages reads an
 * images array at the top level or under data. It accepts plain URL strings or objects with a url
 * and optional integer width and height, and drops entries without a usable URL. GetFirstMediaUrl
 * tries the preferred top-level keys in order, then falls back to a depth-first search of the
 * whole payload for the first absolute http or https string.
 */
using System.Text.Json;
using TalnoVel.Windows.Models;

namespace TalnoVel.Windows.Services;

public static class FalResultParser
{
    public static IReadOnlyList<FalGeneratedImage> GetImages(JsonElement payload)
    {
        // A top-level images array wins. data.images is consulted only when that is absent or not
        // an array.
        if (TryGetArray(payload, "images", out var array) || payload.TryGetProperty("data", out var data) && TryGetArray(data, "images", out array))
        {
            // Order is kept, and the Cast after filtering only drops the nullable annotation.
            return array.EnumerateArray()
                .Select(ParseImage)
                .Where(image => image is not null)
                .Cast<FalGeneratedImage>()
                .ToList();
        }
        return [];
    }

    public static string? GetFirstMediaUrl(JsonElement payload, params string[] preferredKeys)
    {
        foreach (var key in preferredKeys)
        {
            // The key's value is searched recursively, so a URL nested under it counts. A key that
            // holds no URL moves on to the next key.
            if (payload.ValueKind == JsonValueKind.Object && payload.TryGetProperty(key, out var value) && FindUrl(value) is { } url)
            {
                return url;
            }
        }
        // The fallback may return a URL from a property unrelated to the preferred keys.
        return FindUrl(payload);
    }

    private static FalGeneratedImage? ParseImage(JsonElement value)
    {
        if (value.ValueKind == JsonValueKind.String)
        {
            var url = value.GetString();
            // Plain string entries carry no dimensions.
            return string.IsNullOrWhiteSpace(url) ? null : new FalGeneratedImage(url, null, null);
        }
        // An object's url only has to be a non-blank string here. Unlike FindUrl, it is not
        // checked to be an absolute http or https address.
        if (value.ValueKind != JsonValueKind.Object
            || !value.TryGetProperty("url", out var urlValue)
            || urlValue.ValueKind != JsonValueKind.String
            || urlValue.GetString() is not { } parsedUrl
            || string.IsNullOrWhiteSpace(parsedUrl))
        {
            return null;
        }
        return new FalGeneratedImage(parsedUrl, TryGetInt(value, "width"), TryGetInt(value, "height"));
    }

    private static bool TryGetArray(JsonElement value, string propertyName, out JsonElement result)
    {
        if (value.ValueKind == JsonValueKind.Object && value.TryGetProperty(propertyName, out result) && result.ValueKind == JsonValueKind.Array)
        {
            return true;
        }
        result = default;
        return false;
    }

    private static int? TryGetInt(JsonElement value, string propertyName)
        => value.TryGetProperty(propertyName, out var element) && element.ValueKind == JsonValueKind.Number && element.TryGetInt32(out var number)
            ? number
            : null;

    /// <summary>
    /// Depth-first in document order: the first qualifying string in property or array order wins,
    /// even if a later one is a better match.
    /// </summary>
    private static string? FindUrl(JsonElement value)
    {
        if (value.ValueKind == JsonValueKind.String)
        {
            var text = value.GetString();
            // Relative paths and other schemes are rejected. The original text is returned
            // unnormalised.
            return Uri.TryCreate(text, UriKind.Absolute, out var uri) && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps) ? text : null;
        }
        if (value.ValueKind == JsonValueKind.Object)
        {
            foreach (var property in value.EnumerateObject())
            {
                if (FindUrl(property.Value) is { } url)
                {
                    return url;
                }
            }
        }
        else if (value.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in value.EnumerateArray())
            {
                if (FindUrl(item) is { } url)
                {
                    return url;
                }
            }
        }
        return null;
    }
}
