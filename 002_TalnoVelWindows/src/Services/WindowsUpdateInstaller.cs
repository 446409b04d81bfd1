/*
 * Prepares and starts a PowerShell helper, running as the current non-administrator user, that
 * installs an already verified update once TalnoVel has exited. LaunchHelperAsync checks the
 * release's signed manifest and the prepared installer's size and SHA-256 again. It then writes
 * the helper script with the public key embedded, plus a JSON plan, and starts PowerShell with a
 * bootstrap that checks the script's hash before running it. The two processes coordinate through
 * marker files beside the plan: the helper writes ".ready" after its checks pass, and the caller
 * writes ".cancel" when anything fails before that.
 */
using System.Buffers.Binary;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.Json;

namespace TalnoVel.Windows.Services;

/// <summary>Applies only the exact signed and verified update with an elevated administrator confirmation.</summary>
public static class WindowsUpdateInstaller
{
    /// <summary>
    /// The script reads the plan through a read-share handle that stays open until its finally
    /// block. It rejects a plan whose hash differs, a user SID other than the plan's, an
    /// administrator role, a bad envelope signature, or a signed manifest that differs from the
    /// plan. After writing ".ready" it polls every 250 ms for up to 30 minutes, checking ".cancel"
    /// each round, until no TalnoVel.Windows process at the plan's executable path remains. It then
    /// rehashes the installer under a held handle and runs it elevated. Failures inside try are
    /// recorded as state "failed" in the result JSON.
    /// </summary>
    public const string HelperScript = """
param([Parameter(Mandatory=$true)][string]$PlanPath,[Parameter(Mandatory=$true)][string]$ExpectedPlanSha256)
$ErrorActionPreference = 'Stop'
$planStream = [IO.File]::Open($PlanPath,[IO.FileMode]::Open,[IO.FileAccess]::Read,[IO.FileShare]::Read)
$planBytes = New-Object byte[] $planStream.Length
$read = $planStream.Read($planBytes,0,$planBytes.Length)
if ($read -ne $planBytes.Length) { throw 'The update plan is incomplete.' }
$sha = [Security.Cryptography.SHA256]::Create()
$planHash = [BitConverter]::ToString($sha.ComputeHash($planBytes)).Replace('-','')
if ($planHash -ne $ExpectedPlanSha256) { throw 'The update plan changed before launch.' }
$plan = [Text.Encoding]::UTF8.GetString($planBytes) | ConvertFrom-Json
$result = @{ schemaVersion = 1; state = 'waiting'; appVersion = $plan.appVersion; build = $plan.build }
$relaunch = $false
try {
  $identity = [Security.Principal.WindowsIdentity]::GetCurrent()
  if ($identity.User.Value -ne $plan.userSid) { throw 'Update helper user does not match the original desktop user.' }
  if (([Security.Principal.WindowsPrincipal]::new($identity)).IsInRole([Security.Principal.WindowsBuiltInRole]::Administrator)) { throw 'The update helper must run as the original non-administrator user.' }
  $envelope = [Text.Encoding]::UTF8.GetString([Convert]::FromBase64String($plan.signedEnvelope)) | ConvertFrom-Json
  $payloadBytes = [Convert]::FromBase64String($envelope.payload)
  $signature = [Convert]::FromBase64String($envelope.signature)
  $publicKey = [Security.Cryptography.CngKey]::Import([Convert]::FromBase64String('__PUBLIC_KEY_BLOB__'),[Security.Cryptography.CngKeyBlobFormat]::EccPublicBlob)
  $verifier = [Security.Cryptography.ECDsaCng]::new($publicKey)
  if ($signature.Length -ne 64 -or !$verifier.VerifyHash($sha.ComputeHash($payloadBytes),$signature)) { throw 'The update signature could not be verified.' }
  $manifest = [Text.Encoding]::UTF8.GetString($payloadBytes) | ConvertFrom-Json
  if ($manifest.schemaVersion -ne 1 -or $manifest.platform -ne 'windows-x64' -or $manifest.appVersion -ne $plan.appVersion -or $manifest.build -ne $plan.build -or $manifest.sha256 -ne $plan.sha256 -or $manifest.sizeBytes -ne $plan.sizeBytes) { throw 'The update plan does not match the signed update manifest.' }
  if (Test-Path -LiteralPath ($PlanPath + '.cancel')) { throw 'The update was cancelled before installation.' }
  [IO.File]::WriteAllText(($PlanPath + '.ready'),'ready')
  $deadline = [DateTime]::UtcNow.AddMinutes(30)
  do {
    if (Test-Path -LiteralPath ($PlanPath + '.cancel')) { throw 'The update was cancelled before installation.' }
    $parent = Get-Process -Id $plan.parentProcessId -ErrorAction SilentlyContinue
    $running = @(Get-Process -Name 'TalnoVel.Windows' -ErrorAction SilentlyContinue | Where-Object { try { $_.Path -eq $plan.appExecutable } catch { $false } })
    if ($running.Count -eq 0) { break }
    if ([DateTime]::UtcNow -gt $deadline) { throw 'TalnoVel is still running. No processes were stopped and the update was cancelled.' }
    Start-Sleep -Milliseconds 250
  } while ($true)
  $relaunch = $true
  # Keep this handle open through setup: reads are allowed, modifications/replacement/deletion are blocked.
  $installerStream = [IO.File]::Open($plan.installerPath,[IO.FileMode]::Open,[IO.FileAccess]::Read,[IO.FileShare]::Read)
  $installerHash = [BitConverter]::ToString($sha.ComputeHash($installerStream)).Replace('-','')
  if ($installerStream.Length -ne $manifest.sizeBytes -or $installerHash -ne $manifest.sha256) { throw 'The prepared installer failed its integrity check.' }
  $directory = [IO.Path]::GetDirectoryName($plan.appExecutable)
  $log = Join-Path ([IO.Path]::GetDirectoryName($PlanPath)) 'inno-update.log'
  # Inno preserves its AppId and normal user data. No automatic process closure is permitted.
  $arguments = @('/VERYSILENT','/SUPPRESSMSGBOXES','/NORESTART','/RESTARTEXITCODE=3010','/NOCLOSEAPPLICATIONS','/NORESTARTAPPLICATIONS',('/DIR="' + $directory + '"'),('/LOG="' + $log + '"'))
  $installer = Start-Process -FilePath $plan.installerPath -ArgumentList $arguments -Verb RunAs -PassThru -Wait
  $result.exitCode = $installer.ExitCode
  if ($installer.ExitCode -ne 0) { throw ('Installation did not complete (exit code ' + $installer.ExitCode + ').') }
  $version = [Diagnostics.FileVersionInfo]::GetVersionInfo($plan.appExecutable)
  $expected = [Version]($plan.appVersion + '.' + $plan.build)
  $actual = [Version]::new($version.FileMajorPart,$version.FileMinorPart,$version.FileBuildPart,$version.FilePrivatePart)
  if ($actual -ne $expected) { throw 'The installed executable version does not match the verified update.' }
  $result.state = 'installed'
} catch {
  $result.state = 'failed'
  $result.error = $_.Exception.Message
} finally {
  if ($installerStream) { $installerStream.Dispose() }; $planStream.Dispose(); $sha.Dispose()
  if ($verifier) { $verifier.Dispose() }; if ($publicKey) { $publicKey.Dispose() }
  $result | ConvertTo-Json -Depth 5 | Set-Content -LiteralPath $plan.resultPath -Encoding UTF8
  # This Start-Process belongs to the original non-elevated helper, never to the elevated installer.
  if (Test-Path -LiteralPath $plan.appExecutable) {
    $sameInstallation = @(Get-Process -Name 'TalnoVel.Windows' -ErrorAction SilentlyContinue | Where-Object { try { $_.Path -eq $plan.appExecutable } catch { $false } })
    if ($sameInstallation.Count -eq 0) { Start-Process -FilePath $plan.appExecutable }
  }
}
""";

