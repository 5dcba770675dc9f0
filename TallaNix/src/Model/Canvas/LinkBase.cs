using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using TallaNix.Forms;
using TallaNix.Model;
using TallaNix.Model.Canvas;
using TallaNix.Properties;
using TallaNix.Ui.Canvas;
using Northwoods.Go;

namespace TallaNix.Model.Canvas {
/// <summary>
/// Diagram link that adds voltage-based coloring, three highlight states, lazy global ids and
/// server export on top of GoLabeledLink. When UnitedLink is set, id and roaming-data requests go
/// to that united link instead of this one.
/// </summary>
[Serializable]
public class LinkBase: GoLabeledLink, INodeDecoration, IServerModelItem, ILink, IViewObject {

    /// <summary>
    /// Subhint passed to Changed when IsErrorMark flips, so listeners can tell this notification
    /// apart from the framework's own change hints.
    /// </summary>
    public const int ChangedIsErrorMark = 10101;

    /// <summary>
    /// The parameterless constructor always applies the defaults; passing false to the other
    /// constructor leaves the link with the framework's defaults until Initialize is called.
    /// </summary>
    public LinkBase(): this(true) {}
    public LinkBase(bool initialize) {
        if ( initialize ) Initialize();
    }

    /// <summary>
    /// Sets routing and pen defaults, then colors the link. At this point _voltage is normally
    /// still null, so ResolveColors falls back to DocSettings.ForeColor.
    /// </summary>
    public void Initialize() {
        Orthogonal = true;
        Style      = GoStrokeStyle.RoundedLineWithJumpOvers;
        PenWidth   = 2;
        HighlightPenWidth = 4;
        AvoidsNodes = true;
        Copyable = false;
        ResolveColors(true);
    }

    public override GoObject CopyObject(GoCopyDictionary env) {
        return base.CopyObject(env);
    }

    [field: NonSerialized]
    private LinkRoamingData _selfRoamingData;
    public LinkRoamingData SelfRoamingData {
        get { return _selfRoamingData; }
        // Обеспечиваем возможность установки связной иерархии связей на сервере
        internal set {
            // The assert only runs in debug builds; in release builds a null value is stored as
            // is.
            Debug.Assert(value != null);
            _selfRoamingData = value;
        }
    }

    /// <summary>
    /// Zero means no id has been assigned yet. EnsureGlobalId fills it in lazily. Because the field
    /// is not serialized, it is zero again after deserialization.
    /// </summary>
    [field: NonSerialized]
    public int GlobalId {get; set;}

    [field: NonSerialized]
    public int UnitedGlobalId {get; set;}

    /// <summary>
    /// True only while RemoveThis runs Unlink, so OnLayerChanged skips doc.OnLinkRemoved for that
    /// removal.
    /// </summary>
    [field: NonSerialized]
    private bool SuppressCustomEvents {get; set;}

    // voltage support; mostly copy-paste from NodeBase with separation ResolveVoltage from ProceedDataPropsCore

    [field: NonSerialized]
    private int _voltageInVolts;
    public int VoltageInVolts {
        get { return _voltageInVolts; }
        // Clearing _gotVoltage forces the next ResolveVoltage to look the new value up again.
        // ProceedDataProps then recolors the link and repaints it unless Initializing is set.
        set { 
            _voltageInVolts = value;
            _gotVoltage = false;
            ProceedDataProps();
        }
    }

    [field: NonSerialized]
    private bool _gotVoltage;
    [field: NonSerialized]
    private Voltage _voltage;
    public Voltage Voltage {
        get {
            // May return null. ResolveColors treats a null voltage as undefined and uses
            // DocSettings.ForeColor.
            ResolveVoltage(); // on-demand calculation (deferred method)
            return _voltage;
        }
    }

    [field: NonSerialized]
    public UnitedLink UnitedLink {get; set;}

