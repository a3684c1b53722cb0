/*
 * Drives an EditorHost through whole editor jobs without windows and checks what ends up on disk:
 * an OBJ export read back under a decimal-comma culture, a workspace renamed through its list
 * item, the unsaved-session backup, the recent-file list and the licence states. The constructor
 * points XDG_CONFIG_HOME at a fresh temporary folder before any test code reads settings, so each
 * test starts with empty user data, and Dispose removes that folder together with the host. Test
 * parallelization is off for the assembly because the environment variables, the current culture
 * and the static UserConfigFile and LicenceManager are shared by the whole process.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Xml.Linq;
using CodeModel.Blockly;
using CodeModel.Blockly.Models;
using CodeModel.Blockly.Tests;
using CodeModel.Editor.Desktop;
using CodeModel.Editor.Desktop.Forms;
using CodeModel.Editor.Desktop.Licencing;
using Ode.Model;
using SandboxLib.Utils;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CodeModel.Editor.Tests
{
    /// <summary>
    /// The editor program's own jobs that run without its windows: the export panel's export, a
    /// workspace renamed in the list, the backup setting, and the licence.
    /// </summary>
    public class EditorProgramTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new class instance for every test, so each test gets its own host and no
        /// project carries over from one test to the next.
        /// </summary>
        readonly EditorHost editor = new EditorHost();
        /// <summary>
        /// A unique name under the temp path; nothing here creates the folder, so Dispose checks
        /// that it exists before deleting it.
        /// </summary>
        readonly string userData = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));

        public EditorProgramTests()
        {
            // The user's application data (settings, licence) for this test alone.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", userData);
        }

        public void Dispose()
        {
            editor.Dispose();
            if (Directory.Exists(userData))
                Directory.Delete(userData, true);
        }

        [Fact]
        public void AnExportItemIsWrittenAsAnObjOfQuadsThatReadsBack()
        {
            editor.CreateProject("shapes");
            // A Box extrusion keeps the 10 by 10 square along the whole 20-long line and leaves
            // both ends open, so the mesh is four side walls and no caps.
            var item = editor.AddItem("crate", Workspaces.Xml(Workspaces.Pattern("crate", "p1", 20, shape: Shape.Box)), TimelineTabItemType.Pattern);
            editor.Open(item);
            editor.Update();
            var export = editor.AddExportItem("export");
            export.ExportInfo.ProcessName = "crate";
            export.ExportInfo.Format = ExportItemFormat.OBJ;
            export.ExportInfo.PolyFormat = ExportPolyFormat.Quads;

            // Written and read on a system with a decimal comma.
            var culture = CultureInfo.CurrentCulture;
            // Switching to a decimal-comma culture checks that numbers are written and parsed
            // invariantly; the finally block restores the culture so later tests are not affected.
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                ExportModelPanel.AsyncExport(export);

                var obj = export.ExportInfo.GetFullFilepath() + ".obj";
                var faces = File.ReadAllLines(obj).Where(l => l.StartsWith("f ")).ToList();
                Assert.Equal(4, faces.Count);
                // Each face line splits into the "f" token plus four vertex references, which
                // makes it a quad rather than two triangles.
                Assert.All(faces, f => Assert.Equal(5, f.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length));

                // Read back: the box's 8 corners at a hundredth of the size, 4 of them to a face.
                var vertices = ODEModel.ImportObj(obj, out var indices, out _);
                Assert.Equal(8, vertices.Count);
                // 16 indices are 4 faces with 4 corners each, and all of them falling in 0..7
                // means the faces share the 8 corners instead of repeating them.
                Assert.Equal(16, indices.Count);
                Assert.All(indices, i => Assert.InRange(i, 0, 7));
                // The 20-long line at a hundredth of the size is 0.2, so the lowest corner is
                // expected at -0.2 on Y, compared to four decimal places.
                Assert.Equal(-0.2f, vertices.Min(v => v.Position.Y), 4);
            }
            finally
            {
                CultureInfo.CurrentCulture = culture;
            }
        }

        [Fact]
        public void AWorkspaceRenamedInTheListKeepsItsNewNameInTheProject()
        {
            var file = editor.CreateProject("shapes");
            var item = editor.AddItem("box", Workspaces.Xml(Workspaces.Pattern("box", "p1", 20)), TimelineTabItemType.Pattern);
            editor.Project.Save(false);

            // Setting Name on a list item that wraps the timeline item is the rename; the save
            // that follows must move box.item to crate.item.
            new WorkspaceListItem(item, null).Name = "crate";
            editor.Project.Save(false);

            var projectDir = editor.Project.project.ProjectDir;
            Assert.True(File.Exists(Path.Combine(projectDir, "crate.item")));
            Assert.False(File.Exists(Path.Combine(projectDir, "box.item")));
            // Reopening the project from disk shows the new name was saved, both as the item's
            // file name and as its single tab's name.
            editor.OpenProject(file);
            var loaded = Assert.IsType<TimelineItem>(Assert.Single(editor.Project.project.Root.Children));
            Assert.Equal(("crate.item", "crate"), (loaded.Name, loaded.TabItems.Single().Name));
        }

        [Fact]
        public void TheBackupSettingKeepsAnUnsavedSessionWhenItCloses()
        {
            // The setting lives in the shared UserConfigFile instance, so the test turns it off
            // again at the end.
            UserConfigFile.Instance.SetBackupUnsavedSessions(true);
            editor.CreateProject("shapes");
            editor.AddItem("box", Workspaces.Xml(Workspaces.Pattern("box", "p1", 20)), TimelineTabItemType.Pattern);
            var solutionDir = editor.Project.project.SolutionDir;

            // Closing the session while the project is unsaved triggers the backup, which is
            // expected under the solution directory in _unsavedSessions_/Session/<project name>.
            BProject.saveSession.CloseSession();

            Assert.True(File.Exists(Path.Combine(solutionDir, "_unsavedSessions_", "Session", "shapes", "box.item")));
            UserConfigFile.Instance.SetBackupUnsavedSessions(false);
        }

        [Fact]
        public void ARecentFileIsKeptForTheNextStart()
        {
            UserConfigFile.Instance.AddRecentFile("/projects/a.bproj");
            UserConfigFile.Instance.AddRecentFile("/projects/b.bproj");

            // b was added last and must come first; loading config.xml as a new instance shows
            // that the list reached the file and is not only held in memory.
            var next = XmlFile.Load<UserConfigFile>(Path.Combine(UserConfigFile.Folder, "config.xml"));
            Assert.Equal(new[] { "/projects/b.bproj", "/projects/a.bproj" }, next.RecentFiles);
        }

        [Fact]
        public void OnlyATrialStartedOnThisMachinePassesTheLicenceCheckUntilItEnds()
        {
            // The user-data folder is still empty, so there is neither a licence nor a trial file.
            LicenceManager.Load();
            Assert.Equal((LicenceManager.LicenceState.FirstTimeLoad, false), (LicenceManager.CurrentLicenceState, LicenceManager.CurrentLicenceIsValid));

            Assert.True(LicenceManager.TryStartTrialLicence());
            Assert.Equal((Portable.Licensing.LicenseType.Trial, 30), (LicenceManager.Type, LicenceManager.DaysRemaining));
            // A second start fails because a trial has already been started in this user-data
            // folder.
            Assert.False(LicenceManager.TryStartTrialLicence());

            // Once its 30 days are over.
            var trial = Path.Combine(userData, "CodeModel", "trial.lic");
            // Backdating the start by 31 days puts the trial one day past its 30.
            new XElement("Trial", new XElement("Started", DateTime.UtcNow.AddDays(-31).ToString("o"))).Save(trial);
            LicenceManager.Load();
            Assert.Equal((LicenceManager.LicenceState.TrialExpired, false), (LicenceManager.CurrentLicenceState, LicenceManager.CurrentLicenceIsValid));

            // A full licence whose signature cannot be verified.
            var licence = Path.Combine(userData, "CodeModel", "1.12", "licence.lic");
            Directory.CreateDirectory(Path.GetDirectoryName(licence));
            // The expiry lies a year ahead and no signature element is present, so the expiry is
            // not what makes Load report Invalid.
            File.WriteAllText(licence, $"<License><Id>{Guid.NewGuid()}</Id><Type>Standard</Type><Expiration>{DateTime.UtcNow.AddYears(1):r}</Expiration><Customer><Email>a@b.example</Email></Customer></License>");
            LicenceManager.Load();
            Assert.Equal((LicenceManager.LicenceState.Invalid, false), (LicenceManager.CurrentLicenceState, LicenceManager.CurrentLicenceIsValid));
        }

        [Fact]
        public void OnlineActivationIsRefusedByTheLicensingServer()
        {
            // Binding to port 0 lets the system pick a free port, which is read and then released
            // so the test server can take it.
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            var port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            var server = LicenceServer.Server.Start($"http://127.0.0.1:{port}/");
            // The manager is pointed at the local server through this variable, and the finally
            // block clears it again.
            Environment.SetEnvironmentVariable("CODEMODEL_LICENSING_SERVER", $"http://127.0.0.1:{port}");
            try
            {
                // Result blocks until the activation finishes; the local server refuses the key,
                // and its message is expected back unchanged.
                var (success, message) = LicenceManager.ActivateFullLicence("a@b.example", "KEY-1").Result;
                Assert.Equal((false, "This licence could not be confirmed."), (success, message));
                LicenceManager.Load();
                // Reloading after the refusal finds no licence type, so the refused activation
                // saved nothing.
                Assert.Null(LicenceManager.Type);
            }
            finally
            {
                server.Stop();
                Environment.SetEnvironmentVariable("CODEMODEL_LICENSING_SERVER", null);
            }
        }
    }
}
