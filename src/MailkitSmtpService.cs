/*
 * Builds MIME messages from a message model and sends them over SMTP with MailKit. The model-based
 * SendMessage fills the headers from settings and model, then, inside one ObjectDisposer, builds
 * the body with attachments, DKIM-signs it if keys are configured, and hands it to the lower
 * SendMessage, which stamps a Message-ID, connects, authenticates and sends. Every stream, client
 * and token source created on the way is registered with that disposer. They are released when its
 * using block ends, even if sending throws.
 */
using MimeKit;
using MimeKit.Text;
using MimeKit.Cryptography;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Security.Cryptography.X509Certificates;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Net.Pop3;
using MailKit.Net.Smtp;
using MailKit.Search;
using System.Threading;

namespace QuaraNo.Common.Mail
{
    public class MailkitSmtpService : MailkitConnectBase, ISmtpService
    {

        /// <summary>
        /// Read only by Authenticate, for the XOAUTH2 and NTLM switches; host, credentials and
        /// addresses come from the settings passed to each SendMessage call.
        /// </summary>
        public readonly ISmtpSettings SmtpSettings;

        public const string KeyXOAuth2 = "XOAUTH2";
        public const string KeyNTLM = "NTLM";

        public MailkitSmtpService(ISmtpSettings settings)
        {
            this.SmtpSettings = settings;
        }

        /// <summary>
        /// MailboxAddress.Parse accepts a bare address or the "Name &lt;address&gt;" form and
        /// throws on text it cannot parse.
        /// </summary>
        public static MailboxAddress SafeAddress(string address)
        {
            return MailboxAddress.Parse(address);
        }
        public static MailboxAddress SafeAddress(string name, string address)
        {
            return new MailboxAddress(name, address);
        }

        /// <summary>
        /// Plain text alone gives a text-only body. Otherwise the HTML part is set, and the text
        /// part is either the given plain text or, when only HTML exists, a conversion of it. With
        /// both empty, HtmlBody gets the empty value and no text part is added.
        /// </summary>
        public virtual MimeEntity MessageBody(SmtpMessageModel msg, ObjectDisposer disposer)
        {
            var builder = new BodyBuilder();
            if (! string.IsNullOrEmpty(msg.BodyPlain) && string.IsNullOrEmpty(msg.BodyHtml))
            {
                builder.TextBody = msg.BodyPlain;
            }
            else
            {
                builder.HtmlBody = msg.BodyHtml;
                if (! string.IsNullOrEmpty(msg.BodyPlain))
                {
                    builder.TextBody = msg.BodyPlain;
                }
                else if (!string.IsNullOrEmpty(msg.BodyHtml))
                {
                    var htmlConvert = new Html.HtmlToText();
                    builder.TextBody = htmlConvert.Convert(msg.BodyHtml);
                }
            }
            AddFiles(builder, disposer, msg.Files);
            return builder.ToMessageBody();
        }

        /// <summary>
        /// Each file is opened for reading and its stream is registered with the disposer, because
        /// MimeContent reads it only later, when the message is signed and sent. The content type
        /// falls back to application/octet-stream without a Filetype, and the name falls back to
        /// the file's own name without a Filename.
        /// </summary>
        public virtual void AddFiles(BodyBuilder builder, ObjectDisposer disposer, List<SmtpFileModel> files)
        {
            if (files.IsEmpty())
                return;
            foreach (var file in files)
            {
                builder.Attachments.Add(new MimePart(file.Filetype != null ? file.Filetype.Mimetype : Common.Mimetypes.Application.OctetStream.Mimetype)
                {
                    Content = new MimeContent(disposer.Add(System.IO.File.OpenRead(file.File.FullName))),
                    ContentDisposition = new ContentDisposition(ContentDisposition.Attachment),
                    ContentTransferEncoding = ContentEncoding.Base64,
                    FileName = file.Filename ?? file.File.Name,
                });
            }
        }

        public virtual void SignMessage(ISmtpSettings smtpSettings, ObjectDisposer disposer, MimeMessage message)
        {
            message.SignMessage(smtpSettings, disposer);
        }


