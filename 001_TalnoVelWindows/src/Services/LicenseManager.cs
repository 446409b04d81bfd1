/*
 * Decides whether the app is licensed by combining a locally stored activation with calls to the
 * license server. CheckAsync, ActivateAsync and DeactivateAsync all hold one single-slot
 * semaphore, so only one of them uses the store and server at a time. A stored activation whose
 * token verifies is trusted without network access until it is a day old, or until its token fails
 * a check dated a day ahead. Renewal then goes to the server at most once per 15 minutes, and
 * falls back to the stored activation when the server cannot be reached. Every server token is
 * verified before it is saved.
 */
using TalnoVel.Windows.Models;

namespace TalnoVel.Windows.Services;

/// <summary>
/// Activation is null in every result whose IsActive is false.
/// </summary>
public sealed record LicenseCheckResult(bool IsActive, string Message, LicenseActivation? Activation);

public sealed class LicenseManager(
    ILicenseClient client,
    IProtectedActivationStore store,
    LicenseTokenVerifier verifier,
    ISecretProvider secrets,
    DeviceIdentityProvider deviceIdentityProvider,
    string appVersion)
{
    public string AppVersion { get; } = appVersion;
    /// <summary>
    /// Asks the provider on every read; nothing is cached here.
    /// </summary>
    public DeviceIdentity DeviceIdentity => _deviceIdentityProvider.GetIdentity();
    private readonly ILicenseClient _client = client;
    private readonly IProtectedActivationStore _store = store;
    private readonly LicenseTokenVerifier _verifier = verifier;
    private readonly ISecretProvider _secrets = secrets;
    private readonly DeviceIdentityProvider _deviceIdentityProvider = deviceIdentityProvider;
    /// <summary>
    /// MinValue ensures the first renewal is never throttled; reads and writes happen under
    /// _checkGate.
    /// </summary>
    private DateTimeOffset _lastRenewalAttempt = DateTimeOffset.MinValue;
    /// <summary>
    /// A single permit serializes check, activation and deactivation, so _lastRenewalAttempt and
    /// the store see one operation at a time.
    /// </summary>
    private readonly SemaphoreSlim _checkGate = new(1, 1);

    public async Task<LicenseCheckResult> CheckAsync(CancellationToken cancellationToken = default)
    {
        await _checkGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            return await CheckCoreAsync(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _checkGate.Release();
        }
    }

    private async Task<LicenseCheckResult> CheckCoreAsync(CancellationToken cancellationToken)
    {
        var identity = _deviceIdentityProvider.GetIdentity();
        var cached = await _store.LoadAsync(cancellationToken).ConfigureAwait(false);
        var now = DateTimeOffset.UtcNow;
        // The token is checked against the stored key and this device's id, so an activation from
        // another device fails.
        var validCached = cached is not null && _verifier.Verify(cached.Token, cached.LicenseKey, identity.DeviceId);
        // Renewal is due when the last validation is at least 24 hours old, or when the token no
        // longer verifies at a time 24 hours ahead.
        var shouldRenew = cached is not null
                          && (now - cached.ValidatedAt >= TimeSpan.FromHours(24)
                              || !_verifier.Verify(cached.Token, cached.LicenseKey, identity.DeviceId, now.AddHours(24)));
        // A valid cache is returned without a server call unless renewal is due and the last
        // attempt was at least 15 minutes ago; with renewal due and an attempt 5 minutes ago, the
        // cached activation is returned.
        if (validCached && (!shouldRenew || now - _lastRenewalAttempt < TimeSpan.FromMinutes(15)))
        {
            return new LicenseCheckResult(true, cached!.Plan + " license", cached);
        }

        // A key from the secret provider takes precedence over the stored one.
        var licenseKey = _secrets.GetLicenseKey() ?? cached?.LicenseKey;
        if (string.IsNullOrWhiteSpace(licenseKey))
        {
            return new LicenseCheckResult(false, "License key required", null);
        }

        try
        {
            // Set before the call, so a failed attempt also holds off the next renewal for 15
            // minutes.
            _lastRenewalAttempt = now;
            var response = await _client.ValidateAsync(CreateRequest(licenseKey, identity), cancellationToken).ConfigureAwait(false);
            if (!response.Active)
            {
                // An explicit inactive answer clears the stored activation, so no offline fallback
                // remains afterward.
                await _store.ClearAsync(cancellationToken).ConfigureAwait(false);
                return new LicenseCheckResult(false, response.Message ?? response.Reason ?? "License is not active.", null);
            }

            var activation = response.ToActivation(licenseKey);
            // A token that fails verification is neither saved nor returned, and the existing
            // store is left as it was.
            if (!_verifier.Verify(activation.Token, activation.LicenseKey, identity.DeviceId))
            {
                return new LicenseCheckResult(false, "License signature is invalid", null);
            }

            await _store.SaveAsync(activation, cancellationToken).ConfigureAwait(false);
            return new LicenseCheckResult(true, activation.Plan + " license", activation);
        }
        catch (Exception exception) when (
            exception is LicenseException
            or HttpRequestException
            or TaskCanceledException)
        {
            // Caller cancellation is rethrown; otherwise a verified cached activation yields an
            // offline success, and without one the error message becomes the result message.
            cancellationToken.ThrowIfCancellationRequested();
            if (validCached && _verifier.Verify(cached!.Token, cached.LicenseKey, identity.DeviceId))
            {
                return new LicenseCheckResult(true, cached.Plan + " license (offline)", cached);
            }

            return new LicenseCheckResult(false, exception.Message, null);
        }
    }

    public async Task<LicenseCheckResult> ActivateAsync(string licenseKey, CancellationToken cancellationToken = default)
    {
        await _checkGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            return await ActivateCoreAsync(licenseKey, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _checkGate.Release();
        }
    }

    private async Task<LicenseCheckResult> ActivateCoreAsync(string licenseKey, CancellationToken cancellationToken)
    {
        var identity = _deviceIdentityProvider.GetIdentity();
        // The trimmed key is used for both the request and the saved activation, so the verifier
        // checks the same value that was sent. Client exceptions are not caught here and reach the
        // caller.
        var response = await _client.ActivateAsync(CreateRequest(licenseKey.Trim(), identity), cancellationToken).ConfigureAwait(false);
        var activation = response.ToActivation(licenseKey.Trim());
        if (!_verifier.Verify(activation.Token, activation.LicenseKey, identity.DeviceId))
        {
            return new LicenseCheckResult(false, "License signature is invalid", null);
        }

        await _store.SaveAsync(activation, cancellationToken).ConfigureAwait(false);
        return new LicenseCheckResult(true, activation.Plan + " license", activation);
    }

    public async Task DeactivateAsync(CancellationToken cancellationToken = default)
    {
        await _checkGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var cached = await _store.LoadAsync(cancellationToken).ConfigureAwait(false);
            // The stored key comes before the secret provider here, the reverse of the order in
            // CheckCoreAsync.
            var licenseKey = cached?.LicenseKey ?? _secrets.GetLicenseKey();
            if (!string.IsNullOrWhiteSpace(licenseKey))
            {
                var response = await _client.DeactivateAsync(CreateRequest(licenseKey, _deviceIdentityProvider.GetIdentity()), cancellationToken).ConfigureAwait(false);
                // Only an inactive response whose reason is "deactivated" or "key_not_found"
                // counts as confirmed; any other response throws and leaves the store intact.
                if (response.Active || response.Reason is not "deactivated" and not "key_not_found")
                {
                    throw new LicenseException(response.Message ?? "The server did not confirm deactivation.");
                }
            }

            // CancellationToken.None keeps clearing from being abandoned after the server has
            // confirmed; this line is also reached when no key exists at all.
            await _store.ClearAsync(CancellationToken.None).ConfigureAwait(false);
        }
        finally
        {
            _checkGate.Release();
        }
    }

    /// <summary>
    /// Builds the payload shared by all three server calls, using the app version given to the
    /// constructor.
    /// </summary>
    private LicenseRequest CreateRequest(string licenseKey, DeviceIdentity identity)
    {
        return new LicenseRequest(
            licenseKey,
            identity.DeviceId,
            AppVersion,
            identity.DeviceName,
            identity.Source);
    }
}
