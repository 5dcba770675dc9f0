using System;
using System.Threading;

namespace QUANOVAN.Soldario.Util.Async
{
	/// <summary>
	/// Runs a piece of work off the UI thread, then a second action with the same argument on
	/// that worker thread; the second action marshals itself to the UI where it must. When the
	/// work throws, the second action is skipped and the error is written to the error console.
	/// </summary>
	public class Invoker1X<T>
	{
		private readonly Action<T> mWork;
		private readonly Action<T> mContinuation;

		public Invoker1X(Action<T> pWork, Action<T> pContinuation)
		{
			mWork = pWork;
			mContinuation = pContinuation;
		}

		public void Start(T pArg)
		{
			ThreadPool.QueueUserWorkItem(state => Run(pArg));
		}

		private void Run(T pArg)
		{
			try
			{
				mWork(pArg);
			}
			catch (Exception x)
			{
				Console.Error.WriteLine(x);
				return;
			}
			mContinuation(pArg);
		}
	}
}
