/*
 * Undo manager that logs each document change notification and each transaction end to the console
 * before passing them to GoUndoManager; its other overrides only call the base implementation.
 */
using System.Windows.Forms;
using Northwoods.Go;
using Northwoods.Go.Xml;
using TallaNix.Ui.Canvas;

namespace TallaNix.Ui.Canvas
{
	public class MyUndoManager : GoUndoManager
	{
		public MyUndoManager()
			: base()
		{
		}

		public override void Clear()
		{
			base.Clear();
		}

		// called when a related document object has changed.
		public override void DocumentChanged(object sender, GoChangedEventArgs e)
		{
			Utils.ConsoleWriteLine("MyUndoManager.DocumentChanged e=" + e, true, 5);
			base.DocumentChanged(sender, e);
		}

		public override bool EndTransaction(bool commit, string tname, string pname)
		{
			// Logged before the base call, so the entry appears even when committing or rolling
			// back fails.
			Utils.ConsoleWriteLine($"MyUndoManager.EndTransaction commit={commit} {tname} | {pname}", true, 1);
			return base.EndTransaction(commit, tname, pname);
		}

		public override void Undo()
		{
			base.Undo();
		}

		public override void Redo()
		{
			base.Redo();
		}
	}
}
