/*
 * Builds the main window: a menu, a toolbar mirroring some menu entries, and a splitter with the
 * palette over the overview on the left and the diagram view on the right. Each menu command runs
 * through Run, which catches its error for ExceptionForm and then calls UpdateTools; toolbar
 * buttons click their menu items, so they take the same path. UpdateTools also runs when the
 * document changes and when the edit menu opens, keeping save, undo and redo enabled only when
 * usable and the title current. Loading hands the form to AppInfrastructure, and closing offers to
 * save unsaved changes.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Northwoods.Go;
using QUANOVAN.Soldario.WinForms;
using TallaNix.Forms;
using TallaNix.Io;
using TallaNix.Model;
using TallaNix.Model.Canvas;
using TallaNix.Properties;
using TallaNix.Ui;
using TallaNix.Ui.Canvas;

namespace TallaNix
{
    /// <summary>
    /// The main window: the diagram, a palette and an overview beside it, and a command for each
    /// job.
    /// </summary>
    public class MainForm : Form
    {
        private readonly DocView _docView = new DocView { Dock = DockStyle.Fill };
        private readonly GoPalette _palette = new GoPalette { Dock = DockStyle.Fill };
        private readonly MyOverview _overview = new MyOverview { Dock = DockStyle.Fill };
        /// <summary>
        /// Kept so UpdateTools can enable save only while there are unsaved changes, and undo and
        /// redo only when the undo manager allows.
        /// </summary>
        private readonly ToolStripMenuItem _saveItem;
        private readonly ToolStripMenuItem _undoItem;
        private readonly ToolStripMenuItem _redoItem;
        private readonly ToolStripButton _saveButton;

        public MainForm()
        {
            Text = "TallaNix";
            Size = new Size(1100, 750);

            var menu = new MenuStrip();
            var file = new ToolStripMenuItem("Файл");
            _saveItem = Item(file, "Сохранить", Resources.Save24, Keys.Control | Keys.S, () => Infr.SaveAllData());
            Item(file, "Сохранить схему", null, Keys.None, () => Infr.SaveDoc());
            Item(file, "Перечитать схему", Resources.RefreshSmall24, Keys.F5, () => Infr.LoadDoc());
            Item(file, "Перечитать все данные", null, Keys.None, () => Infr.ReloadAllData());
            file.DropDownItems.Add(new ToolStripSeparator());
            Item(file, "Создать контрольную точку...", Resources.StarYellow24, Keys.None, AddCheckpoint);
            Item(file, "Восстановить контрольную точку...", Resources.StarRed24, Keys.None, () => Infr.CheckpointManager.TryRestoreDoc());
            file.DropDownItems.Add(new ToolStripSeparator());
            Item(file, "Принять новые подстанции", Resources.BoxAdd24, Keys.None, () => Infr.CheckNewData());
            Item(file, "Принять новые подстанции (JSON)", null, Keys.None, () => Infr.CheckNewDataOld());
            Item(file, "Отправить на сервер", Resources.Details24, Keys.None, () => Infr.SendDataToServer());
            Item(file, "Обновить формат файлов", null, Keys.None, UpgradeFiles);
            file.DropDownItems.Add(new ToolStripSeparator());
            // Close goes through OnFormClosing, so unsaved changes are offered for saving here
            // too.
            Item(file, "Выход", Resources.Close24, Keys.Alt | Keys.F4, Close);

            var edit = new ToolStripMenuItem("Правка");
            _undoItem = Item(edit, "Отменить", null, Keys.Control | Keys.Z, () => _docView.Doc.UndoManager.Undo());
            _redoItem = Item(edit, "Повторить", null, Keys.Control | Keys.Y, () => _docView.Doc.UndoManager.Redo());
            Item(edit, "Удалить", null, Keys.None, () => _docView.EditDelete());
            Item(edit, "Найти подстанцию...", Resources.Find16, Keys.Control | Keys.F, FindSubstation);
            Item(edit, "Добавить подстанцию...", null, Keys.None, AddSubstation);
            Item(edit, "Снять выделение связей", Resources.BulbOff, Keys.None, () => _docView.UnmarkAll());
            // Undo and redo states are refreshed just before the edit menu drops down.
            edit.DropDownOpening += (s, e) => UpdateTools();

            var view = new ToolStripMenuItem("Вид");
            // Each step scales by 1.25: from 1, zooming in gives 1.25 and zooming out then returns
            // to 1.
            Item(view, "Увеличить", Resources.ZoomIn, Keys.Control | Keys.Add, () => _docView.DocScale *= 1.25f);
            Item(view, "Уменьшить", Resources.ZoomOut, Keys.Control | Keys.Subtract, () => _docView.DocScale /= 1.25f);
            Item(view, "Обзор всей схемы", Resources.SizeFit, Keys.None, () => _docView.Tool = new OverviewTool(_docView));
            Item(view, "Следующая цветовая схема", null, Keys.None, () => Infr.NextColorScheme());
            Item(view, "Настройки...", Resources.Gear16, Keys.None, () => Infr.ShowUserSettings());
            menu.Items.AddRange(new ToolStripItem[] { file, edit, view });

            var tools = new ToolStrip();
            _saveButton = Button(tools, _saveItem);
            // Entries are picked by position: file[2] is Перечитать схему, edit[3] is Найти
            // подстанцию..., and view[0..2] are the two zooms and the overview tool. Inserting a
            // menu entry before these changes which buttons appear.
            foreach (ToolStripItem item in new[] { file.DropDownItems[2], edit.DropDownItems[3], view.DropDownItems[0], view.DropDownItems[1], view.DropDownItems[2] })
                Button(tools, (ToolStripMenuItem)item);

            _palette.AddItem(new SourceNode(true, true));
            _palette.AddItem(new PointNode(true, true));
            _palette.AddItem(new PinNode(true, true, isPalette: true));
            _overview.Observed = _docView;

            // Horizontal orientation stacks the two panels, putting the palette above the
            // overview.
            var side = new SplitContainer { Dock = DockStyle.Fill, Orientation = Orientation.Horizontal, SplitterDistance = 250 };
            side.Panel1.Controls.Add(_palette);
            side.Panel2.Controls.Add(_overview);
            // FixedPanel keeps the left column at its width when the window is resized.
            var main = new SplitContainer { Dock = DockStyle.Fill, SplitterDistance = 160, FixedPanel = FixedPanel.Panel1 };
            main.Panel1.Controls.Add(side);
            main.Panel2.Controls.Add(_docView);

            // Docking lays out controls from the end of the collection first, so the menu goes to
            // the top, the toolbar below it, and main fills the rest. The Fill control must stay
            // first in the collection to get only the space that is left.
            Controls.Add(main);
            Controls.Add(tools);
            Controls.Add(menu);
            MainMenuStrip = menu;
            _docView.DocumentChanged += (s, ea) => UpdateTools();
        }

        private static AppInfrastructure Infr
        {
            get { return AppInfrastructure.Instance; }
        }

        public DocView DocView
        {
            get { return _docView; }
        }

        private ToolStripMenuItem Item(ToolStripMenuItem parent, string text, Image image, Keys keys, Action action)
        {
            // Keys.None leaves the entry without a shortcut; every click goes through Run.
            var item = new ToolStripMenuItem(text, image, (s, e) => Run(action)) { ShortcutKeys = keys };
            parent.DropDownItems.Add(item);
            return item;
        }

        private static ToolStripButton Button(ToolStrip tools, ToolStripMenuItem item)
        {
            // Only the text is shown; a click is forwarded to the menu item, so the button takes
            // the same Run path.
            var button = new ToolStripButton(item.Text, item.Image, (s, e) => item.PerformClick()) { DisplayStyle = ToolStripItemDisplayStyle.Text };
            tools.Items.Add(button);
            return button;
        }

        /// <summary>
        /// Runs a command; an error is shown in the exception dialog. False when it failed.
        /// </summary>
        private bool Run(Action action)
        {
            bool done = false;
            try
            {
                action();
                done = true;
            }
            catch (Exception x)
            {
                ExceptionForm.ProcessException(x);
            }
            // This is reached whether or not the action threw, so the commands and title reflect
            // the state either way.
            UpdateTools();
            return done;
        }

        /// <summary>
        /// Enables the commands that can run now and shows whether there is anything to save.
        /// </summary>
        public void UpdateTools()
        {
            var infr = Infr;
            bool modified = infr != null && infr.IsModified;
            _saveItem.Enabled = _saveButton.Enabled = modified;
            var undo = _docView.Doc.UndoManager;
            _undoItem.Enabled = undo != null && undo.CanUndo;
            _redoItem.Enabled = undo != null && undo.CanRedo;
            // With server identity "srv", TMS name "tms" and unsaved changes, the title reads
            // "TallaNix - srv / tms *"; in offline test it reads "TallaNix (offline) *".
            Text = "TallaNix" + (Program.IsOfflineTest ? " (offline)" : " - " + infr.ServerIdentity + " / " + infr.TmsName) + (modified ? " *" : "");
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            // InUserMode is set only when OnMainFormLoad returns without throwing.
            Run(() =>
            {
                Infr.OnMainFormLoad(this);
                AppInfrastructure.InUserMode = true;
            });
            _docView.Focus();
        }

        /// <summary>
        /// Asks to save unsaved changes before the window closes; it stays open when the save
        /// fails.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            base.OnFormClosing(e);
            // There is no prompt when another handler already cancelled the close or nothing is
            // modified.
            if (e.Cancel || !Infr.IsModified)
                return;
            // Cancel keeps the window open; No closes and drops the changes.
            var answer = MessageBox.Show(this, "Сохранить изменения?", Text, MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
            if (answer == DialogResult.Cancel)
                e.Cancel = true;
            else if (answer == DialogResult.Yes)
                e.Cancel = !Run(() => Infr.SaveAllData());
        }

        private void AddCheckpoint()
        {
            var remark = RemarkForm.Execute();
            // Only cancelling gives null; OK with an empty box still adds a checkpoint with an
            // empty remark.
            if (remark != null)
                Infr.CheckpointManager.AddCheckpoint(false, remark);
        }

        private void UpgradeFiles()
        {
            // The saver is disposed before the data is reloaded.
            using (var saver = new Saver(false))
                saver.UpgradeFiles();
            Infr.ReloadAllData();
        }

        private void FindSubstation()
        {
            var node = ChoiceNodeForm.Execute();
            if (node != null)
                ShowNode(node);
        }

        private void ShowNode(UnitNode node)
        {
            _docView.ScrollRectangleToVisible(node.Bounds);
            _docView.Selection.Select(node);
        }

        /// <summary>
        /// Picks a substation of the catalogue: one not on the diagram is placed in the middle of
        /// the visible area, as one undo step; a placed one is shown.
        /// </summary>
        private void AddSubstation()
        {
            Substation sub;
            using (var dlg = new ChoiceItemForm<Substation>())
            {
                dlg.Width = 600;
                dlg.GridBuildingHandler = grid =>
                {
                    // These are pairs of property name and header. Add returns the new column's
                    // index, and DataPropertyName binds that column to the property of the same
                    // name.
                    var columns = new[] { "Name", "Наименование", "Id", "ИД", "InDocStatusText", "На схеме", "DataErrorText", "Данные" };
                    for (int i = 0; i < columns.Length; i += 2)
                        grid.Columns[grid.Columns.Add(columns[i], columns[i + 1])].DataPropertyName = columns[i];
                    // The name column takes whatever width the other columns leave.
                    grid.Columns[0].AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
                };
                sub = dlg.Execute("Добавить подстанцию", Infr.GetSubstationCollection(false, true), Point.Empty);
            }
            if (sub == null)
                return;
            // A non-null DocNode is reused and only shown; otherwise a new node is made from the
            // substation.
            var node = sub.DocNode;
            if (node == null)
            {
                node = new UnitNode();
                node.Initialize();
                node.RefreshData(sub);
                var extent = _docView.DocExtent;
                // For an extent at (100, 50) sized 800 by 600, the centre is (500, 350).
                node.Center = new PointF(extent.X + extent.Width / 2, extent.Y + extent.Height / 2);
                // Only the Add is inside the transaction; the node is prepared before it.
                _docView.StartTransaction();
                _docView.Doc.Add(node);
                _docView.FinishTransaction("Добавить подстанцию");
            }
            ShowNode(node);
        }
    }
}