    public int EnsureGlobalId() {
        // An id is taken from the document only when none is set and the link belongs to a Doc.
        // Otherwise the current value is returned, which stays 0 for a link outside a Doc.
        if ( GlobalId == 0 && Document is Doc doc )
            GlobalId = doc.GetNextGlobalId();
        return GlobalId;
    }

    public int EnsureUnitedGlobalId() {
        // When the link is part of a UnitedLink, the united link's own global id is used and
        // UnitedGlobalId is left untouched. Otherwise UnitedGlobalId is assigned lazily, like
        // EnsureGlobalId.
        if ( UnitedLink is { } ul )
            return ul.EnsureGlobalId();
        if ( UnitedGlobalId == 0 && Document is Doc doc )
            UnitedGlobalId = doc.GetNextGlobalId();
        return UnitedGlobalId;
    }

    public LinkRoamingData EnsureRoamingData() {
        // All links of a united group share the UnitedLink's roaming data. A standalone link
        // creates its own instance on first request.
        if ( UnitedLink != null )
            return UnitedLink.EnsureRoamingData();
        return _selfRoamingData ?? (_selfRoamingData = new LinkRoamingData());
    }

    public int FindUnitedGlobalId() {
        // Unlike EnsureUnitedGlobalId, this assigns nothing and can return 0 when no id exists
        // yet.
        if ( UnitedLink is { } ul )
            return ul.GlobalId;
        return UnitedGlobalId;
    }

    public LinkRoamingData FindRoamingData() {
        // Поскольку все объединённые связи имеют одну общую LinkRoamingData,
        // достаточно хранить её только в UnitedLink.
        return UnitedLink != null ? UnitedLink.RoamingData : _selfRoamingData;
    }

    private void ProceedDataProps() {                           // Called by Voltage on change, also for any NodeBase
        // While Initializing is set, the voltage is neither looked up nor used for recoloring.
        // Callers that must not repaint can call ProceedDataPropsCore directly.
        if ( Initializing ) return;
        ProceedDataPropsCore();
        InvalidateViews();
    }
    public void ProceedDataPropsCore() {                       // Called by Voltage on change, also for any NodeBase
        ResolveVoltage();
        ResolveColors(false);
    }
    private void ResolveVoltage() {
        if ( _gotVoltage ) return;
        // The flag is set before the lookup, so a null result from Find is cached as well. No new
        // lookup happens until VoltageInVolts is set again.
        _gotVoltage = true;
        _voltage = AppInfrastructure.Instance.VoltageCollection.Find(_voltageInVolts);
    }
    //------------------- end of voltage support

    
    // highlit scheme
    internal void ResolveColors(bool inCtor) {
        // Brush and pen take the voltage color. HighlightPenColor is chosen by priority: highlit,
        // then marked, then error mark. Example: marked and error-marked but not highlit gives
        // ForeColor, not ForeMarkColor, because _marked is tested first.
        var c = _voltage != null ? _voltage.Color : DocSettings.ForeColor; // VT_UNDEFINED color
        BrushColor = c;
        PenColor   = c; 
        HighlightPenColor = 
            _highlit                 ? c                  :
            _marked                  ? DocSettings.ForeColor :
            _isErrorMark             ? DocSettings.ForeMarkColor  : 
            /* !_highlit && !_marked */ DocSettings.ForeColor;
    }

    /// <summary>
    /// Recolors from the current voltage without the Initializing check or view invalidation that
    /// ProceedDataProps adds.
    /// </summary>
    void IViewObject.RefreshView() {
        ProceedDataPropsCore();
    }

    [field: NonSerialized]
    private bool _highlit;
    bool INodeDecoration.Highlit { 
        get { return _highlit; }
        // SkipsUndoManager is turned on for both this link and RealLink, so the highlight change
        // is not recorded as an undoable edit. Afterwards both get this link's previous value
        // back. Highlight stays on while any of the three states is set.
        set {
            var skipsUndoCp     = SkipsUndoManager;
            SkipsUndoManager    = true;
            RealLink.SkipsUndoManager = true;

            _highlit = value;
            ResolveColors(false);
            Highlight = _highlit || _marked || _isErrorMark;

            SkipsUndoManager = skipsUndoCp;
            RealLink.SkipsUndoManager = skipsUndoCp;
        }
    }

