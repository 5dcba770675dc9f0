// Stand-in for GoDiagram (Northwoods.Go): the base object and groups.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace Northwoods.Go
{
    /// <summary>
    /// A part of a diagram with bounds. Top-level objects live in a layer of a document; children
    /// belong to a group. Changes are reported to the document, which records them for undo.
    /// </summary>
    [Serializable]
    public class GoObject : IGoGraphPart
    {
        public static readonly RectangleF NullRect = new RectangleF();

        public const int NoSpot = 0;
        public const int TopLeft = 2;
        public const int TopRight = 4;
        public const int BottomRight = 8;
        public const int BottomLeft = 16;
        public const int TopSpot = 32;
        public const int RightSpot = 64;
        public const int BottomSpot = 128;
        public const int LeftSpot = 256;

        /// <summary>Subhint of a change of Bounds (old and new rectangles).</summary>
        public const int ChangedBounds = 1001;

        /// <summary>Subhints of changes of the flags (old and new value).</summary>
        public const int ChangedCopyable = 1005;
        public const int ChangedSelectable = 1006;
        public const int ChangedResizable = 1007;
        public const int ChangedReshapable = 1008;

        private RectangleF _bounds;
        private bool _copyable, _selectable, _resizable, _reshapable;
        [NonSerialized] private GoGroup _parent;
        [NonSerialized] private GoLayer _layer;

        public GoObject()
        {
            Copyable = true;
            Selectable = true;
            Resizable = true;
            Reshapable = true;
            AutoRescales = true;
            _bounds = new RectangleF(0, 0, 10, 10);
        }

        GoObject IGoGraphPart.GoObject
        {
            get { return this; }
        }

        public bool Copyable
        {
            get { return _copyable; }
            set { SetValue(ref _copyable, value, ChangedCopyable); }
        }

        public bool Selectable
        {
            get { return _selectable; }
            set { SetValue(ref _selectable, value, ChangedSelectable); }
        }

        public bool Resizable
        {
            get { return _resizable; }
            set { SetValue(ref _resizable, value, ChangedResizable); }
        }

        public bool Reshapable
        {
            get { return _reshapable; }
            set { SetValue(ref _reshapable, value, ChangedReshapable); }
        }

        public bool AutoRescales { get; set; }
        public bool Initializing { get; set; }
        public bool SuspendsUpdates { get; set; }
        public bool SkipsUndoManager { get; set; }
        public bool InvalidBounds { get; set; }

        public GoGroup Parent
        {
            get { return _parent; }
            internal set { _parent = value; }
        }

        /// <summary>
        /// The layer of a top-level object; children report their parent's.
        /// </summary>
        public GoLayer Layer
        {
            get { return _parent != null ? _parent.Layer : _layer; }
        }

        internal void SetLayer(GoLayer layer)
        {
            _layer = layer;
        }

        public GoDocument Document
        {
            get
            {
                var layer = Layer;
                return layer != null ? layer.Document : null;
            }
        }

        public GoObject TopLevelObject
        {
            get
            {
                var o = this;
                while (o._parent != null)
                    o = o._parent;
                return o;
            }
        }

        #region Geometry

        public RectangleF Bounds
        {
            get { return _bounds; }
            set { SetBounds(value, true); }
        }

        /// <summary>
        /// Changes the bounds; a recorded change can be undone.
        /// </summary>
        internal void SetBounds(RectangleF value, bool record)
        {
            var old = _bounds;
            if (old == value)
                return;
            _bounds = value;
            OnBoundsChanged(old, value);
            if (record)
                Changed(ChangedBounds, 0, null, old, 0, null, value);
            else
                InvalidateViews();
            if (_parent != null)
                _parent.OnChildBoundsChanged(this);
        }

        /// <summary>
        /// Keeps the bounds as they are without moving anything that depends on them.
        /// </summary>
        internal void SetBoundsQuietly(RectangleF value)
        {
            _bounds = value;
        }

        protected virtual void OnBoundsChanged(RectangleF old, RectangleF now)
        {
        }

        public PointF Position
        {
            get { return _bounds.Location; }
            set { Bounds = new RectangleF(value, _bounds.Size); }
        }

        public SizeF Size
        {
            get { return _bounds.Size; }
            set { Bounds = new RectangleF(_bounds.Location, value); }
        }

        public float Width
        {
            get { return _bounds.Width; }
        }

        public float Height
        {
            get { return _bounds.Height; }
        }

        public virtual PointF Location
        {
            get { return Position; }
            set { Position = value; }
        }

        public PointF Center
        {
            get { return new PointF(_bounds.X + _bounds.Width / 2, _bounds.Y + _bounds.Height / 2); }
            set { Position = new PointF(value.X - _bounds.Width / 2, value.Y - _bounds.Height / 2); }
        }

        public float Top
        {
            get { return _bounds.Top; }
        }

        public float Bottom
        {
            get { return _bounds.Bottom; }
        }

        public float Left
        {
            get { return _bounds.Left; }
        }

        public float Right
        {
            get { return _bounds.Right; }
        }

        /// <summary>
        /// The point of the given spot on these bounds.
        /// </summary>
        public PointF GetSpotLocation(int spot)
        {
            var r = _bounds;
            switch (spot)
            {
                case TopLeft: return new PointF(r.Left, r.Top);
                case TopRight: return new PointF(r.Right, r.Top);
                case BottomRight: return new PointF(r.Right, r.Bottom);
                case BottomLeft: return new PointF(r.Left, r.Bottom);
                case TopSpot: return new PointF(r.X + r.Width / 2, r.Top);
                case RightSpot: return new PointF(r.Right, r.Y + r.Height / 2);
                case BottomSpot: return new PointF(r.X + r.Width / 2, r.Bottom);
                case LeftSpot: return new PointF(r.Left, r.Y + r.Height / 2);
                default: return Center;
            }
        }

        /// <summary>
        /// Moves this object so that its spot lies on the other spot of obj.
        /// </summary>
        public void SetSpotLocation(int spot, GoObject obj, int otherSpot)
        {
            var target = obj.GetSpotLocation(otherSpot);
            var mine = GetSpotLocation(spot);
            Position = new PointF(Position.X + target.X - mine.X, Position.Y + target.Y - mine.Y);
        }

        /// <summary>
        /// Whether the document point lies on this object.
        /// </summary>
        public virtual bool ContainsPoint(PointF p)
        {
            return _bounds.Contains(p);
        }

        #endregion

        #region Changes

        public void InvalidateViews()
        {
            var doc = Document;
            if (doc != null)
                doc.RequestRepaint();
        }

        public virtual void Changing(int subhint)
        {
        }

        /// <summary>
        /// Sets a property's field and reports a real change under the property's subhint, with
        /// the old and new value; ChangeValue puts either back.
        /// </summary>
        protected void SetValue<T>(ref T field, T value, int subhint)
        {
            var old = field;
            if (EqualityComparer<T>.Default.Equals(old, value))
                return;
            field = value;
            Changed(subhint, 0, old, NullRect, 0, value, NullRect);
        }

        /// <summary>
        /// Whether the document is putting back recorded changes, which already hold the routes.
        /// </summary>
        internal bool IsUndoing
        {
            get
            {
                var doc = Document;
                return doc != null && doc.UndoManager != null && doc.UndoManager.IsUndoing;
            }
        }

        /// <summary>
        /// Reports a change to the document, unless updates are suspended.
        /// </summary>
        public virtual void Changed(int subhint, int oldI, object oldVal, RectangleF oldRect, int newI, object newVal, RectangleF newRect)
        {
            if (SuspendsUpdates)
                return;
            var doc = Document;
            if (doc != null)
                doc.RaiseChanged(GoLayer.ChangedObject, subhint, this, oldI, oldVal, oldRect, newI, newVal, newRect);
        }

        /// <summary>
        /// Puts back the old or new value of a recorded change; unknown subhints are ignored.
        /// </summary>
        public virtual void ChangeValue(GoChangedEventArgs e, bool undo)
        {
            var value = e.GetValue(undo);
            switch (e.SubHint)
            {
                case ChangedBounds: Bounds = e.GetRect(undo); break;
                case ChangedCopyable: Copyable = (bool)value; break;
                case ChangedSelectable: Selectable = (bool)value; break;
                case ChangedResizable: Resizable = (bool)value; break;
                case ChangedReshapable: Reshapable = (bool)value; break;
            }
        }

        #endregion

        #region Copy

        /// <summary>
        /// A memberwise copy of the same type, outside any layer or group, recorded in env.
        /// </summary>
        public virtual GoObject CopyObject(GoCopyDictionary env)
        {
            var copy = (GoObject)MemberwiseClone();
            copy._parent = null;
            copy._layer = null;
            env[this] = copy;
            return copy;
        }

        #endregion

        #region Layers

        protected virtual void OnLayerChanged(GoLayer oldlayer, GoLayer newlayer, GoObject mainObj)
        {
        }

        internal void RaiseLayerChanged(GoLayer oldlayer, GoLayer newlayer)
        {
            OnLayerChanged(oldlayer, newlayer, this);
        }

        #endregion

        #region View

        public virtual ContextMenuStrip GetContextMenuStrip(GoView view)
        {
            return null;
        }

        public virtual void Paint(Graphics g, GoView view)
        {
        }

        public virtual void AddSelectionHandles(GoSelection sel, GoObject selectedObj)
        {
            sel.AddHandle(this, sel.CreateBoundingHandle(this, selectedObj));
        }

        public virtual void RemoveSelectionHandles(GoSelection sel)
        {
            sel.RemoveHandle(this);
        }

        public virtual IGoHandle CreateResizeHandle(int handleid)
        {
            return new GoHandle(this) { HandleID = handleid };
        }

        #endregion
    }

    /// <summary>
    /// The selection handle of the stand-in: a bounding handle marks the object's bounds, a
    /// resize handle of a stroke sits on the point its id names.
    /// </summary>
    public class GoHandle : IGoHandle
    {
        public GoHandle(GoObject selectedObject)
        {
            SelectedObject = selectedObject;
        }

        public GoObject SelectedObject { get; private set; }

        public int HandleID { get; internal set; }
    }

    /// <summary>
    /// An object made of child objects; moving the group moves its children.
    /// </summary>
    [Serializable]
    public class GoGroup : GoObject, IEnumerable<GoObject>
    {
        private List<GoObject> _children = new List<GoObject>();
        [NonSerialized] private bool _movingChildren;

        public void Add(GoObject child)
        {
            if (child.Parent != null)
                child.Parent.Remove(child);
            child.Parent = this;
            _children.Add(child);
            RecomputeBounds();
        }

        public void Remove(GoObject child)
        {
            if (_children.Remove(child))
            {
                child.Parent = null;
                RecomputeBounds();
            }
        }

        public IEnumerator<GoObject> GetEnumerator()
        {
            return _children.ToList().GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        /// <summary>
        /// Every descendant, depth first, in child order.
        /// </summary>
        internal IEnumerable<GoObject> Descendants()
        {
            foreach (var child in _children.ToList())
            {
                yield return child;
                var group = child as GoGroup;
                if (group != null)
                    foreach (var d in group.Descendants())
                        yield return d;
            }
        }

        /// <summary>
        /// The union of the children's bounds; a group without children keeps its bounds.
        /// </summary>
        protected virtual RectangleF ComputeBounds()
        {
            if (_children.Count == 0)
                return Bounds;
            var r = _children[0].Bounds;
            foreach (var child in _children.Skip(1))
                r = RectangleF.Union(r, child.Bounds);
            return r;
        }

        internal void RecomputeBounds()
        {
            if (_movingChildren)
                return;
            SetBoundsQuietly(ComputeBounds());
            if (Parent != null)
                Parent.OnChildBoundsChanged(this);
        }

        internal void OnChildBoundsChanged(GoObject child)
        {
            RecomputeBounds();
        }

        protected override void OnBoundsChanged(RectangleF old, RectangleF now)
        {
            float dx = now.X - old.X, dy = now.Y - old.Y;
            if (dx == 0 && dy == 0)
                return;
            _movingChildren = true;
            try
            {
                foreach (var child in _children.ToList())
                    child.SetBounds(new RectangleF(child.Bounds.X + dx, child.Bounds.Y + dy, child.Bounds.Width, child.Bounds.Height), false);
            }
            finally
            {
                _movingChildren = false;
            }
        }

        public override GoObject CopyObject(GoCopyDictionary env)
        {
            var copy = (GoGroup)base.CopyObject(env);
            copy._children = new List<GoObject>();
            CopyChildren(copy, env);
            return copy;
        }

        /// <summary>
        /// Copies each child into the new group; env maps each child to its copy.
        /// </summary>
        protected virtual void CopyChildren(GoGroup newgroup, GoCopyDictionary env)
        {
            foreach (var child in _children)
            {
                var c = child.CopyObject(env);
                c.Parent = newgroup;
                newgroup._children.Add(c);
            }
        }

        public override bool ContainsPoint(PointF p)
        {
            return _children.Any(c => c.ContainsPoint(p));
        }

        /// <summary>
        /// The deepest child at the point, or null.
        /// </summary>
        internal GoObject PickChild(PointF p)
        {
            for (int i = _children.Count - 1; i >= 0; i--)
            {
                var child = _children[i];
                var group = child as GoGroup;
                var inner = group != null ? group.PickChild(p) : null;
                if (inner != null)
                    return inner;
                if (child.ContainsPoint(p))
                    return child;
            }
            return null;
        }

        public override void Paint(Graphics g, GoView view)
        {
            foreach (var child in _children.ToList())
                child.Paint(g, view);
        }
    }

    /// <summary>
    /// Maps each copied object to its copy, by reference; a missing key gives null.
    /// </summary>
    public class GoCopyDictionary
    {
        private readonly Dictionary<object, object> _map = new Dictionary<object, object>(ReferenceComparer.Instance);

        public object this[object key]
        {
            get
            {
                object value;
                return key != null && _map.TryGetValue(key, out value) ? value : null;
            }
            set { _map[key] = value; }
        }
    }

    /// <summary>
    /// Compares objects by reference, for maps of objects to their copies or ids.
    /// </summary>
    internal sealed class ReferenceComparer : IEqualityComparer<object>
    {
        public static readonly ReferenceComparer Instance = new ReferenceComparer();

        public new bool Equals(object x, object y)
        {
            return ReferenceEquals(x, y);
        }

        public int GetHashCode(object obj)
        {
            return System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(obj);
        }
    }
}