    /// <summary>
    /// Returns only once the helper has passed its checks and written the ready marker, while
    /// TalnoVel is still open. The helper then waits up to 30 minutes for this executable to exit
    /// before installing.
    /// </summary>
    public static async Task LaunchHelperAsync(
        WindowsRelease release,
        string installerPath,
        string updateDirectory,
        CancellationToken cancellationToken = default)
    {
        // Checked first because WindowsIdentity, WindowsPrincipal and the powershell.exe path
        // below are Windows-only.
        if (!OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException("Installation requires Windows.");

        // Disposed when the method ends; its SID is copied into the plan so the helper refuses to
        // run under any other account.
        using var currentUser = WindowsIdentity.GetCurrent();
        // The helper inherits this token and itself throws when it runs as administrator, so an
        // elevated caller is stopped here; only the installer step is elevated, through RunAs.
        if (new WindowsPrincipal(currentUser).IsInRole(WindowsBuiltInRole.Administrator))
            throw new InvalidOperationException("Run TalnoVel as a regular user before installing an update.");
        // Without the envelope there is nothing to check again here, nor to hand the helper for
        // its own signature check.
        if (release.SignedEnvelopeBase64 is null)
            throw new InvalidDataException("The signed update manifest is missing.");

        // The client lives only for this block; the only call made on the checker is
        // VerifyManifest.
        using (var verificationClient = new HttpClient())
        {
            var checker = new WindowsUpdateClient(
                verificationClient,
                UpdateFeedConfiguration.PublicKeyPem,
                UpdateFeedConfiguration.AllowedDownloadHosts);
            // A release whose fields differ, under its equality operator, from what the signed
            // payload yields is refused, so only signed values reach the plan.
            var verified = checker.VerifyManifest(Convert.FromBase64String(release.SignedEnvelopeBase64));
            if (verified != release)
                throw new InvalidDataException("The update plan does not match the signed update manifest.");
        }

        // Environment.ProcessPath is null when the running executable's path cannot be found.
        var appPath = Environment.ProcessPath
            ?? throw new InvalidOperationException("TalnoVel's executable could not be located.");
        // The helper finds running copies by the process name TalnoVel.Windows and relaunches this
        // exact path, so any other executable name is refused.
        if (!File.Exists(appPath) || !Path.GetFileName(appPath).Equals("TalnoVel.Windows.exe", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Install the TalnoVel Windows application before updating it.");

        // The stream is disposed before the plan is written, so the helper can open the installer
        // with its own read-share handle.
        await using (var final = File.OpenRead(installerPath))
        {
            // A wrong length is rejected before hashing. Convert.FromHexString throws on malformed
            // hex, and FixedTimeEquals returns false when the digests differ.
            if (final.Length != release.SizeBytes
                || !CryptographicOperations.FixedTimeEquals(
                    await SHA256.HashDataAsync(final, cancellationToken),
                    Convert.FromHexString(release.Sha256)))
                throw new InvalidDataException("The prepared update failed its integrity check.");
        }

        // Does nothing when the directory already exists.
        Directory.CreateDirectory(updateDirectory);
        // A fixed name, so each launch overwrites the previous helper script.
        var helperPath = Path.Combine(updateDirectory, "install-update.ps1");
        // The "N" format gives 32 hex digits without dashes, so each plan and its ".ready" and
        // ".cancel" markers have their own names.
        var planPath = Path.Combine(updateDirectory, $"install-{Guid.NewGuid():N}.json");
        // The property names serialize as written and are the names the helper reads, such as
        // $plan.installerPath. installerPath is made absolute because the helper's working
        // directory is updateDirectory.
        var plan = new
        {
            installerPath = Path.GetFullPath(installerPath),
            appExecutable = appPath,
            parentProcessId = Environment.ProcessId,
            userSid = currentUser.User?.Value,
            appVersion = release.AppVersion,
            build = release.Build,
            sha256 = release.Sha256,
            sizeBytes = release.SizeBytes,
            signedEnvelope = release.SignedEnvelopeBase64,
            resultPath = Path.Combine(updateDirectory, "last-install-result.json")
        };

        // The PEM key is re-exported as raw X and Y coordinates to build the blob the helper
        // imports with CngKeyBlobFormat EccPublicBlob.
        using var ecdsa = ECDsa.Create();
        ecdsa.ImportFromPem(UpdateFeedConfiguration.PublicKeyPem);
        var publicKey = ecdsa.ExportParameters(false);
        // Layout: four magic bytes, a four-byte little-endian length of 32, then X at offsets 8 to
        // 39 and Y at 40 to 71, for 72 bytes.
        var blob = new byte[72];
        "ECS1"u8.CopyTo(blob);
        BinaryPrimitives.WriteInt32LittleEndian(blob.AsSpan(4), 32);
        publicKey.Q.X!.CopyTo(blob, 8);
        publicKey.Q.Y!.CopyTo(blob, 40);
        // The placeholder appears once in the script and is replaced ordinally. The script must be
        // on disk before its hash is taken from the file below.
        await File.WriteAllTextAsync(helperPath, HelperScript.Replace("__PUBLIC_KEY_BLOB__", Convert.ToBase64String(blob), StringComparison.Ordinal), cancellationToken);

        // The plan is hashed from the same buffer that was written. The helper therefore sees a
        // match only while the file still holds exactly these bytes.
        var planBytes = JsonSerializer.SerializeToUtf8Bytes(plan);
        await File.WriteAllBytesAsync(planPath, planBytes, cancellationToken);
        var planHash = Convert.ToHexString(SHA256.HashData(planBytes));
        // Hashing the bytes read back, rather than the string, covers exactly what
        // WriteAllTextAsync encoded to disk.
        var scriptBytes = await File.ReadAllBytesAsync(helperPath, cancellationToken);
        var scriptHash = Convert.ToHexString(SHA256.HashData(scriptBytes));
        // The bootstrap opens the script with FileShare.Read and keeps it open until its finally
        // block, so the file cannot be rewritten between hashing and running. Every path and hash
        // is quoted through Ps, and doubled braces are literal braces in the interpolated string.
        var bootstrap = $"$ErrorActionPreference='Stop';$script=[IO.File]::Open({Ps(helperPath)},[IO.FileMode]::Open,[IO.FileAccess]::Read,[IO.FileShare]::Read);try{{$sha=[Security.Cryptography.SHA256]::Create();$actual=[BitConverter]::ToString($sha.ComputeHash($script)).Replace('-','');if($actual -ne {Ps(scriptHash)}){{throw 'The update helper changed before launch.'}};& {Ps(helperPath)} -PlanPath {Ps(planPath)} -ExpectedPlanSha256 {Ps(planHash)};}}finally{{$script.Dispose()}}";
        // A full path under the system directory, so powershell.exe is not looked up through PATH.
        var info = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "WindowsPowerShell", "v1.0", "powershell.exe"))
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            WorkingDirectory = updateDirectory
        };
        // -EncodedCommand expects Base64 of UTF-16LE text, hence Encoding.Unicode. ArgumentList
        // quotes each entry separately.
        foreach (var argument in new[] { "-NoProfile", "-NonInteractive", "-ExecutionPolicy", "Bypass", "-EncodedCommand", Convert.ToBase64String(Encoding.Unicode.GetBytes(bootstrap)) })
            info.ArgumentList.Add(argument);

        // Disposing this Process object at the end releases only the handle; the helper keeps
        // running after this method returns.
        using var helper = Process.Start(info)
            ?? throw new IOException("The update installer could not be started.");
        try
        {
            // Ten seconds cover PowerShell start-up and every check that runs before the ".ready"
            // marker, polled every 50 ms.
            var deadline = DateTimeOffset.UtcNow.AddSeconds(10);
            while (!File.Exists(planPath + ".ready"))
            {
                // A helper that has exited can no longer write ".ready", so waiting out the
                // deadline would gain nothing.
                if (helper.HasExited || DateTimeOffset.UtcNow >= deadline)
                    throw new IOException("The Windows update helper could not initialize. TalnoVel remains open.");
                // Cancellation makes Task.Delay throw OperationCanceledException, which reaches
                // the catch below like any other failure.
                await Task.Delay(50, cancellationToken);
            }
        }
        catch
        {
            // Written without the token so cancellation cannot skip it. The helper checks
            // ".cancel" before writing ".ready" and on every wait round, so a helper that starts
            // late still stops without installing.
            await File.WriteAllTextAsync(planPath + ".cancel", "cancel");
            // A bare throw rethrows the original exception with its stack trace.
            throw;
        }
    }

    /// <summary>
    /// Makes a single-quoted PowerShell literal by doubling embedded quotes; for example, a'b
    /// becomes 'a''b'.
    /// </summary>
    internal static string Ps(string value) => "'" + value.Replace("'", "''", StringComparison.Ordinal) + "'";
}
