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
/// An in-process SMTP server on loopback: port 25 plain, SslPort with a certificate for localhost,
/// OtherNamePort with a certificate for another name. It keeps each message it receives by Message-ID.
/// </summary>
public sealed class SmtpTestServer : IDisposable
{
    public const int SslPort = 10465, OtherNamePort = 10466;

    public readonly ConcurrentDictionary<string, (MimeMessage Message, string[] Recipients)> Received = new();
    public (string User, string Password) Login;

    private readonly CancellationTokenSource stop = new();
    private readonly SmtpServer.SmtpServer smtp;

    public SmtpTestServer()
    {
        var options = new SmtpServerOptionsBuilder().ServerName("localhost")
            .Endpoint(e => e.Endpoint(new IPEndPoint(IPAddress.Loopback, 25)))
            .Endpoint(e => e.Endpoint(new IPEndPoint(IPAddress.Loopback, SslPort)).IsSecure(true).Certificate(Certificate("localhost")))
            .Endpoint(e => e.Endpoint(new IPEndPoint(IPAddress.Loopback, OtherNamePort)).IsSecure(true).Certificate(Certificate("other.example.test")))
            .Build();
        var services = new SmtpServer.ComponentModel.ServiceProvider();
        // The server disposes a disposable store after each session, so the store is a class of its own.
        services.Add(new Store(Received));
        services.Add(new DelegatingUserAuthenticator((user, password) => { Login = (user, password); return true; }));
        smtp = new SmtpServer.SmtpServer(options, services);
        _ = smtp.StartAsync(stop.Token);
        foreach (var port in new[] { 25, SslPort, OtherNamePort })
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

    public void Dispose() => stop.Cancel();
}
