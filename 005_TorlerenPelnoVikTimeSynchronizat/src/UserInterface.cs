/*
 * Wraps Windows Forms message boxes, a one-line input dialog and the help file in static helpers,
 * and adds the drop-shadow class style to a window's creation parameters. The input dialog is
 * built in code on each call and disposed once it closes. Its button texts and the no-help message
 * come from ConfigProgram.GetLocalizedString.
 */
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace Torleren.PelnoVik.TimeSynchronization.Configuration
{
    /// <summary>
    /// The dialogs and window styles of the configuration program.
    /// </summary>
    internal static class UserInterface
    {
        /// <summary>
        /// The Win32 window class style that gives a window a shadow; it is OR-ed in, so the other
        /// class styles stay.
        /// </summary>
        private const int CS_DROPSHADOW = 0x20000;

        public static void AddDropShadow(ref CreateParams createParams)
        {
            createParams.ClassStyle |= CS_DROPSHADOW;
        }

        /// <summary>
        /// Takes caption before text, the reverse of MessageBox.Show's order, and swaps them back
        /// in the call.
        /// </summary>
        public static DialogResult ShowMessage(string caption, string text, MessageBoxIcon icon)
        {
            return MessageBox.Show(text, caption, MessageBoxButtons.OK, icon);
        }

        public static DialogResult AskQuestion(string caption, string text, MessageBoxButtons buttons, MessageBoxDefaultButton defaultButton)
        {
            return MessageBox.Show(text, caption, buttons, MessageBoxIcon.Question, defaultButton);
        }

        /// <summary>
        /// Asks for a line of text in a small dialog that starts with value; value is the text entered when
        /// the answer is OK.
        /// </summary>
        public static DialogResult AskForInput(string caption, string prompt, ref string value)
        {
            using (Form form = new Form())
            {
                Label label = new Label();
                label.Text = prompt;
                // The layout fills a 320 by 105 client area with 12-pixel margins. The label sits
                // at top 12 and the box at 36, both 296 wide, so they end at 308. Cancel at 233
                // plus 75 also ends at 308, with OK 6 pixels to its left. The 25-high buttons at
                // 68 end at 93, which leaves 12 below.
                label.SetBounds(12, 12, 296, 20);
                TextBox textBox = new TextBox();
                textBox.Text = value;
                textBox.SetBounds(12, 36, 296, 20);
                Button ok = new Button();
                ok.Text = ConfigProgram.GetLocalizedString("OK");
                ok.DialogResult = DialogResult.OK;
                ok.SetBounds(152, 68, 75, 25);
                Button cancel = new Button();
                cancel.Text = ConfigProgram.GetLocalizedString("Cancel");
                cancel.DialogResult = DialogResult.Cancel;
                cancel.SetBounds(233, 68, 75, 25);

                form.Text = caption;
                form.ClientSize = new Size(320, 105);
                form.FormBorderStyle = FormBorderStyle.FixedDialog;
                form.StartPosition = FormStartPosition.CenterParent;
                form.MinimizeBox = false;
                form.MaximizeBox = false;
                form.Controls.AddRange(new Control[] { label, textBox, ok, cancel });
                // Enter presses OK and Escape presses Cancel; closing the window by its close box
                // also gives Cancel.
                form.AcceptButton = ok;
                form.CancelButton = cancel;

                DialogResult result = form.ShowDialog();
                // value changes only on OK, so after Cancel the caller keeps its old text.
                if (result == DialogResult.OK)
                {
                    value = textBox.Text;
                }
                return result;
            }
        }

        /// <summary>
        /// Opens the program's help file (its name with .chm, beside it), or says that there is none.
        /// </summary>
        public static void ShowHelp(IWin32Window owner)
        {
            // For example, Config.exe looks for Config.chm in the same folder.
            string helpFile = Path.ChangeExtension(Application.ExecutablePath, ".chm");
            if (File.Exists(helpFile))
            {
                // The owner is cast to Control, so an owner that is not a control or form throws
                // InvalidCastException here.
                Help.ShowHelp((Control)owner, helpFile);
            }
            else
            {
                ShowMessage(ConfigProgram.GetLocalizedString("NoHelp"), ConfigProgram.GetLocalizedString("NoHelpMessage"), MessageBoxIcon.Information);
            }
        }
    }
}
