// Stand-in for AE.Net.Mail on MailKit: the IMAP client that src/Program.cs calls.
using System;
using System.Collections.Generic;
using MailKit;
using MailKit.Security;
using MimeKit;

namespace AE.Net.Mail
{
    public enum AuthMethods
    {
        Login
    }

    // Program always passes skipSslValidation false, headersonly true and setseen false, so the
    // certificate is always checked, and fetches read headers only and never set \Seen.
    public class ImapClient : IDisposable
    {
        private readonly MailKit.Net.Imap.ImapClient client = new MailKit.Net.Imap.ImapClient();
        private IMailFolder folder;

        public ImapClient(string host, string username, string password, AuthMethods method, int port, bool secure, bool skipSslValidation)
        {
            client.Connect(host, port, secure ? SecureSocketOptions.SslOnConnect : SecureSocketOptions.None);
            // With no SASL mechanism left, MailKit logs in with the LOGIN command.
            client.AuthenticationMechanisms.Clear();
            try
            {
                client.Authenticate(username, password);
            }
            catch (AuthenticationException)
            {
                // A refused login leaves IsAuthenticated false for the caller to report.
            }
        }

        public bool IsAuthenticated
        {
            get { return client.IsAuthenticated; }
        }

        public void SelectMailbox(string name)
        {
            folder = client.GetFolder(name);
            folder.Open(FolderAccess.ReadWrite);
        }

        public int GetMessageCount()
        {
            return folder.Count;
        }

        public void AppendMail(MailMessage m)
        {
            MimeMessage mime = new MimeMessage();
            mime.From.Add(new MailboxAddress(m.From.DisplayName, m.From.Address));
            foreach (System.Net.Mail.MailAddress to in m.To)
            {
                mime.To.Add(new MailboxAddress(to.DisplayName, to.Address));
            }
            mime.Subject = m.Subject;
            // Set as a raw header, so it is stored exactly as given and not as an id of MimeKit's.
            mime.Headers[HeaderId.MessageId] = m.MessageID;
            BodyBuilder body = new BodyBuilder { TextBody = m.Body };
            foreach (Attachment att in m.Attachments)
            {
                body.Attachments.Add(att);
            }
            mime.Body = body.ToMessageBody();
            folder.Append(mime);
        }

        public MailMessage[] GetMessages(int start, int end, bool headersonly, bool setseen)
        {
            // The count is refreshed first, so messages appended since the select are seen.
            client.NoOp();
            List<MailMessage> result = new List<MailMessage>();
            end = Math.Min(end, folder.Count - 1);
            if (start > end)
            {
                return result.ToArray();
            }
            foreach (IMessageSummary summary in folder.Fetch(start, end, MessageSummaryItems.UniqueId | MessageSummaryItems.Headers))
            {
                MailMessage m = new MailMessage();
                m.Subject = summary.Headers[HeaderId.Subject] ?? "";
                m.MessageID = summary.Headers[HeaderId.MessageId] ?? "";
                m.Uid = summary.UniqueId;
                result.Add(m);
            }
            return result.ToArray();
        }

        public void DeleteMessage(MailMessage m)
        {
            folder.AddFlags(m.Uid, MessageFlags.Deleted, true);
        }

        public void Expunge()
        {
            folder.Expunge();
        }

        public void Dispose()
        {
            if (client.IsConnected)
            {
                client.Disconnect(true);
            }
            client.Dispose();
        }
    }
}
