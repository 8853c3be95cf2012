using System;
using System.Net;
using System.Net.Mail;



namespace MailWrapper
{
    public class MailWrapper
    {


        private string receiver { get; set; }
        private string sender { get; set; }
        private string password { get; set; }

        private string smtp { get; set; }
        private int smtpPort { get; set; }



        public MailWrapper(string sender, string password, string smtp, int port)
        {

            this.sender = sender;
            this.password = password;

            this.smtp = smtp;
            this.smtpPort = port;
        }



        public bool SendMail(string receiver, string subject, string text, string name, string from, string attachment)
        {
            MailMessage message = new MailMessage();
            message.From = new MailAddress(sender);

            message.To.Add(receiver);
            // The writer's own address, so that an answer reaches them rather than the sender account.
            // Text that is not an address (a typo in the Contact window) is left out; the mail still goes.
            try
            {
                if (!string.IsNullOrEmpty(from))
                    message.ReplyToList.Add(from);
            }
            catch (FormatException)
            {
            }

            message.Subject = subject;
            // A null or empty name gives a body starting "From: Unknown" and a newline.
            message.Body = "From: " + (!string.IsNullOrEmpty(name) ? name : "Unknown") + "\n" + text;

            NetworkCredential login = new NetworkCredential(sender, password);
            SmtpClient client = new SmtpClient(smtp, smtpPort);
            // Set before Credentials, because changing this flag replaces the credentials.
            client.UseDefaultCredentials = false;
            client.Credentials = login;
            client.EnableSsl = true;


            // An empty or missing path is skipped and the mail is still sent.
            if (!string.IsNullOrEmpty(attachment) && System.IO.File.Exists(attachment))
            {
                Attachment data = new System.Net.Mail.Attachment(attachment);
                message.Attachments.Add(data);
            }
            // Only errors raised while sending become false; a malformed sender or receiver
            // address throws earlier, while the message is built.
            try
            {
                client.Send(message);
            }
            catch (Exception)
            {
                return false;
            }
            finally
            {
                // Lets go of the attachment's file and the connection, whether the mail went or not.
                message.Attachments.Dispose();
                message.Dispose();
                client.Dispose();
            }

            return true;
        }

    }
}
