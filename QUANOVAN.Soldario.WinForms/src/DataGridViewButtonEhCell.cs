/*
 * A DataGridView button cell with an Enabled flag. When the flag is cleared, Paint draws its own
 * background, border, disabled push button and grey text. When the flag is set, painting goes to
 * the stock button cell. Clone carries the flag over to copied cells.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using System.Windows.Forms.VisualStyles;

namespace QUANOVAN.Soldario.WinForms
{
	/// <summary>
	/// Summary description for DataGridViewButtonEhCell.
	/// </summary>
	public class DataGridViewButtonEhCell : DataGridViewButtonCell
	{
		/// <summary>
		/// Starts true in the constructor and is read only by Paint, so a change shows only on the
		/// cell's next repaint.
		/// </summary>
		private bool _enabled;
		/// <summary>
		/// Constructs a cell
		/// </summary>
		public DataGridViewButtonEhCell()
			: base()
		{
			this.Style.BackColor = SystemColors.ButtonFace;
			_enabled = true;
		}

		/// <summary>
		/// Indicates if cell is enabled or disabled
		/// </summary>
		public bool Enabled
		{
			get
			{
				return _enabled;
			}
			set
			{
				_enabled = value;
			}
		}

		/// <summary>
		/// Clones this instance
		/// </summary>
		/// <returns>New instance</returns>
		public override object Clone()
		{
			DataGridViewButtonEhCell obj = (DataGridViewButtonEhCell)base.Clone();
			// The clone is built through the constructor, which sets true, so without this line
			// every copy would come back enabled.
			obj.Enabled = this.Enabled;
			return obj;
		}

		/// <summary>
		/// Performs the paint operation
		/// </summary>
		protected override void Paint(Graphics graphics, Rectangle clipBounds, Rectangle cellBounds, int rowIndex, DataGridViewElementStates elementState, object value, object formattedValue, string errorText, DataGridViewCellStyle cellStyle, DataGridViewAdvancedBorderStyle advancedBorderStyle, DataGridViewPaintParts paintParts)
		{
			if (!_enabled)
			{
				// Each part is drawn only when the grid requests it in paintParts.
				if ((paintParts & DataGridViewPaintParts.Background) == DataGridViewPaintParts.Background)
				{
					SolidBrush cellBackground = new SolidBrush(cellStyle.BackColor);
					graphics.FillRectangle(cellBackground, cellBounds);
					cellBackground.Dispose();
				}
				if ((paintParts & DataGridViewPaintParts.Border) == DataGridViewPaintParts.Border)
				{
					PaintBorder(graphics, clipBounds, cellBounds, cellStyle, advancedBorderStyle);
				}

				Rectangle buttonArea = cellBounds;
				// X, Y, Width and Height hold the left, top, right and bottom border widths; with
				// 1-pixel right and bottom borders the button keeps its origin and loses one pixel
				// of width and height.
				Rectangle buttonAdjustment = this.BorderWidths(advancedBorderStyle);
				buttonArea.X += buttonAdjustment.X;
				buttonArea.Y += buttonAdjustment.Y;
				buttonArea.Height -= buttonAdjustment.Height;
				buttonArea.Width -= buttonAdjustment.Width;
				System.Windows.Forms.ButtonRenderer.DrawButton(graphics, buttonArea, PushButtonState.Disabled);

				//Draw disabled text
				if (formattedValue is String)
				{
					// Only string values get text, and it uses the grid's font.
					TextRenderer.DrawText(graphics, (string)formattedValue, this.DataGridView.Font, buttonArea, SystemColors.GrayText);
				}
			}
			else
				base.Paint(graphics, clipBounds, cellBounds, rowIndex, elementState, value, formattedValue, errorText, cellStyle, advancedBorderStyle, paintParts);
			
		}
	}

}
