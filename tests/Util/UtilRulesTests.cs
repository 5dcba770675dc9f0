/*
 * Checks small rules of the Util library. It covers FILETIME rounding to DOS time, XmlFns
 * fallbacks to a default value, and BindingListEx moving an item by one place. It also covers
 * Invoker1X, which runs work on another thread and then a continuation, and skips the continuation
 * when the work throws. The thread tests wait on events with a timeout, and the error test
 * redirects Console.Error to detect the report.
 */
using System;
using System.ComponentModel;
using System.Threading;
using QUANOVAN.Soldario.Util;
using QUANOVAN.Soldario.Util.Async;
using QUANOVAN.Soldario.Util.ComponentModel;
using QUANOVAN.Soldario.Util.Xml;
using Xunit;

namespace Tests.Util
{
	public class UtilRulesTests
	{
		[Fact]
		public void FileTimeRoundsDownToEvenSecondsAndComparesEqualThen()
		{
			// The base time falls on an even second; vLater lies 1.999 s after it.
			var vBase = new DateTime(2024, 5, 6, 7, 8, 10, DateTimeKind.Utc).ToFileTimeUtc();
			var vLater = (Win32.FILETIME)(vBase + 1 * TimeSpan.TicksPerSecond + 999 * TimeSpan.TicksPerMillisecond);
			var vEven = (Win32.FILETIME)vBase;
			Assert.True(vLater.CompareTo(vEven) > 0);

			// DOS time has two-second steps, so :11.999 drops to :10 and both values equal the
			// base.
			vLater.SetToDosTime();
			vEven.SetToDosTime();
			Assert.Equal(0, vLater.CompareTo(vEven));
			Assert.Equal(vBase, (long)vLater);

			// A zero FILETIME stays zero.
			var vZero = new Win32.FILETIME();
			vZero.SetToDosTime();
			Assert.Equal(0L, (long)vZero);
		}

		[Fact]
		public void XmlFnsFallBackToTheDefault()
		{
			// Surrounding spaces are accepted. Text that is not a number, null, or a value too
			// large for int all give the default.
			Assert.Equal(12, XmlFns.ToInt(" 12 ", 5));
			Assert.Equal(5, XmlFns.ToInt("x12", 5));
			Assert.Equal(5, XmlFns.ToInt(null, 5));
			Assert.Equal(5, XmlFns.ToInt("99999999999", 5));
			Assert.True(XmlFns.DigitToBool("1", false));
			Assert.False(XmlFns.DigitToBool("0", true));
			// Any text other than "1" or "0" gives the default.
			Assert.True(XmlFns.DigitToBool("yes", true));
		}

		[Fact]
		public void BindingListExMovesAnItemOnePlaceAndStopsAtTheEnds()
		{
			var vList = new BindingListEx<string> { "a", "b", "c" };
			ListChangedEventArgs vChange = null;
			vList.ListChanged += (s, e) => vChange = e;

			// MoveUp swaps "b" with the item before it and raises ItemMoved with NewIndex 0.
			vList.MoveUp("b");
			Assert.Equal(new[] { "b", "a", "c" }, vList);
			Assert.Equal(ListChangedType.ItemMoved, vChange.ListChangedType);
			Assert.Equal(0, vChange.NewIndex);

			vList.MoveDown("a");
			Assert.Equal(new[] { "b", "c", "a" }, vList);

			// "a" is already last and "b" first, so neither call moves anything or raises an
			// event.
			vChange = null;
			vList.MoveDown("a");
			vList.MoveUp("b");
			Assert.Equal(new[] { "b", "c", "a" }, vList);
			Assert.Null(vChange);
		}

		[Fact]
		public void Invoker1XRunsTheWorkOffThisThreadThenTheContinuation()
		{
			var vOrder = new System.Collections.Concurrent.ConcurrentQueue<string>();
			var vDone = new ManualResetEventSlim();
			int vCaller = Thread.CurrentThread.ManagedThreadId;
			int vWorker = vCaller;
			// Start(7) runs the work on another thread with 7, then the continuation with the same
			// argument.
			new Invoker1X<int>(x => { vWorker = Thread.CurrentThread.ManagedThreadId; vOrder.Enqueue("work" + x); },
				x => { vOrder.Enqueue("done" + x); vDone.Set(); }).Start(7);
			Assert.True(vDone.Wait(5000));
			Assert.Equal(new[] { "work7", "done7" }, vOrder.ToArray());
			Assert.NotEqual(vCaller, vWorker);
		}

		[Fact]
		public void Invoker1XSkipsTheContinuationWhenTheWorkThrows()
		{
			var vReported = new ManualResetEventSlim();
			bool vContinued = false;
			var vError = Console.Error;
			// The writer sets the event when the work's exception is written; the original error
			// console is restored in finally.
			Console.SetError(new ReportWriter(vReported));
			try
			{
				new Invoker1X<bool>(x => { throw new InvalidOperationException("x"); },
					x => vContinued = true).Start(true);
				Assert.True(vReported.Wait(5000));
			}
			finally
			{
				Console.SetError(vError);
			}
			// The continuation is not run once the work has thrown.
			Assert.False(vContinued);
		}

		/// <summary>
		/// The error console while the work runs: it signals when the work's error is written.
		/// </summary>
		private sealed class ReportWriter : System.IO.StringWriter
		{
			private readonly ManualResetEventSlim mReported;

			public ReportWriter(ManualResetEventSlim pReported)
			{
				mReported = pReported;
			}

			/// <summary>
			/// Only an InvalidOperationException sets the event; other output is dropped.
			/// </summary>
			public override void WriteLine(object pValue)
			{
				if (pValue is InvalidOperationException)
					mReported.Set();
			}
		}
	}
}
