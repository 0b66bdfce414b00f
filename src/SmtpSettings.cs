/*
 * Holds SMTP connection, sender, authentication and DKIM values, either read through
 * SettingsHelperBase from the "smtp" configuration section or filled in by hand on an instance
 * from Create.
 */
using Microsoft.Extensions.Configuration;
using QuaraNo.Common.Configuration;

namespace QuaraNo.Common.Mail
{
    /// <summary>
    /// Smtp Settingsklasse die über IConfiguration die Einstellungen erhält und auch über manuelle Konfiguration möglich wäre
    /// </summary>
    public class SmtpSettings : SettingsHelperBase, ISmtpSettings
    {
        /// <summary>
        /// Private so that an unconfigured instance is obtained only through Create.
        /// </summary>
        private SmtpSettings()
        {
        }

        public SmtpSettings(IConfiguration configuration) : base("smtp", configuration)
        {
        }

        public virtual string AddressFrom { get; set; }
        public virtual string AddressReplyTo { get; set; }

        public virtual string Hostname { get; set; }

        public virtual int Port { get; set; }

        public virtual string Username { get; set; }

        public virtual string Password { get; set; }

        public virtual bool UseSSL { get; set; }
        /// <summary>
        /// Nullable but initialised to false; Authenticate treats null like false, enabling XOAUTH2
        /// or NTLM only on true.
        /// </summary>
        [ConfigurationSetting("allow-xoauth2" , DefaultValue =false)]
        public virtual bool? AllowXOAuth2 { get; set; } = false;

        [ConfigurationSetting("allow-ntlm", DefaultValue = false)]
        public virtual bool? AllowNtlm { get; set; } = false;

        public virtual string DkimDomain { get; set; }

        public virtual string DkimSelector { get; set; }

        public virtual string DkimPrivateKey { get; set; }

        public static SmtpSettings Create()
        {
            return new SmtpSettings();
        }
    }
}
