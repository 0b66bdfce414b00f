using MimeKit;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace QuaraNo.Common.Mail
{
    public static partial class MimeMessageExtensions
    {

        public static void SignMessage(this MimeMessage message, ISmtpSettings smtpSettings, ObjectDisposer disposer)
        {
            if (!string.IsNullOrEmpty(smtpSettings.DkimPrivateKey) && !string.IsNullOrEmpty(smtpSettings.DkimSelector))
                SignMessage(message, disposer, smtpSettings.DkimDomain, smtpSettings.DkimPrivateKey, smtpSettings.DkimSelector);
        }

        public static void SignMessage(this MimeMessage message, ObjectDisposer disposer, string dkimDomain, string dkimPrivateKey, string dkimSelector)
        {
            var privateKeyStream = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(dkimPrivateKey));
            disposer.Add(privateKeyStream);
            SignMessage(message, disposer, dkimDomain, (Stream)privateKeyStream, dkimSelector);
        }

    }
}
