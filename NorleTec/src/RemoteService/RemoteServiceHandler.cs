using System;
using System.Net;
using System.Text;
using System.Threading;
using NorleTec;

namespace RemoteService
{
    /// <summary>
    /// The small web service that steers the program remotely: http://host:port/command?arguments,
    /// answered in plain text by the EventHandler (400 and the error for a request it cannot read).
    /// </summary>
    public class RemoteServiceHandler
    {
        private readonly int port;
        private readonly EventHandler handler;

        public RemoteServiceHandler(int port, EventHandler handler)
        {
            this.port = port;
            this.handler = handler;
        }

        /// <summary>
        /// Listens on the port on every address, answering on a background thread. A port that
        /// cannot be had is noted in the log.
        /// </summary>
        public void StartRemoteService()
        {
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(string.Format("http://+:{0}/", port));
            try
            {
                listener.Start();
            }
            catch (Exception ex)
            {
                ErrorLogger.noteError("Remote service on port " + port + ": " + ex.Message, ErrorLogger.LogType.SYSTEM, false);
                return;
            }
            new Thread(() => Serve(listener)) { Name = "RemoteService", IsBackground = true }.Start();
        }

        private void Serve(HttpListener listener)
        {
            while (listener.IsListening)
            {
                HttpListenerContext context = listener.GetContext();
                string answer;
                try
                {
                    answer = handler.Handle(context.Request.Url.AbsolutePath.Trim('/').ToLowerInvariant(), context.Request.QueryString);
                }
                catch (Exception ex)
                {
                    context.Response.StatusCode = 400;
                    answer = "Error: " + ex.Message;
                }
                byte[] body = Encoding.UTF8.GetBytes(answer);
                context.Response.ContentType = "text/plain; charset=utf-8";
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
        }
    }
}
