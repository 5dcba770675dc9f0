/*
 * Tests the ControlFns invoke helpers, ExceptionForm, the disabled state of
 * DataGridViewButtonEhCell and the splash screen. Cross-thread calls use UiThread, whose form runs
 * a message loop on its own STA thread. Dialogs run through RunOnSta, which runs an action on a
 * fresh STA thread and rethrows any exception on the test thread. The splash test reaches private
 * _controller and _form fields by reflection. The dialog test drives the modal form from a timer
 * ticking on the dialog's own thread.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using QUANOVAN.Soldario.Util;
using QUANOVAN.Soldario.WinForms;
using QUANOVAN.Soldario.WinForms.Splash;
using Xunit;

namespace Tests.WinForms
{
	public class WinFormsJobsTests
	{
		[Fact]
		public void InvokeFromAnotherThreadRunsOnTheFormsThread()
		{
			using (var vUi = new UiThread())
			{
				int vRanOn = 0;
				// Called from the test thread, Invoke runs the action on the form's thread; adding
				// x (0) leaves that thread's id.
				ControlFns.Invoke<int>(vUi.Form, x => vRanOn = Thread.CurrentThread.ManagedThreadId + x, 0);
				Assert.Equal(vUi.Thread.ManagedThreadId, vRanOn);

				var vQueued = new ManualResetEventSlim();
				// BeginInvoke only queues the delegate, so the test waits for it to run.
				ControlFns.BeginInvoke(vUi.Form, new Action(vQueued.Set), null);
				Assert.True(vQueued.Wait(5000));
			}
		}

		[Fact]
		public void OnTheFormsThreadInvokeRunsAtOnceAndBeginInvokeXLater()
		{
			using (var vUi = new UiThread())
			{
				bool vDirect = false, vQueuedAtOnce = true;
				var vQueued = new ManualResetEventSlim();
				vUi.Run(() =>
				{
					// On the form's own thread Invoke runs at once, while BeginInvokeX queues the
					// work until the message loop resumes after this action.
					ControlFns.Invoke<bool>(vUi.Form, x => vDirect = x, true);
					ControlFns.BeginInvokeX<bool>(vUi.Form, x => vQueued.Set(), true);
					vQueuedAtOnce = vQueued.IsSet;
				});
				Assert.True(vDirect);
				Assert.False(vQueuedAtOnce);
				Assert.True(vQueued.Wait(5000));
			}
		}

		[Fact]
		public void ExceptionDialogShowsTheMessagesAndTheDetails()
		{
			Exception vCaught;
			try { throw new InvalidOperationException("outer", new ArgumentException("inner")); }
			catch (Exception x) { vCaught = x; }

			string[] vTexts = null;
			bool vExitEnabled = true;
			int vHeight = 0, vDetailsHeight = 0;
			// This WinForms timer ticks in the modal dialog's message loop, checking every 100 ms
			// until the form is open and then stopping so the body runs once.
			var vTimer = new System.Windows.Forms.Timer { Interval = 100 };
			vTimer.Tick += (s, e) =>
			{
				var vForm = Application.OpenForms.OfType<ExceptionForm>().FirstOrDefault();
				if (vForm == null) return;
				vTimer.Stop();
				Func<string, Button> vButton = n => AllControls(vForm).OfType<Button>().Single(b => b.Name == n);
				vTexts = AllControls(vForm).OfType<TextBox>().Select(t => t.Text).ToArray();
				vExitEnabled = vButton("_ExitButton").Enabled;
				vHeight = vForm.Height;
				// Details enlarges the form, and Continue closes it so ProcessException returns.
				vButton("_DetailsButton").PerformClick();
				vDetailsHeight = vForm.Height;
				vButton("_ContinueButton").PerformClick();
			};
			// The timer must start first because ProcessException blocks while the dialog is open.
			RunOnSta(() => { vTimer.Start(); ExceptionForm.ProcessException(vCaught); vTimer.Dispose(); });

			// One text box joins the outer and inner messages with CRLF, and another holds a stack
			// trace naming this test method.
			Assert.Contains("outer\r\ninner", vTexts);
			Assert.Contains(vTexts, t => t.Contains("ExceptionDialogShowsTheMessagesAndTheDetails"));
			Assert.False(vExitEnabled);
			Assert.True(vDetailsHeight > vHeight);
		}

		[Fact]
		public void TimeoutExceptionOpensNoDialog()
		{
			bool vReturned = false;
			RunOnSta(() =>
			{
				// A timeout exception returns without a dialog; a dialog would block until Join's
				// 20-second limit failed the test.
				ExceptionForm.ProcessException(new GeneralException("late", GeneralExceptionCode.TimeoutExceded));
				vReturned = true;
			});
			Assert.True(vReturned);
		}

		/// <summary>
		/// The grid clones the column's disabled template for each row: that row's button is
		/// painted with grey text, a row enabled again with dark text.
		/// </summary>
		[Fact]
		public void DisabledButtonCellStaysDisabledInTheGridsClones()
		{
			var vColumn = new DataGridViewButtonEhColumn();
			((DataGridViewButtonEhCell)vColumn.CellTemplate).Enabled = false;
			using (var vForm = new Form { ClientSize = new System.Drawing.Size(300, 200) })
			using (var vGrid = new DataGridView { Dock = DockStyle.Fill, AllowUserToAddRows = false, RowHeadersVisible = false })
			{
				vForm.Controls.Add(vGrid);
				vGrid.Columns.Add(vColumn);
				// Both rows clone the disabled template, then row 1 is enabled again.
				vGrid.Rows.Add("Пуск");
				vGrid.Rows.Add("Пуск");
				((DataGridViewButtonEhCell)vGrid.Rows[1].Cells[0]).Enabled = true;
				vForm.Show();
				using (var vBitmap = new System.Drawing.Bitmap(vGrid.Width, vGrid.Height))
				{
					vGrid.DrawToBitmap(vBitmap, new System.Drawing.Rectangle(0, 0, vGrid.Width, vGrid.Height));
					// Row 0's darkest pixel should be mid grey (100..200) and row 1's near black
					// (0..60).
					Assert.InRange(DarkestInside(vBitmap, vGrid.GetCellDisplayRectangle(0, 0, false)), 100, 200);
					Assert.InRange(DarkestInside(vBitmap, vGrid.GetCellDisplayRectangle(0, 1, false)), 0, 60);
				}
			}
		}

		private static int DarkestInside(System.Drawing.Bitmap pBitmap, System.Drawing.Rectangle pCell)
		{
			// Shrinking 5 px on the left and right and 4 px at the top and bottom keeps the
			// borders out; brightness is the mean of R, G and B.
			pCell.Inflate(-5, -4);
			int vDarkest = 255;
			for (int x = pCell.Left; x < pCell.Right; x++)
				for (int y = pCell.Top; y < pCell.Bottom; y++)
				{
					var c = pBitmap.GetPixel(x, y);
					vDarkest = Math.Min(vDarkest, (c.R + c.G + c.B) / 3);
				}
			return vDarkest;
		}

		[Fact]
		public void SplashShowsItsFramesInTurnAndClosesOnDispose()
		{
			Form vForm;
			var vFrames = new System.Collections.Generic.HashSet<System.Drawing.Image>();
			using (var vLauncher = new SplashLauncher(true))
			{
				// Private fields are read by reflection to reach the splash form.
				var vController = typeof(SplashLauncher).GetField("_controller", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(vLauncher);
				vForm = (Form)typeof(SplashController).GetField("_form", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(vController);
				var vUntil = DateTime.Now.AddSeconds(5);
				// BackgroundImage is sampled every 20 ms for up to 5 s until three different
				// frames have been seen.
				while (vFrames.Count < 3 && DateTime.Now < vUntil)
				{
					vFrames.Add(vForm.BackgroundImage);
					Thread.Sleep(20);
				}
			}
			Assert.Equal(3, vFrames.Count);
			// Disposing the launcher disposed the form.
			Assert.True(vForm.IsDisposed);

			// Shown again after it closed, the splash fades in once more.
			var vFormField = typeof(SplashController).GetField("_form", BindingFlags.Instance | BindingFlags.NonPublic);
			using (var vController = new SplashController())
			{
				vController.ShowForm();
				vController.CloseForm(null);
				var vUntil = DateTime.Now.AddSeconds(5);
				// The controller clears _form once closing completes.
				while (vFormField.GetValue(vController) != null && DateTime.Now < vUntil)
					Thread.Sleep(20);
				// ShowForm called from another thread must return within 5 s, and after 500 ms the
				// new form must be visible.
				Assert.True(System.Threading.Tasks.Task.Run(() => vController.ShowForm()).Wait(5000));
				Thread.Sleep(500);
				var vAgain = (Form)vFormField.GetValue(vController);
				Assert.True(vAgain != null && vAgain.Opacity > 0);
				vController.CloseForm(null);
			}
		}

		internal static System.Collections.Generic.IEnumerable<Control> AllControls(Control pParent)
		{
			// Returns every descendant, each control followed by its own children, depth first.
			foreach (Control vChild in pParent.Controls)
			{
				yield return vChild;
				foreach (var vGrandChild in AllControls(vChild))
					yield return vGrandChild;
			}
		}

		private static void RunOnSta(Action pAction)
		{
			Exception vError = null;
			// Any exception is captured on the STA thread and rethrown here after Join, which is
			// limited to 20 s.
			var vThread = new Thread(() => { try { pAction(); } catch (Exception x) { vError = x; } });
			vThread.SetApartmentState(ApartmentState.STA);
			vThread.Start();
			Assert.True(vThread.Join(20000));
			if (vError != null) throw vError;
		}
	}
}
