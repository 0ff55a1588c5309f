/*
 * Test helpers locate the build output two folders above the test assembly, read built and sample
 * files, make unique temp folders, write and load a package folder, and find a loopback port.
 * LocalServer starts python3, collects its standard output and polls the port until a connection
 * succeeds; disposing kills it if still running and waits for exit. Tests in the assembly run one
 * at a time.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace lanvoRo.Component.Tests
{
    /// <summary>
    /// Folders, packages and built files for the tests.
    /// </summary>
    internal static class TestFiles
    {
        /// <summary>
        /// The assembly's CodeBase URI is turned into a local path, and Root is the folder two
        /// levels above that path's directory.
        /// </summary>
        public static readonly string Root = Path.GetFullPath(Path.Combine(
            Path.GetDirectoryName(new Uri(typeof(TestFiles).Assembly.CodeBase).LocalPath), "..", ".."));

        public static string NewDirectory()
        {
            // The "N" format gives 32 hex digits without dashes, so each call makes a new folder.
            string directory = Path.Combine(Path.GetTempPath(), "lanvoRo-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(directory);
            return directory;
        }

        /// <summary>
        /// Reads a built file: Built("TestProgram", "TestProgram.dll").
        /// </summary>
        public static byte[] Built(string project, string fileName)
        {
            return File.ReadAllBytes(Path.Combine(Root, "bin", project, fileName));
        }

        public static byte[] Sample(string fileName)
        {
            return File.ReadAllBytes(Path.Combine(Root, "stubs", "Sample", fileName));
        }

        /// <summary>
        /// Writes a folder package, its info body and its files given as name, content, name, content...; then loads it.
        /// </summary>
        public static Package WritePackage(string folder, string version, string info, params object[] files)
        {
            Directory.CreateDirectory(folder);
            StringBuilder list = new StringBuilder();
            // The files array must hold an even count of entries: a name, then its content. Byte
            // arrays are written as they are, and any other content is cast to string and encoded
            // as UTF-8.
            for (int i = 0; i < files.Length; i += 2)
            {
                string path = Path.Combine(folder, (string)files[i]);
                // This creates subfolders for names such as "lib/a.dll".
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllBytes(path, files[i + 1] as byte[] ?? Encoding.UTF8.GetBytes((string)files[i + 1]));
                list.AppendFormat("<file>{0}</file>", files[i]);
            }
            // The info text goes in as raw markup ahead of the files element.
            File.WriteAllText(Path.Combine(folder, "package.info"),
                string.Format("<package version=\"{0}\">{1}<files>{2}</files></package>", version, info, list));
            return Package.Load(folder);
        }

        public static int FreePort()
        {
            // Port 0 lets the system choose a free port, which is read and then released for the
            // caller.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }

    /// <summary>
    /// A local server from Debian's python3, bound to 127.0.0.1, ready once its port answers.
    /// </summary>
    internal sealed class LocalServer : IDisposable
    {
        private Process _Process;
        private StringBuilder _Output = new StringBuilder();

        public LocalServer(int port, string arguments)
        {
            // With -u, python writes output unbuffered, so lines arrive as they are printed.
            ProcessStartInfo start = new ProcessStartInfo("/usr/bin/python3", "-u " + arguments);
            start.UseShellExecute = false;
            start.RedirectStandardOutput = true;
            start.RedirectStandardError = true;
            this._Process = Process.Start(start);
            // Output events arrive on another thread, so both appending and the Output getter lock
            // the same builder.
            this._Process.OutputDataReceived += (sender, e) => { lock (this._Output) this._Output.AppendLine(e.Data); };
            this._Process.BeginOutputReadLine();
            this._Process.BeginErrorReadLine();

            // There are up to 100 tries, 100 ms apart, so about ten seconds plus connect time.
            for (int i = 0; i < 100; i++)
            {
                try
                {
                    using (new TcpClient("127.0.0.1", port))
                        return;
                }
                catch (SocketException)
                {
                    Thread.Sleep(100);
                }
            }
            // The caller never gets an object to dispose, so the process is stopped here before
            // throwing.
            this.Dispose();
            throw new TimeoutException("No server on port " + port + ": python3 " + arguments);
        }

        public string Output
        {
            get { lock (this._Output) return this._Output.ToString(); }
        }

        public void Dispose()
        {
            if (!this._Process.HasExited)
                this._Process.Kill();
            this._Process.WaitForExit();
        }
    }
}
