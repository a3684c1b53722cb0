/*
 * Shows a borderless welcome dialog that, on first use, asks whether to check for updates and back
 * up unsaved sessions, and may show a licence panel. Done saves those choices to the user config,
 * then closes only if the licence panel, when present, accepts its option; the abort button quits
 * or just closes.
 */
using Eto.Drawing;
using Eto.Forms;
using CodeModel.Editor.Desktop.Licencing;
using CodeModel.Editor.Desktop.Updater;
using System;

namespace CodeModel.Editor.Desktop.Forms
{
    public class StartupForm : Dialog
    {
        public readonly bool closeShutsDownApplication;
        /// <summary>
        /// Null means the licence panel appears only for an invalid or trial licence; true or false
        /// forces it on or off.
        /// </summary>
        public readonly bool? overrideShowLicence;

        public CheckBox checkForUpdatesCheckbox, makeBackupsCheckbox;
        public LicencePanel licence;

        public StartupForm(bool closeShutsDownApplication, bool? overrideShowLicence = null)
        {
            this.closeShutsDownApplication = closeShutsDownApplication;
            this.overrideShowLicence = overrideShowLicence;
            this.InitializeComponent();
        }

        void InitializeComponent()
        {
            this.Title = "Welcome to Code Model";
            this.Icon = MainForm.WaveformIcon;
            this.WindowStyle = WindowStyle.None;

            this.DefaultButton = new Button { Text = "Done" };
            this.DefaultButton.Click += this.DefaultButton_Click;

            this.AbortButton = new Button { Text = closeShutsDownApplication ? "Quit" : "Close" };
            this.AbortButton.Click += this.AbortButton_Click;

            var buttons = new TableLayout
            {
                Rows =
                {
                    new TableRow(
                        null, // scaling
                        this.DefaultButton, this.AbortButton)
                },
                Spacing = new Size(5, 5),
                Padding = new Padding(0, 2)
            };

            var layout = new StackLayout { Padding = new Padding(10), Spacing = 5 };

            if(UserConfigFile.Instance.IsFirstTimeUse)
            {
                layout.Items.Add(new Label { Text = "Please setup your product" });

                layout.Items.Add(new GroupBox
                {
                    Text = "Updates",
                    Content = new StackLayout
                    {
                        Padding = new Padding(15, 10),
                        Items =
                        {
                            new StackLayoutItem(this.checkForUpdatesCheckbox = new CheckBox{ Text = "Check for Updates on Startup", Checked = true }, false),
                            new StackLayoutItem(this.makeBackupsCheckbox = new CheckBox{ Text = "Backup Unsaved Sessions", Checked = true }, false)
                        }
                    }
                });
            }

            if (overrideShowLicence ?? (!LicenceManager.CurrentLicenceIsValid || LicenceManager.Type == Portable.Licensing.LicenseType.Trial))
                layout.Items.Add(licence = new LicencePanel());

            layout.Items.Add(new StackLayoutItem { Control = buttons, HorizontalAlignment = HorizontalAlignment.Right, Expand = false });

            Content = layout;
        }

        void DefaultButton_Click(object sender, EventArgs e)
        {
            // The checkboxes are created only when this flag held during layout, so this test must
            // match that one.
            if (UserConfigFile.Instance.IsFirstTimeUse)
            {
                UserConfigFile.Instance.CheckForUpdatesOnStartup = this.checkForUpdatesCheckbox.Checked ?? false;
                UserConfigFile.Instance.SetBackupUnsavedSessions(this.makeBackupsCheckbox.Checked ?? false);
                UserConfigFile.Instance.Save();
            }

            if (licence != null)
            {
                // Returning skips Close, so the dialog stays open and the user can change the
                // licence choice.
                if (licence.ProcessSelectedOption() == false)
                    return;
            }

            this.Close();
        }

        void AbortButton_Click(object sender, EventArgs e)
        {
            if (this.closeShutsDownApplication)
                Application.Instance.Quit();
            else
                this.Close();
        }
    }
}
