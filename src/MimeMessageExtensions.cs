/*
 * DKIM-signs a MimeMessage with MimeKit's DkimSigner, passing from the settings to a key string
 * and then to a key stream. The settings overload skips signing silently when no key or selector
 * is configured.
 */
using MimeKit;
using MimeKit.Cryptography;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace QuaraNo.Common.Mail
{
    public static partial class MimeMessageExtensions
    {

        public static void SignMessage(this MimeMessage message, ISmtpSettings smtpSettings, ObjectDisposer disposer)
        {
            // DkimDomain is not checked here; an empty domain reaches DkimSigner as is.
            if (!string.IsNullOrEmpty(smtpSettings.DkimPrivateKey) && !string.IsNullOrEmpty(smtpSettings.DkimSelector))
                SignMessage(message, disposer, smtpSettings.DkimDomain, smtpSettings.DkimPrivateKey, smtpSettings.DkimSelector);
        }

        public static void SignMessage(this MimeMessage message, ObjectDisposer disposer, string dkimDomain, string dkimPrivateKey, string dkimSelector)
        {
            // The key text must be PEM; its UTF-8 bytes become a stream that the disposer releases
            // with the rest of the send.
            var privateKeyStream = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(dkimPrivateKey));
            disposer.Add(privateKeyStream);
            SignMessage(message, disposer, dkimDomain, privateKeyStream, dkimSelector);
        }

        /// <summary>
        /// Signs with a PEM private key. Message-ID is not signed, since SendMessage sets it after signing.
        /// </summary>
        public static void SignMessage(this MimeMessage message, ObjectDisposer disposer, string dkimDomain, Stream dkimPrivateKey, string dkimSelector)
        {
            // SmtpClient re-encodes a body that is not ready for 7-bit transport, which would break the body hash.
            message.Prepare(EncodingConstraint.SevenBit);
            // Relaxed canonicalization lets the signature survive whitespace folding and
            // header-name case changes by relays.
            var signer = new DkimSigner(dkimPrivateKey, dkimDomain, dkimSelector)
            {
                HeaderCanonicalizationAlgorithm = DkimCanonicalizationAlgorithm.Relaxed,
                BodyCanonicalizationAlgorithm = DkimCanonicalizationAlgorithm.Relaxed,
            };
            signer.Sign(message, new[] { HeaderId.From, HeaderId.To, HeaderId.Cc, HeaderId.ReplyTo, HeaderId.Subject, HeaderId.Date, HeaderId.InReplyTo, HeaderId.References });
        }

    }
}