    [field: NonSerialized]
    private bool _marked;
    public bool Marked { 
        get { return _marked; }
        // Same undo-skipping pattern as Highlit: the mark changes color and Highlight without
        // entering undo history.
        set {
            var skipsUndoCp     = SkipsUndoManager;
            SkipsUndoManager    = true;
            RealLink.SkipsUndoManager = true;

            _marked = value;
            ResolveColors(false);
            Highlight = _highlit || _marked || _isErrorMark;

            SkipsUndoManager = skipsUndoCp;
            RealLink.SkipsUndoManager = skipsUndoCp;
        }
    }

    [field: NonSerialized]
    private bool _isErrorMark;
    public bool IsErrorMark { 
        get { return _isErrorMark; }
        // Changed is raised only when the value actually differs, and only after the previous
        // SkipsUndoManager value has been restored. Whether the undo manager sees that
        // notification therefore depends on the restored setting.
        set {
            var prevValue       = _isErrorMark;
            var skipsUndoCp     = SkipsUndoManager;
            SkipsUndoManager    = true;
            RealLink.SkipsUndoManager = true;

            _isErrorMark = value;
            ResolveColors(false);
            Highlight = _highlit || _marked || _isErrorMark;

            SkipsUndoManager = skipsUndoCp;
            RealLink.SkipsUndoManager = skipsUndoCp;

            if ( prevValue != value )
                Changed(ChangedIsErrorMark, 0, prevValue, NullRect, 0, value, NullRect);
        }
    }
    //------------------- end of highlit scheme

    public override GoLink CreateRealLink() {
        // The point-editing commands cast RealLink to GoStroke, which holds because the real link
        // is always a LinkStroke.
        return new LinkStroke();
    }

    public bool IsSubjectOfUnited() {
        // True when either end is attached to a PinNode.Port.
        return FromPort is PinNode.Port || ToPort is PinNode.Port;
    }

    protected override void OnLayerChanged(GoLayer oldlayer, GoLayer newlayer, GoObject mainobj) {
        // Runs only in user mode and only for the document returned by GetDoc; other documents are
        // ignored.
        if ( !AppInfrastructure.InUserMode )
            return;
        if ( oldlayer == null && newlayer != null ) {
            var doc = AppInfrastructure.Instance.GetDoc();
            if ( !ReferenceEquals(doc, newlayer.Document) ) return;
            // The voltage is taken from the from-port first. If that is 0, it is taken from the
            // to-port, and toNodePort is swapped so the opposite end's node gets updated. Example:
            // from 0 and to 110 gives the link 110, and the from-node gets 110 if it is
            // single-voltage. If both are 0, the voltage stays unchanged.
            if ( FromPort is INodePort fromNodePort && ToPort is INodePort toNodePort ) {
                var newPortVoltage = fromNodePort.GetVoltageInVolts();
                if ( newPortVoltage == 0 ) {
                    newPortVoltage = toNodePort.GetVoltageInVolts();
                    toNodePort     = fromNodePort;
                }
                if ( newPortVoltage != 0 ) {
                    VoltageInVolts = newPortVoltage;
                    if ( toNodePort.Node.IsSingleVoltage )
                        toNodePort.Node.VoltageInVolts = newPortVoltage;
                }
            }
            // Raised for every link added to this document, even when its ports are not INodePort
            // or carry no voltage.
            doc.OnLinkAdded(this);
        }
        else if ( oldlayer != null && newlayer == null ) {
            var doc = AppInfrastructure.Instance.GetDoc();
            if ( !ReferenceEquals(doc, oldlayer.Document) ) return;
            if ( SuppressCustomEvents )
                return;
            doc.OnLinkRemoved(this);
        }
    }