        /// <summary>
        /// Overridable hook that signs with explicit DKIM values; the model-based send uses the
        /// settings overload instead.
        /// </summary>
        public virtual void SignMessage(MimeMessage message, ObjectDisposer disposer, string dkimDomain, string dkimPrivateKey, string dkimSelector)
        {
            message.SignMessage(disposer, dkimDomain, dkimPrivateKey,dkimSelector);
        }

        /// <summary>
        /// Creates a Messag ID for smtp messages
        /// </summary>
        /// <param name="smtpSettings"></param>
        /// <returns></returns>
        public virtual  string CreateMessageId(ISmtpSettings smtpSettings)
        {

            // Hex tick count plus the managed thread id as four hex digits, at the configured
            // host; thread 10 contributes "000A".
            return $"<{DateTime.Now.Ticks:X}_{Thread.CurrentThread.ManagedThreadId:X4}@{smtpSettings.Hostname}>";
            
        }

        /// <summary>
        /// Send a HTML Emailmessage to recipients
        /// </summary>
        /// <param name="smtpSettings">Smtp settings for the smtp server, username, password, port and so on</param>
        /// <param name="to">Receipient</param>
        /// <param name="subject">Subject</param>
        /// <param name="bodyHtml">HTML Content of the Email</param>
        /// <param name="bodyText">Plain text content of the email</param>
        public virtual string SendMessage(ISmtpSettings smtpSettings, string to, string subject, string bodyHtml, string bodyText)
        {

            // Wraps the single recipient into a model with no CC, BCC or files and runs the full
            // model-based send.
            return SendMessage(smtpSettings, new SmtpMessageModel()
            {
                To = new List<string>() { to },
                Subject = subject,
                BodyPlain = bodyText,
                BodyHtml = bodyHtml,
            });
        }
        /// <summary>
        /// Send a HTML Emailmessage to recipients
        /// </summary>
        /// <param name="smtpSettings">Smtp settings for the smtp server, username, password, port and so on</param>
        public virtual string SendMessage(ISmtpSettings smtpSettings, SmtpMessageModel msg)
        {
            // Checked first because the from address feeds both From and possibly
            // Disposition-Notification-To.
            if (string.IsNullOrEmpty(smtpSettings.AddressFrom))
                throw new Exception("Can't send message due to missing from address");
            var message = new MimeMessage();
            message.From.Add(SafeAddress(smtpSettings.AddressFrom));
            if (!string.IsNullOrEmpty(smtpSettings.AddressReplyTo))
                message.ReplyTo.Add(SafeAddress(smtpSettings.AddressReplyTo));
            // Each recipient passes through SafeAddress, so one unparsable entry aborts the send
            // before any connection is made.
            if (!msg.To.IsEmpty())
            {
                foreach(var to in msg.To)
                    message.To.Add(SafeAddress(to));
            }
            if (!msg.CC.IsEmpty())
            {
                foreach (var cc in msg.CC)
                    message.Cc.Add(SafeAddress(cc));
            }
            if (!msg.BCC.IsEmpty())
            {
                foreach (var bcc in msg.BCC)
                    message.Bcc.Add(SafeAddress(bcc));
            }
            // UseFromAsDispositionNotificationTo wins over an explicit DispositionNotificationTo;
            // with neither, no read-receipt header is written.
            if (msg.UseFromAsDispositionNotificationTo)
            {
                message.Headers[HeaderId.DispositionNotificationTo] = SafeAddress(smtpSettings.AddressFrom).ToString();
            }
            else if (!string.IsNullOrEmpty(msg.DispositionNotificationTo))
                message.Headers[HeaderId.DispositionNotificationTo] = SafeAddress(msg.DispositionNotificationTo).ToString();
            if (!string.IsNullOrEmpty(msg.InReplyTo))
                message.InReplyTo = msg.InReplyTo;
            message.Subject = msg.Subject;

            // The value is passed without angle brackets; they are added here as List-Unsubscribe
            // expects.
            if (!string.IsNullOrEmpty(msg.Unsubscribe))
                message.Headers.Add(HeaderId.ListUnsubscribe, "<" + msg.Unsubscribe + ">");
            if (!msg.References.IsEmpty())
            {
                foreach (var reference in msg.References)
                    message.References.Add(reference);
            }
        
            // The body must be set before signing because the DKIM body hash covers it, and
            // attachment and key streams stay open through signing and sending.
            using (var disposer = new ObjectDisposer())
            {
                message.Body = MessageBody(msg, disposer);
                SignMessage(smtpSettings, disposer, message);
                return SendMessage(smtpSettings, disposer, message);
            }
        }

