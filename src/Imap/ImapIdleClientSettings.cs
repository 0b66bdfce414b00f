/*
 * Connection settings read by ImapIdleClient. Port defaults to 993 and SslOptions to Auto; if
 * either is set to null, that client uses 143 and Auto.
 */
using MailKit.Security;

namespace QuaraNo.Common.Mail.Imap;

public class ImapIdleClientSettings
{
    public virtual string Host { get; set; }

    public virtual string Username { get; set; }

    public virtual string Password { get; set; }

    public virtual int? Port { get; set; } = 993;

    public virtual SecureSocketOptions? SslOptions { get; set; } = SecureSocketOptions.Auto;
}
