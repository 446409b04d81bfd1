// Stand-in for the providers' servers: the host. Starts the stand-in's own Kestrel server on a
// loopback port with every route, makes the certificate authority, writes the bundle that
// SSL_CERT_FILE points at (the authority plus the system's trusted certificates), and opens the
// TLS proxy in front of it.
using System.Collections.Concurrent;
using System.Security.Cryptography.X509Certificates;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.Logging;

namespace ProviderStandIn;

public sealed record LedgerEntry(DateTimeOffset At, string Provider, string Endpoint, double Cost);

/// <summary>What the stand-in remembers while it runs: jobs, stored files, balances and spending.</summary>
public sealed class StandInState(string dataDirectory, double falBalance, double kieCredits)
{
    private readonly object _sync = new();
    public string DataDirectory { get; } = dataDirectory;
    public string FilesDirectory { get; } = Directory.CreateDirectory(Path.Combine(dataDirectory, "files")).FullName;
    public double FalBalance { get { lock (_sync) return falBalance; } }
    public double KieCredits { get { lock (_sync) return kieCredits; } }
    public List<LedgerEntry> Ledger { get; } = [];
    public ConcurrentDictionary<string, object> Jobs { get; } = new(StringComparer.Ordinal);

    /// <summary>Lowers the provider's balance by a finished job's price and writes it down.</summary>
    public void Charge(string provider, string endpoint, double cost)
    {
        lock (_sync)
        {
            if (provider == "kie") kieCredits -= cost; else falBalance -= cost;
            Ledger.Add(new LedgerEntry(DateTimeOffset.UtcNow, provider, endpoint, cost));
        }
    }

    public LedgerEntry[] Spending(string provider)
    {
        lock (_sync) return Ledger.Where(entry => entry.Provider == provider).ToArray();
    }

    /// <summary>The stored file behind one of the stand-in's file URLs, if it has it.</summary>
    public string? LocalFile(string url)
    {
        var parts = Uri.TryCreate(url, UriKind.Absolute, out var uri) ? uri.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries) : [];
        if (parts is not ["files", var id, var name]) return null;
        var path = Path.Combine(FilesDirectory, Path.GetFileName(id), Path.GetFileName(Uri.UnescapeDataString(name)));
        return File.Exists(path) ? path : null;
    }

    /// <summary>A new stored file: its local path and its public URL on the given host.</summary>
    public (string Path, string Url) NewFile(string host, string name)
    {
        var id = Guid.NewGuid().ToString("N");
        var directory = Directory.CreateDirectory(Path.Combine(FilesDirectory, id)).FullName;
        return (Path.Combine(directory, name), $"https://{host}/files/{id}/{Uri.EscapeDataString(name)}");
    }
}

public sealed class StandInHost : IAsyncDisposable
{
    private readonly WebApplication _app;
    private readonly TlsProxy _proxy;

    private StandInHost(WebApplication app, TlsProxy proxy, string bundle, X509Certificate2 authority, StandInState state)
    {
        _app = app; _proxy = proxy; CertificateBundlePath = bundle; Authority = authority; State = state;
    }

    public int ProxyPort => _proxy.Port;
    public string CertificateBundlePath { get; }
    public X509Certificate2 Authority { get; }
    public StandInState State { get; }

    public static async Task<StandInHost> StartAsync(int proxyPort, string dataDirectory, double falBalance = 50, double kieCredits = 10_000)
    {
        Directory.CreateDirectory(dataDirectory);
        var state = new StandInState(dataDirectory, falBalance, kieCredits);
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        var app = builder.Build();
        FalRoutes.Map(app, state);
        KieRoutes.Map(app, state);
        LicenseRoutes.Map(app);
        UpdateRoutes.Map(app, state);
        await app.StartAsync();
        var backendPort = new Uri(app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First()).Port;

        var authority = TlsProxy.CreateAuthority();
        var bundle = Path.Combine(dataDirectory, "standin-ca-bundle.pem");
        var system = new[] { "/etc/ssl/certs/ca-certificates.crt", "/etc/pki/tls/certs/ca-bundle.crt" }.FirstOrDefault(File.Exists);
        await File.WriteAllTextAsync(bundle, authority.ExportCertificatePem() + "\n" + (system is null ? "" : await File.ReadAllTextAsync(system)));
        return new StandInHost(app, new TlsProxy(proxyPort, backendPort, authority), bundle, authority, state);
    }

    public async ValueTask DisposeAsync()
    {
        await _proxy.DisposeAsync();
        await _app.StopAsync();
        await _app.DisposeAsync();
    }
}
