using System.Configuration;

namespace UnpackMonitor.Constants
{
    public static class ConstantStrings
    {
        public const string BugMailText = "\nThank you for reporting a bug found in Unpack Monitor" +
            "\nI constantly try to make the application better, and I appreciate every helping hand." +
            "\nI've created a thread on the bug forum, where you can read the answers and comment on this bug." +
            "\nThe thread link is: {0} " +
            "\nI'll look over the issue, and comment the thread." + 
            "\n\n// Jordan Sample";

        // The servers' addresses and logins come from the program's App.config.
        public static readonly string ConnectionString = ConfigurationManager.ConnectionStrings["unpacker-db"].ConnectionString;

        public static readonly string ForumConnectionString = ConfigurationManager.ConnectionStrings["forum-db"].ConnectionString;

        public static readonly string HelpConnectionString = ConfigurationManager.ConnectionStrings["help-database"].ConnectionString;

        public static readonly string SMTP = ConfigurationManager.AppSettings["smtp-host"];

        public static readonly int SMTPPort = int.Parse(ConfigurationManager.AppSettings["smtp-port"]);

        public static readonly string MailAccount = ConfigurationManager.AppSettings["mail-account"];

        public static readonly string MailPassword = ConfigurationManager.AppSettings["mail-password"];

        public static readonly string UpdateLocation = ConfigurationManager.AppSettings["update-location"];
    }
}
