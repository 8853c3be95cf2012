using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using DiscUtils.Iso9660;
using NorleTec;
using SharpCompress.Archives;
using SharpCompress.Common;
using SharpCompress.Writers;
using Xunit;
using Monitor = NorleTec.Monitor;

namespace UnpackMonitor.Tests
{
    /// <summary>
    /// A folder of the test's own, the archives it makes there, and the rounds of a monitor.
    /// </summary>
    public class Workspace : IDisposable
    {
        public readonly string Folder = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "um-" + Guid.NewGuid().ToString("N"));

        public Workspace()
        {
            Directory.CreateDirectory(Folder);
        }

        public string Path(params string[] parts)
        {
            List<string> all = new List<string> { Folder };
            all.AddRange(parts);
            return System.IO.Path.Combine(all.ToArray());
        }

        /// <summary>
        /// Writes the files (name, text, name, text, ...) into an archive of that type at the path.
        /// </summary>
        public string Archive(ArchiveType type, CompressionType compression, string path, params string[] namesAndTexts)
        {
            string source = path + ".source";
            for (int i = 0; i < namesAndTexts.Length; i += 2)
                Write(System.IO.Path.Combine(source, namesAndTexts[i]), namesAndTexts[i + 1]);
            Pack(type, compression, path, source);
            Directory.Delete(source, true);
            return path;
        }

        /// <summary>
        /// Writes every file of the folder into an archive of that type at the path.
        /// </summary>
        public static void Pack(ArchiveType type, CompressionType compression, string path, string folder)
        {
            using (IWritableArchive archive = ArchiveFactory.Create(type))
            {
                archive.AddAllFromDirectory(folder);
                archive.SaveTo(path, new WriterOptions(compression));
            }
        }

        public string Zip(string path, params string[] namesAndTexts)
        {
            return Archive(ArchiveType.Zip, CompressionType.Deflate, path, namesAndTexts);
        }

        public string Iso(string path, params string[] namesAndTexts)
        {
            CDBuilder builder = new CDBuilder { UseJoliet = true };
            for (int i = 0; i < namesAndTexts.Length; i += 2)
                builder.AddFile(namesAndTexts[i], System.Text.Encoding.UTF8.GetBytes(namesAndTexts[i + 1]));
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path));
            builder.Build(path);
            return path;
        }

        /// <summary>
        /// Cuts the file into path.001, path.002 and removes it; returns its bytes.
        /// </summary>
        public byte[] Split(string path)
        {
            byte[] whole = File.ReadAllBytes(path);
            int half = whole.Length / 2;
            File.WriteAllBytes(path + ".001", whole.Take(half).ToArray());
            File.WriteAllBytes(path + ".002", whole.Skip(half).ToArray());
            File.Delete(path);
            return whole;
        }

        public static void Write(string path, string text)
        {
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
        }

        /// <summary>
        /// Starts the monitor and waits for its first round.
        /// </summary>
        public static Rounds Run(Monitor monitor)
        {
            return new Rounds(monitor);
        }

        public void Dispose()
        {
            try
            {
                Directory.Delete(Folder, true);
            }
            catch (IOException)
            {
            }
        }

        public class Rounds : IDisposable
        {
            private readonly Monitor monitor;
            private readonly SemaphoreSlim done = new SemaphoreSlim(0);

            public Rounds(Monitor monitor)
            {
                this.monitor = monitor;
                monitor.ScanDone += (id, interval) => done.Release();
                monitor.KeepAlive = true;
                monitor.Start();
                Wait();
            }

            /// <summary>
            /// Runs one more round and waits for it.
            /// </summary>
            public void Again()
            {
                monitor.ScanNow();
                Wait();
            }

            private void Wait()
            {
                Assert.True(done.Wait(TimeSpan.FromSeconds(60)), "the monitor's round did not end");
            }

            public void Dispose()
            {
                monitor.KeepAlive = false;
                monitor.ScanNow();
            }
        }
    }
}
