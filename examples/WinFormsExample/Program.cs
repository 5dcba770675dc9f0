/*
 * Builds one form with a grid, a row of buttons and a status label, and shows a splash until the
 * build is done, then runs the form. Some cells of the grid's button column are switched off. A
 * worker thread writes its progress to the label through ControlFns, and the other buttons open a
 * list and an exception dialog.
 */
using System;
using System.Threading;
using System.Windows.Forms;
using QUANOVAN.Soldario.WinForms;
using QUANOVAN.Soldario.WinForms.Splash;

namespace WinFormsExample
{
	/// <summary>
	/// Uses each job of QUANOVAN.Soldario.WinForms once: the splash while the form loads, a grid
	/// with a button column whose cells are enabled and disabled, a worker thread that writes to
	/// the form through ControlFns, MessageBoxUtils and the exception dialog.
	/// </summary>
	internal static class Program
	{
		[STAThread]
		private static void Main()
		{
			Application.EnableVisualStyles();
			var vForm = new Form { Text = "QUANOVAN.Soldario.WinForms example", Width = 520, Height = 360 };
			// The splash stays up while the form is built and for a further 1.5 seconds. Leaving
			// the using block disposes it before the form runs.
			using (new SplashLauncher(true, vForm))
			{
				Build(vForm);
				Thread.Sleep(1500);
			}
			Application.Run(vForm);
		}

		private static void Build(Form pForm)
		{
			var vGrid = new DataGridView { Dock = DockStyle.Fill, AllowUserToAddRows = false };
			vGrid.Columns.Add("Name", "Substation");
			vGrid.Columns.Add(new DataGridViewButtonEhColumn { Name = "Open", HeaderText = "Open", Text = "Open", UseColumnTextForButtonValue = true });
			for (int i = 1; i <= 4; i++)
				vGrid.Rows.Add("Substation " + i);
			((DataGridViewButtonEhCell)vGrid.Rows[1].Cells[1]).Enabled = false;
			((DataGridViewButtonEhCell)vGrid.Rows[3].Cells[1]).Enabled = false;
			vGrid.CellContentClick += (s, e) =>
			{
				// The header row has index -1 and gives no cell. Clicks on the second and fourth
				// rows, whose buttons are disabled, show nothing.
				var vCell = e.RowIndex < 0 ? null : vGrid.Rows[e.RowIndex].Cells[e.ColumnIndex] as DataGridViewButtonEhCell;
				if (vCell != null && vCell.Enabled)
					MessageBoxUtils.Show(vGrid.Rows[e.RowIndex].Cells[0].Value + " opened", "Grid");
			};

			var vStatus = new Label { Dock = DockStyle.Bottom, Height = 24, Text = "worker: waiting" };
			var vButtons = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 34 };
			var vWork = new Button { Text = "Run worker", AutoSize = true };
			// The thread is a background one, so it does not keep the process alive once the form
			// closes. Each step reaches the label only through ControlFns.Invoke.
			vWork.Click += (s, e) => new Thread(() =>
			{
				for (int i = 1; i <= 5; i++)
				{
					Thread.Sleep(200);
					ControlFns.Invoke<string>(vStatus, t => vStatus.Text = t, "worker: step " + i + " of 5, thread " + Thread.CurrentThread.ManagedThreadId);
				}
			}) { IsBackground = true }.Start();
			var vList = new Button { Text = "Show list", AutoSize = true };
			vList.Click += (s, e) => MessageBoxUtils.ShowList(new[] { "110 kV", "35 kV", "10 kV" }, "Voltages");
			var vError = new Button { Text = "Fail", AutoSize = true };
			vError.Click += (s, e) =>
			{
				try { throw new InvalidOperationException("The operation failed", new TimeoutException("The server did not answer")); }
				catch (Exception x) { ExceptionForm.ProcessException(x); }
			};
			vButtons.Controls.AddRange(new Control[] { vWork, vList, vError });
			// The filling grid is added before the top and bottom strips, so docking gives it only
			// the space they leave.
			pForm.Controls.Add(vGrid);
			pForm.Controls.Add(vButtons);
			pForm.Controls.Add(vStatus);
		}
	}
}
