using System.Drawing;
using System.Windows.Forms;
using Northwoods.Go;

namespace TallaNix.Ui
    {
    /// <summary>
    /// A <c>MyOverview</c> is a <see cref="GoOverview"/> that can display
    /// any arbitrary <see cref="GoView"/>.
    /// </summary>
    /// <category>Views</category>
    public class MyOverview : GoOverview
        {
        /// <summary>
        /// Make a new instance of <c>MyOverview</c>.
        /// </summary>
        public MyOverview() : base()
            {
            }

        /// <summary>
        /// Set up the data-dependent layers.
        /// </summary>
        /// <remarks>
        /// This method is called after the Document has been set.
        /// </remarks>
        public override void InitializeLayersFromDocument()
            {
            base.InitializeLayersFromDocument();
            }

        /// <summary>
        /// Create a <c>GoOverviewRectangle</c> that indicates the view's visible rectangle.
        /// </summary>
        public override GoOverviewRectangle CreateOverviewRectangle(GoView observed)
            {
            var obj = base.CreateOverviewRectangle(observed);
            // The viewport outline is drawn in orange-red so it stands out against the diagram.
            obj.PenColor = Color.OrangeRed;
            return obj;
            }

        /// <summary>
        /// Return the document position without constraining it.
        /// </summary>
        public override PointF LimitDocPosition(PointF p)
            {
            // Returning p unchanged lets the overview scroll the observed view past the document
            // bounds, where the base class would clamp it.
            return p;
            }

        } // MyOverview
    }
