/*
 * Contact dialog: the caller sets WindowTitle before showing it, then after it closes reads Sent
 * to learn whether the user pressed send, along with the name, address, subject and message copied
 * out of the text boxes during closing.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace UnpackMonitor.Windows
{
    /// <summary>
    /// Interaction logic for Contact.xaml
    /// </summary>
    public partial class Contact : Window
    {
        public bool Sent { get; set; }
        public string WindowTitle { get; set; }
        public string ContactName { get; set; }
        public string From { get; set; }
        public string Subject { get; set; }
        public string MailMessage { get; set; }

        public Contact()
        {
            InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            Title = WindowTitle;
            Sent = false;
            // The handler runs on every close, so the properties are filled even when the user
            // closes without sending and Sent stays false.
            Closing += new CancelEventHandler(Contact_Closing);
        }

        void Contact_Closing(object sender, CancelEventArgs e)
        {
            ContactName = Name.Text;
            From = EmailAdress.Text;
            MailMessage = Message.Text;
            Subject = SubjectField.Text;
        }

        private void SendMail_Click(object sender, RoutedEventArgs e)
        {
            // Only the address is checked; name, subject and message may be empty.
            if (!String.IsNullOrEmpty(EmailAdress.Text))
            {
                Sent = true;
                Close();
            }        
            else
                MessageBox.Show("Please enter an e-mail address, so I've be able to contact you.");
        }
    }
}
