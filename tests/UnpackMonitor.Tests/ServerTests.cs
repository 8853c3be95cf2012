/*
 * Tests the database wrapper, the error logger and the mail wrapper against running servers, whose
 * connection strings and settings are read through ConfigurationManager. Each test tags its data
 * with a fresh GUID, so rows and mails left by earlier runs in the shared database and mail spool
 * cannot match its queries. The logger tests check both the log file and the ErrorLog table. The
 * unreachable case runs the logger in a second AppDomain, so only that domain sees a broken
 * connection string. The mail test reads the delivered .eml files back from the spool folder.
 */
using System;
using System.Configuration;
using System.Data;
using System.IO;
using System.Linq;
using NorleTec;
using Serializer;
using Xunit;

namespace UnpackMonitor.Tests
{
    /// <summary>
    /// MySqlHandler, ErrorLogger and MailWrapper against the stand-ins of stubs/start.sh.
    /// </summary>
    [Collection("CurrentDirectory")]
    public class ServerTests
    {
        /// <summary>
        /// An unknown name gives a null entry, so reading ConnectionString then throws
        /// NullReferenceException.
        /// </summary>
        private static string Connection(string name)
        {
            return ConfigurationManager.ConnectionStrings[name].ConnectionString;
        }

        [Fact]
        public void HelpTopicsAreWrittenAndReadBackAsTheHelpWindowAsks()
        {
            MySqlHandler mysql = new MySqlHandler(Connection("help-database"));
            string title = "Topic " + Guid.NewGuid().ToString("N");
            // The doubled apostrophe is SQL's escape for one apostrophe, and the lookup below
            // expects a single one back.
            mysql.ExecuteQuery(string.Format("INSERT INTO Help (title, help_text) VALUES ('{0}', 'It''s the text')", title));

            // Contains rather than equality, because the table may already hold other topics.
            DataTable topics = mysql.ExecuteQueryWithReponseData("SELECT title FROM Help ORDER BY title ASC");
            Assert.Contains(title, topics.Rows.Cast<DataRow>().Select(row => row["title"].ToString()));
            Assert.Equal("It's the text", mysql.ExecuteQuerySingleStringResponse(string.Format("SELECT help_text FROM Help WHERE title = '{0}'", title)));
            // A title with no row must give null, not an empty string or an exception.
            Assert.Null(mysql.ExecuteQuerySingleStringResponse("SELECT help_text FROM Help WHERE title = 'no such topic'"));
        }

        [Fact]
        public void ErrorLoggerWritesTheLogFileAndTheDatabaseRow()
        {
            // The apostrophes make the logger's own database write deal with quoting, and the GUID
            // keeps the message unique across runs.
            string message = "Unpacked " + Guid.NewGuid().ToString("N") + " 'quoted'";
            ErrorLogger.noteError(message, ErrorLogger.LogType.USER, true);

            // Contains allows any prefix before the type and message on the log line.
            Assert.Contains(File.ReadAllLines(ErrorLogger.LogFile), line => line.Contains("USER: " + message));
            MySqlHandler mysql = new MySqlHandler(Connection("unpacker-db"));
            // The query is built by string formatting, so the apostrophes are doubled by hand
            // here.
            DataTable rows = mysql.ExecuteQueryWithReponseData(string.Format("SELECT type FROM ErrorLog WHERE message = '{0}'", message.Replace("'", "''")));
            // Single fails if the row is missing or was written twice.
            Assert.Equal("USER", rows.Rows.Cast<DataRow>().Single()[0]);
        }

