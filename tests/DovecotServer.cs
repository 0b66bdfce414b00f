using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Security;
using MimeKit;
using QuaraNo.Common.Mail.Imap;

// The tests run Dovecot, which is there on Linux only.
[assembly: System.Runtime.Versioning.SupportedOSPlatform("linux")]

namespace QuaraNo.Common.Mail.Tests;

/// <summary>
/// Dovecot as a child process on loopback port 10143, with dovecot.conf, its state and maildirs in a
/// temporary folder. Each test uses a user of its own, so each has an inbox of its own.
/// </summary>
public sealed class DovecotServer : IDisposable
{
    public const int Port = 10143;
    private const string Password = "secret";

    private readonly string folder = Directory.CreateTempSubdirectory("dovecot").FullName;
    private readonly string config;
    private readonly Process dovecot;

    public DovecotServer()
    {
        config = Path.Combine(folder, "dovecot.conf");
        var mail = Directory.CreateDirectory(Path.Combine(folder, "mail")).FullName;
        // The mail user dovenull has to reach the folder and write below mail/.
        File.SetUnixFileMode(folder, (UnixFileMode)0b111_101_101);
        File.SetUnixFileMode(mail, (UnixFileMode)0b111_111_111);
        File.WriteAllText(config, File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "dovecot.conf")).Replace("DIR", folder));
        File.WriteAllLines(Path.Combine(folder, "users"), new[] { "watch", "kick", "expunge" }.Select(user => $"{user}:{{PLAIN}}{Password}"));
        dovecot = Process.Start("dovecot", $"-F -c {config}");
        SmtpTestServer.WaitForPort(Port);
    }

    public ImapIdleClientSettings Settings(string user) => new()
    {
        Host = "localhost", Port = Port, SslOptions = SecureSocketOptions.None, Username = user, Password = Password,
    };

    public ImapClient Connect(string user)
    {
        var client = new ImapClient();
        client.Connect("localhost", Port, SecureSocketOptions.None);
        client.Authenticate(user, Password);
        return client;
    }

    public void Append(string user, string subject)
    {
        using var client = Connect(user);
        client.Inbox.Append(new MimeMessage(new[] { MailboxAddress.Parse("sender@example.test") },
            new[] { MailboxAddress.Parse($"{user}@example.test") }, subject, new TextPart("plain") { Text = subject }), MessageFlags.None);
        client.Disconnect(true);
    }

    /// <summary>
    /// Drops the user's connections on the server side.
    /// </summary>
    public void Kick(string user)
    {
        using var doveadm = Process.Start("doveadm", $"-c {config} kick {user}");
        doveadm.WaitForExit();
    }

    public void Dispose()
    {
        dovecot.Kill(true);
        dovecot.WaitForExit();
        Directory.Delete(folder, true);
    }
}
