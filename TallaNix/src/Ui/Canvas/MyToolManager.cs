/*
 * Extends the diagram tool manager with right-button panning and with Alt+left-click on a link to
 * jump to its far port. It also handles keys: Space unmarks everything, and F2 opens a properties
 * dialog for a single selected node or link. A right press records the pointer and the document
 * position, and moves past a small threshold scroll the view. On release the pan ends, or, if
 * nothing moved, the release goes to the first mouse-down tool that can start. The flags and saved
 * coordinates are shared by the three mouse overrides and cleared by Reset, and all other input
 * goes to the base manager.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows;
using TallaNix.Forms;
using TallaNix.Model.Canvas;
using Northwoods.Go;
using Math=System.Math;
using MessageBox=System.Windows.Forms.MessageBox;

namespace TallaNix.Ui.Canvas
{
	/// <summary>
	/// Representation of custom tool manager.
	/// </summary>
	public class MyToolManager : GoToolManager
	{
		#region Init & Dispose

		/// <summary>
		/// Creates an instance and fills with tools.
		/// </summary>
		/// <param name="v"></param>
		public MyToolManager(GoView v) : base(v)
		{
			Reset();
		}

		/// <summary>
		/// Clears pan state; -1 coordinates mean no press is saved.
		/// </summary>
		private void Reset()
		{
			Started = false;
			_moveInitialized = false;
			_moveDone = false;
			_memX = -1;
			_memY = -1;
		}
		
		#endregion

		#region Overrides

		#region DoMouseDown

		public override void DoMouseDown()
		{
			// State left from an earlier gesture is dropped before this press is handled.
			if (Started) Reset();

			GoInputEventArgs e = LastInput;

			// right mouse button
			if (e.Buttons == System.Windows.Forms.MouseButtons.Right)
			{
				// The view point measures drag distance, and the saved document position is the
				// base each move offsets.
				_memX = e.ViewPoint.X;
				_memY = e.ViewPoint.Y;
				_memDocPosition = View.DocPosition;

				_moveDone = false;
				_moveInitialized = true;
				Started = true;
			}
			else
			{
				// alt + mouse left button
				if (e.Alt && e.Buttons == System.Windows.Forms.MouseButtons.Left)
				{
					DocView v = (DocView)View;
					GoObject o = v.PickObject(true, false, e.DocPoint, false);

					if (o != null)
					{
						// link
						LinkBase l = o.TopLevelObject as LinkBase;
						if (l != null)
						{
							GoObject farPort = l.GetUnitedLinkFarPort(e.DocPoint);
							if (farPort != null)
							{
								// Shows the linkage, scrolls the far port into view and selects
								// it, then returns so no default tool starts for this click.
								v.ShowConductingLinkage(l);
								v.ScrollRectangleToVisible(farPort.Bounds);
								v.Selection.Select(farPort);
								return;
							}
						}
					}
				}

				// mouse left button
				base.DoMouseDown();
			}
		}

		#region Usage

		private bool _moveInitialized;
		private bool _moveDone;
		private int _memX;
		private int _memY;
		private PointF _memDocPosition;

		#endregion

		#endregion

		#region DoMouseMove

		public override void DoMouseMove()
		{
			GoInputEventArgs e = LastInput;

			if (Started && _moveInitialized)
			{
				if (!_moveDone)
				{
					// Moves within 2 pixels on both axes do not start panning; a press at
					// (100,100) with the pointer at (102,101) is ignored.
					if (Math.Abs(_memX - e.ViewPoint.X) <= 2 &&
						Math.Abs(_memY - e.ViewPoint.Y) <= 2)
						return;

					View.Cursor = System.Windows.Forms.Cursors.SizeAll;
					_moveDone = true;
				}

				// Press minus current moves the document position opposite to the drag, so the
				// content follows the pointer; press (100,100) and pointer (110,95) give dx=-10,
				// dy=5, converted to document units and added to the saved position.
				int dx = _memX - e.ViewPoint.X;
				int dy = _memY - e.ViewPoint.Y;

				SizeF docdist = View.ConvertViewToDoc(new System.Drawing.Size(dx, dy));
				PointF doc = PointF.Add(_memDocPosition, docdist);

				View.DocPosition = doc;
			}

			// left mouse button
			else base.DoMouseMove();
		}

		#endregion

		#region DoMouseUp

		public override void DoMouseUp()
		{
			if (Started && _moveInitialized)
			{
				// Kept before Reset clears it, to tell a plain right click from a finished pan.
				bool oldDone = _moveDone;

				StopTool();
				Reset();

				if (!oldDone)
				{
					// On a plain click the first tool that can start becomes the current tool and
					// gets the release.
					IEnumerable<IGoTool> list = View.MouseDownTools;

					foreach (IGoTool t in list)
					{
						// WORKAROUND: prevent UseMouseDownTool when
						// all tools is disabled
						if (t != null && t.CanStart())
						{
							View.Tool = t;
							View.DoMouseUp();
							return;
						}
					}
				}
			}

			// left mouse button
			else base.DoMouseUp();
		}

		#endregion

		#region DoKeyDown

		public override void DoKeyDown()
		{
			DocView v = (DocView)View;
			GoInputEventArgs e = LastInput;
			System.Windows.Forms.Keys k = e.Key;

			switch (k)
			{
				// unmark
				case System.Windows.Forms.Keys.Space:
					{
						v.UnmarkAll();
					}
					return;

				// operations
				case System.Windows.Forms.Keys.F2:
					{
						// Only a single selection opens a dialog; other selections pass F2 to the
						// base manager.
						if (v.Selection.Count == 1)
						{
							GoObject o = v.Selection.Primary;

							UnitNode un = o as UnitNode;
							if (un != null)
							{
								// One dialog opens per zone, each after the previous one closes,
								// since Execute is modal.
								IEnumerator<UnitZone> enumerator = un.GetZoneEnumerator<UnitZone>();
								while (enumerator.MoveNext())
								{
									UnitZone uz = enumerator.Current;
									CustomizeNodeSideForm.Execute(un, uz);
								}

								return;
							}

							LinkBase l = o.TopLevelObject as LinkBase;
							if (l != null)
							{
								LinePropsForm.Execute(l);
								return;
							}
						}
					}
					break;
			}

			// Keys other than Space, and F2 without a selected node or link, get the default
			// handling.
			base.DoKeyDown();
		}

		#endregion

		#endregion
	}
}
