// Stand-in for GoDiagram (Northwoods.Go): documents, layers, change events and undo.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace Northwoods.Go
{
    /// <summary>
    /// The objects of a diagram, in layers. Links go into the links layer, everything else into
    /// the default layer. Every change is reported through OnChanged, which marks the document
    /// modified and hands the change to the undo manager.
    /// </summary>
    [Serializable]
    public class GoDocument : IEnumerable<GoObject>
    {
        public static readonly RectangleF NullRect = new RectangleF();

        /// <summary>Hint of a change of IsModified (old and new value); it is not recorded.</summary>
        public const int ChangedModified = 110;

        private readonly GoLayerCollection _layers;
        private bool _isModified;
        private GoLayer _linksLayer;
        [NonSerialized] private GoUndoManager _undoManager;

        public GoDocument()
        {
            _layers = new GoLayerCollection(this);
            _linksLayer = _layers.Default;
        }

        /// <summary>
        /// Raised for every change, and when the views should repaint (Hint 0).
        /// </summary>
        [field: NonSerialized]
        public event EventHandler<GoChangedEventArgs> Changed;

        public GoLayerCollection Layers
        {
            get { return _layers; }
        }

        public GoLayer DefaultLayer
        {
            get { return _layers.Default; }
        }

        public GoLayer LinksLayer
        {
            get { return _linksLayer; }
            set { _linksLayer = value ?? _layers.Default; }
        }

        public bool IsModified
        {
            get { return _isModified; }
            set
            {
                if (_isModified == value)
                    return;
                _isModified = value;
                RaiseChanged(ChangedModified, 0, null, 0, !value, NullRect, 0, value, NullRect);
            }
        }

        /// <summary>
        /// The undo manager; setting it neither clears it nor changes IsModified.
        /// </summary>
        public GoUndoManager UndoManager
        {
            get { return _undoManager; }
            set { _undoManager = value; }
        }

        public void Add(GoObject obj)
        {
            (obj is IGoLink ? LinksLayer : DefaultLayer).Add(obj);
        }

        public void Remove(GoObject obj)
        {
            var layer = obj.Layer;
            if (layer != null && obj.Parent == null)
                layer.Remove(obj);
        }

        public void StartTransaction()
        {
            if (_undoManager != null)
                _undoManager.StartTransaction();
        }

        public void FinishTransaction(string tname)
        {
            if (_undoManager != null)
                _undoManager.FinishTransaction(tname);
        }

        public virtual void RaiseChanging(int hint, int subhint, object obj)
        {
        }

        public virtual void RaiseChanged(int hint, int subhint, object obj, int oldI, object oldVal, RectangleF oldRect, int newI, object newVal, RectangleF newRect)
        {
            OnChanged(new GoChangedEventArgs(this, hint, subhint, obj, oldI, oldVal, oldRect, newI, newVal, newRect));
        }

        /// <summary>
        /// A change of an object that skips the undo manager, or of IsModified, is neither
        /// recorded nor counted as a modification.
        /// </summary>
        protected virtual void OnChanged(GoChangedEventArgs evt)
        {
            var obj = evt.Object as GoObject;
            if (evt.Hint != ChangedModified && (obj == null || !obj.SkipsUndoManager))
            {
                IsModified = true;
                if (_undoManager != null)
                    _undoManager.DocumentChanged(this, evt);
            }
            var handler = Changed;
            if (handler != null)
                handler(this, evt);
        }

        internal void RequestRepaint()
        {
            var handler = Changed;
            if (handler != null)
                handler(this, new GoChangedEventArgs(this, 0, 0, null, 0, null, NullRect, 0, null, NullRect));
        }

        /// <summary>
        /// Puts back a recorded change: object changes go to the object, insertions, removals and
        /// moves within a layer are reversed or repeated here.
        /// </summary>
        public virtual void ChangeValue(GoChangedEventArgs e, bool undo)
        {
            var obj = e.Object as GoObject;
            switch (e.Hint)
            {
                case GoLayer.ChangedObject:
                    obj.ChangeValue(e, undo);
                    break;
                case GoLayer.InsertedObject:
                    if (undo) ((GoLayer)e.NewValue).Remove(obj);
                    else ((GoLayer)e.NewValue).Insert(e.NewInt, obj);
                    break;
                case GoLayer.RemovedObject:
                    if (undo) ((GoLayer)e.OldValue).Insert(e.OldInt, obj);
                    else ((GoLayer)e.OldValue).Remove(obj);
                    break;
                case GoLayer.MovedObject:
                    ((GoLayer)e.OldValue).MoveTo(obj, e.GetInt(undo));
                    break;
            }
        }

        public virtual bool IsAvoidable(GoObject obj)
        {
            return obj is IGoNode;
        }

        public virtual void UpdateRoute(IGoRoutable obj)
        {
            obj.CalculateRoute();
        }

        /// <summary>
        /// After a move: reroutes each link that avoids nodes and now runs through a moved object.
        /// </summary>
        public virtual void DoDelayedRouting(IGoCollection moved)
        {
            var areas = moved.Select(o => o.Bounds).ToList();
            foreach (var link in this.OfType<GoLabeledLink>().Where(l => l.AvoidsNodes).ToList())
            {
                var pts = link.RealLink.CopyPointsArray();
                for (int i = 0; i + 1 < pts.Length; i++)
                {
                    var segment = RectangleF.FromLTRB(Math.Min(pts[i].X, pts[i + 1].X), Math.Min(pts[i].Y, pts[i + 1].Y), Math.Max(pts[i].X, pts[i + 1].X), Math.Max(pts[i].Y, pts[i + 1].Y));
                    if (areas.Any(r => r.IntersectsWith(segment)))
                    {
                        UpdateRoute(link);
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// A snapshot of the top-level objects of every layer, in layer order.
        /// </summary>
        public IEnumerator<GoObject> GetEnumerator()
        {
            return _layers.SelectMany(l => l).ToList().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    /// <summary>
    /// The layers of a document, in painting order.
    /// </summary>
    [Serializable]
    public class GoLayerCollection : IEnumerable<GoLayer>
    {
        private readonly GoDocument _document;
        private readonly List<GoLayer> _layers = new List<GoLayer>();

        internal GoLayerCollection(GoDocument document)
        {
            _document = document;
            Default = new GoLayer(document);
            _layers.Add(Default);
        }

        public GoLayer Default { get; private set; }

        /// <summary>
        /// A new layer painted just before dest.
        /// </summary>
        public GoLayer CreateNewLayerBefore(GoLayer dest)
        {
            var layer = new GoLayer(_document);
            int i = _layers.IndexOf(dest);
            _layers.Insert(i < 0 ? 0 : i, layer);
            return layer;
        }

        public IEnumerator<GoLayer> GetEnumerator()
        {
            return _layers.ToList().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    /// <summary>
    /// The top-level objects of one layer in z-order, the last painted on top.
    /// </summary>
    [Serializable]
    public class GoLayer : IEnumerable<GoObject>
    {
        public const int ChangedObject = 201;
        public const int InsertedObject = 202;
        public const int RemovedObject = 203;
        public const int MovedObject = 204;

        private readonly List<GoObject> _objects = new List<GoObject>();

        internal GoLayer(GoDocument document)
        {
            Document = document;
        }

        public GoDocument Document { get; private set; }

        public object Identifier { get; set; }

        public void Add(GoObject obj)
        {
            Insert(_objects.Count, obj);
        }

        internal void Insert(int index, GoObject obj)
        {
            if (obj.Layer == this)
                return;
            if (obj.Layer != null)
                obj.Layer.Remove(obj);
            index = Math.Max(0, Math.Min(index, _objects.Count));
            _objects.Insert(index, obj);
            obj.SetLayer(this);
            var link = obj as GoLabeledLink;
            if (link != null)
            {
                link.AttachToPorts();
                if (link.RealLink.PointsCount == 0)
                    link.CalculateRoute();
            }
            Document.RaiseChanged(InsertedObject, 0, obj, 0, null, GoObject.NullRect, index, this, GoObject.NullRect);
            obj.RaiseLayerChanged(null, this);
        }

        public void Remove(GoObject obj)
        {
            int index = _objects.IndexOf(obj);
            if (index < 0)
                return;
            _objects.RemoveAt(index);
            obj.SetLayer(null);
            var link = obj as GoLabeledLink;
            if (link != null)
                link.DetachFromPorts();
            Document.RaiseChanged(RemovedObject, 0, obj, index, this, GoObject.NullRect, 0, null, GoObject.NullRect);
            obj.RaiseLayerChanged(this, null);
        }

        /// <summary>
        /// Moves obj in front of before; with null, to the very front (painted last).
        /// </summary>
        public void MoveBefore(GoObject before, GoObject obj)
        {
            int target = before == null ? _objects.Count - 1 : _objects.IndexOf(before);
            MoveTo(obj, target);
        }

        /// <summary>
        /// Moves obj behind after; with null, to the very back (painted first).
        /// </summary>
        public void MoveAfter(GoObject after, GoObject obj)
        {
            int target = after == null ? 0 : _objects.IndexOf(after);
            MoveTo(obj, target);
        }

        internal void MoveTo(GoObject obj, int target)
        {
            int index = _objects.IndexOf(obj);
            if (index < 0 || target < 0 || target == index)
                return;
            _objects.RemoveAt(index);
            target = Math.Min(target, _objects.Count);
            _objects.Insert(target, obj);
            Document.RaiseChanged(MovedObject, 0, obj, index, this, GoObject.NullRect, target, this, GoObject.NullRect);
        }

        public IEnumerator<GoObject> GetEnumerator()
        {
            return _objects.ToList().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    /// <summary>
    /// One change of a document: what changed, and its old and new values.
    /// </summary>
    public class GoChangedEventArgs : EventArgs
    {
        public GoChangedEventArgs(GoDocument document, int hint, int subhint, object obj, int oldI, object oldVal, RectangleF oldRect, int newI, object newVal, RectangleF newRect)
        {
            Document = document;
            Hint = hint;
            SubHint = subhint;
            Object = obj;
            OldInt = oldI;
            OldValue = oldVal;
            OldRect = oldRect;
            NewInt = newI;
            NewValue = newVal;
            NewRect = newRect;
        }

        public GoDocument Document { get; private set; }
        public int Hint { get; private set; }
        public int SubHint { get; private set; }
        public object Object { get; private set; }
        public int OldInt { get; private set; }
        public object OldValue { get; private set; }
        public RectangleF OldRect { get; private set; }
        public int NewInt { get; private set; }
        public object NewValue { get; private set; }
        public RectangleF NewRect { get; private set; }

        public object GetValue(bool undo)
        {
            return undo ? OldValue : NewValue;
        }

        public int GetInt(bool undo)
        {
            return undo ? OldInt : NewInt;
        }

        public RectangleF GetRect(bool undo)
        {
            return undo ? OldRect : NewRect;
        }

        public override string ToString()
        {
            return string.Format("hint {0}/{1} on {2}: {3} -> {4}", Hint, SubHint, Object, OldValue, NewValue);
        }
    }

    /// <summary>
    /// The changes of one transaction, undone in reverse order and redone in order through the
    /// document's ChangeValue.
    /// </summary>
    public class GoUndoManagerCompoundEdit : IGoUndoableEdit
    {
        private readonly List<GoChangedEventArgs> _changes = new List<GoChangedEventArgs>();

        public string PresentationName { get; set; }

        public int Count
        {
            get { return _changes.Count; }
        }

        internal void Add(GoChangedEventArgs e)
        {
            _changes.Add(e);
        }

        public void Undo()
        {
            for (int i = _changes.Count - 1; i >= 0; i--)
                _changes[i].Document.ChangeValue(_changes[i], true);
        }

        public void Redo()
        {
            foreach (var e in _changes)
                e.Document.ChangeValue(e, false);
        }
    }

    /// <summary>
    /// Records document changes as edits. Changes made inside a transaction form one edit; the
    /// changes made outside any transaction during one user command form one edit too, which
    /// ends when the program is idle again or a transaction, undo or redo starts.
    /// </summary>
    public class GoUndoManager
    {
        private readonly List<IGoUndoableEdit> _edits = new List<IGoUndoableEdit>();
        private int _undoIndex = -1;
        private GoUndoManagerCompoundEdit _outsideEdit;

        public GoUndoManagerCompoundEdit CurrentEdit { get; private set; }

        public int TransactionLevel { get; private set; }

        public bool IsUndoing { get; private set; }

        public bool CanUndo
        {
            get { return EditToUndo != null; }
        }

        public bool CanRedo
        {
            get { return EditToRedo != null; }
        }

        public IGoUndoableEdit EditToUndo
        {
            get { return _undoIndex >= 0 ? _edits[_undoIndex] : null; }
        }

        public IGoUndoableEdit EditToRedo
        {
            get { return _undoIndex + 1 < _edits.Count ? _edits[_undoIndex + 1] : null; }
        }

        public bool StartTransaction()
        {
            EndOutsideEdit(null, EventArgs.Empty);
            if (TransactionLevel++ == 0)
                CurrentEdit = new GoUndoManagerCompoundEdit();
            return true;
        }

        public bool FinishTransaction(string tname)
        {
            return EndTransaction(true, tname, tname);
        }

        /// <summary>
        /// Ends one level; closing the outermost level keeps the edit, or rolls it back.
        /// </summary>
        public virtual bool EndTransaction(bool commit, string tname, string pname)
        {
            if (TransactionLevel <= 0)
                return false;
            if (--TransactionLevel > 0)
                return true;
            var edit = CurrentEdit;
            CurrentEdit = null;
            if (edit.Count == 0)
                return true;
            edit.PresentationName = pname;
            if (commit)
                Push(edit);
            else
                Replay(edit.Undo);
            return true;
        }

        public virtual void DocumentChanged(object sender, GoChangedEventArgs e)
        {
            if (IsUndoing)
                return;
            if (CurrentEdit != null)
            {
                CurrentEdit.Add(e);
                return;
            }
            if (_outsideEdit == null)
            {
                _outsideEdit = new GoUndoManagerCompoundEdit { PresentationName = e.ToString() };
                Push(_outsideEdit);
                System.Windows.Forms.Application.Idle += EndOutsideEdit;
            }
            _outsideEdit.Add(e);
        }

        private void EndOutsideEdit(object sender, EventArgs e)
        {
            System.Windows.Forms.Application.Idle -= EndOutsideEdit;
            _outsideEdit = null;
        }

        private void Push(IGoUndoableEdit edit)
        {
            _edits.RemoveRange(_undoIndex + 1, _edits.Count - _undoIndex - 1);
            _edits.Add(edit);
            _undoIndex = _edits.Count - 1;
        }

        public virtual void Undo()
        {
            EndOutsideEdit(null, EventArgs.Empty);
            var edit = EditToUndo;
            if (edit == null)
                return;
            Replay(edit.Undo);
            _undoIndex--;
        }

        public virtual void Redo()
        {
            EndOutsideEdit(null, EventArgs.Empty);
            var edit = EditToRedo;
            if (edit == null)
                return;
            Replay(edit.Redo);
            _undoIndex++;
        }

        private void Replay(Action action)
        {
            IsUndoing = true;
            try
            {
                action();
            }
            finally
            {
                IsUndoing = false;
            }
        }

        public virtual void Clear()
        {
            EndOutsideEdit(null, EventArgs.Empty);
            _edits.Clear();
            _undoIndex = -1;
            CurrentEdit = null;
            TransactionLevel = 0;
        }
    }
}