    public void RemoveThis(bool suppressCustomEvents) {
        SuppressCustomEvents = suppressCustomEvents;
        // The flag only needs to cover the Unlink call, since Unlink's layer change runs
        // OnLayerChanged.
        Unlink();
        SuppressCustomEvents = false;
    }

    public override void OnPortChanged(IGoPort port, int subhint, int oldI, object oldVal, RectangleF oldRect, int newI, object newVal, RectangleF newRect) {
        base.OnPortChanged(port, subhint, oldI, oldVal, oldRect, newI, newVal, newRect);
    }

    public override ContextMenuStrip GetContextMenuStrip(GoView view) {
        ContextMenuStrip menu = new ContextMenuStrip();
        ToolStripMenuItem item = new ToolStripMenuItem();

        DocView docView = view as DocView;

        item.Text = "Свойства";
        item.Image = Resources.Edit24;
        item.Click += (s, ea) => PropertiesCommand();
        menu.Items.Add(item);

        item = new ToolStripMenuItem();
        item.Text = "Выделить связь";
        item.Image = Resources.BulbOn;
        item.Click += (s, ea) => ShowLinkageCommand();
        menu.Items.Add(item);
        
        // A united link reports the UnitedLink's identity. Otherwise ItemId calls
        // EnsureUnitedGlobalId, so just opening the menu may assign a new id.
        IServerModelItem identItem = this.UnitedLink == null ? (IServerModelItem) this : (IServerModelItem) this.UnitedLink;
        string identString = string.Format("#TO{0}:{1}:{2}", Utils.GeneralSchemeId, identItem.ItemType, identItem.ItemId);
        item = new ToolStripMenuItem();
        item.Text = "Скопировать " + identString + " в буфер";
        item.Click += (s, ea) => IdToClipboardCommand(identString);
        menu.Items.Add(item);

        menu.Items.Add("-");    // separator

        item = new ToolStripMenuItem();
        item.Text = "Линию на передний план";
        item.Click += (s, ea) => MoveToFirstCommand(view);
        menu.Items.Add(item);

        item = new ToolStripMenuItem();
        item.Text = "Линию на задний план";
        item.Click += (s, ea) => MoveToLastCommand(view);
        menu.Items.Add(item);

        item = new ToolStripMenuItem();
        item.Text = "Поменять направление связи";
        // Swaps the two ends through a temporary, since assigning ToPort first would otherwise
        // lose the original to-port.
        item.Click += (s, ea) => {
            IGoPort port = ToPort;
            ToPort = FromPort;
            FromPort = port;
        };
        menu.Items.Add(item);

        if ( menu.Items.Count == 0 )
            return null;

        // While the menu is open, the DocView highlights this link. Closing the menu clears the
        // highlight.
        if ( docView != null ) {
            menu.Opened += (s, e) => docView.CurrentHighlit = this;
            menu.Closed += (s, e) => docView.CurrentHighlit = null;
        }

        return menu;
    }

    public void PropertiesCommand() {
        LinePropsForm.Execute(this);
    }

    public void ShowLinkageCommand() {
        var view = AppInfrastructure.Instance.DocView;
        view.ShowConductingLinkage(this);
    }

    private void IdToClipboardCommand(string identString) {
        Clipboard.SetData(DataFormats.Text, identString);
    }   
    
    /// <summary>
    /// Reorders the link only within the document's links layer; other layers are not touched.
    /// </summary>
    private void MoveToFirstCommand(GoView view) {
        GoDocument doc = view.Document;
        doc.LinksLayer.MoveBefore(null, this);
    }

    private void MoveToLastCommand(GoView view) {
        GoDocument doc = view.Document;
        doc.LinksLayer.MoveAfter(null, this);
    }

    public void DeleteCommand(GoView view) {
        view.EditDelete();
    }

