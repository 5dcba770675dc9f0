/*
 * Temporarily zooms the view out so the whole document fits, lets the user pan it, then returns to
 * scale 1 centered on a chosen point. Start applies a fit scale and position from
 * ComputeScaleToFit. A left or right press records the pixel point and document position, and
 * later moves pan relative to that record. A release or click goes to DoOk, which resets the
 * scale, centers on the point and stops the tool. Keys scroll or jump to document edges, and the
 * wheel is passed to the view.
 */
using System;
using System.Linq;
using System.Drawing;
using System.Windows.Forms;
using Northwoods.Go;

namespace TallaNix.Ui.Canvas
{
    [Serializable()]
    public class OverviewTool : GoTool
    {
        /// <summary>
        /// Document position at the last press; drag panning offsets from it instead of adding up
        /// per-move steps.
        /// </summary>
        private PointF _memDocPosition;

        /// <summary>
        /// View-pixel X and Y of the press; -1 means no press is tracked, so DoMouseMove does
        /// nothing.
        /// </summary>
        private int _memX = -1;
        private int _memY = -1;

        public OverviewTool(GoView view) : base(view)
        {
        }

        public override void Start()
        {
            var view = base.View;
            view.Cursor = Cursors.Cross;

            // choose a new document position and scale
            float scale;
            PointF position;
            // The scale is at most 1, so a document smaller than the view is shown at full size,
            // not enlarged.
            ComputeScaleToFit(out scale, out position);
            view.DocScale = scale;
            view.DocPosition = position;
        }
        #region "Stop"

        /// <summary>
        /// Do anything you wish when this tool is replaced by a
        /// different tool as the current tool of this View.
        /// </summary>
        /// <remarks>
        /// <para>This cleans up anything
        /// that would be inappropriate when no longer the current tool.
        /// The <see cref="GoTool.View" /> is already null,
        /// but the <see cref="GoView.CurrentTool" /> is still the tool that is stopping.
        /// The tool that is starting follows this method call.
        /// </para>
        /// <para>
        /// In this override we set the cursor back to <see cref="GoView.DefaultCursor" />
        /// of the View when this is no longer the View's tool.
        ///</para>
        /// </remarks>

        public override void Stop()
        {
            var view = base.View;
            view.Cursor = view.DefaultCursor;
        }
        #endregion

        private void ComputeScaleToFit(out float docScale, out PointF docPosition)
        {
            GoView view = base.View;
            Size viewSize = view.DisplayRectangle.Size;
            RectangleF r = view.ComputeDocumentBounds();
            SizeF shadowOffset = view.ShadowOffset;
            // Grow the bounds by the shadow offset so edge shadows stay visible; a negative offset
            // also moves the origin left or up.
            r.Width += Math.Abs(shadowOffset.Width);
            r.Height += Math.Abs(shadowOffset.Height);
            if (shadowOffset.Width < 0) r.X += shadowOffset.Width;
            if (shadowOffset.Height < 0) r.Y += shadowOffset.Height;

            docPosition = new PointF(r.X, r.Y);
            docScale = 1.0F;
            // A zero-size document keeps scale 1 and avoids dividing by zero.
            if (r.Width > 0 && r.Height > 0)
            {
                // Example: an 800x600 view and a 1600x900 document give min(0.5, 0.667) = 0.5.
                docScale = Math.Min(viewSize.Width / r.Width, viewSize.Height / r.Height);
            }

            if (docScale > 1.0)
                docScale = 1.0F;
        }

        private void DoOk(GoInputEventArgs evt)
        {
            GoView view = base.View;

            // Document coordinates do not depend on scale, so this point stays valid after the
            // reset below.
            PointF clickPt = evt.DocPoint;
            view.DocScale = 1.0F;
            // Measured after the reset so r is the visible area at scale 1.
            RectangleF r = view.ConvertViewToDoc(view.DisplayRectangle);
            // Subtracting half the visible size centers the point; a click at (1000,500) with an
            // 800x600 area gives (600,200).
            PointF docPt = new PointF(clickPt.X - 0.5F * r.Width,
                                      clickPt.Y - 0.5F * r.Height);

            view.DocPosition = docPt;

            StopTool();
        }

        public override bool DoClick(GoInputEventArgs evt)
        {
            DoOk(evt);
            return true;
        }

