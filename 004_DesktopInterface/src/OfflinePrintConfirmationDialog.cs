/*
 * Dialog asking the user to confirm printing to the last used printer, named by its vendor and
 * host name in the message; accept closes with DialogResult.Ok, and cancel uses the base default
 * that closes with DialogResult.Cancel.
 */
using Contracts;
using Eto.Drawing;
using Eto.Forms;
using Localization.Properties;

namespace DesktopInterface
{
	internal sealed class OfflinePrintConfirmationDialog : BaseDialog
	{
		private readonly Printer lastUsedPrinter;
		private Label message;
		

		public OfflinePrintConfirmationDialog(Printer lastUsedPrinter)
		{
			this.lastUsedPrinter = lastUsedPrinter;

			SetupDialog();
		}


		private void SetupDialog()
		{
			Icon =  Icon.FromResource("DesktopInterface.Resources.TorleTec.ico");

			Title = Resources.OfflinePrinterSelectionDialog_DialogTitle;
			ID ="OfflinePrintConfirmationDialog";

			ClientSize = new Size(470, 120);

			// Must run before SetDialogContent, because the base class reads the buttons created
			// here when it builds the button row.
			SetupControls();

			SetDialogContent(GetContentLayout(), useSmallLogo: true);
		}


		private void SetupControls()
		{
			message = new Label { Text = string.Format(Resources.OfflinePrinterSelectionDialog_Message,  lastUsedPrinter.Vendor, lastUsedPrinter.HostName)};

			CreateAcceptButton(Resources.OfflinePrinterSelectionDialog_AcceptButton, OnAcceptButtonClicked);
			CreateCancelButton();
		}

		private Layout GetContentLayout()
		{
			return new TableLayout
			{
				Rows =
				{
					new TableRow  { ScaleHeight = true },
					new TableRow(new TableCell(new TableLayout { Spacing = new Size(5, 5), Rows = {
						new TableRow(new TableCell(message) { ScaleWidth = false }) { ScaleHeight = false },
					}})) { ScaleHeight = false }
				}
			};
		}


		private void OnAcceptButtonClicked(object sender, System.EventArgs e)
		{
			this.Close(DialogResult.Ok);
		}
	}
}
