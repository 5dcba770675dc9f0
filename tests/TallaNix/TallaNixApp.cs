using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using TallaNix;
using TallaNix.Model.Canvas;

namespace Tests.TallaNix
{
    /// <summary>
    /// TallaNix as Program starts it, offline or online against a stand-in server folder, with
    /// its data folder in a temporary one, and its main form shown.
    /// </summary>
    public sealed class TallaNixApp : IDisposable
    {
        public AppInfrastructure Infr { get; private set; }
        public MainForm Form { get; private set; }
        public string DataPath { get; private set; }

        public TallaNixApp(params string[] args)
        {
            var commandLine = CommandLineArgs.Parse(args.Length == 0 ? new[] { "--offline" } : args);
            Program.IsOfflineTest = commandLine.IsOfflineTest;
            DataPath = Path.Combine(Path.GetTempPath(), "tallanix-" + Guid.NewGuid().ToString("N"));
            AppInfrastructure.DataRoot = DataPath;
            Infr = new AppInfrastructure();
            Infr.Initialize(commandLine);
            Form = new MainForm();
            Form.Show();
        }

        public Doc Doc
        {
            get { return Infr.GetDoc(); }
        }

        /// <summary>
        /// The folder where this mode keeps its files: the data folder offline, the replica of the
        /// TM server's folder online.
        /// </summary>
        public string FilesPath
        {
            get { return Program.IsOfflineTest ? Infr.GetOfflinePath() : Infr.GetReplicaTmsPath(); }
        }

        public object Call(string method)
        {
            return typeof(AppInfrastructure).GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(Infr, null);
        }

        /// <summary>
        /// Presses the button on the view at the first document point, moves through the others
        /// and releases it at the last, as a user does; then the program is idle.
        /// </summary>
        public void Drag(MouseButtons button, params PointF[] docPoints)
        {
            var view = Form.DocView;
            Func<PointF, MouseEventArgs> at = p => new MouseEventArgs(button, 1,
                (int)Math.Round((p.X - view.DocPosition.X) * view.DocScale), (int)Math.Round((p.Y - view.DocPosition.Y) * view.DocScale), 0);
            Input("OnMouseDown", at(docPoints[0]));
            foreach (var p in docPoints.Skip(1))
                Input("OnMouseMove", at(p));
            Input("OnMouseUp", at(docPoints.Last()));
            Application.RaiseIdle(EventArgs.Empty);
        }

        /// <summary>
        /// Drags the palette's item of this type and drops it on the view at the document point.
        /// </summary>
        public void DropFromPalette<T>(PointF docPoint)
        {
            var view = Form.DocView;
            var palette = Controls(Form).OfType<Northwoods.Go.GoPalette>().Single();
            var item = palette.Document.OfType<T>().Cast<Northwoods.Go.GoObject>().Single();
            var over = palette.PointToClient(view.PointToScreen(new Point(
                (int)Math.Round((docPoint.X - view.DocPosition.X) * view.DocScale), (int)Math.Round((docPoint.Y - view.DocPosition.Y) * view.DocScale))));
            var from = new Point((int)(item.Center.X - palette.DocPosition.X), (int)(item.Center.Y - palette.DocPosition.Y));
            typeof(Control).GetMethod("OnMouseDown", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(palette, new object[] { new MouseEventArgs(MouseButtons.Left, 1, from.X, from.Y, 0) });
            typeof(Control).GetMethod("OnMouseUp", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(palette, new object[] { new MouseEventArgs(MouseButtons.Left, 1, over.X, over.Y, 0) });
            Application.RaiseIdle(EventArgs.Empty);
        }

        private static System.Collections.Generic.IEnumerable<Control> Controls(Control parent)
        {
            foreach (Control child in parent.Controls)
            {
                yield return child;
                foreach (var inner in Controls(child))
                    yield return inner;
            }
        }

        /// <summary>
        /// A key pressed on the view, with its modifiers; then the program is idle.
        /// </summary>
        public void Key(Keys keys)
        {
            Input("OnKeyDown", new KeyEventArgs(keys));
            Application.RaiseIdle(EventArgs.Empty);
        }

        private void Input(string handler, EventArgs e)
        {
            typeof(Control).GetMethod(handler, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(Form.DocView, new object[] { e });
        }

        /// <summary>
        /// Runs the main menu's command with this text, as a click does.
        /// </summary>
        public void Command(string text)
        {
            Form.MainMenuStrip.Items.OfType<ToolStripMenuItem>().SelectMany(m => m.DropDownItems.OfType<ToolStripMenuItem>())
                .Single(i => i.Text == text).PerformClick();
        }

        /// <summary>
        /// The texts of a dialog's buttons and tool strip buttons, with their clicks.
        /// </summary>
        private static System.Collections.Generic.IEnumerable<Tuple<string, Action>> Buttons(Control parent)
        {
            foreach (Control child in parent.Controls)
            {
                if (child is Button)
                    yield return Tuple.Create(child.Text, (Action)((Button)child).PerformClick);
                if (child is ToolStrip)
                    foreach (ToolStripItem item in ((ToolStrip)child).Items)
                        yield return Tuple.Create(item.Text, (Action)item.PerformClick);
                foreach (var button in Buttons(child))
                    yield return button;
            }
        }

        /// <summary>
        /// Runs action while the message boxes it opens are read and closed, by their button with
        /// the answer's text where they have one; returns their texts.
        /// </summary>
        public static string[] CloseDialogsDuring(Action action, string answer = null)
        {
            var texts = new System.Collections.Concurrent.ConcurrentQueue<string>();
            bool done = false;
            var closer = new Thread(() =>
            {
                while (!Volatile.Read(ref done))
                {
                    foreach (var form in Application.OpenForms.Cast<Form>().Where(f => f.Modal).ToList())
                        form.BeginInvoke(new Action(() =>
                        {
                            texts.Enqueue(string.Join("\n", form.Controls.Cast<Control>().Select(c => c.Text).Where(t => t.Length > 0)));
                            var button = Buttons(form).FirstOrDefault(b => b.Item1.Replace("&", "") == answer);
                            if (button != null) button.Item2();
                            else form.Close();
                        }));
                    Thread.Sleep(100);
                }
            }) { IsBackground = true };
            closer.Start();
            try
            {
                action();
            }
            finally
            {
                Volatile.Write(ref done, true);
                closer.Join();
            }
            return texts.ToArray();
        }

        public void Dispose()
        {
            AppInfrastructure.InUserMode = false;
            Infr.Dispose();
            Form.Dispose();
            Program.IsOfflineTest = false;
            if (Directory.Exists(DataPath))
                Directory.Delete(DataPath, true);
        }
    }
}
