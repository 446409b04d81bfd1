using System.Net;
using System.Security.Cryptography.X509Certificates;
using ProviderStandIn;

namespace TalnoVel.Windows.Tests.Support;

/// <summary>
/// Starts the provider stand-in on a free loopback port; Http() gives a client that reaches it
/// through the proxy and trusts its certificate authority, as the program does with HTTPS_PROXY
/// and SSL_CERT_FILE.
/// </summary>
public sealed class StandInFixture : IAsyncLifetime
{
    public StandInHost Host { get; private set; } = null!;
    public string Directory { get; } = System.IO.Directory.CreateTempSubdirectory("talnovel-tests-").FullName;

    public async Task InitializeAsync() => Host = await StandInHost.StartAsync(0, Path.Combine(Directory, "stand-in"));

    public async Task DisposeAsync() => await Host.DisposeAsync();

    public HttpClient Http() => new(Handler());

    public HttpClientHandler Handler() => new()
    {
        Proxy = new WebProxy($"http://127.0.0.1:{Host.ProxyPort}"),
        UseProxy = true,
        ServerCertificateCustomValidationCallback = (_, certificate, _, _) =>
        {
            using var chain = new X509Chain();
            chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
            chain.ChainPolicy.CustomTrustStore.Add(Host.Authority);
            chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
            return certificate is not null && chain.Build(certificate);
        },
    };
}

[CollectionDefinition("stand-in")]
public sealed class StandInCollection : ICollectionFixture<StandInFixture>;
