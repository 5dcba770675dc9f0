using System.ComponentModel;
using System.Linq;
using System.Windows.Forms;
using Northwoods.Go;
using TallaNix.Model.Canvas;

namespace TallaNix.Ui.Canvas
{
    /// <summary>
    /// The view of the network diagram. It draws new links as LinkBase, uses MySelection and
    /// MyToolManager, marks and highlights links, and handles palette drops and deletions.
    /// </summary>
    public class DocView : GoView
    {
        private INodeDecoration _currentHighlit;

        public DocView()
        {
            NewLinkClass = typeof(LinkBase);
            DefaultTool = new MyToolManager(this);
            Tool = DefaultTool;
            ExternalObjectsDropped += OnExternalObjectsDropped;
            SelectionDeleting += OnSelectionDeleting;
            SetDoc(new Doc());
            ApplyDocSettings(true);
        }

        public Doc Doc
        {
            get { return (Doc)Document; }
        }

        public override GoSelection CreateSelection()
        {
            return new MySelection(this);
        }

        /// <summary>
        /// Shows the document; completing it installs its undo manager.
        /// </summary>
        public void SetDoc(Doc doc)
        {
            _currentHighlit = null;
            doc.Complete();
            Document = doc;
        }

        /// <summary>
        /// Pushes the current colours to the view and every object on it.
        /// </summary>
        public void ApplyDocSettings(bool initial)
        {
            BackColor = DocSettings.BackColor;
            BackgroundGrid.Color = DocSettings.GridColor;
            if (!initial)
                foreach (var obj in Doc)
                    RefreshObject(obj);
            Invalidate();
        }

        /// <summary>
        /// Takes the object's colours anew from its voltage and the settings.
        /// </summary>
        private static void RefreshObject(GoObject obj)
        {
            var viewObject = obj as IViewObject;
            if (viewObject != null)
                viewObject.RefreshView();
            var point = obj as PointNode;
            if (point != null)
                point.ProceedDataPropsCore();
        }

        /// <summary>
        /// The object shown highlighted; setting another takes the highlight off the old one.
        /// </summary>
        public INodeDecoration CurrentHighlit
        {
            get { return _currentHighlit; }
            set
            {
                if (_currentHighlit == value)
                    return;
                if (_currentHighlit != null)
                    _currentHighlit.Highlit = false;
                _currentHighlit = value;
                if (_currentHighlit != null)
                    _currentHighlit.Highlit = true;
            }
        }

        /// <summary>
        /// Marks the link and every link that conducts with it through pins and points.
        /// </summary>
        public void ShowConductingLinkage(LinkBase link)
        {
            UnmarkAll();
            foreach (var l in Doc.CollectConductingLinkage(link))
                l.Marked = true;
        }

        public void UnmarkAll()
        {
            foreach (var link in Doc.LinksLayer.OfType<LinkBase>())
                link.Marked = false;
        }

        /// <summary>
        /// A link's menu also offers inserting a point, removing a segment (enabled while the link
        /// may lose one) and deleting the link.
        /// </summary>
        public override ContextMenuStrip GetContextMenu(GoObject obj)
        {
            var menu = base.GetContextMenu(obj);
            var link = obj.TopLevelObject as LinkBase;
            if (menu == null || link == null)
                return menu;
            menu.Items.Add("-");
            menu.Items.Add("Вставить точку", null, (s, e) => link.InsertPointCommand(this));
            menu.Items.Add("Удалить сегмент", null, (s, e) => link.RemoveSegmentCommand(this)).Enabled = link.CanRemovePoint();
            menu.Items.Add("Удалить связь", null, (s, e) =>
            {
                Selection.Select(link);
                link.DeleteCommand(this);
            });
            return menu;
        }

        /// <summary>
        /// A node dropped from the palette takes its colours; a point or pin dropped on a link is
        /// put into it.
        /// </summary>
        private void OnExternalObjectsDropped(object sender, GoInputEventArgs e)
        {
            var dropped = Selection.Primary;
            RefreshObject(dropped);
            var node = dropped as GoNode;
            if (!(dropped is PointNode) && !(dropped is PinNode))
                return;
            var link = Doc.LinksLayer.OfType<LinkBase>().LastOrDefault(l => l.ContainsPoint(e.DocPoint));
            if (link != null)
                Doc.InsertNodeOnLink(link, e.DocPoint, node);
        }

        /// <summary>
        /// A point node being deleted first joins the links on its opposite sides.
        /// </summary>
        private void OnSelectionDeleting(object sender, CancelEventArgs e)
        {
            foreach (var point in Selection.OfType<PointNode>().ToList())
                point.OnSmartRemoving();
        }
    }
}
