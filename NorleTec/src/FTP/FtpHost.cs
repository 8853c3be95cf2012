using System;
using System.IO;
using System.Linq;
using System.Net;

namespace NorleTec_Production.FTP
{
    /// <summary>
    /// An FTP server that a monitor unpacks to. Kept in the settings file with its monitor.
    /// </summary>
    public class FtpHost
    {
        public FtpHost()
        {
        }

        public FtpHost(string host, string username, string password, int port)
        {
            Host = host;
            Username = username;
            Password = password;
            Port = port;
        }

        public string Host { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        public int Port { get; set; }

        /// <summary>
        /// Uploads every file below the folder, keeping their paths below the login folder.
        /// </summary>
        public void Upload(string folder)
        {
            string root = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            // A folder is made before the folders inside it.
            foreach (string directory in Directory.GetDirectories(root, "*", SearchOption.AllDirectories).OrderBy(d => d.Length))
            {
                try
                {
                    Request(directory.Substring(root.Length), WebRequestMethods.Ftp.MakeDirectory).GetResponse().Close();
                }
                catch (WebException)
                {
                    // The folder is there already.
                }
            }
            foreach (string file in Directory.GetFiles(root, "*", SearchOption.AllDirectories))
            {
                FtpWebRequest request = Request(file.Substring(root.Length), WebRequestMethods.Ftp.UploadFile);
                using (Stream source = File.OpenRead(file))
                using (Stream target = request.GetRequestStream())
                {
                    source.CopyTo(target);
                }
                request.GetResponse().Close();
            }
        }

        private FtpWebRequest Request(string relativePath, string method)
        {
            Uri uri = new Uri(string.Format("ftp://{0}:{1}/{2}", Host, Port, relativePath.Replace(Path.DirectorySeparatorChar, '/')));
            FtpWebRequest request = (FtpWebRequest)WebRequest.Create(uri);
            request.Method = method;
            request.Credentials = new NetworkCredential(Username, Password);
            request.UseBinary = true;
            return request;
        }
    }
}
