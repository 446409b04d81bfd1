// Stand-in for the providers' servers (fal.ai, KIE.ai, the licence gateway, the update feed and the
// diagnostics upload): the front door. An HTTP proxy on 127.0.0.1 that accepts CONNECT, ends TLS
// with a certificate it makes for the asked host (signed by its own CA), and hands the plain HTTP
// to the stand-in's Kestrel server, which routes by Host.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace ProviderStandIn;

public sealed class TlsProxy : IAsyncDisposable
{
    private readonly TcpListener _listener;
    private readonly int _backendPort;
    private readonly X509Certificate2 _authority;
    private readonly ConcurrentDictionary<string, X509Certificate2> _hostCertificates = new(StringComparer.OrdinalIgnoreCase);
    private readonly CancellationTokenSource _stop = new();
    private readonly Task _accepting;

    public TlsProxy(int port, int backendPort, X509Certificate2 authority)
    {
        _backendPort = backendPort;
        _authority = authority;
        _listener = new TcpListener(IPAddress.Loopback, port);
        _listener.Start();
        _accepting = AcceptAsync();
    }

    public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

    /// <summary>A self-signed certificate authority, made fresh at every start.</summary>
    public static X509Certificate2 CreateAuthority()
    {
        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=TalnoVel provider stand-in CA", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign, true));
        request.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(request.PublicKey, false));
        return request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(2));
    }

    private X509Certificate2 CertificateFor(string host) => _hostCertificates.GetOrAdd(host, name =>
    {
        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=" + name, key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var names = new SubjectAlternativeNameBuilder();
        names.AddDnsName(name);
        request.CertificateExtensions.Add(names.Build());
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, false));
        request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment, true));
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.1")], false));
        var serial = RandomNumberGenerator.GetBytes(16);
        serial[0] &= 0x7F;
        using var signed = request.Create(_authority, DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1), serial);
        using var withKey = signed.CopyWithPrivateKey(key);
        // A round trip through PKCS#12 gives a certificate whose key SslStream can use everywhere.
        return X509CertificateLoader.LoadPkcs12(withKey.Export(X509ContentType.Pkcs12), null);
    });

    private async Task AcceptAsync()
    {
        while (!_stop.IsCancellationRequested)
        {
            TcpClient client;
            try { client = await _listener.AcceptTcpClientAsync(_stop.Token); }
            catch (Exception) when (_stop.IsCancellationRequested) { return; }
            catch (SocketException) { continue; }
            _ = Task.Run(() => ServeAsync(client));
        }
    }

    private async Task ServeAsync(TcpClient client)
    {
        using (client)
        {
            try
            {
                var stream = client.GetStream();
                var head = await ReadHeadAsync(stream);
                if (head is null) return;
                var firstLine = Encoding.ASCII.GetString(head).Split("\r\n")[0].Split(' ');
                using var backend = new TcpClient();
                await backend.ConnectAsync(IPAddress.Loopback, _backendPort);
                var backendStream = backend.GetStream();
                if (firstLine.Length >= 2 && firstLine[0].Equals("CONNECT", StringComparison.OrdinalIgnoreCase))
                {
                    var host = firstLine[1].Split(':')[0];
                    await stream.WriteAsync(Encoding.ASCII.GetBytes("HTTP/1.1 200 Connection Established\r\n\r\n"));
                    await using var tls = new SslStream(stream, false);
                    await tls.AuthenticateAsServerAsync(new SslServerAuthenticationOptions
                    {
                        ServerCertificate = CertificateFor(host),
                        ApplicationProtocols = [SslApplicationProtocol.Http11],
                    });
                    await PipeAsync(tls, backendStream);
                }
                else
                {
                    // A plain proxied request: the head already read goes first, then the rest.
                    await backendStream.WriteAsync(head);
                    await PipeAsync(stream, backendStream);
                }
            }
            catch (Exception exception) when (exception is IOException or SocketException or AuthenticationException or ObjectDisposedException or OperationCanceledException)
            {
                // A client that goes away ends only its own connection.
            }
        }
    }

    private static async Task PipeAsync(Stream client, Stream backend)
    {
        var up = client.CopyToAsync(backend);
        var down = backend.CopyToAsync(client);
        await Task.WhenAny(up, down);
    }

    private static async Task<byte[]?> ReadHeadAsync(NetworkStream stream)
    {
        var buffer = new List<byte>(1024);
        var one = new byte[1];
        while (buffer.Count < 64 * 1024)
        {
            if (await stream.ReadAsync(one) == 0) return null;
            buffer.Add(one[0]);
            var count = buffer.Count;
            if (count >= 4 && buffer[count - 4] == '\r' && buffer[count - 3] == '\n' && buffer[count - 2] == '\r' && buffer[count - 1] == '\n')
                return buffer.ToArray();
        }
        return null;
    }

    public async ValueTask DisposeAsync()
    {
        _stop.Cancel();
        _listener.Stop();
        try { await _accepting; } catch (OperationCanceledException) { }
    }
}
