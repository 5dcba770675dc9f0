/*
 * Records checkpoint saves of the document and lets the user pick one to restore. AddCheckpoint
 * prunes old checkpoint files once every 20 saves, stamps the checkpoint to whole seconds, has the
 * infrastructure write it, and keeps it in an in-memory list. TryRestoreDoc lists the checkpoint
 * files on disk, newest-sorting first, and matches each by time against that list to recover its
 * manual/auto flag and remark. It then shows them in a selection dialog and loads the one chosen.
 */
using System;
using System.Collections.Generic;
using System.IO;
using TallaNix.Forms;
using TallaNix.Io;
using TallaNix.Ui.Canvas;
using System.Windows.Forms;
using System.Drawing;
using System.Linq;

namespace TallaNix
{
    public class CheckpointManager
    {
        private readonly AppInfrastructure _infr;
        private readonly DocView _docView;
        private DateTime? _truncateDt;
        /// <summary>
        /// Counts AddCheckpoint calls since the last pruning; TruncateFiles resets it to zero.
        /// </summary>
        private int _savesSinceTruncate;
        /// <summary>
        /// Target number of checkpoint files right after a pruning plus the save that triggered it;
        /// the constructor sets it to 20.
        /// </summary>
        private int _keepCount;
        /// <summary>
        /// Checkpoints made during this object's life, oldest first; the only source of IsAuto and
        /// Remark for the restore dialog, because file names yield only a time.
        /// </summary>
        private readonly List<CheckpointInfo> _lastpoints = new List<CheckpointInfo>();

	    public CheckpointManager(DocView docView)
        {
            _infr = AppInfrastructure.Instance;
            _docView = docView;
            KeepCount = 20;
        }

        public int KeepCount
	    {
            get { return _keepCount; }
            set { _keepCount = value; }
        }

        public void AddCheckpoint(bool isAuto, string remark)
        {
            // Pruning runs before the new file is written, so the new checkpoint is never among
            // the deleted files.
            if (NeedTruncateFiles())
                TruncateFiles();

			// Отбрасываем доли секунды.
            var dt = DateTime.Now;
            // Whole seconds let Dt compare equal with == to the time parsed back from a file name
            // when restoring, and make two saves in one second share a Dt.
            dt = new DateTime(dt.Year, dt.Month, dt.Day, dt.Hour, dt.Minute, dt.Second);

            var checkpoint = new CheckpointInfo { Dt = dt, IsAuto = isAuto, Remark = remark };
            _infr.SaveDocForCheckpoint(checkpoint);

            // Caps the list: at 101 entries the oldest 50 are removed, leaving 51 before the new
            // one is added.
            if (_lastpoints.Count > 100)
                _lastpoints.RemoveRange(0, 50);
            if (_lastpoints.Count > 0)
            {
                var prev = _lastpoints[_lastpoints.Count - 1];
                // A save in the same second as the previous one replaces its entry, so the latest
                // flag and remark win for that time.
                if (prev.Dt == dt)
                    _lastpoints.RemoveAt(_lastpoints.Count - 1);
            }
            _lastpoints.Add(checkpoint);

            _savesSinceTruncate++;
        }

        public void TryRestoreDoc()
        {
            // Выбираем точку восстановления и возвращаем ее или null.
            var point = ChoiceCheckpointForRestore();
            if (point == null)
                return;
            _infr.LoadDocForCheckpoint(point);
        }

