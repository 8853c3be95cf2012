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

        public const string ConnectionString = "Data Source=203.0.113.10;Initial Catalog=unpacker-db;"
            + "Persist Security Info=True;User ID=unpacker-user;Password=<database-password>;";

        public const string ForumConnectionString = "Data Source=203.0.113.10;Initial Catalog=forum-db;" 
            + "Persist Security Info=True;User ID=forum-user;Password=<forum-database-password>;";

        public const string SMTP = "mail.example";

        public const int SMTPPort = 587;

#if DEBUG
        public const string MailAccount = "debug@mail.example";
#else
        public const string MailAccount = "application@mail.example";
#endif

        public const string MailPassword = "<mail-password>";
    }
}
