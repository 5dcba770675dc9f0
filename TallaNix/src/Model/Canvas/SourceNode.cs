/*
 * Represents a voltage source on a Go diagram, drawn as a fixed-size 40x40 circle with a single
 * port. Setting Name or VoltageInVolts calls ProceedDataProps, which copies the name into the
 * label, looks up the Voltage for the volts value and recolors the outline and label. Palette
 * instances can be copied and are drawn black. CopyObject turns a palette copy into an ordinary
 * node. The IServerModelItem members export the node's type, id and key=value properties, and the
 * id comes from EnsureGlobalId.
 */
using Northwoods.Go;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace TallaNix.Model.Canvas
{
[Serializable()]
public class SourceNode : GoBasicNode, IServerModelItem, INode, IViewObject
{
    public SourceNode () : this(true/*init*/, false/*pallette*/) { }

    /// <summary>
    /// Passing initialize as false skips Initialize, so copy, resize and color settings stay at
    /// their base defaults.
    /// </summary>
    public SourceNode (bool initialize, bool isPalette)
    {
        IsPalette = isPalette;
        if (initialize)  Initialize();
    }

    public void Initialize()
    {
        Copyable = IsPalette;
        Resizable = false;
        PickableBackground = true;

        ResolveColors(true);
    }

    #region props

    public bool IsPalette { get; private set; }

    public int GlobalId { get; set; }

    public bool IsSingleVoltage { get { return true; } }
    public int VoltageInVolts
    {  get { return _voltageInVolts; } 
        // Clearing _gotVoltage makes ResolveVoltage look the value up again instead of keeping the
        // Voltage cached for the old volts.
        set { _voltageInVolts = value; _gotVoltage = false; ProceedDataProps(); }
    }
    private int _voltageInVolts;

    /// <summary>
    /// The lookup happens on read, so Voltage is correct even when ProceedDataProps was skipped
    /// during Initializing.
    /// </summary>
    public Voltage Voltage
    { get { ResolveVoltage(); return _voltage; } }

    public string Name
    { get { return _name; }
        set { _name = value; ProceedDataProps(); }
    }
    private string _name;

    public string TmStatusAdr { get; set; }
    #endregion


    #region  dep props




    /// <summary>
    /// A GlobalId of 0 means unassigned. A number is taken from the owning Doc only when the node
    /// belongs to one; otherwise 0 is returned.
    /// </summary>
    public int EnsureGlobalId()
    {
        if (GlobalId == 0) {
            var doc = Document as Doc;
            if (doc != null) GlobalId = doc.GetNextGlobalId();
        }
        return GlobalId;
    }

    public void ProceedDataProps()
    {
        // While Initializing is set, property changes are neither applied nor shown; the views are
        // not invalidated.
        if (Initializing) return;
        ProceedDataPropsCore();
        InvalidateViews();
    }

    public void ProceedDataPropsCore()
    {
        this.Text = Name;

        ResolveVoltage();
        ResolveColors(false);
    }

    private void ResolveVoltage()
    {
        if (_gotVoltage) return;
        _gotVoltage = true;
        // Find may give null, and ResolveColors then falls back to DocSettings.ForeColor.
        _voltage = AppInfrastructure.Instance.VoltageCollection.Find(_voltageInVolts); 
    }
    private Voltage _voltage;
    private bool _gotVoltage;

    private void ResolveColors(bool inCtor)
    {
        var c = _voltage != null ? _voltage.Color : DocSettings.ForeColor;
        // Palette nodes are black whatever their voltage.
        if (IsPalette) c = Color.Black;
        Shape.PenColor = c;
        if (Label != null) Label.TextColor = c;
    }
    #endregion


    //ViewObject - refresh view when object is dragged from palette
    void IViewObject.RefreshView()
    {
        // Reapplies the data properties without invalidating views.
        ProceedDataPropsCore();
    }


    public override GoObject CopyObject(GoCopyDictionary env)
    {
        var copy = (SourceNode)base.CopyObject(env);
        // A copy taken from the palette becomes a normal canvas node, which cannot be copied and
        // takes its voltage color.
        if (copy.IsPalette) {
            copy.IsPalette = false;
            copy.Copyable = false;
            copy.ResolveColors(true);
        }
        // Clearing the id makes EnsureGlobalId assign a fresh one, so the copy does not share the
        // original's id.
        copy.GlobalId = 0;

        return copy;
    }

    #region gui


    [Serializable()]
    public class NodePort : GoPort, INodePort
    {

        public NodePort()
        {
            Selectable = false;
            AutoRescales = false;
            Style = GoPortStyle.None;
            Size = new SizeF(7,7);
            FromSpot = GoObject.NoSpot;
            ToSpot = GoObject.NoSpot;
        }

        public SourceNode Node { get { return (SourceNode)base.Node; } }


        #region INodePort
        INode INodePort.Node { get { return (INode)base.Node; } }

        public int GetVoltageInVolts() { return Node.VoltageInVolts; }
        #endregion

        /// <summary>
        /// Ports implementing INodePort must also pass IsValidLinkWith; other ports get only the
        /// base check.
        /// </summary>
        public override bool IsValidLink(IGoPort toPort)
        {
            var nodePort = toPort as INodePort;
            if (nodePort != null) {
                if (!this.IsValidLinkWith(nodePort)) return false;
            }
            return base.IsValidLink(toPort);
        }
    }


    protected override GoPort CreatePort()
    {
        return new NodePort();
    }

    protected override GoShape CreateShape(GoPort p)
    {
        var figure = new GoDrawing(GoDrawing.FigureCircle);
        figure.Selectable = false;
        figure.Size = new SizeF(40,40);
        figure.PenWidth = 2;
        figure.PenColor = DocSettings.ForeColor;
        return figure;
    }


    public override ContextMenuStrip GetContextMenuStrip(GoView view)
    {
        var strip = new ContextMenuStrip();
        var serverModelItem = (IServerModelItem)this;
        // Reading ItemId here may assign the node's GlobalId through EnsureGlobalId.
        var identString = string.Format("#TO{0}:{1}:{2}", Utils.GeneralSchemeId, serverModelItem.ItemType, serverModelItem.ItemId);

        var copyItem = new ToolStripMenuItem {Text = "Скопировать "+identString +" в буфер" };
        copyItem.Click += (s,ea) => IdToClipboardCommand(identString);

        strip.Items.Add(copyItem);

        // One item is always added, so the strip is always returned.
        return strip.Items.Count == 0 ? null : strip;
    }
    void IdToClipboardCommand(string identString)
    {
        Clipboard.SetData(DataFormats.Text ,identString );
    }

    #endregion


    #region IServerModelItem

    int IServerModelItem.ItemType { get { return ModelItemTypeIds.Source; } }

    int IServerModelItem.ItemId { get { return EnsureGlobalId(); } }

    bool IServerModelItem.IsValid()
    {
        return true;
    }

    string[] IServerModelItem.GetProperties()
    {
        var propList = new List<string>();
        if (!string.IsNullOrEmpty(Name)) propList.Add("n1=" + Name);
        // For Name "A" and 110 volts this gives "n1=A", "vl=110", then the "#TC=" entry, which is
        // added even when TmStatusAdr is null.
        propList.Add("vl=" + VoltageInVolts);
        propList.Add("#TC=" + TmStatusAdr);

        var links = Utils.ToServerModelValue(this.Links);
        if(links.Count > 0) propList.Add("links=" + string.Join(",", links));

        // The list always holds at least the vl and #TC entries, so an array is returned.
        return propList.Count == 0 ? null : propList.ToArray();
    }

    string IServerModelItem.GetPortAlias(IGoPort port)
    {
        return null;
    }

    #endregion

}
}
