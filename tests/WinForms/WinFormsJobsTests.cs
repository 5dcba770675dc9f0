using System;
using System.Linq;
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
				ControlFns.Invoke<int>(vUi.Form, x => vRanOn = Thread.CurrentThread.ManagedThreadId + x, 0);
				Assert.Equal(vUi.Thread.ManagedThreadId, vRanOn);

				var vQueued = new ManualResetEventSlim();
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
			var vTimer = new System.Windows.Forms.Timer { Interval = 100 };
			vTimer.Tick += (s, e) =>
			{
				var vForm = Application.OpenForms.OfType<ExceptionForm>().FirstOrDefault();
				if (vForm == null) return;
				vTimer.Stop();
				vTexts = AllControls(vForm).OfType<TextBox>().Select(t => t.Text).ToArray();
				vExitEnabled = AllControls(vForm).OfType<Button>().Single(b => b.Name == "_ExitButton").Enabled;
				vForm.DialogResult = DialogResult.OK;
			};
			RunOnSta(() => { vTimer.Start(); ExceptionForm.ProcessException(vCaught); vTimer.Dispose(); });

			Assert.Contains("outer\r\ninner", vTexts);
			Assert.Contains(vTexts, t => t.Contains("ExceptionDialogShowsTheMessagesAndTheDetails"));
			Assert.False(vExitEnabled);
		}

		[Fact]
		public void TimeoutExceptionOpensNoDialog()
		{
			bool vReturned = false;
			RunOnSta(() =>
			{
				ExceptionForm.ProcessException(new GeneralException("late", GeneralExceptionCode.TimeoutExceded));
				vReturned = true;
			});
			Assert.True(vReturned);
		}

		[Fact]
		public void DisabledButtonCellStaysDisabledInTheGridsClones()
		{
			var vColumn = new DataGridViewButtonEhColumn();
			var vTemplate = (DataGridViewButtonEhCell)vColumn.CellTemplate;
			vTemplate.Enabled = false;
			using (var vGrid = new DataGridView())
			{
				vGrid.Columns.Add(vColumn);
				vGrid.Rows.Add(2);
				var vCell = Assert.IsType<DataGridViewButtonEhCell>(vGrid.Rows[1].Cells[0]);
				Assert.False(vCell.Enabled);
				vCell.Enabled = true;
				Assert.True(((DataGridViewButtonEhCell)vCell.Clone()).Enabled);
			}
		}

		[Fact]
		public void SplashShowsItsFrameAndClosesOnDispose()
		{
			var vController = SplashController.OpenSingleton(true);
			Assert.True(SplashController.IsSingletonExists());
			SplashController.CloseSingleton(null);
			Assert.False(SplashController.IsSingletonExists());

			using (new SplashLauncher(true))
			{
			}
		}

		private static System.Collections.Generic.IEnumerable<Control> AllControls(Control pParent)
		{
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
			var vThread = new Thread(() => { try { pAction(); } catch (Exception x) { vError = x; } });
			vThread.SetApartmentState(ApartmentState.STA);
			vThread.Start();
			Assert.True(vThread.Join(20000));
			if (vError != null) throw vError;
		}
	}
}