        [Fact]
        public void ErrorLoggerDoesNotThrowWhenTheDatabaseCannotBeReached()
        {
            // A domain of its own, whose configuration points unpacker-db at a port where nothing listens.
            string config = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".config");
            // Port 1 with a two-second connect timeout makes the connection fail quickly.
            File.WriteAllText(config, "<configuration><connectionStrings><add name=\"unpacker-db\" connectionString=\""
                + "Data Source=127.0.0.1;Port=1;Initial Catalog=unpacker-db;User ID=nobody;Connect Timeout=2;\" /></connectionStrings></configuration>");
            // ApplicationBase lets the new domain load the same binaries, while ConfigurationFile
            // gives it only the bad connection string; this domain keeps the working one.
            AppDomain domain = AppDomain.CreateDomain("unreachable", null, new AppDomainSetup { ApplicationBase = AppDomain.CurrentDomain.BaseDirectory, ConfigurationFile = config });
            string message = "unreachable " + Guid.NewGuid().ToString("N");
            // NoteWithStoreInDb is static and takes no arguments, so the message crosses into the
            // domain through its data slots.
            domain.SetData("message", message);
            try
            {
                // If noteError threw, DoCallBack would carry the exception back here and fail the
                // test.
                domain.DoCallBack(NoteWithStoreInDb);
            }
            finally
            {
                AppDomain.Unload(domain);
            }
            // The file line shows the note was still written although the database write failed.
            Assert.Contains(File.ReadAllLines(ErrorLogger.LogFile), line => line.EndsWith("SYSTEM: " + message));
            MySqlHandler mysql = new MySqlHandler(Connection("unpacker-db"));
            // A count of zero in the reachable database shows the row went nowhere.
            Assert.Equal("0", mysql.ExecuteQuerySingleStringResponse(string.Format("SELECT COUNT(*) FROM ErrorLog WHERE message = '{0}'", message)));
        }

        private static void NoteWithStoreInDb()
        {
            ErrorLogger.noteError((string)AppDomain.CurrentDomain.GetData("message"), ErrorLogger.LogType.SYSTEM, true);
        }

        [Fact]
        public void SendMailDeliversWithReplyToAndAttachmentSkipsAnAddressTypoAndFailsOnARefusedLogin()
        {
            string host = ConfigurationManager.AppSettings["smtp-host"];
            int port = int.Parse(ConfigurationManager.AppSettings["smtp-port"]);
            string account = ConfigurationManager.AppSettings["mail-account"];
            string attachment = Path.Combine(Path.GetTempPath(), "umlog.txt");
            File.WriteAllText(attachment, "a line of the log");
            string subject = "Bug " + Guid.NewGuid().ToString("N");

            MailWrapper.MailWrapper mail = new MailWrapper.MailWrapper(account, ConfigurationManager.AppSettings["mail-password"], host, port);
            // The assertions below show the argument order: recipient, subject, body, sender name,
            // reply address, attachment path.
            Assert.True(mail.SendMail("unpackMonitor@sample-dev.example", subject, "It stopped unpacking", "Sam", "writer@example.org", attachment));

            // The first mail is read back before the second is sent, because "Typo " + subject
            // contains subject and Kept(subject) would then match two mails.
            string kept = Kept(subject);
            Assert.Contains("To: unpackMonitor@sample-dev.example", kept);
            Assert.Contains("Reply-To: writer@example.org", kept);
            Assert.Contains("From: Sam", kept);
            Assert.Contains("It stopped unpacking", kept);
            Assert.Contains("umlog.txt", kept);
            // This compares against the whole Base64 form of the file, so the attachment must
            // arrive with that transfer encoding.
            Assert.Contains(Convert.ToBase64String(File.ReadAllBytes(attachment)), kept);
            // The attachment is let go once the mail is sent: the program goes on writing its log.
            File.AppendAllText(attachment, "a later line");

            // A typo in the writer's address: the mail still goes, without Reply-To.
            Assert.True(mail.SendMail("unpackMonitor@sample-dev.example", "Typo " + subject, "text", "Sam", "writer at example.org", ""));
            Assert.DoesNotContain("Reply-To", Kept("Typo " + subject));

            MailWrapper.MailWrapper refused = new MailWrapper.MailWrapper(account, "not the password", host, port);
            // Same server and account with a wrong password: the refused login is reported as
            // false, not thrown.
            Assert.False(refused.SendMail("unpackMonitor@sample-dev.example", subject, "text", "Sam", "writer@example.org", ""));

            // The one mail in the stand-in's spool that holds the text.
            string Kept(string text)
            {
                // Single throws unless exactly one spooled mail holds the text.
                return Directory.GetFiles(ConfigurationManager.AppSettings["mail-spool"], "*.eml").Select(File.ReadAllText).Single(eml => eml.Contains(text));
            }
        }
    }
}
