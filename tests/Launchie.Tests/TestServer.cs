/*
 * Serves an in-memory update repository over HttpListener and builds zip patches for the updater
 * tests. The constructor starts a background loop that takes one request at a time, records its
 * method, path and headers, and answers from Files. Tests change Files and read Requests while
 * that loop runs, and additions to Requests are made under a lock. CleanTemp empties a game's temp
 * folder, and test parallelization is off for the whole assembly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace LaunchieTests {
    /// <summary>
    /// An update repository on 127.0.0.1: serves Files by path (500 for a null entry, 404 otherwise,
    /// "/" always answers, for setBackupConnectorTest), closes the connection after each response
    /// and records the requests as "METHOD path" with their headers.
    /// </summary>
    sealed class TestServer : IDisposable {
        private readonly HttpListener listener = new HttpListener();
        public readonly Dictionary<string, byte[]> Files = new Dictionary<string, byte[]>();
        public readonly List<KeyValuePair<string, WebHeaderCollection>> Requests = new List<KeyValuePair<string, WebHeaderCollection>>();
        public readonly string Url = "http://127.0.0.1:" + FreePort();

        public TestServer() {
            this.Files["/"] = new byte[] { 111, 107 };
            this.listener.Prefixes.Add(this.Url + "/");
            this.listener.Start();
            Task.Run(this.Serve);
        }

        /// <summary>
        /// Binding port 0 gets a free port from the system, which is released again so HttpListener
        /// or a test can use it.
        /// </summary>
        public static int FreePort() {
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        private async Task Serve() {
            while (true) {
                HttpListenerContext context;
                // GetContextAsync throws once Dispose closes the listener, and that ends the loop.
                try { context = await this.listener.GetContextAsync(); } catch (Exception) { return; }

                HttpListenerRequest request = context.Request;
                WebHeaderCollection headers = new WebHeaderCollection();
                // The headers are copied into a collection of their own, stored with the request's
                // key.
                headers.Add(request.Headers);
                lock (this.Requests) {
                    this.Requests.Add(new KeyValuePair<string, WebHeaderCollection>(request.HttpMethod + " " + request.Url.AbsolutePath, headers));
                }

                HttpListenerResponse response = context.Response;
                // With KeepAlive off, each connection closes after its answer, so every client
                // request opens a new one.
                response.KeepAlive = false;
                byte[] body;
                bool known = this.Files.TryGetValue(request.Url.AbsolutePath, out body);
                // A path mapped to null is known and gets 500, while an unknown path gets 404;
                // both answers have an empty body.
                if (body == null) {
                    response.StatusCode = known ? 500 : 404;
                    body = new byte[0];
                }
                response.ContentLength64 = body.Length;
                // A HEAD answer carries the Content-Length but no body.
                if (request.HttpMethod != "HEAD") { response.OutputStream.Write(body, 0, body.Length); }
                response.Close();
            }
        }

        public void Dispose() { this.listener.Close(); }

        /// <summary>
        /// A patch holding a.txt, an empty folder, dir/b.txt and that many random bytes (40 KB
        /// make the download take several blocks).
        /// </summary>
        public static byte[] Patch(int noiseBytes) {
            MemoryStream memory = new MemoryStream();
            using (ZipArchive zip = new ZipArchive(memory, ZipArchiveMode.Create, true)) {
                Write(zip, "a.txt", new byte[] { 65 });
                // A name ending in a slash makes a folder entry with no data.
                zip.CreateEntry("empty/");
                Write(zip, "dir/b.txt", new byte[] { 66 });
                byte[] noise = new byte[noiseBytes];
                // Seed 7 makes the noise the same on every run, and random bytes barely compress,
                // so the zip grows by about noiseBytes.
                new Random(7).NextBytes(noise);
                Write(zip, "noise.bin", noise);
            }
            return memory.ToArray();
        }

        private static void Write(ZipArchive zip, string name, byte[] data) {
            using (Stream entry = zip.CreateEntry(name).Open()) { entry.Write(data, 0, data.Length); }
        }

        /// <summary>The library's temp folder for a game, emptied for a fresh run.</summary>
        public static string CleanTemp(string game) {
            string temp = "/var/tmp/Crafty/" + game + "/";
            // Deleting the folder recursively removes patch folders and logs left over from
            // earlier runs.
            if (Directory.Exists(temp)) { Directory.Delete(temp, true); }
            return temp;
        }
    }
}
