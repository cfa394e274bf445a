// Stand-in for AE.Net.Mail on MailKit: the message and attachment that src/Program.cs builds.
using System.Collections.Generic;
using System.IO;
using System.Net.Mail;
using MailKit;
using MimeKit;

namespace AE.Net.Mail
{
    public class MailMessage
    {
        public string Subject { get; set; }
        public string Body { get; set; }
        public MailAddress From { get; set; }
        public List<MailAddress> To { get; } = new List<MailAddress>();
        public string MessageID { get; set; }
        public List<Attachment> Attachments { get; } = new List<Attachment>();

        // Where a fetched message lies on the server, for DeleteMessage.
        internal UniqueId Uid { get; set; }
    }

    public class Attachment : MimePart
    {
        public Attachment(byte[] data, string contentType, string name, bool onlyEncodeAsBase64)
            : base(MimeKit.ContentType.Parse(contentType))
        {
            Content = new MimeContent(new MemoryStream(data));
            ContentDisposition = new ContentDisposition(ContentDisposition.Attachment);
            ContentTransferEncoding = ContentEncoding.Base64;
            FileName = name;
        }
    }
}
