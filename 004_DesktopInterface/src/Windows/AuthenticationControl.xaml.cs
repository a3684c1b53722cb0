/*
 * WPF user control that collects credentials for the authentication mode fixed at construction and
 * checks them through IUserServer. The control is its own DataContext, so its mode-derived
 * properties (field visibilities, LoginButtonHeight, FocusedElement) are available to XAML
 * bindings. Login disables the inputs and awaits Authenticate. On acceptance it closes the hosting
 * window with DialogResult true. Otherwise it shows a message, re-enables the inputs and refocuses
 * the field for the mode. LoginEnabled lets the login command run only when every visible field is
 * filled.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Configuration;
using Contracts;
using Localization.Properties;
using NLog;
using RemoteProxies;

namespace DesktopInterface.Windows
{
	/// <summary>
	/// Interaction logic for AuthenticationControl.xaml
	/// </summary>
	public partial class AuthenticationControl : UserControl
	{
		private static readonly ILogger logger = LogManager.GetCurrentClassLogger();
		private readonly IUserServer userServer;
		private readonly AuthenticationType authenticationType;

		public string UserName { get; set; }
		public string CardNumber { get; set; }

		public Control FocusedElement
		{
			get
			{
				switch(authenticationType)
				{
					case AuthenticationType.Card:
						return CardTextBox;
					case AuthenticationType.Pin:
						return PinTextBox;
					default:
						return UserNameTextBox;
				}
			}
		}

		public Visibility UserNameVisibility
		{
			get
			{
				switch(authenticationType)
				{
					case AuthenticationType.Username:
					case AuthenticationType.UsernameAndPassword:
						return Visibility.Visible;
					default:
						return Visibility.Collapsed;
				}
			}
		}

		public Visibility PasswordVisibility
		{
			get
			{
				switch(authenticationType)
				{
					case AuthenticationType.UsernameAndPassword:
						return Visibility.Visible;
					default:
						return Visibility.Collapsed;
				}
			}
		}

		public Visibility PinVisibility
		{
			get
			{
				switch(authenticationType)
				{
					case AuthenticationType.Pin:
						return Visibility.Visible;
					default:
						return Visibility.Collapsed;
				}
			}
		}

		public Visibility CardVisibility
		{
			get
			{
				switch(authenticationType)
				{
					case AuthenticationType.Card:
						return Visibility.Visible;
					default:
						return Visibility.Collapsed;
				}
			}
		}

		/// <summary>
		/// Card mode gets a zero-height login button, and every other mode uses 40.
		/// </summary>
		public int LoginButtonHeight
		{
			get
			{
				switch(authenticationType)
				{
					case AuthenticationType.Card:
						return 0;
					default:
						return 40;
				}
			}
		}

		private string LoggedUser
		{
			// Marks card logins in log messages: with CardNumber "123" and UserName null the
			// result is "(card)", and with no card number it is just UserName.
			get { return String.IsNullOrEmpty(CardNumber) ? UserName : "(card)" + UserName; }
		}

		public AuthenticationControl(IUserServer userServer, AuthenticationType authenticationType)
		{
			this.userServer = userServer;
			this.authenticationType = authenticationType;

			InitializeComponent();

			DataContext = this;
		}
		
		
		private async void Login(object sender, RoutedEventArgs args)
		{
			// A null message hides the notification and disables the user name, password and login
			// controls while the request is in flight.
			ToggleNotification(null);

			AuthenticationResult authenticationResult;

			try
			{
				// ConfigureAwait(true) resumes on the UI thread, which the control updates below
				// need.
				authenticationResult = await Authenticate().ConfigureAwait(true);
			}
			catch (Exception ex)
			{
				logger.Error(ex, String.Format("User authentication for [{0}] failed.", LoggedUser));
				ToggleNotification(global::Localization.Properties.Resources.AuthenticationDialog_Message_CouldNotVerifyCredentials);
				SetFocus();
				return;
			}

			if(authenticationResult.Status == AuthenticationStatus.Accepted)
			{
				UserName = authenticationResult.UserName;
				logger.Debug(String.Format("User [{0}] was successfully authenticated.", UserName));

				var window = Window.GetWindow(this);

				if(window != null)
				{
					// Only when the control is hosted in a window does DialogResult true report
					// success to the caller before the window is closed.
					window.DialogResult = true;
					window.Close();
				}
			}
			else
			{
				logger.Warn(String.Format("User [{0}] was not authenticated - [{1}].", LoggedUser, authenticationResult.Status));
				ToggleNotification(global::Localization.Properties.Resources.AuthenticationDialog_Message_InvalidCredentials);

				// Cleared so a card can be entered again; in card mode GetInputToFocus returns
				// null, so SetFocus leaves focus where it is.
				CardTextBox.Text = "";

				SetFocus();
			}
		}

		private void SetFocus()
		{
			var inputToFocus = GetInputToFocus();

			if (inputToFocus != null)
				Keyboard.Focus(inputToFocus);
		}

		private IInputElement GetInputToFocus()
		{
			switch (authenticationType)
			{
				case AuthenticationType.UsernameAndPassword:
					return PasswordTextBox;
				case AuthenticationType.Username:
					return UserNameTextBox;
				case AuthenticationType.Pin:
					return PinTextBox;
				default:
					return null;
			}
		}

		private async Task<AuthenticationResult> Authenticate()
		{
			switch (authenticationType)
			{
				case AuthenticationType.UsernameAndPassword:
					return await userServer.Authenticate("AuthenticationService.AuthenticateUserByUsernameAndPassword", new UserCredentials { UserName = UserName, Password = PasswordTextBox.Password }, true).ConfigureAwait(false);
				case AuthenticationType.Username:
					// Username mode only checks that the account exists; the result is built
					// locally with 0 and the entered name.
					bool userExists = await userServer.CheckUserName(UserName).ConfigureAwait(false);
					return new AuthenticationResult(userExists ? AuthenticationStatus.Accepted : AuthenticationStatus.InvalidCredentials, 0, UserName);
				case AuthenticationType.Card:
					return await userServer.Authenticate("AuthenticationService.AuthenticateByCardNumber", new UserCredentials { CardNumber = CardNumber }, true).ConfigureAwait(false);
				case AuthenticationType.Pin:
					return await userServer.Authenticate("AuthenticationService.AuthenticateByUserPin", new UserCredentials { Pin = PinTextBox.Password }, false).ConfigureAwait(false);
				default:
					throw new InvalidOperationException(String.Format("Invalid authentication type [{0}]", this.authenticationType));
			}
		}

		private void ToggleNotification(string message = null)
		{
			if(String.IsNullOrEmpty(message))
			{
				NotificationBorder.Visibility = Visibility.Hidden;
				NotificationLabel.Text = "";

				UserNameTextBox.IsEnabled = false;
				PasswordTextBox.IsEnabled = false;
				LoginButton.IsEnabled = false;
			}
			else
			{
				NotificationBorder.Visibility = Visibility.Visible;
				NotificationLabel.Text = message;

				// Showing a message also clears the password, so every retry starts with an empty
				// password field.
				PasswordTextBox.Password = "";

				UserNameTextBox.IsEnabled = true;
				PasswordTextBox.IsEnabled = true;
				LoginButton.IsEnabled = true;
			}
		}
		
		/// <summary>
		/// Handles the LoginEnabled event of the CommandBinding control.
		/// </summary>
		/// <param name="sender">The source of the event.</param>
		/// <param name="e">The <see cref="CanExecuteRoutedEventArgs" /> instance containing the event data.</param>
		private void LoginEnabled(object sender, CanExecuteRoutedEventArgs e)
		{
			// Each clause passes when its field is hidden or non-empty, so only the fields of the
			// current mode must be filled. The user name is tested through UserNameControl's
			// visibility and the card through CardVisibility.
			e.CanExecute = (UserNameControl.Visibility == Visibility.Collapsed || !String.IsNullOrEmpty(UserNameTextBox.Text))
			               && (PasswordTextBox.Visibility == Visibility.Collapsed || !String.IsNullOrEmpty(PasswordTextBox.Password))
			               && (PinTextBox.Visibility == Visibility.Collapsed || !String.IsNullOrEmpty(PinTextBox.Password))
			               && (CardVisibility == Visibility.Collapsed || !String.IsNullOrEmpty(CardTextBox.Text));
		}
	}
}
