using System.Windows.Forms;

namespace QUANOVAN.Soldario.WinForms
{
	/// <summary>
	/// This class implements a button column using the custom button cell
	/// </summary>
	public class DataGridViewButtonEhColumn : DataGridViewButtonColumn
	{
		/// <summary>
		/// Class constructor
		/// set the CellTemplate property to the custom button cell template
		/// </summary>
		public DataGridViewButtonEhColumn()
		{
			// Every new cell in this column is cloned from this template, so rows added later get
			// the custom button cell rather than the standard one.
			this.CellTemplate = new QUANOVAN.Soldario.WinForms.DataGridViewButtonEhCell();
		}
	}
}
