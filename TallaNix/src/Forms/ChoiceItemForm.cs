/*
 * Shows a modal grid of items of type T and returns the one the user picks, or null when the
 * dialog is dismissed. Execute sets the caption and position, then Initialize sizes the window,
 * builds columns, binds the items through a BindingSource and can preselect one by id. Enter,
 * double-click and the OK button all go through DoOk, which takes the current item, asks
 * CheckChoice to approve it and stores it before closing with OK. Columns, post-binding tweaks and
 * cell formatting can be replaced by handlers or overrides.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;

namespace TallaNix.Forms
{
	public class ChoiceItemForm<T> : Form
		where T: class
	{
		private IEnumerable<T> _items;
		private T _selectedItem;

		private Panel panel2;
		private ToolStrip toolStrip;
		private ToolStripButton cancelToolStripButton;
		private Panel panel1;
		private DataGridView dataGridView;
		private BindingSource bindingSource;
		private ToolStripButton okToolStripButton;
		private IContainer components = null;

		public ChoiceItemForm()
		{
			InitializeComponent();
		}


		#region Customize grid

		public Action<DataGridView> GridBuildingHandler { get; set; }
		public Action<DataGridView> GridCustomizingHandler { get; set; }
		public Action<DataGridView, DataGridViewCellFormattingEventArgs> GridCellFormattingHandler { get; set; }

		#endregion


		/// <summary>
		/// An empty location keeps the CenterParent start position set in InitializeComponent; any
		/// dialog result other than OK, including Escape and Cancel, yields null.
		/// </summary>
		public T Execute(string caption, IEnumerable<T> items, Point location, int locateId = -1)
		{
			Text = caption;
			if (!location.IsEmpty)
			{
				StartPosition = FormStartPosition.Manual;
				Location = location;
			}

			Initialize(items, locateId);
			return ShowDialog() == DialogResult.OK ? _selectedItem : null;
		}


		protected override void OnLoad(EventArgs e)
		{
			base.OnLoad(e);
		}

		/// <summary>
		/// Escape closes with no stored choice; Return accepts only when a row is current,
		/// otherwise it falls through to default key handling.
		/// </summary>
		protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
		{
			if (keyData == Keys.Escape)
			{
				Close();
				return true;
			}

			if (keyData == Keys.Return)
			{
				if (dataGridView.CurrentRow != null)
				{
					return DoOk();
				}
			}

			return base.ProcessCmdKey(ref msg, keyData);
		}


		private void Initialize(IEnumerable<T> items, int locateId = -1)
		{
			_items = items;
			int rowsHeight = dataGridView.RowTemplate.Height;
			int rowsCount = _items.Count();
			if (rowsCount < 5)
				rowsCount = 5;
			if (rowsCount > 30)
				rowsCount = 30;
			// Visible rows are clamped to 5..30, plus 120 pixels for the frame and toolbar; with
			// 24-pixel rows, 3 items give 24*5+120 = 240 and 50 items give 24*30+120 = 840.
			Height = rowsHeight*rowsCount + 120;

			dataGridView.MultiSelect = false;
			dataGridView.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
			dataGridView.ReadOnly = true;
			dataGridView.AutoGenerateColumns = false;
			BuildGrid(dataGridView);
			dataGridView.CellFormatting += dataGridView_CellFormatting;

			bindingSource.DataSource = _items;
			dataGridView.DataSource = bindingSource;
			CustomizeGrid(dataGridView);

			// Position counts every item, but only IIdNameAware items can match; with no match the
			// binding source keeps its default position.
			if (locateId >= 0)
			{
				int position = 0;
				foreach (var item in _items)
				{
					var idNameAware = item as IIdNameAware;
					if (idNameAware != null)
					{
						if (idNameAware.Id == locateId)
						{
							bindingSource.Position = position;
							break;
						}
					}
					position++;
				}
			}
		}

		/// <summary>
		/// A building handler replaces the default Name and Id columns entirely; since
		/// AutoGenerateColumns is off, only columns added here are shown.
		/// </summary>
		protected virtual void BuildGrid(DataGridView grid)
		{
			var handler = GridBuildingHandler;
			if (handler != null)
			{
				handler(grid);
				return;
			}

			var nameColumn = new DataGridViewTextBoxColumn();
			nameColumn.ReadOnly = true;
			nameColumn.Name = "Name";
			nameColumn.DataPropertyName = "Name";
			nameColumn.HeaderText = "Наименование";
			nameColumn.HeaderCell.Style.Alignment = DataGridViewContentAlignment.TopCenter;
			nameColumn.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
			nameColumn.Width = 150;
			grid.Columns.Add(nameColumn);

			var idColumn = new DataGridViewTextBoxColumn();
			idColumn.Name = "Id";
			idColumn.DataPropertyName = "Id";
			idColumn.HeaderText = "ИД";
			idColumn.HeaderCell.Style.Alignment = DataGridViewContentAlignment.TopCenter;
			grid.Columns.Add(idColumn);
		}

		protected virtual void CustomizeGrid(DataGridView grid)
		{
			var handler = GridCustomizingHandler;
			if (handler != null)
			{
				handler(grid);
				return;
			}

			grid.AutoResizeColumns();
		}

		private void dataGridView_CellFormatting(object sender, DataGridViewCellFormattingEventArgs e)
		{
			// Header cells arrive with index -1 and are not passed on.
			if (e.RowIndex < 0 || e.ColumnIndex < 0)
				return;

			var grid = (DataGridView) sender;
			OnGridCellFormatting(grid, e);
		}

		protected virtual void OnGridCellFormatting(DataGridView grid, DataGridViewCellFormattingEventArgs e)
		{
			var handler = GridCellFormattingHandler;
			if (handler != null)
				handler(grid, e);
		}


		/// <summary>
		/// Returning false leaves the dialog open; setting DialogResult on a modal form closes it.
		/// </summary>
		private bool DoOk()
		{
			var item = bindingSource.Current as T;
			if (item == null)
				return false;

			if (!CheckChoice(item))
				return false;

			_selectedItem = item;
			DialogResult = DialogResult.OK;
			return true;
		}

		/// <summary>
		/// Override to reject an item; a false result keeps the dialog open with nothing stored.
		/// </summary>
		protected virtual bool CheckChoice(T item)
		{
			return true;
		}

		private void cancelToolStripButton_Click(object sender, EventArgs e)
		{
			Close();
		}

		private void dataGridView_CellMouseDoubleClick(object sender, DataGridViewCellMouseEventArgs e)
		{
			if (e.RowIndex < 0)
				return;
			DoOk();
		}

		private void okToolStripButton_Click(object sender, EventArgs e)
		{
			DoOk();
		}


		protected override void Dispose(bool disposing)
		{
			if (disposing && components != null)
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		private void InitializeComponent()
		{
			components = new Container();
			panel2 = new Panel();
			panel1 = new Panel();
			dataGridView = new DataGridView();
			toolStrip = new ToolStrip();
			cancelToolStripButton = new ToolStripButton();
			okToolStripButton = new ToolStripButton();
			bindingSource = new BindingSource(components);
			panel2.SuspendLayout();
			panel1.SuspendLayout();
			((ISupportInitialize) dataGridView).BeginInit();
			toolStrip.SuspendLayout();
			((ISupportInitialize) bindingSource).BeginInit();
			SuspendLayout();
			// 
			// panel2
			// 
			panel2.Controls.Add(panel1);
			panel2.Controls.Add(toolStrip);
			panel2.Dock = DockStyle.Fill;
			panel2.Location = new Point(0, 0);
			panel2.Name = "panel2";
			panel2.Size = new Size(478, 581);
			panel2.TabIndex = 1;
			// 
			// panel1
			// 
			panel1.Controls.Add(dataGridView);
			panel1.Dock = DockStyle.Fill;
			panel1.Location = new Point(0, 31);
			panel1.Name = "panel1";
			panel1.Size = new Size(478, 550);
			panel1.TabIndex = 4;
			// 
			// dataGridView
			// 
			dataGridView.AllowUserToAddRows = false;
			dataGridView.AllowUserToDeleteRows = false;
			dataGridView.AllowUserToOrderColumns = true;
			dataGridView.BorderStyle = BorderStyle.None;
			dataGridView.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize;
			dataGridView.Dock = DockStyle.Fill;
			dataGridView.Location = new Point(0, 0);
			dataGridView.Name = "dataGridView";
			dataGridView.RowTemplate.Height = 24;
			dataGridView.Size = new Size(478, 550);
			dataGridView.TabIndex = 0;
			dataGridView.CellMouseDoubleClick += dataGridView_CellMouseDoubleClick;
			// 
			// toolStrip
			// 
			toolStrip.ImageScalingSize = new Size(24, 24);
			toolStrip.Items.AddRange(new ToolStripItem[] {cancelToolStripButton, okToolStripButton});
			toolStrip.Location = new Point(0, 0);
			toolStrip.Name = "toolStrip";
			toolStrip.Size = new Size(478, 31);
			toolStrip.Stretch = true;
			toolStrip.TabIndex = 3;
			toolStrip.Text = "toolStrip1";
			// 
			// cancelToolStripButton
			// 
			cancelToolStripButton.Alignment = ToolStripItemAlignment.Right;
			cancelToolStripButton.Image = TallaNix.Properties.Resources.Cancel24;
			cancelToolStripButton.ImageScaling = ToolStripItemImageScaling.None;
			cancelToolStripButton.Name = "cancelToolStripButton";
			cancelToolStripButton.Size = new Size(90, 28);
			cancelToolStripButton.Text = "Отмена";
			cancelToolStripButton.Click += cancelToolStripButton_Click;
			// 
			// okToolStripButton
			// 
			okToolStripButton.Alignment = ToolStripItemAlignment.Right;
			okToolStripButton.Image = TallaNix.Properties.Resources.Ok24;
			okToolStripButton.ImageScaling = ToolStripItemImageScaling.None;
			okToolStripButton.Name = "okToolStripButton";
			okToolStripButton.Size = new Size(55, 28);
			okToolStripButton.Text = "Ок";
			okToolStripButton.Click += okToolStripButton_Click;
			// 
			// ChoiceItemForm
			// 
			AutoScaleDimensions = new SizeF(8F, 16F);
			AutoScaleMode = AutoScaleMode.Font;
			ClientSize = new Size(478, 581);
			Controls.Add(panel2);
			Margin = new Padding(4);
			MaximizeBox = false;
			MinimizeBox = false;
			Name = "ChoiceItemForm";
			ShowInTaskbar = false;
			StartPosition = FormStartPosition.CenterParent;
			Text = "Выбор";
			panel2.ResumeLayout(false);
			panel2.PerformLayout();
			panel1.ResumeLayout(false);
			((ISupportInitialize) dataGridView).EndInit();
			toolStrip.ResumeLayout(false);
			toolStrip.PerformLayout();
			((ISupportInitialize) bindingSource).EndInit();
			ResumeLayout(false);
		}
	}
}
