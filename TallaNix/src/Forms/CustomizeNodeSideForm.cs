/*
 * Shows a modal grid of a node's points in one zone, where the user can reorder points, change
 * each point's side and edit the port's end segment length. Execute builds the form, and
 * Initialize copies each point's side and length into Item rows bound through bindingSource; the
 * only columns shown are the ones BuildGrid defines. Edits and moves change only the rows until
 * Apply. Apply passes the row order and sides to ArrangePoints, writes each length back to its
 * port and reroutes the port's first link, and it leaves the dialog open, so it can be pressed
 * again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using QUANOVAN.Soldario.Util.ComponentModel;
using TallaNix.Model.Canvas;
using Northwoods.Go;

namespace TallaNix.Forms
{
	public partial class CustomizeNodeSideForm : Form
	{
		#region Item
		/// <summary>
		/// Grid row for one UnitZonePoint. EndSegmentLength is copied at load, so edits in the grid
		/// reach the port only when Apply is pressed.
		/// </summary>
		class Item
		{
			#region Properties

			public UnitZonePoint Point { get; set; }
			/// <summary>
			/// Formats the point's BayName as the read-only cell text.
			/// </summary>
			public string Caption { get { return String.Format("{0}", Point.BayName); } }
			public int VoltageInVolts { get { return Point.VoltageInVolts; } }
			/// <summary>
			/// Copied from the point's zone at load and edited in the side column; it reaches the
			/// node only through ArrangePoints on Apply.
			/// </summary>
			public int Side { get; set; }
			public float EndSegmentLength { get; set; }

			#endregion
		}
		#endregion

		#region ItemCollection
		/// <summary>
		/// Row list behind the grid; MoveUp and MoveDown used by the toolbar buttons come from
		/// BindingListEx.
		/// </summary>
		class ItemCollection : BindingListEx<Item>
		{
			#region Properties

			/// <summary>
			/// With sorting off, a header click cannot reorder rows, so the list order stays the
			/// order Apply sends to ArrangePoints.
			/// </summary>
			protected override bool SupportsSortingCore { get { return false; } }

			#endregion
		}
		#endregion

		#region Fields
		AppInfrastructure _infr;
		UnitNode _node;
		ItemCollection _items;
		#endregion

		#region Init & Dispose
		/// <summary>
		/// Private, so the form is only created through Execute.
		/// </summary>
		private CustomizeNodeSideForm()
		{
			_infr = AppInfrastructure.Instance;

			InitializeComponent();
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}
		#endregion

		#region Event handlers

		protected override void OnLoad(EventArgs e)
		{
			base.OnLoad(e);
		}
		#endregion

		#region Service static methods

		/// <summary>
		/// Runs the dialog modally for one zone of the node and disposes it on close; Initialize
		/// runs first so the grid is filled before the form appears.
		/// </summary>
		public static void Execute(UnitNode node, UnitZone zone)
		{
			using (CustomizeNodeSideForm f = new CustomizeNodeSideForm())
			{
				f.Initialize(node, zone);

				f.ShowDialog();
			}
		}

		#endregion

		#region Usage

		private void Initialize(UnitNode node, UnitZone zone)
		{
			_node = node;

			_items = new ItemCollection();
			// Only points of the given zone are listed, in the order the node enumerates them.
			IEnumerator<UnitZonePoint> e = node.GetPointEnumerator(zone);
			while (e.MoveNext())
			{
				UnitZonePoint sp = e.Current;
				UnitNode.Port p = sp.Port;

				Item i = new Item()
				{
					Point = sp,
					Side = sp.Zone.Side,
					EndSegmentLength = p.EndSegmentLength,
				};

				_items.Add(i);
			}

			dataGridView.AllowUserToDeleteRows = false;
			// Replaces the designer setting that allowed column reordering.
			dataGridView.AllowUserToOrderColumns = false;
			dataGridView.MultiSelect = false;
			dataGridView.SelectionMode = DataGridViewSelectionMode.RowHeaderSelect;
			dataGridView.ReadOnly = false;
			// With auto-generation off, only the four columns built by BuildGrid appear, so
			// BuildGrid runs before the data source is set.
			dataGridView.AutoGenerateColumns = false;

			BuildGrid();

			bindingSource.DataSource = _items;
			dataGridView.DataSource = bindingSource;

			ResizeColumns();
		}

		private void BuildGrid()
		{
			DataGridView grid = dataGridView;
			DataGridViewTextBoxColumn c;

			// Side and EndSegmentLength are editable; VoltageInVolts and Caption are read-only,
			// since Item gives them no setters.
			c = new DataGridViewTextBoxColumn();
			c.ReadOnly = false;
			c.Name = "Side";
			c.DataPropertyName = "Side";
			c.HeaderText = "Сторона";
			c.HeaderCell.Style.Alignment = DataGridViewContentAlignment.TopCenter;
			c.CellTemplate.Style.Alignment = DataGridViewContentAlignment.MiddleCenter;
			grid.Columns.Add(c);

			c = new DataGridViewTextBoxColumn();
			c.ReadOnly = true;
			c.Name = "VoltageInVolts";
			c.DataPropertyName = "VoltageInVolts";
			c.HeaderText = "Напряжение";
			c.HeaderCell.Style.Alignment = DataGridViewContentAlignment.TopCenter;
			c.CellTemplate.Style.Alignment = DataGridViewContentAlignment.MiddleRight;
			grid.Columns.Add(c);

			c = new DataGridViewTextBoxColumn();
			c.ReadOnly = true;
			c.Name = "Caption";
			c.DataPropertyName = "Caption";
			c.HeaderText = "Ячейка";
			c.HeaderCell.Style.Alignment = DataGridViewContentAlignment.TopCenter;
			// Caption takes whatever width the other columns leave.
			c.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
			c.Width = 150;
			grid.Columns.Add(c);

			c = new DataGridViewTextBoxColumn();
			c.ReadOnly = false;
			c.Name = "EndSegmentLength";
			c.DataPropertyName = "EndSegmentLength";
			c.HeaderText = "Длина ввода";
			c.HeaderCell.Style.Alignment = DataGridViewContentAlignment.TopCenter;
			c.CellTemplate.Style.Alignment = DataGridViewContentAlignment.MiddleRight;
			grid.Columns.Add(c);

			grid.CellContentClick += Grid_CellContentClick;
		}

		private void ResizeColumns()
		{
			DataGridView grid = dataGridView;

			grid.AutoResizeColumns();
		}

		private void Grid_CellContentClick(object sender, DataGridViewCellEventArgs e)
		{
		
		}

		private void dataGridView_MouseDown(object sender, MouseEventArgs e)
		{
			if (e.Button == MouseButtons.Right)
			{
				// WORKAROUND: show context menu
				DataGridView.HitTestInfo hti = dataGridView.HitTest(e.X, e.Y);
				// Right-click makes the row under the pointer current, so the move buttons then
				// act on that row.
				bindingSource.Position = hti.RowIndex;
			}
		}

		/// <summary>
		/// Opening is always cancelled, so this menu never shows; a right click still selects a row
		/// through the MouseDown handler.
		/// </summary>
		private void contextMenuStrip1_Opening(object sender, System.ComponentModel.CancelEventArgs e)
		{
			// WORKAROUND: prevent context menu when move up/move down
			// not activated due incorrect event binding
			e.Cancel = true;
		}

		private void closeToolStripButton_Click(object sender, EventArgs e)
		{
			Close();
		}

		private void applyToolStripButton_Click(object sender, EventArgs e)
		{
			// Set ports properties

			// The grid's order and sides go to the node first, so the links below are rerouted
			// from where their ports now are.
			_node.ArrangePoints(_items.Select(i => i.Point).ToList(), _items.Select(i => i.Side).ToList());

			foreach (Item i in _items)
			{
				UnitZonePoint sp = i.Point;
				UnitNode.Port p = sp.Port;

				// The grid value replaces the port's length; after that, only the port's first
				// link is rerouted, and only when it implements IGoRoutable.
				p.EndSegmentLength = i.EndSegmentLength;

				IGoRoutable r = p.Links.First as IGoRoutable;
				if (r != null) r.CalculateRoute();
			}
		}

		private void moveDownToolStripButton_Click(object sender, EventArgs e)
		{
			Item i = bindingSource.Current as Item;
			// Current is null when there are no rows, and then nothing moves.
			if (i == null) return;

			_items.MoveDown(i);
		}

		private void moveUpToolStripButton_Click(object sender, EventArgs e)
		{
			Item i = bindingSource.Current as Item;
			if (i == null) return;

			_items.MoveUp(i);
		}

		#endregion
	}
}
