/*
 * A modal text prompt: ShowDialog builds one, fills its title, prompt and default text, stores a
 * callback and shows it modally. OK, or CommitText (which sets the text and then clicks OK), hands
 * the text to the callback, and the dialog closes only when no callback is set or it returns true.
 */
using Eto.Drawing;
using Eto.Forms;
using System;

namespace CodeModel.Editor.Desktop.Forms
{
    public class InputBox : Dialog
    {
        Label description;
        TextBox textbox;
        onOKHandler onOK;

        public InputBox()
        {
            InitializeComponent();
        }

        public static void ShowDialog(Control owner, string title, string description, string defaultText, onOKHandler onOK)
        {
            var form = new InputBox();
            form.Title = title;
            form.description.Text = description;
            form.textbox.Text = defaultText;
            form.onOK = onOK;
            form.ShowModal(owner);
        }

        public void CommitText(string text)
        {
            textbox.Text = text;
            DefaultButton.PerformClick();
        }

        void InitializeComponent()
        {
            Title = "Input";
            Icon = MainForm.WaveformIcon;
            DefaultButton = new Button { Text = "OK" };
            DefaultButton.Click += (sender, e) =>
            {
                if (onOK == null || onOK.Invoke(this.textbox.Text))
                    this.Close();
            };
            AbortButton = new Button { Text = "C&ancel" };
            AbortButton.Click += (sender, e) =>
            {
                this.Close();
            };
            var buttons =
                new TableLayout
                {
                    Rows = {
                        new TableRow(new TableCell(), DefaultButton, AbortButton),
                    },
                    Spacing = new Size(5, 5)
                };
            Content = new StackLayout
            {
                Size = new Size(300, -1),
                Padding = new Padding(10),
                Spacing = 5,
                Items =
                {
                    (description = new Label{ Text = "description" }),
                    new StackLayoutItem(textbox = new TextBox(), HorizontalAlignment.Stretch, true),
                    new StackLayoutItem(buttons, HorizontalAlignment.Right),
                }
            };
            Shown += InputBox_Shown;
        }

        private void InputBox_Shown(object sender, EventArgs e)
        {
            // Places the caret after any prefilled text when the dialog appears.
            if (!string.IsNullOrEmpty(textbox.Text))
                textbox.CaretIndex = textbox.Text.Length;
        }

        public delegate bool onOKHandler(string text);
    }
}
