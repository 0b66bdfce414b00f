using System.Collections.Generic;

namespace QuaraNo.Common.Mail
{
    /// <summary>
    /// Every To, CC and BCC entry is parsed as a mailbox address, so one bad entry throws before
    /// any connection is made.
    /// </summary>
    public class SmtpMessageModel
    {
        public List<string> To { get; set; }
        public List<string> CC { get; set; }
        public List<string> BCC { get; set; }
        public string Subject { get; set; }

        /// <summary>
        /// Plain text alone gives a text-only message; together with BodyHtml it becomes the text
        /// alternative.
        /// </summary>
        public string BodyPlain {get;set; }
        public string BodyHtml { get; set; } 

        /// <summary>
        /// Nachrichten-ID der Mail auf die geantwortet wird
        /// </summary>
        public List<string>? References { get; set; }

        /// <summary>
        /// Bare URI; angle brackets are added when the header is written.
        /// </summary>
        public string? Unsubscribe { get; set; }

        /// <summary>
        /// Weitere Dateien die zur Message Dazugehören sind Anhänge
        /// </summary>
        public List<SmtpFileModel>? Files { get; set; }

        /// <summary>
        /// 
        /// use the SmtpSettings for the FromAddress
        /// </summary>
        public bool UseFromAsDispositionNotificationTo { get; set; }
        /// <summary>
        /// Ignored while UseFromAsDispositionNotificationTo is true.
        /// </summary>
        public string? DispositionNotificationTo { get; set; }

        public string? InReplyTo { get; set; }
    }
}
