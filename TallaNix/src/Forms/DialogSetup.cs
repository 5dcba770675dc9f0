using System.Drawing;
using System.Windows.Forms;

namespace TallaNix.Forms
{
    /// <summary>
    /// The frame of the program's small dialogs: fixed, centred on the owner, with OK and Отмена
    /// in the bottom right corner, after the form's fields in the tab order.
    /// </summary>
    internal static class DialogSetup
    {
        public static void SetUpDialog(this Form form, string text, Size clientSize)
        {
            form.Text = text;
            form.FormBorderStyle = FormBorderStyle.FixedDialog;
            form.MaximizeBox = form.MinimizeBox = false;
            form.StartPosition = FormStartPosition.CenterParent;
            form.ClientSize = clientSize;
            var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Location = new Point(clientSize.Width - 180, clientSize.Height - 40) };
            var cancel = new Button { Text = "Отмена", DialogResult = DialogResult.Cancel, Location = new Point(clientSize.Width - 95, clientSize.Height - 40) };
            form.Load += (s, e) => form.Controls.AddRange(new Control[] { ok, cancel });
            form.AcceptButton = ok;
            form.CancelButton = cancel;
        }
    }
}
