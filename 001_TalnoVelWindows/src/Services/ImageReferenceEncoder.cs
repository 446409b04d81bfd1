namespace TalnoVel.Windows.Services;

/// <summary>
/// Turns a local image file into a data URI that a provider accepts in place of a URL.
/// </summary>
public static class ImageReferenceEncoder
{
    public static async Task<string> EncodeFileAsDataUriAsync(string path, CancellationToken cancellationToken = default)
    {
        var mime = Path.GetExtension(path).ToLowerInvariant() switch
        {
            ".jpg" or ".jpeg" => "image/jpeg",
            ".webp" => "image/webp",
            ".gif" => "image/gif",
            ".bmp" => "image/bmp",
            ".tif" or ".tiff" => "image/tiff",
            ".heic" => "image/heic",
            ".heif" => "image/heif",
            ".avif" => "image/avif",
            _ => "image/png"
        };
        var bytes = await File.ReadAllBytesAsync(path, cancellationToken).ConfigureAwait(false);
        return $"data:{mime};base64,{Convert.ToBase64String(bytes)}";
    }
}
