using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using MimeKit;
using SmtpServer;
using SmtpServer.Authentication;
using SmtpServer.Protocol;
using SmtpServer.Storage;

namespace QuaraNo.Common.Mail.Tests;

/// <summary>
/// An in-process SMTP server on loopback: port 25 with STARTTLS and SslPort, both with a certificate for
/// localhost that the current user's root store trusts while the server runs; OtherNamePort with a
/// certificate for another name and UntrustedPort with an untrusted one for localhost. It keeps each
/// message it receives by Message-ID.
/// </summary>
public sealed class SmtpTestServer : IDisposable
{
    public const int SslPort = 10465, OtherNamePort = 10466, UntrustedPort = 10467;

    public readonly ConcurrentDictionary<string, (MimeMessage Message, string[] Recipients)> Received = new();
    public (string User, string Password) Login;

    private readonly CancellationTokenSource stop = new();
    private readonly SmtpServer.SmtpServer smtp;
    private readonly X509Certificate2 trusted;

    public SmtpTestServer()
    {
        var localhost = Certificate("localhost");
        trusted = X509CertificateLoader.LoadCertificate(localhost.RawData);
        using (var root = new X509Store(StoreName.Root, StoreLocation.CurrentUser, OpenFlags.ReadWrite))
            root.Add(trusted);
        var options = new SmtpServerOptionsBuilder().ServerName("localhost")
            .Endpoint(e => e.Endpoint(new IPEndPoint(IPAddress.Loopback, 25)).Certificate(localhost))
            .Endpoint(e => e.Endpoint(new IPEndPoint(IPAddress.Loopback, SslPort)).IsSecure(true).Certificate(localhost))
            .Endpoint(e => e.Endpoint(new IPEndPoint(IPAddress.Loopback, OtherNamePort)).IsSecure(true).Certificate(Certificate("other.example.test")))
            .Endpoint(e => e.Endpoint(new IPEndPoint(IPAddress.Loopback, UntrustedPort)).IsSecure(true).Certificate(Certificate("localhost")))
            .Build();
        var services = new SmtpServer.ComponentModel.ServiceProvider();
        // The server disposes a disposable store after each session, so the store is a class of its own.
        services.Add(new Store(Received));
        services.Add(new DelegatingUserAuthenticator((user, password) => { Login = (user, password); return true; }));
        smtp = new SmtpServer.SmtpServer(options, services);
        _ = smtp.StartAsync(stop.Token);
        foreach (var port in new[] { 25, SslPort, OtherNamePort, UntrustedPort })
            WaitForPort(port);
    }

    private class Store(ConcurrentDictionary<string, (MimeMessage, string[])> received) : MessageStore
    {
        public override Task<SmtpResponse> SaveAsync(ISessionContext context, IMessageTransaction transaction, ReadOnlySequence<byte> buffer, CancellationToken cancellationToken)
        {
            var message = MimeMessage.Load(new MemoryStream(buffer.ToArray()));
            received[message.MessageId] = (message, transaction.To.Select(m => $"{m.User}@{m.Host}").ToArray());
            return Task.FromResult(SmtpResponse.Ok);
        }
    }

    private static X509Certificate2 Certificate(string name)
    {
        using var key = RSA.Create(2048);
        var request = new CertificateRequest($"CN={name}", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var san = new SubjectAlternativeNameBuilder();
        san.AddDnsName(name);
        request.CertificateExtensions.Add(san.Build());
        // Without it, the chain does not find the certificate in the user's root store.
        request.CertificateExtensions.Add(X509AuthorityKeyIdentifierExtension.CreateFromSubjectKeyIdentifier(new X509SubjectKeyIdentifierExtension(request.PublicKey, false)));
        using var certificate = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1));
        return X509CertificateLoader.LoadPkcs12(certificate.Export(X509ContentType.Pfx), null);
    }

    /// <summary>
    /// Waits until a server listens on the loopback port.
    /// </summary>
    internal static void WaitForPort(int port)
    {
        for (var tries = 0; ; tries++)
        {
            try
            {
                using var client = new TcpClient();
                client.Connect(IPAddress.Loopback, port);
                return;
            }
            catch (SocketException) when (tries < 50)
            {
                Thread.Sleep(100);
            }
        }
    }

    public void Dispose()
    {
        stop.Cancel();
        using var root = new X509Store(StoreName.Root, StoreLocation.CurrentUser, OpenFlags.ReadWrite);
        root.Remove(trusted);
    }
}