        public override void DoMouseDown()
        {
            GoInputEventArgs evt = base.LastInput;
            // Exact comparison: only a press of the left or right button alone starts tracking.
            if (evt.Buttons == MouseButtons.Left ||
                evt.Buttons == MouseButtons.Right)
            {
                _memX = evt.ViewPoint.X;
                _memY = evt.ViewPoint.Y;
                _memDocPosition = View.DocPosition;
            }
        }

        public override void DoMouseMove()
        {
            GoInputEventArgs evt = base.LastInput;

            if (_memX != -1)
            {
                int deltaX = _memX - evt.ViewPoint.X;
                int deltaY = _memY - evt.ViewPoint.Y;

                // The pixel delta becomes document units at the current scale; dragging 10 pixels
                // right gives a negative delta, so the content follows the pointer.
                var delta = View.ConvertViewToDoc(new Size(deltaX, deltaY));
                var docPosition = PointF.Add(_memDocPosition, delta);
                View.DocPosition = docPosition;
            }
        }

        public override void DoMouseUp()
        {
            // Clearing the markers stops panning; a release always finishes the tool at its point,
            // even after a drag.
            _memX = -1;
            _memY = -1;

            DoOk(base.LastInput);
        }

        public override void DoMouseWheel()
        {
            View.DoWheel(base.LastInput);
        }

        public override void DoKeyDown()
        {
            GoInputEventArgs evt = base.LastInput;
            bool control = evt.Control;
            bool shift = evt.Shift;
            GoViewDisableKeys keys = View.DisableKeys;
            Keys k = evt.Key;

            // Page Down scrolls one page down, or right with Shift, unless page keys are disabled.
            if (k == Keys.Next && ((keys & GoViewDisableKeys.Page) == 0))
            {
                if (shift) View.ScrollPage(1, 0);
                else View.ScrollPage(0, 1);
            }
            else if(k == Keys.Prior && ((keys & GoViewDisableKeys.Page) == 0))
            {
                if (shift) View.ScrollPage(-1, 0);
                else View.ScrollPage(0, -1);
            }
            else if (k == Keys.Home && ((keys & GoViewDisableKeys.Home) == 0))
            {
               
                RectangleF bounds = View.ComputeDocumentBounds();
                if (control)
                {
                    // Ctrl+Home goes to the top-left corner; plain Home moves only to the left
                    // edge and keeps the vertical position.
                    View.DocPosition = new PointF(bounds.X, bounds.Y);
                }
                else
                {
                    View.DocPosition = new PointF(bounds.X, View.DocPosition.Y);
                }
            }
            else if (k == Keys.End && (keys & GoViewDisableKeys.End) == 0)
            {
                RectangleF bounds = View.ComputeDocumentBounds();
                SizeF size = View.DocExtentSize;

                PointF pt;
                if (!control)
                {
                    // Lines up the right edge of the visible extent with the document's right
                    // edge; with Ctrl the bottom edges are lined up too.
                    pt = new PointF(bounds.X + bounds.Width - size.Width, View.DocPosition.Y);
                }
                else
                {
                    pt = new PointF(bounds.X + bounds.Width - size.Width,
                                       bounds.Y + bounds.Height - size.Height);
                }
                // Neither coordinate goes below zero, e.g. when the document is narrower than the
                // visible extent.
                View.DocPosition = new PointF(Math.Max(0, pt.X), Math.Max(0, pt.Y));
            }
            else if (k == Keys.Up || k == Keys.Down ||
                     k == Keys.Left || k == Keys.Right)
            {
                // arrow key moves by one line
                float dx = 0;
                float dy = 0;

                switch (k)
                {
                    case Keys.Left:
                        dx = -1;
                        break;
                    case Keys.Up:
                        dy = -1;
                        break;
                    case Keys.Right:
                        dx = 1;
                        break;
                    case Keys.Down:
                        dy = 1;
                        break;
                }
                if ((keys & GoViewDisableKeys.ArrowScroll) == 0)
                {
                    if (control)
                    {
                        // Ctrl moves the position by one document unit; otherwise the view scrolls
                        // one line.
                        View.DocPosition = new PointF(View.DocPosition.X + dx, View.DocPosition.Y + dy);
                    }
                    else
                    {
                        View.ScrollLine(dx, dy);
                    }
                }
                else
                {
                    // let View.CurrentTool handle normally
                    base.DoKeyDown();
                }
            }
            else
            {  
                base.DoKeyDown();
            }
        }
    }
}
