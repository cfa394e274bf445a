/*
 * Command-line tool that uploads one or more files as attachments of a single message appended to
 * the INBOX of an IMAP mailbox. Main parses prefixed arguments, checks that files, server, user
 * and password are present, logs in, builds the message and appends it. With -r it then scans the
 * inbox and deletes earlier messages carrying the same subject and a generated ID, so only the
 * newest backup of that title remains. RetrieveLinkerTimestamp only feeds the build date shown in
 * the help text.
 */
using System;
using System.Reflection;
using System.Collections.Generic;
using System.IO;
using System.Net.Mail;
using AeMail = AE.Net.Mail;

namespace StoreToImap
{
    class Program
    {
        static void Main(string[] args)
        {
            List<string> files = new List<string>();
            string server = "";
            string user = "";
            string password = "";
            string title = "Backup tool";
            string errorlog = "";
            Int32 portnr = 993;
            bool removeold = false;
            try
            {
                // Each option is a flag joined to its value with no space, so "-n143" sets the
                // port to 143 and "-fdata.zip" adds data.zip. Checks run in order, so an argument
                // is matched by the first prefix it starts with. Unknown arguments are reported
                // but do not stop parsing.
                foreach (string arg in args)
                {
                    if (arg.StartsWith("-f"))
                    {
                       files.Add(arg.Substring(2));
                    }
                    else if (arg.StartsWith("-s"))
                    {
                        server = arg.Substring(2);
                    }
                    else if (arg.StartsWith("-u"))
                    {
                        user = arg.Substring(2);
                    }
                    else if (arg.StartsWith("-p"))
                    {
                        password = arg.Substring(2);
                    }
                    else if (arg.StartsWith("-t"))
                    {
                        title = arg.Substring(2);
                    }
                    else if (arg.StartsWith("-n"))
                    {
                        // A non-numeric value throws here, and the catch below prints the error
                        // and ends the program.
                        portnr = Convert.ToInt32(arg.Substring(2));
                    }
                    else if (arg.StartsWith("-r"))
                    {
                        removeold = true;
                    }
                    else if (arg.StartsWith("-h") || arg.Contains("?") || arg.Contains("help"))
                    {
                        Console.WriteLine("(c) 2015 Jane Example");
                        Console.WriteLine("Based on ae.net.mail");
                        Console.WriteLine("Build date " + RetrieveLinkerTimestamp().ToLongDateString());
                        Console.WriteLine(" ");
                        Console.WriteLine("Backup files to IMAP mail folder");
                        Console.WriteLine("Params:");
                        Console.WriteLine("-f[file name]    add an attachment (required 1 or more)");
                        Console.WriteLine("-s[imap server]  target server");
                        Console.WriteLine("-u[user name]    mailbox user name");
                        Console.WriteLine("-p[password]     mailbox password");
                        Console.WriteLine("-t[title]        mail title");
                        Console.WriteLine("-n[port number]  mail server port number (default 993)");
                        Console.WriteLine("-r               remove old backups with the same title");
                        Console.WriteLine("-h or ?          display this information");
                        // Help ends the program without contacting any server, even if the other
                        // arguments were valid.
                        return;
                    }
                    else
                    {
                        Console.WriteLine("Unknown arg:" + arg);
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error parsing arguments:" + ex.ToString());
                return;
            }

            // Each required value must be non-empty; the port and title have defaults, so they are
            // not checked.
            if (files.Count < 1)
            {
                Console.WriteLine("Error, no files found!    arg -h for help.");
                return;
            }
            if (server.Length < 1)
            {
                Console.WriteLine("Error, no servername found!");
                return;
            }
            if (user.Length < 1)
            {
                Console.WriteLine("Error, no username found!");
                return;
            }
            if (password.Length < 1)
            {
                Console.WriteLine("Error, no password found!");
                return;
            }

            try
            {
                using (AeMail.ImapClient ic = new AeMail.ImapClient(server, user, password, AeMail.AuthMethods.Login, portnr, true, false))
                {
                    if (!ic.IsAuthenticated)
                    {
                        Console.WriteLine("Error, autentication failed!");
                        return;
                    }
                    ic.SelectMailbox("INBOX");

                    // Counted before the append, because the fetch range used by -r is sized from
                    // this count plus ten.
                    int mailcount = ic.GetMessageCount();

                    AeMail.MailMessage m = new AeMail.MailMessage();

                    // A file that cannot be read is skipped and recorded in errorlog; the message
                    // is still sent with whatever attachments succeeded, even none.
                    foreach (string file in files)
                    {
                        try
                        {
                            // The MIME type comes from the file extension, and the attachment is
                            // named by the file name without its directory.
                            AeMail.Attachment att = new AeMail.Attachment(File.ReadAllBytes(file), MimeTypeMap.GetMimeType(Path.GetExtension(file)), Path.GetFileName(file),true);
                            m.Attachments.Add(att);
                            Console.WriteLine("Added " + file);
                        }
                        catch(Exception)
                        {
                            Console.WriteLine("Could not add " + file);
                            errorlog = errorlog + "\n\rError adding " + file;
                        }
                    }
                    m.Subject = title;
                    m.From = new MailAddress("backup@backup.tool", "backup tool");
                    m.To.Add(new MailAddress("backup@backup.tool"));
                    m.Body = "Look in the attachments..." + errorlog;
                    // A fresh GUID-based ID marks this message, so the cleanup below can tell it
                    // apart from older backups with the same title.
                    string id = "<"+ Guid.NewGuid() + "@backup.tool>";
                    m.MessageID = id;
                    ic.AppendMail(m);

                    // Cleanup runs only after AppendMail has returned; if the append throws, the
                    // catch below reports it and older backups stay untouched.
                    if (removeold)
                    {
                        AeMail.MailMessage[] newmails = ic.GetMessages(0, 10 + mailcount, true, false);
                        foreach (AeMail.MailMessage oldmail in newmails)
                        {
                            // Three conditions must hold: same subject, not the message just
                            // appended, and an ID with the tool's own domain suffix, so mail from
                            // other senders that shares the subject is kept.
                            if (oldmail.Subject == title && oldmail.MessageID != id && oldmail.MessageID.Contains("@backup.tool"))
                            {
                                Console.WriteLine("Deleted message with ID: " + oldmail.MessageID);
                                ic.DeleteMessage(oldmail);
                            }
                        }
                        // Expunge permanently removes the messages flagged for deletion above.
                        ic.Expunge();
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error contacting mailbox:"+ex.ToString());
            }
        }

        /// <summary>
        /// Reads the build time stored in the running assembly's PE header.
        /// </summary>
        private static DateTime RetrieveLinkerTimestamp()
        {
            string filePath = System.Reflection.Assembly.GetCallingAssembly().Location;
            const int c_PeHeaderOffset = 60;
            const int c_LinkerTimestampOffset = 8;
            byte[] b = new byte[2048];
            Stream s = null;

            // Only the first 2048 bytes are read, so both header offsets must fall within them.
            try
            {
                s = new FileStream(filePath, FileMode.Open, FileAccess.Read);
                s.Read(b, 0, 2048);
            }
            finally
            {
                // If the FileStream constructor threw, s is still null and there is nothing to
                // close.
                if (s != null)
                    s.Close();
            }

            // Offset 60 holds the position of the PE signature; the timestamp lies 8 bytes past
            // it, after the 4-byte signature and the machine and section-count fields.
            int i = System.BitConverter.ToInt32(b, c_PeHeaderOffset);
            int secondsSince1970 = System.BitConverter.ToInt32(b, i + c_LinkerTimestampOffset);
            DateTime dt = new DateTime(1970, 1, 1, 0, 0, 0,DateTimeKind.Utc);
            // The value is seconds since the Unix epoch in UTC, converted to local time for
            // display.
            dt = dt.AddSeconds(secondsSince1970);
            dt = dt.ToLocalTime();
            return dt;
        }
    }
}
