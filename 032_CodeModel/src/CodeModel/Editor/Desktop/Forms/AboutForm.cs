/*
 * Shows two licensing dialogs. The about dialog takes its name and description from the entry
 * assembly's attributes, with fixed fallbacks, loads an embedded licence text and shows the trial
 * or full status from LicenceManager. In trial mode, its buy link closes the dialog and opens the
 * startup form. The activation dialog starts online activation as soon as it is built, shows the
 * result on the UI thread, reports it through a callback and closes itself.
 */
using Eto;
using Eto.CodeModel;
using Eto.Drawing;
using Eto.Forms;
using System;
using System.IO;
using System.Reflection;
using CodeModel.Editor.Desktop.Licencing;
using Portable.Licensing;

namespace CodeModel.Editor.Desktop.Forms
{
    public class AboutDialog : Dialog
    {
        public AboutDialog()
        {
            InitializeComponent();
        }

        private void InitializeComponent()
        {
            Title = "Waveform";
            Icon = MainForm.WaveformIcon;

            Assembly assembly = Assembly.GetEntryAssembly();

            string copyRightText = assembly?.GetCustomAttribute<AssemblyCopyrightAttribute>()?.Copyright;

            string strSoftwareDescription = assembly?.GetCustomAttribute<AssemblyDescriptionAttribute>()?.Description
                                            ?? "Take your Pro";
            string strSoftwareName = assembly?.GetCustomAttribute<AssemblyTitleAttribute>()?.Title
                                     ?? "Waveform";

            string strSoftwareVersion = new decimal(112, 0, 0, false, 2).ToString();

            string strPackageName = "CodeModel.Editor.Desktop";

            string licenseText = new StreamReader(assembly.GetManifestResourceStream($"{strPackageName}.Resources.Licence.txt")).ReadToEnd();


            StackLayout licenceTypeTextLayout = new StackLayout()
            {
                Orientation = Orientation.Horizontal,
                Spacing = 5
            };


            if (LicenceManager.Type == LicenseType.Trial)
            {
                licenceTypeTextLayout.Items.Add(new StackLayoutItem(new Label()
                {
                    Text = $"Licence Type: Trial ({LicenceManager.DaysRemaining} days remaining)",
                }, false));

                var buyLink = new LinkButton()
                {

                    Text = "Buy Full Licence",
                    TextColor = Colors.LightBlue
                };

                licenceTypeTextLayout.Items.Add(new StackLayoutItem(buyLink, false));



                buyLink.Click += BuyLicenceLink_Click;
            }
            else
            {
                licenceTypeTextLayout.Items.Add(new StackLayoutItem(new Label()
                {
                    Text = $"Licence Type: Full",
                }, false));
            }

            LinkButton licenceLinkButton;

            Content = new StackLayout()
            {
                Padding = new Padding(10),
                Spacing = 5,

                Items =
                {
                    new StackLayoutItem(new Label()
                    {
                        Text = strSoftwareName,
                        Font = SystemFonts.Bold(SystemFonts.Default().Size + 4),
                    }, false),

                    new StackLayoutItem(new Label()
                    {
                        Text = strSoftwareVersion,
                    }, false),

                    new StackLayoutItem(new Label()
                    {
                        Text = strSoftwareDescription,
                    }, false),

                    new StackLayoutItem(licenceTypeTextLayout, false),

                    new StackLayoutItem(licenceLinkButton = new LinkButton()
                    {
                        Text = "www.product-site.example",
                        TextColor = Colors.LightBlue
                    }, false),


                    new StackLayoutItem(new TextArea()
                    {
                        Text = licenseText,
                        BackgroundColor = Colors.DarkGray,
                        TextColor = Colors.White,
                        ReadOnly = true,
                        Width = 400,
                        Height = 200,
                    }, true),

                    new StackLayoutItem(new Label()
                    {
                        Text = "Waveform © 2017",
                    }, false)
                }
            };


            licenceLinkButton.Click += Link_Click;


        }

        private void Link_Click(object sender, EventArgs e)
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("http://www.product-site.example") { UseShellExecute = true });
        }

        private void BuyLicenceLink_Click(object sender, EventArgs e)
        {
            // Closes this dialog first, then shows the startup form modally against the same owner
            // until it is dismissed.
            Close();
            new StartupForm(false).ShowModal(Owner);
        }


    }
    public class AwaitLicenceActivationDialog : Dialog
    {
        public StackLayout content;
        public Label label;

        public AwaitLicenceActivationDialog()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Activation begins before the dialog is shown, and callback may be null.
        /// </summary>
        public AwaitLicenceActivationDialog(string email, string transactionId, Action<bool> callback)
        {
            InitializeComponent();
            // The result is shown and reported on the UI thread once the activation task finishes;
            // reading Result rethrows any fault from the task as an AggregateException.
            LicenceManager.ActivateFullLicence(email, transactionId).ContinueWith(a => Application.Instance.Invoke(() =>
            {
                var b = a.Result;
                if (b.success)
                {
                    MessageBox.Show("Licence successfully activated.", "Licensing", MessageBoxType.Information);
                    callback?.Invoke(true);
                }
                else
                {
                    // A blank or whitespace message from the activation result is replaced with a
                    // generic failure text.
                    MessageBox.Show(string.IsNullOrWhiteSpace(b.message) ? "Failed to validate licence. Please try again." : b.message, "Licensing", MessageBoxType.Information);
                    callback?.Invoke(false);
                }
                // Closed after the callback, so the result is set before ShowModal returns.
                this.Close();
            }));
        }

        private void InitializeComponent()
        {
            Title = "Licensing";
            WindowStyle = WindowStyle.None;
            Content = content = new StackLayout()
            {
                Padding = new Padding(10),
                Spacing = 5,
                Items =
                {
                    new StackLayoutItem(label = new Label()
                    {
                        Text = "Validating Licence online... Please wait..."
                    }, expand:true),
                }
            };
            content.LoadComplete += Content_LoadComplete;
        }

        private void Content_LoadComplete(object sender, EventArgs e)
        {
            content.BackgroundColor = Eto.CodeModel.DarkSkin.dark2;
            label.BackgroundColor = Eto.CodeModel.DarkSkin.dark2;
        }
    }
}
