/*
 * Help window that lists topics and shows their text through MySqlHandler. collectTopics runs
 * TitleQuery and adds each row's titleColumn value with a "[] " prefix. Picking a topic appends
 * its quoted title to TextQuery and displays the single string result. TitleQuery, TextQuery and
 * titleColumn must be set before collectTopics is called.
 */
using System;
using System.Data;
using System.Windows;
using System.Windows.Controls;
using Serializer;
using UnpackMonitor.Constants;

namespace UnpackMonitor.Windows
{
    /// <summary>
    /// Interaction logic for help.xaml
    /// </summary>
    public partial class help : Window
    {
        MySqlHandler mysql;
        public string TitleQuery { get; set; }
        public string TextQuery { get; set; }
        public string titleColumn { get; set; }

        public help()
        {
            InitializeComponent();
            topicsList.SelectionChanged += new SelectionChangedEventHandler(topicsList_SelectionChanged);
            mysql = new MySqlHandler(ConstantStrings.HelpConnectionString);
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {

        }

        void topicsList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (topicsList.SelectedIndex > -1)
            {
                // Strips the "[] " prefix and doubles single quotes to form a quoted literal, e.g.
                // "[] Don't" becomes 'Don''t'.
                string query = String.Format("{0} '{1}'", TextQuery, topicsList.SelectedValue.ToString().Replace("[] ","").Replace("'", "''"));
                string response = mysql.ExecuteQuerySingleStringResponse(query);

                topicText.Text = response;
                // Clearing the selection lets the same topic be picked again; the resulting -1
                // re-entry is skipped by the check above.
                topicsList.SelectedIndex = -1;
            }
        }

        public void collectTopics()
        {
            DataTable dt = mysql.ExecuteQueryWithReponseData(TitleQuery);

            foreach (DataRow dr in dt.Rows)
            {
                topicsList.Items.Add("[] " + dr[titleColumn].ToString());
            }
            // Selecting the first item fires the handler, so the first topic's text appears
            // immediately.
            topicsList.SelectedIndex = 0;
        }
    }
}
