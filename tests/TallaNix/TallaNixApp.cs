using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Northwoods.Go;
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
            Func<PointF, MouseEventArgs> at = p => Mouse(button, ViewPoint(view, p));
            Input(view, "OnMouseDown", at(docPoints[0]));
            foreach (var p in docPoints.Skip(1))
                Input(view, "OnMouseMove", at(p));
            Input(view, "OnMouseUp", at(docPoints.Last()));
        }

        /// <summary>
        /// Drags the palette's item of this type and drops it on the view at the document point.
        /// </summary>
        public void DropFromPalette<T>(PointF docPoint)
        {
            var view = Form.DocView;
            var palette = Tests.WinForms.WinFormsJobsTests.AllControls(Form).OfType<GoPalette>().Single();
            var item = palette.Document.OfType<T>().Cast<GoObject>().Single();
            Input(palette, "OnMouseDown", Mouse(MouseButtons.Left, ViewPoint(palette, item.Center)));
            Input(palette, "OnMouseUp", Mouse(MouseButtons.Left, palette.PointToClient(view.PointToScreen(ViewPoint(view, docPoint)))));
        }

        /// <summary>
        /// A key pressed on the view, with its modifiers; then the program is idle.
        /// </summary>
        public void Key(Keys keys)
        {
            Input(Form.DocView, "OnKeyDown", new KeyEventArgs(keys));
        }

        private static Point ViewPoint(GoView view, PointF docPoint)
        {
            return new Point((int)Math.Round((docPoint.X - view.DocPosition.X) * view.DocScale), (int)Math.Round((docPoint.Y - view.DocPosition.Y) * view.DocScale));
        }

        private static MouseEventArgs Mouse(MouseButtons button, Point viewPoint)
        {
            return new MouseEventArgs(button, 1, viewPoint.X, viewPoint.Y, 0);
        }

        /// <summary>
        /// Hands the input to the control as its window would; then the program is idle.
        /// </summary>
        private static void Input(Control control, string handler, EventArgs e)
        {
            typeof(Control).GetMethod(handler, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(control, new object[] { e });
            Application.RaiseIdle(EventArgs.Empty);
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
            foreach (var child in Tests.WinForms.WinFormsJobsTests.AllControls(parent))
            {
                if (child is Button)
                    yield return Tuple.Create(child.Text, (Action)((Button)child).PerformClick);
                if (child is ToolStrip)
                    foreach (ToolStripItem item in ((ToolStrip)child).Items)
                        yield return Tuple.Create(item.Text, (Action)item.PerformClick);
            }
        }

        /// <summary>
        /// Runs action while the message boxes it opens are read and closed: each of the keys is
        /// typed into them, one after another as a user types, or pressed where it is the text of
        /// one of their buttons, then their button with the answer's text is pressed where they
        /// have one, and one still open after that is closed; returns their texts.
        /// </summary>
        public static string[] CloseDialogsDuring(Action action, string answer = null, params string[] keys)
        {
            var texts = new System.Collections.Concurrent.ConcurrentQueue<string>();
            bool done = false;
            var visits = new System.Collections.Generic.Dictionary<Form, int>();
            var closer = new Thread(() =>
            {
                while (!Volatile.Read(ref done))
                {
                    foreach (var form in Application.OpenForms.Cast<Form>().Where(f => f.Modal).ToList())
                    {
                        var handled = new ManualResetEventSlim();
                        form.BeginInvoke(new Action(() =>
                        {
                            int visit;
                            visits.TryGetValue(form, out visit);
                            visits[form] = visit + 1;
                            if (visit == 0)
                                texts.Enqueue(string.Join("\n", form.Controls.Cast<Control>().Select(c => c.Text).Where(t => t.Length > 0)));
                            var button = Buttons(form).FirstOrDefault(b => b.Item1.Replace("&", "") == (visit < keys.Length ? keys[visit] : visit == keys.Length ? answer : null));
                            if (visit < keys.Length && button == null)
                                Type(form, keys[visit]);
                            else if (button != null)
                                button.Item2();
                            else
                                form.Close();
                            EventHandler idle = null;
                            idle = (s, e) => { Application.Idle -= idle; handled.Set(); };
                            Application.Idle += idle;
                        }));
                        // The next visit waits until the program has handled this one's input.
                        while (!handled.Wait(50) && !Volatile.Read(ref done)) { }
                    }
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

        /// <summary>
        /// Types the keys, written as for SendKeys, into the form as the keyboard does: to its
        /// focused control. SendKeys types into the active window, which Xvfb without a window
        /// manager never sets, so its parsed keys go into Mono's input queue for this form, where the
        /// dialog's own loop reads them. That loop reads every queued key before the characters
        /// they type, so a key that closes the dialog is typed on its own.
        /// </summary>
        private static void Type(Form form, string keys)
        {
            const BindingFlags staticMember = BindingFlags.Static | BindingFlags.NonPublic;
            typeof(SendKeys).GetMethod("Parse", staticMember).Invoke(null, new object[] { keys });
            var queue = typeof(SendKeys).GetField("keys", staticMember).GetValue(null);
            typeof(Form).Assembly.GetType("System.Windows.Forms.XplatUI").GetMethod("SendInput", staticMember).Invoke(null, new[] { form.Handle, queue });
            ((System.Collections.Queue)queue).Clear();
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
