/*
 * Window that lists history items and lets the user unpack one again. The list lives in a public
 * ObservableCollection that is set as the view's data context on load, and addItems appends to it.
 * A double-click hands the selected item's file and unpack folder to an Unpacker on a new thread.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading;
using System.Windows;
using FileHolder;
using NorleTec;
using System.IO;


namespace UnpackMonitor.Windows
{
    /// <summary>
    /// History window, shows what has been done.
    /// </summary>
    public partial class History : Window
    {
        public ObservableCollection<HistoryItem> _historyItems = new ObservableCollection<HistoryItem>();
        public History()
        {
            InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            HistoryView.DataContext = _historyItems;
        }

        public void addItems(List<HistoryItem> list)
        {
          foreach (var hisItem in list)
            {
                _historyItems.Add(hisItem);
            }
            HistoryView.Items.Refresh();
        }

        private void HistoryView_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            HistoryItem item = (HistoryItem)HistoryView.SelectedItem;
            if (item != null)
            {
                CompressedFile compFile = new CompressedFile(new FileInfo(item.FullFilename), item.UnpackDirectory, -1);
                Unpacker u = new Unpacker(compFile);
                // Unpacking runs off the UI thread so the window stays responsive. IsBackground
                // keeps the thread from holding the process open at exit.
                Thread GUIUnpacking = new Thread(u.UnpackAsync){Name = "historyFileUnpacking"};
                GUIUnpacking.IsBackground = true;
                GUIUnpacking.Start();  
            }
        }
    }
}
