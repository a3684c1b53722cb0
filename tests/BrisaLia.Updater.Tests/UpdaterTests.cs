/*
 * Runs the updater end to end, once per test, in a fresh temp tree. The constructor builds that
 * tree: the updater's build output copied into Install/Updater, an App folder at version 1.12, and
 * a release list with patches under server/releases. It also picks a free loopback port and sets
 * the user-data folder. A test starts the server only if it wants it reachable, then calls
 * RunUpdater with its console answers and checks the output and App's files. Dispose stops the
 * server and deletes the tree. Parallel runs are turned off because each test sets the
 * process-wide XDG_CONFIG_HOME.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using CodeModel.Editor.Desktop.Licencing;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BrisaLia.Updater.Tests
{
    /// <summary>
    /// The updater run as a user runs it (under Mono) from an install tree, against the update
    /// server stand-in on this machine.
    /// </summary>
    public class UpdaterTests : IDisposable
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so each test gets its own random folder.
        /// </summary>
        readonly string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        /// <summary>
        /// The same number goes to the server's listener prefix and to the updater's
        /// CODEMODEL_UPDATE_SERVER.
        /// </summary>
        readonly int port;
        /// <summary>
        /// This stays null unless StartServer runs, so the unreachable-server test leaves the port
        /// unbound and Dispose has nothing to stop.
        /// </summary>
        HttpListener server;

        string Install => Path.Combine(dir, "install");
        /// <summary>
        /// This is the XDG_CONFIG_HOME for both this process and the updater, so a licence written
        /// under it here is the one the updater finds.
        /// </summary>
        string UserData => Path.Combine(dir, "user");

        public UpdaterTests()
        {
            // The updater's build output, in its place in an install: Updater/ beside App/.
            var configuration = Path.GetFileName(Path.GetDirectoryName(AppContext.BaseDirectory.TrimEnd('/')));
            // The configuration is the folder above the base directory. For example, a base of
            // .../bin/Release/<framework>/ loses its trailing '/', and its parent's name gives
            // "Release". The updater's build is then found five levels up, in the sibling updater
            // project under that configuration and net48.
            var build = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "..", "033_BrisaLiaUpdater", "bin", configuration, "net48"));
            Directory.CreateDirectory(Path.Combine(Install, "Updater"));
            // Only top-level files are copied; subfolders of the build output are not.
            foreach (var file in Directory.GetFiles(build))
                File.Copy(file, Path.Combine(Install, "Updater", Path.GetFileName(file)));
            Directory.CreateDirectory(Path.Combine(Install, "App"));
            // This is the installed version the updater starts from, and each patch below rewrites
            // it.
            File.WriteAllText(Path.Combine(Install, "App", "version.txt"), "1.12");

            // Releases 1.10 (older, no patch), 1.13, 1.14 and 1.15, each patch rewriting version.txt.
            var releases = Path.Combine(dir, "server", "releases");
            Directory.CreateDirectory(releases);
            // 1.10 is listed but older than the installed 1.12 and has no patch folder. The trial
            // test expects exactly three patches, so 1.10 must not be fetched.
            File.WriteAllText(Path.Combine(releases, "releasepaths.xml"), "<ReleasePathsData><Paths>" + string.Concat(new[] { "1.10", "1.13", "1.14", "1.15" }.Select(v => $"<ReleasePath><Version>{v}</Version></ReleasePath>")) + "</Paths></ReleasePathsData>");
            foreach (var version in new[] { "1.13", "1.14", "1.15" })
            {
                Directory.CreateDirectory(Path.Combine(releases, version));
                using (var zip = ZipFile.Open(Path.Combine(releases, version, "patch.zip"), ZipArchiveMode.Create))
                {
                    // Each patch sets version.txt to its own version and adds a note named for it.
                    // The final version shows which patch came last, and the notes show that every
                    // patch ran.
                    using (var writer = new StreamWriter(zip.CreateEntry("App/version.txt").Open())) writer.Write(version);
                    using (var writer = new StreamWriter(zip.CreateEntry($"App/note-{version}.txt").Open())) writer.Write("added");
                }
            }

            // Binding port 0 lets the OS choose a free port, and stopping the listener at once
            // frees it for the update server.
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            // Set here as well for the licence calls the tests make in this process; RunUpdater
            // passes the same folder to the updater.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", UserData);
        }

        public void Dispose()
        {
            server?.Stop();
            Directory.Delete(dir, true);
        }

        /// <summary>
        /// Serves the server folder, whose releases subfolder holds the list and the patches, on
        /// the port chosen in the constructor.
        /// </summary>
        void StartServer() => server = UpdateServer.Server.Start(Path.Combine(dir, "server"), $"http://127.0.0.1:{port}/");

        /// <summary>
        /// Standard input is written and then closed, so a prompt after the given answers reads end
        /// of stream instead of waiting. The test fails if the run exceeds 60 seconds or exits
        /// non-zero.
        /// </summary>
        string RunUpdater(string input)
        {
            var start = new ProcessStartInfo("mono", Path.Combine(Install, "Updater", "BrisaLia.Updater.exe"))
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                UseShellExecute = false,
            };
            start.Environment["XDG_CONFIG_HOME"] = UserData;
            start.Environment["CODEMODEL_UPDATE_SERVER"] = $"http://127.0.0.1:{port}";
            using (var process = Process.Start(start))
            {
                process.StandardInput.Write(input);
                process.StandardInput.Close();
                // Reading starts before the wait, so a full output pipe cannot stall the updater
                // before it exits.
                var output = process.StandardOutput.ReadToEndAsync();
                Assert.True(process.WaitForExit(60000), "the updater did not finish");
                Assert.Equal(0, process.ExitCode);
                return output.Result;
            }
        }

        string App(string file) => Path.Combine(Install, "App", file);

        [Fact]
        public void OnATrialTheNewerPatchesAreAppliedOneAfterTheOther()
        {
            // A trial started in this process; with empty input, the test expects every newer
            // patch to be applied without a prompt.
            Assert.True(LicenceManager.TryStartTrialLicence());
            StartServer();

            var output = RunUpdater("");

            // 1.15 shows the patches ran in order, the notes show none was skipped, and one "Copy
            // Complete" is expected per patch.
            Assert.Equal("1.15", File.ReadAllText(App("version.txt")));
            Assert.All(new[] { "1.13", "1.14", "1.15" }, v => Assert.True(File.Exists(App($"note-{v}.txt"))));
            Assert.Equal(3, Regex.Matches(output, "Copy Complete").Count);
            Assert.DoesNotContain("ERROR", output);
        }

        [Fact]
        public void AFullLicenceThatDoesNotVerifyStopsTheUpdaterWithOneMessageAndMenu()
        {
            // The licence sits under the user folder, in a folder named for the installed version
            // 1.12.
            var licence = Path.Combine(UserData, "CodeModel", "1.12", "licence.lic");
            Directory.CreateDirectory(Path.GetDirectoryName(licence));
            // The licence has a random id and an expiry one year ahead in RFC 1123 ("r") form. The
            // test expects it not to verify and to produce the expired message.
            File.WriteAllText(licence, $"<License><Id>{Guid.NewGuid()}</Id><Type>Standard</Type><Expiration>{DateTime.UtcNow.AddYears(1):r}</Expiration></License>");
            StartServer();

            // "2" picks the Quit entry of the menu checked below.
            var output = RunUpdater("2\n");

            // Single fails on a repeat, so both the message and the menu must appear exactly once.
            Assert.Single(Regex.Matches(output, "Your Licence Has Expired"));
            Assert.Single(Regex.Matches(output, "2: Quit"));
            // No download has started, and the install stays at 1.12.
            Assert.DoesNotContain("Downloading", output);
            Assert.Equal("1.12", File.ReadAllText(App("version.txt")));
        }

        [Fact]
        public void AnUnreachableServerIsReportedAndNothingChanges()
        {
            // StartServer is not called, so nothing listens on the chosen port. One empty line is
            // the only input.
            var output = RunUpdater("\n");

            Assert.Contains("Download Failed: Unable to download the patch list.", output);
            Assert.Equal("1.12", File.ReadAllText(App("version.txt")));
        }
    }
}
