namespace FileHolder
{
    /// <summary>
    /// One archive as the main window's file list shows it.
    /// </summary>
    public class RarFileViewItem
    {
        public string Name { get; set; }
        public string PackedSize { get; set; }
        public string UnpackedSize { get; set; }
        public string Password { get; set; }
        public string Path { get; set; }
        public string Status { get; set; }
        public int RarFileID { get; set; }
        public int MonitorID { get; set; }
    }
}
