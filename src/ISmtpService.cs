/*
 * Declares a contract for sending mail over SMTP. It has three SendMessage overloads, each taking
 * ISmtpSettings and returning a string, plus the settings shape: sender and reply-to addresses,
 * server, credentials, SSL flag, DKIM signing values and optional authentication-mechanism
 * toggles.
 */
using MimeKit;

namespace QuaraNo.Common.Mail;

public interface ISmtpService
{
    string SendMessage(ISmtpSettings smtpSettings, string to, string subject, string bodyHtml, string bodyText);

    string SendMessage(ISmtpSettings smtpSettings, SmtpMessageModel msg);

    string SendMessage(ISmtpSettings smtpSettings, ObjectDisposer disposer, MimeMessage message);
}

public interface ISmtpSettings
{
    string AddressFrom { get; }

    string AddressReplyTo { get; }

    string Hostname { get; }

    int Port { get; }

    string Username { get; }
    string Password { get; }

    bool UseSSL { get; }

    string DkimDomain { get; }
    string DkimSelector { get; }
    string DkimPrivateKey { get; }

    bool? AllowXOAuth2 { get; }
    bool? AllowNtlm { get; }
}
