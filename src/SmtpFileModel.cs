using System.IO;

namespace QuaraNo.Common.Mail
{
    /// <summary>
    /// One attachment. File is opened only at send time, so it has to exist and be readable then.
    /// </summary>
    public class SmtpFileModel
    {
        /// <summary>
        /// Filename which should be used inside the message
        /// </summary>
        public string? Filename { get; set; }
        /// <summary>
        /// Physical file path which should be read
        /// </summary>
        public FileInfo File { get; set; }

        /// <summary>
        /// When null, the attachment is sent as application/octet-stream.
        /// </summary>
        public Common.Mimetypes.FileType? Filetype { get; set; }
        /// <summary>
        /// Not implemented
        /// Is the file a linked file which needed to include also inline
        /// </summary>
        public bool Linked { get; set; }
    }
}
