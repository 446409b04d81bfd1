namespace TalnoVel.Windows.Services;

/// <summary>Preview credentials use a separate TalnoVel Preview target.
/// They do not create or edit an older target.</summary>
public sealed class PreviewSecretStore : ISecretStore
{
    /// <summary>
    /// Wraps another store and maps keys under the "TalnoVel Preview/" prefix, removing a leading
    /// "TalnoVel/".
    /// </summary>
    private readonly ISecretStore _underlying;
    public PreviewSecretStore(ISecretStore underlying) => _underlying = underlying;
    private static string Target(string key) =>
        "TalnoVel Preview/" +
        (key.StartsWith("TalnoVel/", StringComparison.Ordinal) ? key[8..] : key);
    private static string Disabled(string key) => Target(key) + "/fallback-disabled";
    /// <summary>
    /// A blank preview value falls back to the older key, unless removal set the disabled marker to
    /// "1".
    /// </summary>
    public string? Read(string key) =>
        _underlying.Read(Target(key)) is { } value && !string.IsNullOrWhiteSpace(value) ? value :
        _underlying.Read(Disabled(key)) == "1" ? null : _underlying.Read(key);
    public void Write(string key, string value)
    {
        _underlying.Write(Target(key), value);
        // Writing clears the marker so later reads use the new value again.
        _underlying.Remove(Disabled(key));
    }
    public void Remove(string key)
    {
        _underlying.Remove(Target(key));
        // Removal writes the marker instead of deleting the older entry, so the old key is left
        // untouched but no longer read.
        _underlying.Write(Disabled(key), "1");
    }
}
