using System.Drawing;
using System.Windows.Forms;

namespace TallaNix.Forms
{
    /// <summary>
    /// Asks for the remark of a manual checkpoint.
    /// </summary>
    public class RemarkForm : Form
    {
        private readonly TextBox _remark = new TextBox { Location = new Point(10, 30), Width = 340 };

        private RemarkForm()
        {
            this.SetUpDialog("Контрольная точка", new Size(360, 100));
            Controls.AddRange(new Control[] { new Label { Text = "Примечание", Location = new Point(10, 8), AutoSize = true }, _remark });
        }

        /// <summary>
        /// The remark entered, or null when cancelled.
        /// </summary>
        public static string Execute()
        {
            using (var form = new RemarkForm())
                return form.ShowDialog() == DialogResult.OK ? form._remark.Text : null;
        }
    }
}
