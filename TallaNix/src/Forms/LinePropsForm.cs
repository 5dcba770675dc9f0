/*
 * Shows a modal dialog for a line's name, type, length and voltage. Execute fills the type list
 * from a line type table, and the voltage list with "-" followed by the known voltages, highest
 * first. It loads the current values once the form is shown. On OK it writes to the object from
 * EnsureRoamingData and to the link's VoltageInVolts inside one view transaction, then marks the
 * document modified; on cancel it returns before changing either.
 */
using System;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using QUANOVAN.Soldario.Util;
using TallaNix.Model.Canvas;

namespace TallaNix.Forms
{
    /// <summary>
    /// Edits a line: its name, type, length and voltage. For a link joined into a united link the
    /// data is the united link's.
    /// </summary>
    public class LinePropsForm : Form
    {
        private readonly TextBox _name = new TextBox { Width = 220 };
        private readonly ComboBox _lineType = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 220 };
        private readonly NumericUpDown _length = new NumericUpDown { Maximum = 10000000, Width = 120 };
        private readonly ComboBox _voltage = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 120 };

        private LinePropsForm()
        {
            this.SetUpDialog("Свойства линии", new Size(360, 190));

            var table = new TableLayoutPanel { Dock = DockStyle.Top, Height = 140, ColumnCount = 2, Padding = new Padding(8) };
            table.Controls.Add(new Label { Text = "Название", AutoSize = true }, 0, 0);
            table.Controls.Add(_name, 1, 0);
            table.Controls.Add(new Label { Text = "Тип линии", AutoSize = true }, 0, 1);
            table.Controls.Add(_lineType, 1, 1);
            table.Controls.Add(new Label { Text = "Длина, м", AutoSize = true }, 0, 2);
            table.Controls.Add(_length, 1, 2);
            table.Controls.Add(new Label { Text = "Напряжение", AutoSize = true }, 0, 3);
            table.Controls.Add(_voltage, 1, 3);
            Controls.Add(table);
        }

        public static void Execute(LinkBase link)
        {
            using (var form = new LinePropsForm())
            {
                var data = link.EnsureRoamingData();
                form._lineType.DataSource = Utils.CreateLineTypeTable(true);
                form._lineType.ValueMember = EnumFns.ValueColumn;
                form._lineType.DisplayMember = EnumFns.NameColumn;
                form._voltage.Items.Add("-");
                form._voltage.Items.AddRange(AppInfrastructure.Instance.VoltageCollection.OrderByDescending(v => v.VoltageInVolts).Cast<object>().ToArray());
                // A data-bound ComboBox gets its items only once the form gives it a binding
                // context, so the current values are selected after the form is shown rather than
                // here.
                form.Shown += (s, e) =>
                {
                    form._name.Text = data.Name ?? "";
                    // SelectedValue finds a row by equality with its Value column entry, so the
                    // boxed value must have the column's type.
                    form._lineType.SelectedValue = (byte)data.LineType;
                    // Setting a NumericUpDown value below its Minimum, 0 by default, throws, so a
                    // stored length of -1 is shown as 0.
                    form._length.Value = Math.Max(0, data.LengthInMeter);
                    // A link without a voltage selects "-"; the object cast lets ?? mix a Voltage
                    // and a string.
                    form._voltage.SelectedItem = (object)link.Voltage ?? "-";
                };
                if (form.ShowDialog() != DialogResult.OK)
                    return;

                var view = AppInfrastructure.Instance.DocView;
                view.StartTransaction();
                data.Name = form._name.Text.Length == 0 ? null : form._name.Text;
                data.LineType = (LineType)Convert.ToInt32(form._lineType.SelectedValue);
                data.LengthInMeter = (int)form._length.Value;
                // For the "-" entry, which is a string, the cast gives null and 0 is stored.
                var voltage = form._voltage.SelectedItem as Model.Voltage;
                link.VoltageInVolts = voltage != null ? voltage.VoltageInVolts : 0;
                view.FinishTransaction("Свойства линии");
                AppInfrastructure.Instance.IsDocModified = true;
            }
        }
    }
}
