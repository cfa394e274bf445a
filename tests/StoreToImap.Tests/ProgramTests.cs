/*
 * Runs the program's entry point in-process with command-line arguments, captures what it prints,
 * then reads the IMAP inbox directly with MailKit to check what was stored. Each argument is a
 * letter joined to its value, as in "-slocalhost". Tests that touch the mailbox put a fresh GUID
 * in the subject, so a subject search finds only that test's messages even though the inbox keeps
 * mail from earlier runs. A live IMAP server must accept TLS on localhost port 10993 for user
 * backup with password secret.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Search;
using MimeKit;
using Xunit;

namespace StoreToImap.Tests
{
    // Runs the program's entry point against the Dovecot of tools/imap-test-server.sh.
    public class ProgramTests
    {
        /// <summary>
        /// The assembly's Location also serves as a real file to attach and as the file whose write
        /// time the help text reports.
        /// </summary>
        private static readonly Assembly Program = Assembly.Load("StoreToImap");
        private const string Server = "-slocalhost";
        private const string Port = "-n10993";
        private const string User = "-ubackup";
        private const string Password = "-psecret";

        /// <summary>
        /// Console.Out is restored in the finally block, so an exception from the entry point
        /// cannot leave later output going into this test's buffer.
        /// </summary>
        private static string Run(params string[] args)
        {
            StringWriter output = new StringWriter();
            TextWriter console = Console.Out;
            Console.SetOut(output);
            try
            {
                // The argument array is wrapped in an object array, so Main receives it as its
                // single string[] parameter.
                Program.EntryPoint.Invoke(null, new object[] { args });
            }
            finally
            {
                Console.SetOut(console);
            }
            return output.ToString();
        }

        private static ImapClient Mailbox()
        {
            ImapClient client = new ImapClient();
            // The true argument means SSL on connect, matching the port the program is given.
            client.Connect("localhost", 10993, true);
            client.Authenticate("backup", "secret");
            return client;
        }

        private static IList<MimeMessage> Inbox(string title)
        {
            using (ImapClient client = Mailbox())
            {
                // The GUID-based title passed to the search keeps mail left by other tests and
                // runs out of the result.
                client.Inbox.Open(FolderAccess.ReadOnly);
                return client.Inbox.Search(SearchQuery.SubjectContains(title))
                    .Select(uid => client.Inbox.GetMessage(uid)).ToList();
            }
        }

        [Fact]
        public void HelpPrintsBuildDate()
        {
            // The expected text is the local last-write date of the program's assembly, in long
            // date format.
            string built = File.GetLastWriteTime(Program.Location).ToLongDateString();
            Assert.Contains("Build date " + built, Run("-h"));
        }

        [Fact]
        public void BackupStoresReadableFilesAndNamesMissingOne()
        {
            string title = "Backup " + Guid.NewGuid();
            string dir = Directory.CreateTempSubdirectory().FullName;
            File.WriteAllBytes(Path.Combine(dir, "a.txt"), new byte[] { 1, 2, 3 });
            File.WriteAllBytes(Path.Combine(dir, "b.bin"), new byte[] { 4, 5 });
            string missing = Path.Combine(dir, "missing.txt");

            // missing.txt is never created, so the program is expected to attach the other two
            // files and record the failure in the text body.
            Run("-f" + Path.Combine(dir, "a.txt"), "-f" + Path.Combine(dir, "b.bin"), "-f" + missing,
                Server, Port, User, Password, "-t" + title);

            MimeMessage stored = Assert.Single(Inbox(title));
            Assert.Equal(title, stored.Subject);
            MimePart[] parts = stored.Attachments.OfType<MimePart>().ToArray();
            // The order is checked as well, so attachments must follow the order of the -f
            // arguments.
            Assert.Equal(new[] { "a.txt", "b.bin" }, parts.Select(p => p.FileName));
            Assert.Equal(new byte[] { 1, 2, 3 }, Bytes(parts[0]));
            Assert.Equal(new byte[] { 4, 5 }, Bytes(parts[1]));
            Assert.Contains("Error adding " + missing, stored.TextBody);
        }

        private static byte[] Bytes(MimePart part)
        {
            MemoryStream bytes = new MemoryStream();
            part.Content.DecodeTo(bytes);
            return bytes.ToArray();
        }

        [Fact]
        public void RemoveOldDeletesOnlyOlderBackupsOfThisTool()
        {
            string title = "Nightly " + Guid.NewGuid();
            string file = "-f" + Assembly.GetExecutingAssembly().Location;
            Run(file, Server, Port, User, Password, "-t" + title, "-r");
            // After the first run its backup must be the only message with this title.
            string first = Assert.Single(Inbox(title)).MessageId;
            MimeMessage foreign = new MimeMessage();
            foreign.From.Add(new MailboxAddress("", "someone@elsewhere.example"));
            foreign.Subject = title;
            // This message has the same subject but a Message-ID the tool does not make, so
            // removing old backups must leave it alone.
            foreign.MessageId = "foreign@elsewhere.example";
            foreign.Body = new TextPart("plain") { Text = "not a backup" };
            using (ImapClient client = Mailbox())
            {
                client.Inbox.Append(foreign);
            }

            Run(file, Server, Port, User, Password, "-t" + title, "-r");

            string[] left = Inbox(title).Select(m => m.MessageId).ToArray();
            // Two messages remain: the foreign one and the second run's backup, whose id ends in
            // @backup.tool, while the first backup is gone.
            Assert.Equal(2, left.Length);
            Assert.Contains("foreign@elsewhere.example", left);
            Assert.DoesNotContain(first, left);
            Assert.EndsWith("@backup.tool", left.Single(id => id != "foreign@elsewhere.example"));
        }

        [Theory]
        [InlineData("-n10993", "-pwrong", "Error, autentication failed!")]
        [InlineData("-n40993", "-psecret", "Error contacting mailbox:")]
        public void MailboxErrorsAreReportedAndStoreNothing(string port, string password, string expected)
        {
            string title = "Refused " + Guid.NewGuid();
            string output = Run("-f" + Program.Location, Server, port, User, password, "-t" + title);
            Assert.Contains(expected, output);
            Assert.Empty(Inbox(title));
        }

        [Theory]
        [InlineData(new[] { Server, User, Password }, "Error, no files found!")]
        [InlineData(new[] { "-fa.txt", User, Password }, "Error, no servername found!")]
        [InlineData(new[] { "-fa.txt", Server, Password }, "Error, no username found!")]
        [InlineData(new[] { "-fa.txt", Server, User }, "Error, no password found!")]
        [InlineData(new[] { "-x" }, "Unknown arg:-x")]
        [InlineData(new[] { "-nabc" }, "Error parsing arguments:")]
        public void ArgumentChecksReportWhatIsMissing(string[] args, string expected)
        {
            Assert.Contains(expected, Run(args));
        }
    }
}