    public void InsertPointCommand(GoView view) {
        // With more than 3 points, nearseg is clamped so the new point never lands in the first or
        // last segment. Example: 6 points (segments 0-4) clamp nearseg 0 to 1 and 4 to 3. Nothing
        // is inserted when NearestPointOnLine returns false.
        PointF p = view.LastInput.DocPoint;
        // find nearest segment, if any
        GoStroke l = (GoStroke)RealLink;
        int nearseg = l.GetSegmentNearPoint(p);
        // and don't allow inserting into 1st or last segments,
        // because we might not be able to remove a point there
        if ( l.PointsCount > 3 ) {
            if ( nearseg < 1 ) nearseg = 1;
            else if ( nearseg >= l.PointsCount - 2 ) nearseg = l.PointsCount - 3;
        }
        // picked in segment nearseg, look at its two bounding points
        if ( GoStroke.NearestPointOnLine(l.GetPoint(nearseg), l.GetPoint(nearseg + 1), p, out PointF q) ) {
            view.StartTransaction();
            l.InsertPoint(nearseg + 1, q);
            // Orthogonal links get two coincident points at q; other links get one.
            if ( Orthogonal )
                l.InsertPoint(nearseg + 1, q);
            l.AddSelectionHandles(view.Selection, this);
            view.FinishTransaction("inserted point into link stroke");
        }
    }

    internal bool CanRemovePoint() {
        // Removal needs more than 6 points on an orthogonal route and more than 2 otherwise.
        return RealLink.PointsCount > (Orthogonal ? 6 : 2);
    }

    public void RemoveSegmentCommand(GoView view) {
        PointF p = view.LastInput.DocPoint;
        // find nearest segment, if any
        GoStroke l = (GoStroke)RealLink;
        int nearseg = l.GetSegmentNearPoint(p);
        // but don't allow removing 1st or last segments
        view.StartTransaction();
        // Clamps nearseg to [2, PointsCount-5] and removes the two points bounding that segment.
        // When the bounds cross, Min wins; for example 6 points give max(n,2)=2, then min(2,1)=1.
        if ( Orthogonal ) {
            nearseg = Math.Max(nearseg, 2);
            nearseg = Math.Min(nearseg, RealLink.PointsCount - 5);
            var p1 = l.GetPoint(nearseg);
            var p2 = l.GetPoint(nearseg + 1);
            l.RemovePoint(nearseg);
            l.RemovePoint(nearseg);
            var result = l.GetPoint(nearseg);
            // The point that shifts into nearseg copies p1's Y for a vertical segment and p1's X
            // otherwise, keeping the neighboring segments axis-aligned.
            if ( p1.X == p2.X ) { // vertical edge
                result.Y = p1.Y;
            }
            else {
                result.X = p1.X;
            }
            l.SetPoint(nearseg, result);
        }
        else {
            // One point is removed. The lower bound rises from 1 to 2 when the from-port has a
            // FromSpot, and the upper bound drops from PointsCount-2 to PointsCount-3 when the
            // to-port has a ToSpot.
            nearseg = Math.Max(nearseg, 1);
            var simpleFromPort = FromPort as GoPort;
            if ( simpleFromPort != null && simpleFromPort.FromSpot != GoObject.NoSpot ) {
                nearseg = Math.Max(nearseg, 2);
            }
            nearseg = Math.Min(nearseg, RealLink.PointsCount - 2);
            var simpleToPort = ToPort as GoPort;
            if ( simpleToPort != null && simpleToPort.ToSpot != GoObject.NoSpot ) {
                nearseg = Math.Min(nearseg, RealLink.PointsCount - 3);
            }
            l.RemovePoint(nearseg);
        }
        l.AddSelectionHandles(view.Selection, this);
        view.FinishTransaction("removed point from link stroke");
    }
    
