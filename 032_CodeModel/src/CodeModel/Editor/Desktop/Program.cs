using System;
using System.IO;
using CodeModel.Blockly;
using CodeModel.Editor.Desktop.Forms;
using CodeModel.Editor.Desktop.Licencing;
using CodeModel.Editor.Desktop.Updater;
using Eto;
using Eto.CodeModel;
using Eto.Forms;

namespace CodeModel.Editor.Desktop
{
    static class Program
    {
        /// <summary>
        /// Starts the editor on the platform Eto finds: the 3D view's handler and the dark theme
        /// come from Eto.CodeModel.Wpf; the licence is chosen or checked first, then updates.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            var application = new Application(Platform.Detect);
            Platform.Instance.Add(typeof(MonogameSurface.IMonogameSurface), () => Activator.CreateInstance(Type.GetType("CodeModel.Editor.Desktop.Controls.MonogameSurfaceHandler, Eto.CodeModel.Wpf", true)));
            DarkSkin.Apply();

            LicenceManager.Load();
            if (UserConfigFile.Instance.IsFirstTimeUse || !LicenceManager.CurrentLicenceIsValid)
            {
                new StartupForm(true).ShowModal();
            }
            if (!LicenceManager.CurrentLicenceIsValid)
            {
                return;
            }

            // The editor does not open while the updater replaces its files.
            if (UserConfigFile.Instance.CheckForUpdatesOnStartup && UpdateManager.CheckForUpdate() && new UpdaterDialog().ShowModal())
            {
                return;
            }

            // Failed boolean operations are logged in the user's CodeModel folder; unsaved sessions
            // are backed up when the editor closes.
            BProject.ErrorLogFile = Path.Combine(Directory.CreateDirectory(UserConfigFile.Folder).FullName, "errors.log");
            application.Terminating += BProject.saveSession.Instance_Terminating;
            application.Run(new MainForm());
        }
    }
}
