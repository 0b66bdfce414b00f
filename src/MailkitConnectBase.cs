using System;
using System.Security.Cryptography.X509Certificates;
using System.Linq;

namespace QuaraNo.Common.Mail
{
    /// <summary>
    /// Base for the MailKit clients here, so that every connection accepts or rejects server
    /// certificates by the same chain rules.
    /// </summary>
    public abstract class MailkitConnectBase
    {
        /// <summary>
        /// We can't check the revocation list
        /// because mostly we need to make connection at work where no internet connection is available.
        /// </summary>
        public virtual bool ValidateCertificate(
            object sender, X509Certificate certificate, X509Chain chain, System.Net.Security.SslPolicyErrors sslPolicyErrors)
        {
            // The server has to present a certificate issued for the host we connect to.
            if ((sslPolicyErrors & (System.Net.Security.SslPolicyErrors.RemoteCertificateNotAvailable
                                    | System.Net.Security.SslPolicyErrors.RemoteCertificateNameMismatch)) != 0
                || certificate == null)
            {
                return false;
            }
            // A missing chain or chain status is not a failure; the certificate is then accepted
            // on the name and presence checks alone.
            if (chain != null && chain.ChainStatus != null)
            {
                foreach (X509ChainStatus status in chain.ChainStatus)
                {
                    // We can't check what is "Unknown " on this system
                    if (status.StatusInformation.Contains("Unknown unable to get certificate CRL")) continue;
                    // RevocationStatusUnknown is not supported so we ignore it.
                    if (status.Status != X509ChainStatusFlags.RevocationStatusUnknown)
                    {
                        if (status.Status != X509ChainStatusFlags.NoError)
                        {
                            return false;
                        }
                    }
                }
            }
            // Reached when the name matched and every chain entry was NoError or an unknown
            // revocation state.
            return true;
        }
    }
}
