/*
 * Groups several canvas links into one logical connection, a UnitedLink, and keeps those
 * connections in a list that can also be searched by global id. A UnitedLink holds weak references
 * to its member links and sets itself as each link's UnitedLink. It works out its two end ports
 * lazily: AddLink and RemoveLink only mark it dirty, and EnsureCalculated rescans the links. It
 * reports itself to the server model as a link item, with properties built from its roaming data,
 * voltage and end ports.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using TallaNix.Model.Canvas;
using QUANOVAN.Soldario.Util;

namespace TallaNix.Model
{
    public class UnitedLink : IServerModelItem
    {
        public  int GlobalId { get; internal set; }

        public List<WeakReference<LinkBase>> Links
        {
            get
            {
                return _links;
            }
        }

        public INodePort End1Port { get; set; }

        public INodePort End2Port { get; set; }

        public bool NeedRecalculate
        {
            get
            {
                return _needRecalculate;
            }
            set
            {
                _needRecalculate = value;
            }
        }

        public LinkRoamingData RoamingData
        {
            get
            {
                return _roamingData;
            }
            internal set
            {
                _roamingData = value;
            }
        }

        /// <summary>
        /// Creates the roaming data on first use, since the info constructor leaves it null when no
        /// member link carries any.
        /// </summary>
        public LinkRoamingData EnsureRoamingData()
        {
            return _roamingData ?? (_roamingData = new LinkRoamingData());
        }

        public Canvas.Doc Doc
        {
            get
            {
                return _doc;
            }
            set
            {
                _doc = value;
            }
        }

        private Canvas.Doc _doc;

        private readonly List<WeakReference<LinkBase>> _links = new List<WeakReference<LinkBase>>();

        private bool _needRecalculate;

        private LinkRoamingData _roamingData;

        public UnitedLink()
        {
            _roamingData = new LinkRoamingData();
            // Ports are unknown until EnsureCalculated scans the links.
            _needRecalculate = true;
        }

        /// <summary>
        /// Takes its links and ports from the info and marks itself as calculated. It never calls
        /// the default constructor, so fields it does not set keep their defaults.
        /// </summary>
        public UnitedLink(Canvas.Doc doc, UnitedLinkInfo info)
        {
            _doc = doc;
            Update(info);

            LinkRoamingData foundRoamingData = null;
            var gid = 0;
            // Takes the first non-zero UnitedGlobalId and the first non-null SelfRoamingData among
            // the links, which may come from different links. It stops once both are found. If
            // none is found, the id stays 0 and the roaming data stays null.
            foreach (var link in info.Links)
            {
                if (gid == 0)
                    gid = link.UnitedGlobalId;
                if (foundRoamingData == null)
                    foundRoamingData = link.SelfRoamingData;

                if (gid != 0 && foundRoamingData != null)
                {
                    break;
                }
            }
            GlobalId = gid;
            _roamingData = foundRoamingData;
        }

        public void Update(UnitedLinkInfo info)
        {
            _links.Clear();
            foreach (var link in info.Links)
            {
                _links.Add(new WeakReference<LinkBase>(link));
                link.UnitedLink = this;
            }
            End1Port = info.End1Port;
            End2Port = info.End2Port;
            // The ports come straight from the info, so no rescan is needed.
            _needRecalculate = false;
        }

        /// <summary>
        /// Assigns an id from the document on first use. Without a document it returns 0 and leaves
        /// GlobalId unset, so a later call can still assign one.
        /// </summary>
        public int EnsureGlobalId()
        {
            if (GlobalId == 0)
            {
                if (_doc == null)
                    return 0;

                GlobalId = _doc.GetNextGlobalId();
            }

            return GlobalId;
        }

        public void AddLink(LinkBase link)
        {
            _needRecalculate = true;
            _links.Add(new WeakReference<LinkBase>(link));
        }

        public void RemoveLink(LinkBase link)
        {
            _needRecalculate = true;

            foreach (var linkRef in _links)
            {
                // The loop breaks right after the removal, so the list is not enumerated again
                // after it changes.
                if (ReferenceEquals(link, linkRef.Value))
                {
                    _links.Remove(linkRef);
                    break;
                }
            }
        }

        /// <summary>
        /// Returns the voltage of the first live link that has one, in list order, or null.
        /// </summary>
        public Voltage FindVoltage()
        {
            foreach (var linkRef in _links)
            {
                // Value is read once, as the link may be collected between two reads.
                var link = linkRef.Value;
                if (link == null)
                    continue;

                var voltage = link.Voltage;
                if (voltage != null)
                    return voltage;
            }
            return null;
        }

        public int GetLinkCount()
        {
            return _links.Count(linkRef => linkRef.IsAlive);
        }
        
        public int GetLinkCount(out LinkBase anyLink)
        {
            anyLink = null;

            var count = 0;
            // A null Value is treated as a collected link and is skipped.
            foreach (var link in _links.Select(linkRef => linkRef.Value).Where(link => link != null))
            {
                count++;
                if (anyLink == null)
                    anyLink = link;
            }
            return count;
        }

        public void EnsureCalculated()
        {
            if (!_needRecalculate)
                return;

            _needRecalculate = false;

            // Finds at most two ports in link order, checking each link's FromPort before its
            // ToPort and skipping ends on pin ports. For example, if link A runs from node X to a
            // pin and link B from node Y to a pin, End1 is X and End2 is Y. A single link between
            // two nodes yields both ends.
            Northwoods.Go.IGoPort foundPort = null;
            Northwoods.Go.IGoPort foundOppositePort = null;

            foreach (var linkRef in _links)
            {
                var link = linkRef.Value;
                if (link == null)
                    continue;

                if (!(link.FromPort is Canvas.PinNode.Port))
                {
                    var port = link.FromPort;
                    if (port != null)
                    {
                        if (foundPort == null)
                            foundPort = port;
                        else
                        {
                            foundOppositePort = port;
                            break;
                        }
                    }
                }
                
                if (!(link.ToPort is Canvas.PinNode.Port))
                {
                    var port = link.ToPort;
                    if (port != null)
                    {
                        if (foundPort == null)
                            foundPort = port;
                        else
                        {
                            foundOppositePort = port;
                            break;
                        }
                    }
                }
            }

            // A port that is not an INodePort ends up as null.
            End1Port = foundPort as INodePort;
            End2Port = foundOppositePort as INodePort;
        }

        int IServerModelItem.ItemType
        {
            get { return ModelItemTypeIds.Link; }
        }

        int IServerModelItem.ItemId
        {
            // Reading the id may assign a new global id as a side effect.
            get { return EnsureGlobalId(); }
        }

        bool IServerModelItem.IsValid()
        {
            // Recalculates pending ports before the model reads them; the item is always reported
            // valid.
            EnsureCalculated();
            return true;
        }

        string[] IServerModelItem.GetProperties()
        {
            var props = new List<string>();

            var roamingData = _roamingData;
            if (roamingData != null)
            {
                if (!string.IsNullOrEmpty(roamingData.Name))
                    props.Add("n1=" + roamingData.Name);
            }

            var voltage = FindVoltage();
            if (voltage != null)
            {
                props.Add("vl=" + voltage.VoltageInVolts);
            }

            var portIdentity = Utils.GetModelPortIdentity(End1Port);
            if (portIdentity != null)
                props.Add("fr=" + portIdentity);

            portIdentity = Utils.GetModelPortIdentity(End2Port);
            if (portIdentity != null)
                props.Add("to=" + portIdentity);

            // A name of "Bus" and 110 volts give "n1=Bus" and "vl=110", followed by "fr=" and
            // "to=" when the ports have identities. If no property applies, it returns null rather
            // than an empty array.
            return props.Count == 0 ? null : props.ToArray();
        }

        string IServerModelItem.GetPortAlias(Northwoods.Go.IGoPort port)
        {
            return null;
        }
    }

    /// <summary>
    /// Keeps the list and an id-to-link hashtable in step through its own add, remove and clear
    /// methods. Calling the base List methods updates only the list.
    /// </summary>
    public class UnitedLinkCollection : List<UnitedLink>
    {
        public UnitedLinkCollection()
        {
            _hashtable = new Hashtable();
        }

        /// <summary>
        /// Hides List.Clear, so the hashtable is cleared only when this is called through this
        /// type.
        /// </summary>
        public new void Clear()
        {
            base.Clear();
            _hashtable.Clear();
        }

        public void AddUnitedLink(UnitedLink ulink)
        {
            // Links with id 0 are never indexed, and neither are ids assigned later by
            // EnsureGlobalId, so Find cannot return them. Hashtable.Add throws if the id is
            // already present.
            if (ulink.GlobalId != 0)
                _hashtable.Add(ulink.GlobalId, ulink);
            Add(ulink);
        }

        public void RemoveUnitedLink(UnitedLink ulink)
        {
            _hashtable.Remove(ulink.GlobalId);
            Remove(ulink);
        }

        /// <summary>
        /// Returns null when no link is stored under that id.
        /// </summary>
        public UnitedLink Find(int id)
        {
            return (UnitedLink)_hashtable[id];
        }

        private readonly Hashtable _hashtable;
    }
}
