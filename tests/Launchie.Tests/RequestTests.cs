/*
 * Tests the Request class directly against a TcpListener on a free loopback port, so each test
 * scripts the exact response bytes. ServeOnce accepts a single connection on a background task. It
 * reads the request head, writes the given answer and returns what it read, so the test can also
 * check what Request sent.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Valleto.Net;
using Xunit;

namespace LaunchieTests {
    /// <summary>
    /// Valleto's Request against a raw server on 127.0.0.1 that answers one connection with the
    /// given bytes.
    /// </summary>
    public class RequestTests {
        /// <summary>
        /// Port 0 lets the system choose a free port, which Url reads back.
        /// </summary>
        private readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);

        public RequestTests() { this.listener.Start(); }

        private string Url { get { return "http://127.0.0.1:" + ((IPEndPoint)this.listener.LocalEndpoint).Port + "/file.txt"; } }

        /// <summary>Reads the request head, answers, then waits until the client closes or closes itself; gives the request.</summary>
        private Task<string> ServeOnce(string response, bool waitForClient) {
            return Task.Run(() => {
                using (TcpClient client = this.listener.AcceptTcpClient()) {
                    NetworkStream stream = client.GetStream();
                    StringBuilder request = new StringBuilder();
                    // Reading one byte at a time stops exactly at the blank line that ends the
                    // head.
                    while (!request.ToString().EndsWith("\r\n\r\n")) { request.Append((char)stream.ReadByte()); }
                    byte[] answer = Encoding.ASCII.GetBytes(response);
                    stream.Write(answer, 0, answer.Length);
                    // With waitForClient the task ends only once the client closes, so awaiting it
                    // after Dispose shows that the connection was closed.
                    while (waitForClient && stream.Read(new byte[16], 0, 16) > 0) { }
                    return request.ToString();
                }
            });
        }

        [Fact]
        public async Task SendsHeadersReadsResponseHeadersAndClosesTheConnection() {
            // Header names match regardless of case, and of the repeated X-Rep the last value is
            // given.
            Task<string> served = this.ServeOnce("HTTP/1.1 200 OK\r\nContent-Type:text/plain\r\nX-Rep: a\r\nx-rep: b\r\nContent-Length: 2\r\n\r\nhi", true);
            Request request = new Request(this.Url);
            request.SetRequestHeader("X-Game", "abc");
            request.FetchResponse();

            Assert.Equal("text/plain", request.GetResponseHeader("content-TYPE"));
            Assert.Equal("b", request.GetResponseHeader("X-REP"));
            byte[] body = new byte[2];
            Assert.Equal(2, request.GetResponseStream().Read(body, 0, 2));
            Assert.Equal("hi", Encoding.ASCII.GetString(body));

            request.Dispose();
            Assert.Same(served, await Task.WhenAny(served, Task.Delay(5000)));
            Assert.StartsWith("GET /file.txt HTTP/1.1\r\n", await served);
            Assert.Contains("\r\nX-Game: abc\r\n", await served);
        }

        [Fact]
        public async Task ConnectionClosedBeforeTheHeadersEndThrows() {
            // The answer stops inside a header name before the server closes, and FetchResponse
            // must then throw an IOException within five seconds instead of waiting.
            _ = this.ServeOnce("HTTP/1.1 200 OK\r\nContent-Le", false);
            Request request = new Request(this.Url);
            Task fetch = Task.Run(request.FetchResponse);

            Assert.Same(fetch, await Task.WhenAny(fetch, Task.Delay(5000)));
            await Assert.ThrowsAsync<IOException>(() => fetch);
        }
    }
}
