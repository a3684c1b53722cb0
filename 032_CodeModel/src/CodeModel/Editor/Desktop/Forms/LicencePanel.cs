/*
 * Lets the user choose between starting a trial, buying and activating a licence, and then acts on
 * that choice. The three radio buttons share one group, and each CheckedChanged handler enables
 * only the sub-panel for its own option. The prompt text and whether the trial is offered are
 * taken from LicenceManager state at construction. ProcessSelectedOption carries out the choice
 * and returns true only when the trial starts or activation reports success.
 */
using CodeModel.Editor.Desktop.Licencing;
using Eto.Forms;
using System;

namespace CodeModel.Editor.Desktop.Forms
{
    public class LicencePanel : Panel
    {
        public RadioButton trialRadioBtn, buyRadioBtn, activateRadioBtn;
        public TableLayout buyPanel, activatePanel;
        public Button openPaypalBtn;
        public TextBox activationEmailTextbox, transactionIdTextbox;

        public LicencePanel()
        {
            InitializeComponent();
        }

        void TrialRadioBtn_CheckedChanged(object sender, EventArgs e)
        {
            // CheckedChanged also fires when a button becomes unchecked, so each handler ignores
            // that case to avoid overriding the panel state set for the newly checked option.
            if (!trialRadioBtn.Checked) return;
            buyPanel.Enabled = false;
            activatePanel.Enabled = false;
        }

        void BuyRadioBtn_CheckedChanged(object sender, EventArgs e)
        {
            if (!buyRadioBtn.Checked) return;
            buyPanel.Enabled = true;
            activatePanel.Enabled = false;
        }

        void ActivateRadioBtn_CheckedChanged(object sender, EventArgs e)
        {
            if (!activateRadioBtn.Checked) return;
            buyPanel.Enabled = false;
            activatePanel.Enabled = true;
        }

        void OpenPaypalBtn_Click(object sender, EventArgs e)
        {
            // Cancelling the notice stops before anything is opened.
            if (MessageBox.Show("Payment is done via Paypal. The email address you enter on the checkout page is where your licence will be sent once you have purchased Waveform, so please ensure it is correct.", "Waveform", MessageBoxButtons.OKCancel, MessageBoxType.Information) != DialogResult.Ok)
                return;
            // Opens a local HTML file in the Resources folder next to the running assembly with
            // the shell's default handler.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(System.IO.Path.Combine(System.IO.Path.Combine(System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location), "Resources"), "BuyLicence.html")) { UseShellExecute = true });
            MessageBox.Show("When you recieve your licence key, please enter it along with your email on this form, to activate your product.", "Waveform", MessageBoxType.Information);
            // Checking Activate fires its handler, which enables the email and key fields.
            activateRadioBtn.Checked = true;
        }

        public bool ProcessSelectedOption()
        {
            if(trialRadioBtn.Checked)
            {
                return LicenceManager.TryStartTrialLicence();
            }
            else if (buyRadioBtn.Checked)
            {
                // Choosing Buy grants nothing by itself, so the user is moved to Activate and
                // false is returned.
                MessageBox.Show("Please activate the licence you bought.", MessageBoxType.Warning);
                activateRadioBtn.Checked = true;
                return false;
            }
            else if (activateRadioBtn.Checked)
            {
                if (string.IsNullOrWhiteSpace(activationEmailTextbox.Text))
                {
                    MessageBox.Show("Please enter a value for Email.", MessageBoxType.Warning);
                    return false;
                }
                if (string.IsNullOrWhiteSpace(transactionIdTextbox.Text))
                {
                    MessageBox.Show("Please enter a value for Transaction ID.", MessageBoxType.Warning);
                    return false;
                }

                // The dialog reports its outcome through a callback, and this captured box carries
                // it back after ShowModal returns. It stays false if the callback never runs.
                SandboxLib.GUI.Obj<bool> result = new SandboxLib.GUI.Obj<bool>(false);
                new AwaitLicenceActivationDialog(activationEmailTextbox.Text, transactionIdTextbox.Text, r => result.Value = r).ShowModal(this);

                return result.Value;
            }
            else
                return false;
        }

