/*
 * A GoSelection subclass whose bounding handles are created entirely by the base class, so they
 * keep GoSelection's default look and behavior.
 */
using System.Drawing;
using System.Drawing.Drawing2D;

using Northwoods.Go;

namespace TallaNix.Ui.Canvas
{
    public class MySelection : GoSelection
    {
        private Pen myBoundingHandlePen;

        public MySelection(GoView view)
            : base(view)
        {
        }

        public override IGoHandle CreateBoundingHandle(GoObject obj, GoObject selectedObj)
        {
            return base.CreateBoundingHandle(obj, selectedObj);
        }
    }
}
