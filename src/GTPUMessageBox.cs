/*
 * Shows a non-blocking, localized message box built from a plain Windows Forms form, with an icon
 * and wrapped text on top and a right-aligned row of buttons below. The main Show builds the form,
 * wires each button to close it and report an answer, and opens it modeless over the owner. The
 * overload maps the standard MessageBoxIcon and MessageBoxButtons values onto it. The answer comes
 * from matching the clicked button's text against the resource texts for OK, Cancel, Yes and No,
 * so a button reports more than None only when its text equals one of those.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using DRAVEVIO.Robotics.Tps.Resources;

namespace DRAVEVIO.Robotics.Tps.Windows.Forms {
    public delegate void MessageBoxEventHandler(object sender, MessageBoxEventArgs e);

    public class MessageBoxEventArgs : EventArgs {
        public MessageBoxEventArgs(DialogResult dialogResult) {
            DialogResult = dialogResult;
        }

        public DialogResult DialogResult { get; private set; }
    }

    /// <summary>
    /// The pendant's message box. It does not block: it opens and returns at once. A button closes
    /// it and reports the answer that its text stands for; a box closed otherwise reports nothing.
    /// </summary>
    public static class GTPUMessageBox {
        public static void Show(Control owner, MessageBoxEventHandler closed, string text, string caption, Image icon, string[] buttons, out Control box) {
            // ControlBox false removes the title-bar close button, and the form grows and shrinks
            // to fit the panel it holds.
            Form form = new Form { Text = caption, ControlBox = false, FormBorderStyle = FormBorderStyle.FixedDialog,
                                   AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, StartPosition = FormStartPosition.CenterScreen };
            TableLayoutPanel layout = new TableLayoutPanel { ColumnCount = 2, AutoSize = true, Padding = new Padding(8) };
            layout.Controls.Add(new PictureBox { Image = icon, SizeMode = PictureBoxSizeMode.AutoSize }, 0, 0);
            // A MaximumSize of width 400 and height 0 wraps the text at 400 pixels and leaves its
            // height unlimited.
            layout.Controls.Add(new Label { Text = text, AutoSize = true, MaximumSize = new Size(400, 0) }, 1, 0);
            FlowLayoutPanel buttonRow = new FlowLayoutPanel { AutoSize = true, Anchor = AnchorStyles.Right };
            layout.Controls.Add(buttonRow, 1, 1);
            // A null array is taken as empty.
            foreach (string buttonText in buttons ?? new string[0]) {
                Button button = new Button { Text = buttonText, AutoSize = true };
                // Each closure keeps its own buttonText, because a foreach variable is new on each
                // pass. The form is closed before the handler runs, and the form is passed as
                // sender.
                button.Click += delegate {
                    form.Close();
                    if (closed != null) {
                        closed(form, new MessageBoxEventArgs(_dialogResult(buttonText)));
                    }
                };
                buttonRow.Controls.Add(button);
            }
            form.Controls.Add(layout);
            form.Show(owner);
            // The box is handed out after the form is shown, so the caller can close it later.
            box = form;
        }

        public static void Show(Control owner, MessageBoxEventHandler closed, string text, string caption, MessageBoxIcon icon, MessageBoxButtons buttons) {
            // MessageBoxButtons.OK becomes a single button with the resource text for OK, which
            // _dialogResult maps back to DialogResult.OK.
            string[] buttonTexts = buttons == MessageBoxButtons.OK ? new string[] { new TpsResourceManager().GetString("COMMON_TXT_OK") } : null;
            Control box;
            Show(owner, closed, text, caption, _systemIcon(icon), buttonTexts, out box);
        }

        private static DialogResult _dialogResult(string buttonText) {
            TpsResourceManager tpsRM = new TpsResourceManager();
            // Texts are checked in the order OK, Cancel, Yes, No, and the first equal text wins; a
            // text that matches none of them gives None.
            if (buttonText == tpsRM.GetString("COMMON_TXT_OK")) return DialogResult.OK;
            if (buttonText == tpsRM.GetString("COMMON_TXT_CANCEL")) return DialogResult.Cancel;
            if (buttonText == tpsRM.GetString("COMMON_TXT_YES")) return DialogResult.Yes;
            if (buttonText == tpsRM.GetString("COMMON_TXT_NO")) return DialogResult.No;
            return DialogResult.None;
        }

        private static Image _systemIcon(MessageBoxIcon icon) {
            // Asterisk, Exclamation and Hand share their values with Information, Warning and
            // Error, so they take those cases. None gives no image.
            switch (icon) {
                case MessageBoxIcon.Error:       return SystemIcons.Error.ToBitmap();
                case MessageBoxIcon.Warning:     return SystemIcons.Warning.ToBitmap();
                case MessageBoxIcon.Information: return SystemIcons.Information.ToBitmap();
                case MessageBoxIcon.Question:    return SystemIcons.Question.ToBitmap();
                default:                         return null;
            }
        }
    }
}