    // Эти функции предназначены для определения секущей, она подлежит: 
    // 1) сохранению в рамке UnitedLink
    // 2) транспортировке на сервер и сохранению в БД
    // 3) другим функциям, например, при определении растекания по схеме
    public void FindUnitedLinkEnds(out IGoPort port1, out IGoPort port2) {
        // Ends are recalculated on the UnitedLink before being read. A standalone link simply
        // reports its own ports.
        if ( UnitedLink is { } ul ) {
            ul.EnsureCalculated();
            port1 = ul.End1Port;
            port2 = ul.End2Port;
        }
        else {
            port1 = FromPort;
            port2 = ToPort;
        }
    }

    public GoObject GetUnitedLinkFarPort(PointF docPoint) {
        // Returns the end object farther from docPoint, with ties going to the from end. If one
        // end is missing, the other is returned, which may itself be null.
        FindUnitedLinkEnds(out var fromPort, out var toPort);
        var fromObj = fromPort?.GoObject;
        var toObj   = toPort?.GoObject;
        if ( toObj == null ) return fromObj;
        if ( fromObj == null ) return toObj;
        
        var d1 = Math.Sqrt(Math.Pow(fromObj.Center.X - docPoint.X, 2) + Math.Pow(fromObj.Center.Y - docPoint.Y, 2));
        var d2 = Math.Sqrt(Math.Pow(toObj.Center.X - docPoint.X, 2)   + Math.Pow(toObj.Center.Y - docPoint.Y, 2));

        return d2 > d1 ? toObj : fromObj;
    }

    int IServerModelItem.ItemType {
        get { return ModelItemTypeIds.Link; }
    }
    
    int IServerModelItem.ItemId {
        // Reading the id may assign one via EnsureUnitedGlobalId.
        get { return EnsureUnitedGlobalId(); }
    }

    bool IServerModelItem.IsValid() {
        // Only links that are not part of a UnitedLink are valid items on their own.
        return UnitedLink == null;
    }

    string[] IServerModelItem.GetProperties() {
        List<string> result = new List<string>();
        // Reads _selfRoamingData directly, so a name stored in a UnitedLink's roaming data is not
        // exported. "vl" is always added; "n1", "fr" and "to" only when present.
        var srd = _selfRoamingData;
        if ( srd != null ) {
            if ( !string.IsNullOrEmpty(srd.Name) )
                result.Add("n1=" + srd.Name);
        }
        result.Add("vl=" + VoltageInVolts);
        string port1Id = Utils.GetModelPortIdentity(FromPort);
        if ( port1Id != null )          result.Add("fr=" + port1Id);
        string port2Id = Utils.GetModelPortIdentity(ToPort);
        if ( port2Id != null )          result.Add("to=" + port2Id);
        return result.Count == 0 ? null : result.ToArray();
    }

    string IServerModelItem.GetPortAlias(IGoPort port) {
        return null;
    }
}  // end of LinkBase class

/// <summary>
/// Real stroke behind LinkBase. It widens the hit area to 10 units and offers only the two relink
/// handles, not resize handles.
/// </summary>
[Serializable]
public class LinkStroke: GoLink {

    public LinkStroke(): base() {}

    public void InvalidateBounds() {
        InvalidBounds = true;
    }

    public override float PickMargin {
        get { return 10; }
    }

    public override void CalculateRoute() {
        base.CalculateRoute();         
    }

    public override void Changed(int subhint, int oldI, object oldVal, RectangleF oldRect, int newI, object newVal, RectangleF newRect) {
        base.Changed(subhint, oldI, oldVal, oldRect, newI, newVal, newRect);
    }

    public override void AddSelectionHandles(GoSelection sel, GoObject selectedObj) {
        base.AddSelectionHandles(sel, selectedObj);
    }

    public override void RemoveSelectionHandles(GoSelection sel) {
        base.RemoveSelectionHandles(sel);
    }

    public override IGoHandle CreateResizeHandle(int handleid) {
        // Only the two relinking end handles are created; other resize handles are suppressed.
        if ( handleid != RelinkableFromHandle && handleid != RelinkableToHandle ) return null; 
        return base.CreateResizeHandle(handleid);
    }

}

}  // end of namespace TallaNix.Model.Canvas