        /// <summary>
        /// Any licence state not listed here throws. Trial is preselected and enabled only if the
        /// trial hasn't expired and the current licence isn't already a trial; otherwise Buy is
        /// preselected. Handlers are attached last, so the initial Checked values fire nothing, and
        /// the panels' Enabled flags are set directly instead.
        /// </summary>
        void InitializeComponent()
        {
            var msg = "Please choose a licence:";
            switch(LicenceManager.CurrentLicenceState)
            {
                case LicenceManager.LicenceState.FirstTimeLoad:
                case LicenceManager.LicenceState.DoesntExist:
                    msg = "Please choose a licence:";
                    break;
                case LicenceManager.LicenceState.Invalid:
                    msg = "Invalid licence. Please choose a new licence:";
                    break;
                case LicenceManager.LicenceState.InvalidForThisDevice:
                    msg = @"Invalid licence for this hardware.
As a security measure, please re-activate this licence, or buy a new one:";
                    break;
                case LicenceManager.LicenceState.TrialExpired:
                    msg = "Your trial has expired. Please buy a licence to continue:";
                    break;
                case LicenceManager.LicenceState.FullExpired:
                    msg = "Your 1-year full licence has expired. Please buy a new one to continue:";
                    break;
                default:
                    throw new System.Exception();
            }

            var enableTrial = !LicenceManager.TrialHasExpired && LicenceManager.Type != Portable.Licensing.LicenseType.Trial;
            this.Content = 
                new GroupBox
                {
                    Text = "Licence",
                    Content = new StackLayout
                    {
                        Padding = new Eto.Drawing.Padding(15, 10),
                        Spacing = 10,
                        Items =
                        {
                            new Label { Text = msg },
                            new StackLayoutItem(trialRadioBtn = new RadioButton { Text = "Start 30 Day Trial", Checked = enableTrial, Enabled = enableTrial, }, true),
                            new StackLayoutItem(buyRadioBtn = new RadioButton(trialRadioBtn) { Text = "Buy", Checked = !enableTrial, }, true),
                            new StackLayoutItem(buyPanel = new TableLayout {
                                Enabled = buyRadioBtn.Checked,
                                Padding = new Eto.Drawing.Padding(15, 0),
                                Spacing = new Eto.Drawing.Size(5, 5),
                                Rows =
                                {
                                    new TableRow(
                                        new Label { Text = "Buy Licence:", VerticalAlignment = VerticalAlignment.Center },
                                        new TableCell(openPaypalBtn = new Button { Text = "Open PayPal checkout page in browser" })
                                    ),
                                }
                            }),
                            new StackLayoutItem(activateRadioBtn = new RadioButton(trialRadioBtn) { Text = "Activate" },true),
                            new StackLayoutItem(activatePanel = new TableLayout
                            {
                                Enabled = false,
                                Padding = new Eto.Drawing.Padding(15, 0),
                                Spacing = new Eto.Drawing.Size(5, 5),
                                Rows =
                                {
                                    new TableRow(
                                        new Label { Text = "Email:", VerticalAlignment = VerticalAlignment.Center },
                                        new TableCell(activationEmailTextbox = new TextBox { Width = 300 })
                                    ),
                                    new TableRow(
                                        new Label { Text = "Licence Key:", VerticalAlignment = VerticalAlignment.Center },
                                        new TableCell(transactionIdTextbox = new TextBox { Width = 300 })
                                    ),
                                }
                            }),
                        }
                    }
                };

            trialRadioBtn.CheckedChanged += TrialRadioBtn_CheckedChanged;
            buyRadioBtn.CheckedChanged += BuyRadioBtn_CheckedChanged;
            activateRadioBtn.CheckedChanged += ActivateRadioBtn_CheckedChanged;
            openPaypalBtn.Click += OpenPaypalBtn_Click;
        }
    }
}
