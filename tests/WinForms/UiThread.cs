using System;
using System.Threading;
using System.Windows.Forms;

namespace Tests.WinForms
{
	/// <summary>
	/// A form with its message loop on an STA thread of its own, for tests that cross threads.
	/// </summary>
	public sealed class UiThread : IDisposable
	{
		public Form Form { get; private set; }
		public Thread Thread { get; private set; }

		public UiThread()
		{
			var vReady = new ManualResetEventSlim();
			Thread = new Thread(() =>
			{
				Form = new Form { ShowInTaskbar = false };
				Form.Shown += (s, e) => vReady.Set();
				Application.Run(Form);
			});
			Thread.SetApartmentState(ApartmentState.STA);
			Thread.IsBackground = true;
			Thread.Start();
			if (!vReady.Wait(20000))
				throw new TimeoutException("the UI thread did not start");
		}

		public void Run(Action pAction)
		{
			Form.Invoke(pAction);
		}

		public void Dispose()
		{
			Form.BeginInvoke(new Action(Form.Close));
			Thread.Join(10000);
		}
	}
}
