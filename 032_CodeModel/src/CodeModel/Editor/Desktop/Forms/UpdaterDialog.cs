/*
 * Offers a newer version with its release notes and, on Update, starts the updater program or, if
 * it is missing and the user agrees, opens the download page. Both launch paths set Result to true
 * and then quit the application; Cancel closes with Result left false.
 */
using Eto.Drawing;
using Eto.Forms;
using CodeModel.Editor.Desktop.Licencing;
using CodeModel.Editor.Desktop.Updater;
using System;
using System.Diagnostics;
using System.IO;

namespace CodeModel.Editor.Desktop.Forms
{
    /// <summary>
    /// Its result is true when the editor quits for the update.
    /// </summary>
    public class UpdaterDialog : Dialog<bool>
    {
        public UpdaterDialog()
        {
            this.InitializeComponent();
        }

        void InitializeComponent()
        {
            this.Title = "Update Available";

            this.DefaultButton = new Button { Text = "Update" };
            this.DefaultButton.Click += this.DefaultButton_Click;

            this.AbortButton = new Button { Text = "C&ancel" };
            this.AbortButton.Click += (sender, e) => this.Close();

            var buttons = new TableLayout
            {
                Rows =
                {
                    new TableRow(
                        null, // scaling
                        this.DefaultButton, this.AbortButton)
                },
                Spacing = new Size(5, 5)
            };

            var layout = new StackLayout { Padding = new Padding(10), Spacing = 5 };

            layout.Items.Add(new Label { Text = $"Version {UpdateManager.NewVersion} is available to download." });
            layout.Items.Add(new Label { Text = $"You are running Version {1.12m}." });
            layout.Items.Add(new Label { Text = "Release Notes:" });
            layout.Items.Add(new StackLayoutItem(new TextArea { Text = UpdateManager.LatestVersionReleaseNotes, Width = 300, Height = 300, ReadOnly = true }, true));
            layout.Items.Add(new StackLayoutItem { Control = buttons, HorizontalAlignment = HorizontalAlignment.Right, Expand = false });

            Content = layout;
        }

        void DefaultButton_Click(object sender, EventArgs e)
        {
            var updaterFilepath = UpdateManager.UpdaterFilepath;

            if (!File.Exists(updaterFilepath))
            {
                // Answering No leaves the dialog open with nothing launched.
                if (MessageBox.Show("Updater not found. Proceed to the website to install this update manually?", MessageBoxButtons.YesNo, MessageBoxType.Question) == DialogResult.Yes)
                {
                    // UseShellExecute lets the system open the address in its default handler
                    // instead of treating it as an executable.
                    Process.Start(new ProcessStartInfo(string.Format("{0}/download.html", "http://downloads.example")) { UseShellExecute = true });
                    Result = true;
                    Application.Instance.Quit();
                }
            }
            else
            {
                Process.Start(updaterFilepath);
                Result = true;
                Application.Instance.Quit();
            }
        }
    }
}
