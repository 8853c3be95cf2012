/*
 * Code-behind for an About window. Apart from setup, its only behavior is asking the shell to open
 * a fixed web address when the user clicks.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Input;

namespace About {
    /// <summary>
    /// Interaction logic for About.xaml
    /// </summary>
    public partial class About : System.Windows.Window 
    {
        public About() {
            InitializeComponent();
        }
       
        private void GoToWebPage_clicked(object sender, MouseButtonEventArgs e)
        {
            Process.Start("http://www.unpackmonitor.example");
        }
    }
}