        private CheckpointInfo ChoiceCheckpointForRestore()
        {
            // Same folder choice that Saver.SaveDocForCheckpoint writes checkpoint files into.
            var docPath = !Program.IsOfflineTest
                 ? _infr.GetReplicaTmsPath()
                 : _infr.GetOfflinePath();

            var fileNames = Directory.GetFiles(docPath, Utils.GetCheckpointFileSearchPattern(), SearchOption.TopDirectoryOnly);
            if (fileNames.Length == 0)
                return null;
            // Sorted by name and then reversed, so the dialog lists the highest-sorting names
            // first.
            Array.Sort(fileNames);
            Array.Reverse(fileNames);

            // Перебираем (вообще-то файлы заранее отсортированы по убыванию). Берем дату и время из имен файла.
            // И по ним определяем признак авто/ручное сохранение.
		    // Получаем список точек восстановления.
		    // По нему выбираем и возвращаем пользователю.
		    var items = new List<CheckpointInfo>();
		    foreach (var filePath in fileNames)
		    {
		        var fileName = Path.GetFileNameWithoutExtension(filePath);

		        DateTime dt;
                // Files that match the search pattern but whose names do not parse to a time are
                // left out of the list.
                if (!Utils.ParseCheckpointFileName(fileName, out dt))
		            continue;

		        // Пытаемся найти точку в ранее сохраненных.
                var checkpoint = new CheckpointInfo { Dt = dt};
		        // Searches the newest entries first; a file with no matching entry keeps Flag
		        // false, IsAuto false and a null Remark.
		        for (var i = _lastpoints.Count - 1; i >= 0; i--)
		        {
		            var lastpoint = _lastpoints[i];
		            if (lastpoint.Dt == dt)
		            {
		                checkpoint.Flag = true;
		                checkpoint.IsAuto = lastpoint.IsAuto;
		                checkpoint.Remark = lastpoint.Remark;
		                break;
		            }
		        }

		        items.Add(checkpoint);
		    }

		    CheckpointInfo point;
		    using (var dlg = new ChoiceItemForm<CheckpointInfo>())
		    {
		        dlg.Width = 600;
                dlg.GridBuildingHandler = grid =>
		        {
					// Время сохранения
                    var column = new DataGridViewTextBoxColumn();
		            column.ReadOnly = true;
		            column.Name = "Dt";
		            column.DataPropertyName = "Dt";
		            column.HeaderText = "Время сохранения";
		            column.HeaderCell.Style.Alignment = DataGridViewContentAlignment.TopCenter;
		            column.Width = 150;
		            grid.Columns.Add(column);

                    column = new DataGridViewTextBoxColumn();
                    column.ReadOnly = true;
                    column.Name = "Remark";
                    column.DataPropertyName = "Remark";
                    column.HeaderText = " ";
                    column.HeaderCell.Style.Alignment = DataGridViewContentAlignment.TopCenter;
                    column.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
		            grid.Columns.Add(column);
		        };
                dlg.GridCellFormattingHandler = (grid, evt) =>
		        {
		            var gridRow = grid.Rows[evt.RowIndex];
		            var cp = (CheckpointInfo)gridRow.DataBoundItem;
		            if (cp == null)
                        return;

                    var color = Color.Empty;
                    var bkColor = Color.Empty;

                    // Есть в списке последних сохраненных и ручной режим.
		            if (cp.Flag && !cp.IsAuto)
                    {
                        bkColor = Color.BurlyWood;
		            }

					if (bkColor != Color.Empty)
						evt.CellStyle.BackColor = bkColor;
                    if (color != Color.Empty)
						evt.CellStyle.ForeColor = color;
                };

                // The dialog is disposed when the using block ends; only the selected item is
                // kept.
                point = dlg.Execute("Восстановить данные контрольной точки", items, Point.Empty, -1);
		    }

		    return point;
        }

	    private bool NeedTruncateFiles()
        {
            // Example: the counter reaches 20 after the 20th save, so the 21st AddCheckpoint
            // prunes, and every 20th call after that does again.
            if (_savesSinceTruncate < 20)
                return false;

            return true;
        }

        private void TruncateFiles()
        {
            _truncateDt = DateTime.Now;
            _savesSinceTruncate = 0;

            var docPath = !Program.IsOfflineTest
                   ? _infr.GetReplicaTmsPath()
                   : _infr.GetOfflinePath();

            var fileNames = Directory.GetFiles(docPath,
                Utils.GetCheckpointFileSearchPattern(),
                SearchOption.TopDirectoryOnly);

            // With fewer than KeepCount files nothing is deleted.
            if (fileNames.Length < KeepCount)
                return;

            Array.Sort(fileNames);

            // Deletes the lowest-sorting names so that KeepCount - 1 remain, leaving room for the
            // checkpoint about to be written: with 25 files and KeepCount 20, cnt is 6 and 19
            // files stay.
            var cnt = fileNames.Length - KeepCount + 1;
            for (var i = 0; i < cnt; i++)
                File.Delete(fileNames[i]);
        }
    }
}
