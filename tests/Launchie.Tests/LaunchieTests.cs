/*
 * Runs the updater class through the jobs a game needs against a TestServer repository: check,
 * release notes, size, download, extract and finish, plus headers, errors and the second
 * connector. The constructor fills the server with a versions.txt of two steps and a 1.0_1.1
 * folder holding the release notes and a patch padded with 40 KB of noise. Each test opens its
 * updater on an emptied temp folder named after its game, so leftovers from earlier runs can't
 * shift the numbered patch folders. Every test runs Check before Download, and Download before
 * Extract or Finish.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using Launchie;
using Xunit;
using Updater = Launchie.Launchie;

namespace LaunchieTests {
    /// <summary>
    /// The jobs a game runs through the class Launchie, against a repository on 127.0.0.1.
    /// </summary>
    public class LaunchieTests : IDisposable {
        private readonly TestServer server = new TestServer();
        private readonly byte[] patch = TestServer.Patch(40 * 1024);

        public LaunchieTests() {
            // Each line is a from/to pair, so from 1.0 the only step is 1.1.
            this.server.Files["/versions.txt"] = Encoding.ASCII.GetBytes("0.9 1.0\n1.0 1.1\n");
            this.server.Files["/1.0_1.1/release_notes.txt"] = Encoding.UTF8.GetBytes("Novidades da 1.1");
            this.server.Files["/1.0_1.1/patch.zip"] = this.patch;
        }

        public void Dispose() { this.server.Dispose(); }

        /// <summary>
        /// The connector test defaults to the server root, which always answers.
        /// </summary>
        private Updater Open(string game, string version = "1.0", string connectorTest = null) {
            TestServer.CleanTemp(game);
            Updater launchie = new Updater(this.server.Url, version, game);
            launchie.setBackupConnectorTest(connectorTest ?? this.server.Url + "/");
            return launchie;
        }

        [Fact]
        public void CheckReadsVersionsTxt() {
            Updater launchie = this.Open("test_check");
            Assert.Equal(1, launchie.Check());
            Assert.Equal("1.1", launchie.getAvailableVersion());

            // At version 1.1 no line starts from there, so Check returns 0.
            Assert.Equal(0, this.Open("test_check", "1.1").Check());

            CraftyResult result = null;
            Updater again = this.Open("test_check");
            again.Check(r => result = r);
            Assert.Equal(CraftyResult.CHECK_PATCH_EXISTS, result.Code);

            // A second check hands the callback the result it already has.
            result = null;
            again.Check(r => result = r);
            Assert.Equal(CraftyResult.CHECK_PATCH_EXISTS, result.Code);
        }

        [Fact]
        public void CheckFallsBackToConfigJsonAndDownloadsItsUrl() {
            // Without versions.txt the updater reads config.json; there 1.4, which has its own
            // url, beats 1.1 and 1.3.
            this.server.Files.Remove("/versions.txt");
            this.server.Files["/config.json"] = Encoding.ASCII.GetBytes(
                "{ \"patches\": [ { \"from\": \"1.0\", \"to\": [ \"1.1\", { \"ver\": \"1.4\", \"url\": \"" + this.server.Url + "/custom/p.zip\" } ] },"
                + " { \"from\": \"1.0\", \"to\": \"1.3\" } ] }");
            this.server.Files["/custom/p.zip"] = this.patch;
            string temp = TestServer.CleanTemp("test_config");

            Updater launchie = this.Open("test_config");
            Assert.Equal(1, launchie.Check());
            Assert.Equal("1.4", launchie.getAvailableVersion());

            launchie.Download();
            Assert.Contains(this.server.Requests, r => r.Key == "GET /custom/p.zip");
            // The first download of a run lands in folder 0.
            Assert.Equal(this.patch, File.ReadAllBytes(temp + "__patch/0/patch.zip"));
        }

        [Fact]
        public void DownloadReleaseNotesAndSize() {
            Updater launchie = this.Open("test_notes");
            launchie.Check();
            Assert.Equal("Novidades da 1.1", launchie.DownloadReleaseNotes());
            // The size is the package length divided by 1024, kept as a fraction, so it covers the
            // 40 KB of noise plus the zip's own overhead.
            Assert.Equal(this.patch.Length / 1024d, launchie.DownloadSize());
        }

        [Fact]
        public void DownloadSavesPatchAndReportsProgressUpTo100() {
            Updater launchie = this.Open("test_download");
            List<double> progress = new List<double>();
            bool done = false;
            launchie.setOnProgress(p => progress.Add(p));
            launchie.setOnDone(() => done = true);
            launchie.Check();
            launchie.Download();

            Assert.True(done);
            // More than two progress reports show that the body arrived in several blocks, and the
            // last report must be exactly 100.
            Assert.True(progress.Count > 2);
            Assert.All(progress, p => Assert.InRange(p, 0, 100));
            Assert.Equal(100, progress.Last());
            Assert.Equal(this.patch, File.ReadAllBytes("/var/tmp/Crafty/test_download/__patch/0/patch.zip"));

            CraftyResult result = null;
            int calls = 0;
            // A second download goes to folder 1 and leaves folder 0 as it was.
            launchie.Download(r => result = r, r => calls++);
            Assert.Equal(1, result.Code);
            Assert.True(calls > 0);
            Assert.True(File.Exists("/var/tmp/Crafty/test_download/__patch/1/patch.zip"));
        }

        [Fact]
        public void ExtractUnpacksThePatchInItsFolder() {
            // Both the plain and the callback form of Extract run, each under its own game name so
            // their folders don't clash.
            foreach (bool withCallbacks in new[] { false, true }) {
                string game = "test_extract_" + withCallbacks;
                Updater launchie = this.Open(game);
                launchie.Check();
                launchie.Download();

                CraftyResult result = null;
                int calls = 0;
                if (withCallbacks) {
                    launchie.Extract(r => result = r, r => calls++);
                    Assert.Equal(1, result.Code);
                    Assert.True(calls > 0);
                } else {
                    launchie.Extract();
                }

                // The entries, including the empty folder, land in the same folder as the package,
                // and patch.zip itself is gone afterwards.
                string folder = "/var/tmp/Crafty/" + game + "/__patch/0/";
                Assert.Equal("A", File.ReadAllText(folder + "a.txt"));
                Assert.Equal("B", File.ReadAllText(folder + "dir/b.txt"));
                Assert.True(Directory.Exists(folder + "empty"));
                Assert.False(File.Exists(folder + "patch.zip"));
            }
        }

        [Fact]
        public void ExtractRefusesEntriesOutsideThePatchFolder() {
            MemoryStream memory = new MemoryStream();
            // The entry name climbs out of the patch folder, so Extract must report -1 and write
            // nothing one level up.
            using (ZipArchive zip = new ZipArchive(memory, ZipArchiveMode.Create, true)) { zip.CreateEntry("../outside.txt"); }
            this.server.Files["/1.0_1.1/patch.zip"] = memory.ToArray();
            Updater launchie = this.Open("test_outside");
            launchie.Check();
            launchie.Download();

            CraftyResult result = null;
            // A null progress callback is passed here, and the result still arrives.
            launchie.Extract(r => result = r, null);
            Assert.Equal(-1, result.Code);
            Assert.False(File.Exists("/var/tmp/Crafty/test_outside/__patch/outside.txt"));
        }

        [Fact]
        public void HttpHeadersReachTheServerUntilRemoved() {
            Updater launchie = this.Open("test_headers");
            // Reads X-Game from the latest request for versions.txt. ForceCheck is used because a
            // repeated Check reuses its result and sends nothing.
            Func<string> lastHeader = () => this.server.Requests.Last(r => r.Key == "GET /versions.txt").Value["X-Game"];

            launchie.AddHttpHeader("X-Game", "abc");
            launchie.ForceCheck();
            Assert.Equal("abc", lastHeader());

            launchie.RemoveHttpHeader("X-Game");
            launchie.ForceCheck();
            Assert.Null(lastHeader());

            launchie.AddHttpHeader("X-Game", "abc");
            launchie.CleanHttpHeaders();
            launchie.ForceCheck();
            Assert.Null(lastHeader());
        }

        [Fact]
        public void RepositoryErrorsAreReportedAndLogged() {
            string temp = TestServer.CleanTemp("test_error");
            // FreePort gives a port that nothing listens on, so the connection fails with a
            // WebException. The exception reaches the error callback and its type name is written
            // to the error log in the temp folder.
            Updater launchie = new Updater("http://127.0.0.1:" + TestServer.FreePort(), "1.0", "test_error");
            launchie.setBackupConnectorTest(this.server.Url + "/");
            List<Exception> errors = new List<Exception>();
            launchie.setOnError(e => errors.Add(e));

            Assert.Equal(-1, launchie.Check());
            Assert.IsType<System.Net.WebException>(Assert.Single(errors));
            Assert.Contains(errors[0].GetType().Name, File.ReadAllText(temp + "crafty_error.txt"));

            // An HTTP error other than 404 on versions.txt is an error too, not "up to date".
            this.server.Files["/versions.txt"] = null;
            Updater failing = this.Open("test_error");
            Assert.Equal(-1, failing.Check());
            CraftyResult result = null;
            failing.Check(r => result = r);
            Assert.Equal(CraftyResult.ERROR, result.Code);
            Assert.IsType<System.Net.WebException>(result.Exception);

            // Every certificate the platform finds fault with is refused, in any request of the process.
#pragma warning disable SYSLIB0014 // WebRequest, which the library uses, still reads it.
            Assert.False(System.Net.ServicePointManager.ServerCertificateValidationCallback(null, null, null, System.Net.Security.SslPolicyErrors.RemoteCertificateChainErrors));
#pragma warning restore SYSLIB0014
        }

        [Fact]
        public void FinishWritesAndStartsTheUpdater() {
            // Patch(0) still holds the three small entries, only without noise.
            this.server.Files["/1.0_1.1/patch.zip"] = TestServer.Patch(0);
            Updater launchie = this.Open("test_finish");
            launchie.Check();
            launchie.Download();
            launchie.Extract();

            bool done = false;
            List<Exception> errors = new List<Exception>();
            launchie.setOnError(e => errors.Add(e));
            launchie.setOnDone(() => done = true);
            launchie.Finish();

            Assert.True(done);
            Assert.Empty(errors);
            // Finish leaves updater.jar in the working directory. In /proc cmdline, NUL bytes
            // separate the arguments, and the last three must be this process's id, 1 and the game
            // name.
            Assert.True(new FileInfo("updater.jar").Length > 0);
            // The updater runs, waiting for this process to end, with the game's name among its arguments.
            Assert.Contains(Directory.GetDirectories("/proc"), d => File.Exists(d + "/cmdline")
                && File.ReadAllText(d + "/cmdline").Contains("updater.jar\0CraftY\0")
                && File.ReadAllText(d + "/cmdline").EndsWith("\0" + Environment.ProcessId + "\01\0test_finish\0"));
        }

        [Fact]
        public void RequestConnectorGivesTheSameResults() {
            // WebRequest sends "Connection: Keep-Alive"; Valleto's Request asks for "Connection: close", as it reads each body to the end of the stream.
            foreach (bool viaRequest in new[] { false, true }) {
                // Counting the requests first lets the check below look only at this round's
                // requests.
                int before = this.server.Requests.Count;
                // With a connector-test URL of an unsupported scheme, every request must ask to
                // close the connection; with the server root, no request does.
                Updater launchie = this.Open("test_request", "1.0", viaRequest ? "unsupported://127.0.0.1/" : this.server.Url + "/");
                Assert.Equal(1, launchie.Check());
                Assert.Equal("1.1", launchie.getAvailableVersion());
                Assert.Equal("Novidades da 1.1", launchie.DownloadReleaseNotes());
                Assert.Equal(this.patch.Length / 1024d, launchie.DownloadSize());
                Assert.All(this.server.Requests.Skip(before), r => Assert.Equal(viaRequest, r.Value["Connection"] == "close"));
            }
        }
    }
}
