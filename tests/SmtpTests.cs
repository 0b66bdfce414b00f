using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using MailKit.Security;
using MimeKit;
using MimeKit.Cryptography;
using Org.BouncyCastle.Crypto;
using Xunit;

namespace QuaraNo.Common.Mail.Tests;

public class SmtpTests : IClassFixture<SmtpTestServer>
{
    private readonly SmtpTestServer server;

    public SmtpTests(SmtpTestServer server)
    {
        this.server = server;
    }

    private static SmtpSettings Settings(int port = 25)
    {
        var settings = SmtpSettings.Create();
        settings.AddressFrom = "Sender <sender@example.test>";
        settings.Hostname = "localhost";
        settings.Port = port;
        return settings;
    }

    [Fact]
    public void SendsASimpleMessage()
    {
        var settings = Settings();

        var id = new MailkitSmtpService(settings).SendMessage(settings, "anna@example.test", "Hello", "<p>Hi</p>", "Hi");

        var message = server.Received[id].Message;
        Assert.Equal("sender@example.test", message.From.Mailboxes.Single().Address);
        Assert.Equal("anna@example.test", message.To.Mailboxes.Single().Address);
        Assert.Equal("Hello", message.Subject);
        Assert.Equal("<p>Hi</p>", message.HtmlBody);
        Assert.Equal("Hi", message.TextBody);
    }

    [Fact]
    public void SendsAComposedMessage()
    {
        var settings = Settings();
        settings.AddressReplyTo = "reply@example.test";
        var file = Path.GetTempFileName();
        File.WriteAllText(file, "attached");

        var id = new MailkitSmtpService(settings).SendMessage(settings, new SmtpMessageModel
        {
            To = new List<string> { "anna@example.test" },
            CC = new List<string> { "carl@example.test" },
            BCC = new List<string> { "hidden@example.test" },
            Subject = "Composed",
            BodyHtml = "<p>Hi <b>there</b></p>",
            Files = new List<SmtpFileModel> { new SmtpFileModel { File = new FileInfo(file), Filename = "notes.bin" } },
            References = new List<string> { "<first@example.test>" },
            InReplyTo = "<first@example.test>",
            Unsubscribe = "mailto:leave@example.test",
            UseFromAsDispositionNotificationTo = true,
        });

        var (message, recipients) = server.Received[id];
        Assert.Equal("carl@example.test", message.Cc.Mailboxes.Single().Address);
        Assert.Empty(message.Bcc);
        Assert.Contains("hidden@example.test", recipients);
        Assert.Equal("reply@example.test", message.ReplyTo.Mailboxes.Single().Address);
        var attachment = (MimePart)message.Attachments.Single();
        Assert.Equal("notes.bin", attachment.FileName);
        Assert.Equal("application/octet-stream", attachment.ContentType.MimeType);
        using (var content = new MemoryStream())
        {
            attachment.Content.DecodeTo(content);
            Assert.Equal("attached", System.Text.Encoding.UTF8.GetString(content.ToArray()));
        }
        Assert.Equal("first@example.test", message.References.Single());
        Assert.Equal("first@example.test", message.InReplyTo);
        Assert.Equal("<mailto:leave@example.test>", message.Headers[HeaderId.ListUnsubscribe]);
        Assert.Contains("sender@example.test", message.Headers[HeaderId.DispositionNotificationTo]);
        Assert.Equal("Hi there", message.TextBody);
    }

    [Fact]
    public void SendsAPreparedMessageOverSslWithLogin()
    {
        var settings = Settings(SmtpTestServer.SslPort);
        settings.UseSSL = true;
        settings.Username = "user";
        settings.Password = "secret";
        var message = new MimeMessage();
        message.From.Add(MailboxAddress.Parse(settings.AddressFrom));
        message.To.Add(MailboxAddress.Parse("anna@example.test"));
        message.Body = new TextPart("plain") { Text = "Over SSL" };

        using var disposer = new ObjectDisposer();
        var id = new MailkitSmtpService(settings).SendMessage(settings, disposer, message);

        Assert.Equal("Over SSL", server.Received[id].Message.TextBody);
        Assert.Equal(("user", "secret"), server.Login);

        // Without UseSSL the login goes over STARTTLS: the server offers no AUTH on a plain connection.
        settings.Port = 25;
        settings.UseSSL = false;
        settings.Username = "starttls";
        new MailkitSmtpService(settings).SendMessage(settings, disposer, message);
        Assert.Equal(("starttls", "secret"), server.Login);
    }

    [Fact]
    public void RefusesAnUntrustedOrMisnamedCertificateAndAMissingSender()
    {
        var settings = Settings(SmtpTestServer.OtherNamePort);
        settings.UseSSL = true;
        var service = new MailkitSmtpService(settings);

        Assert.Throws<SslHandshakeException>(() => service.SendMessage(settings, "anna@example.test", "Hello", "<p>Hi</p>", null));
        settings.Port = SmtpTestServer.UntrustedPort;
        Assert.Throws<SslHandshakeException>(() => service.SendMessage(settings, "anna@example.test", "Hello", "<p>Hi</p>", null));

        settings.AddressFrom = null;
        var missing = Assert.Throws<Exception>(() => service.SendMessage(settings, "anna@example.test", "Hello", "<p>Hi</p>", null));
        Assert.Contains("missing from address", missing.Message);
    }

    [Fact]
    public void SignsWithDkimSoThatTheReceivedMessageVerifies()
    {
        using var key = RSA.Create(2048);
        var settings = Settings();
        settings.DkimDomain = "example.test";
        settings.DkimSelector = "mail";
        settings.DkimPrivateKey = key.ExportRSAPrivateKeyPem();

        var id = new MailkitSmtpService(settings).SendMessage(settings, "anna@example.test", "Grüße", "<p>Schöne Grüße</p>", null);

        var message = server.Received[id].Message;
        var verifier = new DkimVerifier(new PublicKeyLocator(Convert.ToBase64String(key.ExportSubjectPublicKeyInfo())));
        Assert.True(verifier.Verify(message, message.Headers[message.Headers.IndexOf(HeaderId.DkimSignature)]));
    }

    [Fact]
    public void ChecksThatAServerAnswers()
    {
        var service = new MailkitSmtpService(Settings());

        Assert.True(service.ValidateSmtpServerAvailable("localhost"));
        Assert.False(service.ValidateSmtpServerAvailable(""));
    }

    private class PublicKeyLocator : DkimPublicKeyLocatorBase
    {
        private readonly string publicKey;

        public PublicKeyLocator(string publicKey) => this.publicKey = publicKey;

        public override AsymmetricKeyParameter LocatePublicKey(string methods, string domain, string selector, CancellationToken cancellationToken = default)
            => GetPublicKey($"v=DKIM1; k=rsa; p={publicKey}");

        public override Task<AsymmetricKeyParameter> LocatePublicKeyAsync(string methods, string domain, string selector, CancellationToken cancellationToken = default)
            => Task.FromResult(LocatePublicKey(methods, domain, selector, cancellationToken));
    }
}
