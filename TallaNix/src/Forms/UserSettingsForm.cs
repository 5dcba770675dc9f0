/*
 * Shows a modal dialog for the grid style, origin and cell size of a UserSettings object. Execute
 * copies the current values into the controls and shows the form. Only on OK does it write back
 * the style and new PointF and SizeF values built from the controls; on cancel settings is left as
 * it was. The style list holds the GoViewGridStyle values themselves, so the selected item is cast
 * straight back.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Northwoods.Go;

namespace TallaNix.Forms
{
    /// <summary>
    /// Edits the grid settings: style, origin and cell size.
    /// </summary>
    public class UserSettingsForm : Form
    {
        private readonly ComboBox _style = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 150 };
        /// <summary>
        /// Origins are limited to -10000..10000 and cell sides to 2..500.
        /// </summary>
        private readonly NumericUpDown _originX = Number(-10000, 10000);
        private readonly NumericUpDown _originY = Number(-10000, 10000);
        private readonly NumericUpDown _cellWidth = Number(2, 500);
        private readonly NumericUpDown _cellHeight = Number(2, 500);

        private UserSettingsForm()
        {
            this.SetUpDialog("Настройки", new Size(330, 170));
            _style.Items.AddRange(new object[] { GoViewGridStyle.None, GoViewGridStyle.Dot, GoViewGridStyle.Cross, GoViewGridStyle.Line });

            // There are three columns: the label, then X or width, then Y or height; the style box
            // spans both value columns.
            var table = new TableLayoutPanel { Dock = DockStyle.Top, Height = 120, ColumnCount = 3, Padding = new Padding(8) };
            table.Controls.Add(new Label { Text = "Сетка", AutoSize = true }, 0, 0);
            table.Controls.Add(_style, 1, 0);
            table.SetColumnSpan(_style, 2);
            table.Controls.Add(new Label { Text = "Начало (X, Y)", AutoSize = true }, 0, 1);
            table.Controls.Add(_originX, 1, 1);
            table.Controls.Add(_originY, 2, 1);
            table.Controls.Add(new Label { Text = "Ячейка (Ш, В)", AutoSize = true }, 0, 2);
            table.Controls.Add(_cellWidth, 1, 2);
            table.Controls.Add(_cellHeight, 2, 2);
            Controls.Add(table);
        }

        private static NumericUpDown Number(int min, int max)
        {
            return new NumericUpDown { Minimum = min, Maximum = max, Width = 70 };
        }

        /// <summary>
        /// Shows the settings; on OK they are written back into settings and true is returned.
        /// </summary>
        public static bool Execute(UserSettings settings)
        {
            using (var form = new UserSettingsForm())
            {
                form._style.SelectedItem = settings.GridStyle;
                form._originX.Value = (decimal)settings.GridOrigin.X;
                form._originY.Value = (decimal)settings.GridOrigin.Y;
                // Setting Value outside Minimum..Maximum throws, so a stored cell side below 2,
                // such as 0, is raised to 2.
                form._cellWidth.Value = Math.Max(2, (decimal)settings.GridCellSize.Width);
                form._cellHeight.Value = Math.Max(2, (decimal)settings.GridCellSize.Height);
                if (form.ShowDialog() != DialogResult.OK)
                    return false;
                settings.GridStyle = (GoViewGridStyle)form._style.SelectedItem;
                // The decimal control values are narrowed to float for the settings.
                settings.GridOrigin = new PointF((float)form._originX.Value, (float)form._originY.Value);
                settings.GridCellSize = new SizeF((float)form._cellWidth.Value, (float)form._cellHeight.Value);
                return true;
            }
        }
    }
}
