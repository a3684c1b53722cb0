/*
 * Shared base for the Eto dialogs. Subclasses create their accept, cancel and extra buttons, then
 * pass an inner layout to SetDialogContent, which wraps it under a logo with a button row.
 * SetDialogContent also records which controls to disable during background work. On its first
 * Shown event the dialog centers itself, comes to the front and raises FirstShown. The background
 * helpers log any exception and show a warning instead of rethrowing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Eto;
using Eto.Drawing;
using Eto.Forms;
using Eto.Threading;
using Localization.Properties;
using NLog;
using LogManager = NLog.LogManager;

namespace DesktopInterface
{
	internal abstract class BaseDialog : Dialog<DialogResult>
	{
		protected static Logger logger = LogManager.GetCurrentClassLogger();
		private readonly List<Button> extraButtons = new List<Button>();
		private static readonly OperatingSystemPlatform osPlatform = new OperatingSystemPlatform();
		/// <summary>
		/// Cleared after the first Shown event, so centering and FirstShown happen once per dialog
		/// instance.
		/// </summary>
		private bool isShownForFirstTime = true;

		private Control[] modalControls;

		protected BaseDialog()
		{
			Topmost= true;
			Shown += OnShown;
		}

		/// <summary>
		/// The buttons are read while the row is built, so the Create*Button methods must be called
		/// before this, or their buttons won't appear.
		/// </summary>
		protected void SetDialogContent(Layout innerLayout, bool useSmallLogo = false)
		{
			string imageResource = useSmallLogo ? "DesktopInterface.Resources.TorleTec_Symbol.png" : "DesktopInterface.Resources.TorleTec_SafeQ_RGB.png";

			var logo = new ImageView { Image = Bitmap.FromResource(imageResource) };

			var outerLayout = new TableLayout
			{
				Spacing = new Size(5, 5),
				Padding = new Padding(10, 10, 10, 10),
				Rows =
				{
					new TableRow(new TableCell(logo)) { ScaleHeight = false },
					new TableRow(innerLayout) { ScaleHeight = true },
					RenderButtonRow()
				}
			};

			Content = outerLayout;
			// Layouts and the abort button are left out, so cancel stays usable while
			// RunActionInBackground disables the rest.
			modalControls = outerLayout.Children.Where(x => !(x is Layout) && x != AbortButton).ToArray();
		}

		private TableRow RenderButtonRow()
		{
			// The empty scaling first cell takes the spare width and pushes the buttons to the
			// right.
			var buttons = new TableRow(new TableCell { ScaleWidth = true });

			foreach(var extraButton in extraButtons)
			{
				buttons.Cells.Add(new TableCell(extraButton));
			}

			// Mac puts cancel before the default button, and other platforms put it after; a null
			// button is skipped by AddButton.
			if(osPlatform.IsMac)
			{
				AddButton(buttons, AbortButton);
				AddButton(buttons, DefaultButton);
			}
			else
			{
				AddButton(buttons, DefaultButton);
				AddButton(buttons, AbortButton);
			}

			return new TableRow(new TableCell(new TableLayout { Spacing = new Size(5, 0), Rows = { buttons } })) { ScaleHeight = false };
		}


		private static void AddButton(TableRow buttonRow, Button button)
		{
			if(button != null)
			{
				buttonRow.Cells.Add(new TableCell(button));
			}
		}


		protected event EventHandler<EventArgs> FirstShown;


		protected void OnShown(object sender, EventArgs e)
		{
			if(!isShownForFirstTime)
			{
				return;
			}

			OnFirstShown();

			isShownForFirstTime = false;
		}


		private void CenterOnPrimaryScreen()
		{
			// moves dialog to the center of the primary screen's working area

			var dialogPosition = Screen.PrimaryScreen.WorkingArea.Center;

			// Integer halves of the client size: a working-area center of (960, 520) and a 470 by
			// 120 client give a location of (725, 460).
			dialogPosition.X -= this.ClientSize.Width / 2;
			dialogPosition.Y -= this.ClientSize.Height / 2;

			Location = new Point(dialogPosition);
		}

		private void OnFirstShown()
		{
			CenterOnPrimaryScreen();
			BringToFront();

			if (FirstShown != null)
			{
				FirstShown(this, EventArgs.Empty);
			}
		}

		protected async Task RunInBackground(Func<Task> task, string errorMessage = null)
		{
			try
			{
				await task();
			}
			catch (Exception ex)
			{
				logger.Error(ex);
				MessageBox.Show(this, errorMessage ?? Resources.GenericDialog_ErrorOccurredDuringBackgroundOperation, MessageBoxType.Warning);
			}
		}

		/// <summary>
		/// Unlike RunInBackground, this disables the modal controls while the task runs and
		/// re-enables them in finally, even after a failure.
		/// </summary>
		protected async Task RunActionInBackground(Func<Task> task, string errorMessage = null)
		{
			EnableModalControls(false);

			try
			{
				await task();
			}
			catch (Exception ex)
			{
				logger.Error(ex);
				MessageBox.Show(this, errorMessage ?? Resources.GenericDialog_ErrorOccurredDuringBackgroundOperation, MessageBoxType.Warning);
			}
			finally
			{
				EnableModalControls(true);
			}
		}

		private void EnableModalControls(bool enabled)
		{
			// Null until SetDialogContent has run, and then nothing is toggled.
			if(modalControls == null)
			{
				return;
			}

			foreach(Control control in modalControls)
			{
				control.Enabled = enabled;
			}
		}

		protected void CreateExtraButton(string text, string controlId, EventHandler<EventArgs> onClick)
		{
			Button button = new Button { ID = controlId, Text = text };
			button.Click += onClick;
			extraButtons.Add(button);
		}

		protected void CreateAcceptButton(string text, EventHandler<EventArgs> onClick)
		{
			DefaultButton = new Button { ID = "AcceptButton", Text = text };
			DefaultButton.Click += onClick;
		}

		protected void CreateCancelButton(string text = null, EventHandler<EventArgs> onClick = null)
		{
			AbortButton = new Button { ID = "CancelButton", Text = text ?? Resources.GenericDialog_CancelButton };
			// Without a handler, clicking cancel closes the dialog with DialogResult.Cancel.
			AbortButton.Click += onClick ?? ((s, e) => this.Close(DialogResult.Cancel));
		}
	}
}
