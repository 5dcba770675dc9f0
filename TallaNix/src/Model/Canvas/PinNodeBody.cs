/*
 * A fixed-size node body drawn as a 24 by 24 ellipse that cannot be resized and can be picked
 * anywhere on its background.
 */
using System;
using System.Drawing;

using Northwoods.Go;

using TallaNix.Ui.Canvas;

namespace TallaNix.Model.Canvas
{
    [Serializable]
    public class PinNodeBody : GoBasicNode
    {
        public PinNodeBody()
        {
            Resizable = false;

            PickableBackground = true;
        }

        protected override GoPort CreatePort()
        {
            GoPort port = base.CreatePort();
            port.Style = GoPortStyle.None;

            // The port is invisible and refuses to be either end of a new link.
            port.IsValidFrom = false;
            port.IsValidTo = false;

            return port;
        }

        protected override GoShape CreateShape(GoPort p)
        {
            GoShape shape = new GoEllipse();
            shape.Size = new SizeF(24f, 24f);
            shape.Selectable = false;
            shape.Resizable = false;
            shape.Reshapable = false;
            return shape;
        }
    }
}