        /// <summary>
        /// Sets a fresh Message-ID, which is the return value, then connects, authenticates, sends
        /// and disconnects with QUIT. The client and token source go into the caller's disposer
        /// instead of being disposed here.
        /// </summary>
        public virtual string SendMessage(ISmtpSettings smtpSettings, ObjectDisposer disposer, MimeMessage message)
        {
            message.MessageId = CreateMessageId(smtpSettings);
            var client = disposer.Add(CreateSmtpClient());
            var cancel = disposer.Add(new CancellationTokenSource());
            client.ServerCertificateValidationCallback = ValidateCertificate;
            // UseSSL means TLS from connect; otherwise STARTTLS is used only if the server
            // advertises it, else the session stays unencrypted.
            client.Connect(smtpSettings.Hostname, smtpSettings.Port, smtpSettings.UseSSL ? MailKit.Security.SecureSocketOptions.SslOnConnect : MailKit.Security.SecureSocketOptions.StartTlsWhenAvailable, cancel.Token);
            Authenticate(client, cancel, smtpSettings.Username, smtpSettings.Password);
            client.Send(message, cancel.Token);
            client.Disconnect(true, cancel.Token);
            return message.MessageId;
        }
        protected virtual SmtpClient CreateSmtpClient()
        {
            return new SmtpClient();
        }
        /// <summary>
        /// A null SmtpSettings field counts as neither mechanism being allowed.
        /// </summary>
        protected virtual void Authenticate(SmtpClient client, CancellationTokenSource cancel, string username, string password)
        {
            // Removing XOAUTH2 from the advertised set keeps the username/password Authenticate
            // overload from choosing it.
            if (SmtpSettings?.AllowXOAuth2 != true
                && client.AuthenticationMechanisms.Contains(KeyXOAuth2))
            {
                client.AuthenticationMechanisms.Remove(KeyXOAuth2);
            }
            // No login is attempted when both username and password are empty.
            if (!string.IsNullOrEmpty(username) || !string.IsNullOrEmpty(password))
            {
                // NTLM is used only when allowed and advertised; otherwise MailKit chooses from
                // the remaining mechanisms.
                if (SmtpSettings?.AllowNtlm == true && client.AuthenticationMechanisms.Contains(KeyNTLM))
                {
                    SetNtlmAuthentication(client, cancel, username, password);
                    return;
                }
                SetDefaultAuthentication(client, cancel, username, password);
            }
        }
        protected virtual void SetNtlmAuthentication(SmtpClient client, CancellationTokenSource cancel, string username, string password)
        {
            var ntlm = new MailKit.Security.SaslMechanismNtlm(username, password);
            client.Authenticate(ntlm, cancel.Token);
        }

        protected virtual void SetDefaultAuthentication(SmtpClient client, CancellationTokenSource cancel, string username, string password)
        {
            client.Authenticate(username, password, cancel.Token);
        }
        /// <summary>
        /// Reports whether an SMTP server answers on port 25 of the given host; any exception,
        /// including a refused connection, yields false. The exchange is logged to standard error
        /// and revocation checking is off.
        /// </summary>
        public virtual bool ValidateSmtpServerAvailable(string hostName)
        {
            int port = 25;
            var isOk = false;

            try
            {
                using (var client = new SmtpClient(new MailKit.ProtocolLogger(Console.OpenStandardError(), false)))
                {
                    client.CheckCertificateRevocation = false;
                    client.ServerCertificateValidationCallback = ValidateCertificate;
                    client.Connect(hostName, port, MailKit.Security.SecureSocketOptions.Auto);
                    var test = client.Capabilities;
                }
                isOk = true;
            }
            catch (System.Net.Sockets.SocketException)
            {
                //            SocketException=No connection could be made because the target machine actively refused it
                isOk = false;
            }
            catch (Exception)
            {
                isOk = false;
            }
            return isOk;
        }
    }
}
