/*
 * A modal login dialog that collects a user name and password, checks them against the user server
 * and, when they are accepted, exposes the accepted name and closes with an Ok result. The
 * constructor builds everything through SetupDialog. The nested model becomes the data context,
 * the two input fields push their text into it through one-way-to-source bindings, and the accept
 * handler reads the model when the button is clicked. Rejected credentials keep the dialog open
 * with an error message. The check runs through the base class's RunActionInBackground, which also
 * receives a separate could-not-verify message.
 */
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;
using Contracts;
using Localization.Properties;
using Eto.Drawing;
using Eto.Forms;
using RemoteProxies;

namespace DesktopInterface
{
    internal sealed class AuthenticationDialog : BaseDialog
    {
        private readonly IUserServer userServer;

        private TextBox userNameField;

        private PasswordBox passwordField;

        private Label userNameLabel;

        private Label passwordLabel;

        /// <summary>
        /// Set only after the server accepts the credentials, so callers should read it after an Ok
        /// result; it stays null unless a caller sets it.
        /// </summary>
        public string UserName { get; set; }

        /// <summary>
        /// Initialized inline so the model exists before the constructor body calls SetupDialog;
        /// the bindings and the accept handler share this one instance.
        /// </summary>
        private readonly AuthenticationModel authenticationModel = new AuthenticationModel();

        public AuthenticationDialog(IUserServer userServer)
        {
            this.userServer = userServer;

            SetupDialog();
        }

        private void SetupDialog()
        {
            // Set as DataContext so the BindDataContext calls in SetupControls resolve against
            // this model.
            DataContext = authenticationModel;

            Icon = Icon.FromResource("DesktopInterface.Resources.TorleTec.ico");
            Title = Resources.AuthenticationDialog_Title;
            ID = "AuthenticationDialog";
            ClientSize = new Size(400, 170);

            SetupControls();

            SetDialogContent(GetContentLayout());

            // Focus is deferred to FirstShown because the field is not yet on screen while the
            // constructor runs.
            FirstShown += OnFirstShown;
        }

        private void SetupControls()
        {
            userNameLabel = new Label {Text = Resources.AuthenticationDialog_UsernameLabel_Content};
            userNameField = new TextBox { ID = "UserNameField" };
            // OneWayToSource means typing updates the model, but the model's initial empty strings
            // are never pushed back into the field.
            userNameField.TextBinding.BindDataContext<AuthenticationModel>(ctx => ctx.UserName, DualBindingMode.OneWayToSource);

            passwordLabel = new Label { Text = Resources.AuthenticationDialog_PasswordLabel_Content};
            passwordField = new PasswordBox { ID = "PasswordField" };
            passwordField.TextBinding.BindDataContext<AuthenticationModel>(ctx => ctx.Password, DualBindingMode.OneWayToSource);

            CreateAcceptButton(Resources.BillingCodeDialog_AcceptButton_Content, OnAcceptButtonClicked);
            CreateCancelButton();
        }
        
        private Layout GetContentLayout()
        {
            return new TableLayout
            {
                Rows =
                {
                    new TableRow
                    {
                        // An empty stretching first row takes the spare height, which pushes the
                        // two input rows to the bottom of the 170-pixel-high client area.
                        ScaleHeight = true
                    },
                    new TableRow(
                        new TableLayout
                        {
                            Spacing = new Size(5, 5),
                            Rows =
                            {
                                new TableRow(
                                    new TableCell(userNameLabel),
                                    new TableCell(userNameField) {ScaleWidth = true}
                                )
                                {
                                    ScaleHeight = false
                                },
                                new TableRow(
                                    new TableCell(passwordLabel),
                                    new TableCell(passwordField) {ScaleWidth = true}
                                )
                                {
                                    ScaleHeight = false
                                }
                            }
                        }
                    )
                    {
                        ScaleHeight = false
                    },
                }
            };
        }

        private void OnFirstShown(object sender, System.EventArgs e)
        {
            userNameField.Focus();
        }

        /// <summary>
        /// Declared async void because event handlers must return void; the awaited work is wrapped
        /// by RunActionInBackground.
        /// </summary>
        private async void OnAcceptButtonClicked(object sender, System.EventArgs e)
        {
            await RunActionInBackground(async () =>
            {
                // ConfigureAwait(true) keeps the continuation on the UI context, which Close and
                // MessageBox.Show rely on.
                var authenticationResult = await userServer.Authenticate(
                    "AuthenticationService.AuthenticateUserByUsernameAndPassword",
                    new UserCredentials
                    {
                        UserName = authenticationModel.UserName,
                        Password = authenticationModel.Password
                    }, true).ConfigureAwait(true);

                // Any status other than Accepted is reported as invalid credentials, and the
                // dialog stays open so the user can retry.
                if (authenticationResult.Status == AuthenticationStatus.Accepted)
                {
                    UserName = authenticationModel.UserName;
                    Close(DialogResult.Ok);
                }
                else
                {
                    MessageBox.Show(this, Resources.AuthenticationDialog_Message_InvalidCredentials, MessageBoxType.Error);
                }
            }, Resources.AuthenticationDialog_Message_CouldNotVerifyCredentials).ConfigureAwait(false);
        }

        /// <summary>
        /// Starts with empty strings, so clicking accept before typing sends empty credentials
        /// rather than nulls.
        /// </summary>
        internal sealed class AuthenticationModel
        {
            public string UserName { get; set; }

            public string Password { get; set; }

            public AuthenticationModel()
            {
                UserName = "";
                Password = "";
            }
            
        }
    }
}
