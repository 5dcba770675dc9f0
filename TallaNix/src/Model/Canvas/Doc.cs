/*
 * A GoDiagram document for a network canvas that splits links when a node is dropped onto them and
 * keeps united links, which are groups of LinkBase links chained through PinNode ports that share
 * one identity (GlobalId and RoamingData). Inserting a node retargets the original link and adds a
 * second one, and UpdateUnitedLink and BreakUnitedLink then regroup the chains on both sides.
 * OnLinkAdded and OnLinkRemoved, when called for link edits, keep the groups in step. Global ids
 * come from a counter that ids arriving from elsewhere must be registered against. Complete
 * installs a MyUndoManager, and ProceedBeforeSave gives every group an id before saving.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Drawing;

using Northwoods.Go;

using TallaNix.Ui.Canvas;

namespace TallaNix.Model.Canvas
{
    [Serializable]
    public class Doc : GoDocument
    {
        #region Private Consts

        /// <summary>
        /// Hint passed to RaiseChanged when TestString changes; ChangeValue recognizes it to undo
        /// or redo that change.
        /// </summary>
        public const int ChangedTestString = 10023;

        /// <summary>
        /// Hint values compared against evt.Hint in OnChanged.
        /// </summary>
        private const int HintTransaction = 108;
        private const int HintPart = 902;
        private const int HintRoute = 903;

        #endregion

        #region Fields

        string _testString = "";

        /// <summary>
        /// Last id issued or reserved; GetNextGlobalId pre-increments it, so a fresh document first
        /// issues 502.
        /// </summary>
        private int _nextGlobalId;
        /// <summary>
        /// Registry of united-link groups; it can be replaced only through the internal
        /// UnitedLinkCollection setter.
        /// </summary>
        private UnitedLinkCollection _unitedLinkCollection = new UnitedLinkCollection();

        #endregion

        #region Constructor

        public Doc()
        {
            // Links get their own layer, placed before the default layer in the layer order;
            // TestBuildUnitedLinks scans this layer, while FindObjects searches only the default
            // one.
            LinksLayer = Layers.CreateNewLayerBefore(Layers.Default);
            LinksLayer.Identifier = "Links";

            IsModified = false;

            _nextGlobalId = 501;
        }

        #endregion

        #region CompleteAfterLoad

        public void CompleteAfterLoad()
        {
        }

        #endregion

        #region Complete

        /// <summary>
        /// Finalize the initialization of the document.
        /// </summary>
        public void Complete()
        {
            UndoManager = new MyUndoManager();

            IsModified = false;
        }

        #endregion

        /// <summary>
        /// Readable by anyone; only this assembly can swap in another collection.
        /// </summary>
        public UnitedLinkCollection UnitedLinkCollection
        {
            get { return _unitedLinkCollection; }
            internal set { _unitedLinkCollection = value; }
        }

        #region GetNextGlobalId

		/// <summary>
		/// With the counter at 501, successive calls return 502, 503 and so on; an id is issued
		/// only once as long as ids from elsewhere pass through RegisterGlobalId first.
		/// </summary>
		public int GetNextGlobalId()
		{
			return ++_nextGlobalId;
		}

        #endregion

        #region RegisterGlobalId

		/// <summary>
		/// Moves the counter past an id that came from elsewhere: registering 700 sets it to 701,
		/// so the next issued id is 702. Ids below the counter leave it unchanged, so the order of
		/// registration does not matter.
		/// </summary>
		public void RegisterGlobalId(int id)
		{
			if (_nextGlobalId <= id)
				_nextGlobalId = id + 1;
		}

        #endregion

        #region Reactions

        public string TestString
        {
            get { return _testString; }
            // Assigning an equal string raises no change event; a real change raises
            // ChangedTestString carrying old and new value, which ChangeValue later reads back.
            set
            {
                string oldValue = _testString;
                if (oldValue != value)
                {
                    _testString = value;
                    RaiseChanged(ChangedTestString, 0, null, 0, oldValue, NullRect, 0, value, NullRect);
                }
            }
        }

        /// <summary>
        /// When an edit is in progress, every open transaction level is finished one by one, each
        /// with an empty name, until TransactionLevel reaches 0; only then is the modified flag
        /// cleared.
        /// </summary>
        public void ForceModifiedToFalse()
        {
            if (UndoManager != null)
			{
				GoUndoManager undoManager = UndoManager;
				if (undoManager.CurrentEdit != null)
					while (undoManager.TransactionLevel > 0)
						undoManager.FinishTransaction("");
			}

			IsModified = false;
        }

        /// <summary>
        /// Returns at once when already modified; otherwise the current undo manager, if any, is
        /// detached and reattached to this document before the flag is set.
        /// </summary>
        public void ForceModifiedToTrue()
        {
            if (IsModified)
                return;

            if (UndoManager != null)
			{
				GoUndoManager undoManager = UndoManager;
				UndoManager = null;
				UndoManager = undoManager;
			}
            
            IsModified = true;
		}

        /// <summary>
        /// Delegates unchanged to GoDocument.
        /// </summary>
        public override void RaiseChanging(int hint, int subhint, object obj)
        {
            base.RaiseChanging(hint, subhint, obj);
        }

        public override void RaiseChanged(int hint, int subhint, object obj,
            int oldI, object oldVal, RectangleF oldRect,
            int newI, object newVal, RectangleF newRect)
        {
            base.RaiseChanged(hint, subhint, obj, oldI, oldVal, oldRect, newI, newVal, newRect);
        }

        /// <summary>
        /// The base handling runs first; the hint checks after it only read the event object and
        /// change no document state.
        /// </summary>
        protected override void OnChanged(GoChangedEventArgs evt)
        {
            base.OnChanged(evt);

            int hint = evt.Hint;

            if (hint == HintTransaction)
            {
                IGoUndoableEdit edit = evt.Object as IGoUndoableEdit;
                if (edit != null)
                {
                    string name = edit.PresentationName;
                }
                return;
            }

            if (hint == HintPart)
            {
                LinkBase link = evt.Object as LinkBase;
                if (link != null)
                {
                    ;
                }
            }

            if (hint == HintRoute)
            {
                object obj = evt.Object;
                return;
            }
        }

        #endregion

        #region Create/Split links

        /// <summary>
        /// Drops newNode onto link: the node takes the link's voltage if it is an INode, is
        /// centered on the nearest point of the closest segment, and is wired in so that link ends
        /// at it and a new link continues to the old end. The segment's direction decides which
        /// ports face which half.
        /// </summary>
        public void InsertNodeOnLink(LinkBase link, PointF newPoint, GoNode newNode)
        {
            GoLink rootLink = link.RealLink;

            INode node = newNode as INode;
            if (node != null)
                node.VoltageInVolts = link.VoltageInVolts;

            // Direction sector of the segment: 1 below 45 degrees or from 315, 2 from 45 to below
            // 135, 3 from 135 to below 225, 4 from 225 to below 315. It stays 2, and newPoint
            // stays unsnapped, when no segment is found or the segment has no following point.
            int sectorCode = 2;
            int nPoints = rootLink.PointsCount;
            int nSeg = rootLink.GetSegmentNearPoint(newPoint);
            if (nSeg >= 0)
            {
                PointF segBegin = rootLink.GetPoint(nSeg);
                if (rootLink.PointsCount > nSeg + 1)
                {
                    PointF segEnd = rootLink.GetPoint(nSeg + 1);
                    // Snaps newPoint onto the segment, so a drop at (5, 3) near a segment from (0,
                    // 0) to (10, 0) moves to (5, 0).
                    GoStroke.NearestPointOnLine(segBegin, segEnd, newPoint, out newPoint);
                    float angle = GoStroke.GetAngle(segEnd.X - segBegin.X, segEnd.Y - segBegin.Y);
                    if (angle < 45f)
                        sectorCode = 1;
                    else if (angle < 135f)
                        sectorCode = 2;
                    else if (angle < 225f)
                        sectorCode = 3;
                    else if (angle < 315f)
                        sectorCode = 4;
                    else
                        sectorCode = 1;
                }
            }

            // Positioned before splitting so that MakeLink's CalculateRoute routes the new link to
            // the node's final ports.
            newNode.Center = newPoint;
            if (newNode is PointNode)
            {
                PointNode pointNode = newNode as PointNode;
                // The old link ends at the port facing back along the segment and the new link
                // leaves from the opposite one; in sector 1 that is LeftPort in and RightPort out.
                // These are real splits, so united groups are rebuilt.
                switch (sectorCode)
                {
                    case 1:
                        SplitLink(link, pointNode.LeftPort, pointNode.RightPort, true);
                        break;

                    case 2:
                        SplitLink(link, pointNode.TopPort, pointNode.BottomPort, true);
                        break;

                    case 3:
                        SplitLink(link, pointNode.RightPort, pointNode.LeftPort, true);
                        break;

                    case 4:
                        SplitLink(link, pointNode.BottomPort, pointNode.TopPort, true);
                        break;
                }
            }
            else if (newNode is PinNode)
            {
                PinNode pinNode = newNode as PinNode;
                PinNode.Port port1 = pinNode.Port1;
                PinNode.Port port2 = pinNode.Port2;

                // A pin keeps both ports and only turns their link directions to face the segment,
                // 180 degrees apart in every sector. isRealSplit is false, so SplitLink neither
                // updates nor breaks united groups here.
                switch (sectorCode)
                {
                    case 1:
                        port1.LinkDir = 180f;
                        port2.LinkDir = 0f;
                        break;

                    case 2:
                        port1.LinkDir = 270f;
                        port2.LinkDir = 90f;
                        break;

                    case 3:
                        port1.LinkDir = 0f;
                        port2.LinkDir = 180f;
                        break;

                    case 4:
                        port1.LinkDir = 90f;
                        port2.LinkDir = 270f;
                        break;
                }

                SplitLink(link, port1, port2, false);
            }
            else
            {
                // Any other node is split only when it has exactly one port, with both halves
                // attached to that port; with zero or several ports it is just moved to the point.
                if (newNode.Ports.Count == 1)
                {
                    IGoPort singlePort = newNode.Ports.FirstOrDefault();
                    SplitLink(link, singlePort, singlePort, true);
                }
            }
        }

        /// <summary>
        /// Retargets link to end at p1 and adds a link from p2 to the old end port, returning the
        /// new one. For a real split the shortened link's group is recomputed and the links reached
        /// through pins beyond the old end lose their group and id; BreakUnitedLink runs before
        /// MakeLink, so the new link is not attached yet.
        /// </summary>
        private LinkBase SplitLink(LinkBase link, IGoPort p1, IGoPort p2, bool isRealSplit)
        {
            IGoPort oldToPort = link.ToPort;
            link.ToPort = p1;
            if (isRealSplit)
            {
                UpdateUnitedLink(link);
                BreakUnitedLink(oldToPort);
            }

            LinkBase newLink = MakeLink(link, p2, oldToPort);

            return newLink;
        }

        /// <summary>
        /// Only the voltage is copied from the prototype; the link is added to the document before
        /// CalculateRoute routes it between from and to.
        /// </summary>
        private LinkBase MakeLink(LinkBase prototype, IGoPort from, IGoPort to)
        {
            LinkBase newLink = new LinkBase
            {
                FromPort = from,
                ToPort = to
            };
            newLink.VoltageInVolts = prototype.VoltageInVolts;

            Add(newLink);

            newLink.CalculateRoute();
            return newLink;
        }

        #endregion

        #region UnitedLinks

        /// <summary>
        /// Only links that IsSubjectOfUnited reports as chain members trigger regrouping.
        /// </summary>
        public void OnLinkAdded(LinkBase addedLink)
        {
            if (addedLink.IsSubjectOfUnited())
                UpdateUnitedLink(addedLink);
        }

        /// <summary>
        /// Takes removedLink out of its group; once the group holds at most one link it is deleted,
        /// and the survivor, if still pointing at it, inherits its GlobalId and RoamingData. For
        /// example, a pin chain A, B that loses B leaves A keeping the group's id as its
        /// UnitedGlobalId.
        /// </summary>
        public void OnLinkRemoved(LinkBase removedLink)
        {
            UnitedLink ul = removedLink.UnitedLink;
            if (ul != null)
            {
                ul.RemoveLink(removedLink);

                LinkBase linkForStore;
                if (ul.GetLinkCount(out linkForStore) <= 1)
                {
                    if (linkForStore != null)
                    {
                        if (object.ReferenceEquals(linkForStore.UnitedLink, ul))
                        {
                            linkForStore.UnitedLink = null;
                            linkForStore.UnitedGlobalId = ul.GlobalId;
                            linkForStore.SelfRoamingData = ul.RoamingData;
                        }
                    }

                    UnitedLinkCollection.RemoveUnitedLink(ul);
                }

                removedLink.UnitedLink = null;
            }
        }

        /// <summary>
        /// Rebuilds the group for the chain containing someLink. For a link outside any chain, its
        /// former group is dissolved and its identity handed to the link. Otherwise the first group
        /// met among the chain's links is kept and updated, further distinct groups are removed,
        /// and a new group is made only when none existed: chain A, B, C with A in G1 and C in G2
        /// leaves G1 covering all three and drops G2.
        /// </summary>
        public void UpdateUnitedLink(LinkBase someLink)
        {
            UnitedLinkInfo liUpdated = CollectUnitedLinkInfo(someLink);
            if (liUpdated == null)
            {
                UnitedLink ul = someLink.UnitedLink;
                if (ul != null)
                {
                    someLink.UnitedLink = null;
                    someLink.UnitedGlobalId = ul.GlobalId;
                    someLink.SelfRoamingData = ul.RoamingData;
                    // The identity is the link's now, so the group goes.
                    UnitedLinkCollection.RemoveUnitedLink(ul);
                }
                return;
            }

            UnitedLink linkRef = null;

            foreach (LinkBase link in liUpdated.Links)
            {
                UnitedLink ul = link.UnitedLink;
                if (ul != null)
                {
                    if (linkRef == null)
                        linkRef = ul;
                    else if (!object.ReferenceEquals(ul, linkRef))
                        UnitedLinkCollection.RemoveUnitedLink(ul);

                    // Links are detached from every group, the kept one included, before it is
                    // updated or a new one is built from liUpdated.
                    link.UnitedLink = null;
                }
            }

            if (linkRef == null)
            {
                UnitedLink unitedLink = new UnitedLink(this, liUpdated);
                _unitedLinkCollection.AddUnitedLink(unitedLink);
            }
            else
            {
                linkRef.Update(liUpdated);
            }
        }

        /// <summary>
        /// Returns null for links that are not chain members; otherwise lists someLink, then the
        /// links walked through pins from its from side, then those from its to side, with both end
        /// ports cast to INodePort (null when an end is not one).
        /// </summary>
        internal static UnitedLinkInfo CollectUnitedLinkInfo(LinkBase someLink)
        {
            if (!someLink.IsSubjectOfUnited())
                return null;

            List<LinkBase> linkList = new List<LinkBase>
            {
                someLink
            };

            IGoPort port1 = CollectLinksForUnitedLinkTillEnd(linkList, someLink.FromPort);
            IGoPort port2 = CollectLinksForUnitedLinkTillEnd(linkList, someLink.ToPort);

            UnitedLinkInfo li = new UnitedLinkInfo
            {
                End1Port = port1 as INodePort,
                End2Port = port2 as INodePort,
                Links = linkList
            };
            return li;
        }

        /// <summary>
        /// Clears group membership and sets UnitedGlobalId to 0 for the links walked from startPort
        /// through pins; when startPort is not a pin port nothing is touched.
        /// </summary>
        private void BreakUnitedLink(IGoPort startPort)
        {
            List<LinkBase> linkList = new List<LinkBase>();

            CollectLinksForUnitedLinkTillEnd(linkList, startPort);
            foreach (LinkBase link in linkList)
            {
                link.UnitedLink = null;
                link.UnitedGlobalId = 0;
            }
        }

        /// <summary>
        /// Passes through pins: from a pin port it jumps to the pin's other port, follows only that
        /// port's first link, and continues from the link's far port. It returns the first port
        /// that is not a pin port, a pin side with no LinkBase link, or the pin port where a ring
        /// of links closes on one already collected.
        /// </summary>
        private static IGoPort CollectLinksForUnitedLinkTillEnd(List<LinkBase> resultLinks, IGoPort startPort)
        {
            PinNode.Port port = startPort as PinNode.Port;
            if (port != null)
            {
                port = port.GetOtherPort();

                LinkBase link = port.Links.First as LinkBase;
                if (link != null && !resultLinks.Contains(link))
                {
                    resultLinks.Add(link);
                    startPort = link.GetOtherPort(port);

                    startPort = CollectLinksForUnitedLinkTillEnd(resultLinks, startPort);
                }
            }

            return startPort;
        }

        /// <summary>
        /// Floods outward from link through PinNode and PointNode nodes, collecting every LinkBase
        /// reachable that way; any other node stops the walk. The result always holds link itself,
        /// so a link between two ordinary nodes yields a set of one.
        /// </summary>
        public static HashSet<LinkBase> CollectConductingLinkage(LinkBase link)
        {
            HashSet<LinkBase> doneLinks = new HashSet<LinkBase>
            {
                link
            };

            CollectConductingLinkage(link.FromNode, doneLinks);
            CollectConductingLinkage(link.ToNode, doneLinks);

            return doneLinks;
        }

        private static void CollectConductingLinkage(IGoNode node, HashSet<LinkBase> doneLinks)
        {
            // A link end with no node contributes nothing.
            if (node == null)
                return;

            bool isConductingNode = (node is PinNode || node is PointNode);
            if (!isConductingNode)
                return;

            foreach (IGoLink iLink in node.Links)
            {
                LinkBase link = iLink as LinkBase;
                if (link == null)
                    continue;

                // Skipping links already in the set is what ends the recursion when links form a
                // ring.
                if (doneLinks.Contains(link))
                    continue;

                doneLinks.Add(link);
                CollectConductingLinkage(iLink.FromNode, doneLinks);
                CollectConductingLinkage(iLink.ToNode, doneLinks);
            }
        }

        /// <summary>
        /// Regroups over LinksLayer from scratch: each LinkBase not yet grouped is detached,
        /// skipped unless a pin port is at one of its ends, and otherwise grouped with the chain
        /// through it. The groups go only into the returned list, not into UnitedLinkCollection,
        /// while links keep pointing at them.
        /// </summary>
        public List<UnitedLink> TestBuildUnitedLinks()
        {
            List<UnitedLink> unitedLinks = new List<UnitedLink>();
            HashSet<LinkBase> doneLinks = new HashSet<LinkBase>();
            foreach (GoObject obj in LinksLayer)
            {
                LinkBase link = obj as LinkBase;
                if (link == null)
                    continue;

                if (doneLinks.Contains(link)) 
                    continue;

                link.UnitedLink = null;

                if (!(link.FromPort is PinNode.Port) && !(link.ToPort is PinNode.Port))
                    continue;

                UnitedLink ul = TestCreateUnitedLink(link, doneLinks);
                unitedLinks.Add(ul);
            }

            return unitedLinks;
        }

        /// <summary>
        /// Uses the parameterless UnitedLink constructor, adds someLink first, then walks both
        /// sides; each end port is stored as INodePort, or null when it is not one.
        /// </summary>
        private UnitedLink TestCreateUnitedLink(LinkBase someLink, HashSet<LinkBase> doneLinks)
        {
            UnitedLink ul = new UnitedLink();

            TestAddToUnitedLink(ul, someLink, doneLinks);

            IGoPort end1Port = TestAddToUnitedLinkTillEnd(ul, someLink.FromPort, doneLinks);
            ul.End1Port = end1Port as INodePort;

            IGoPort end2Port = TestAddToUnitedLinkTillEnd(ul, someLink.ToPort, doneLinks);
            ul.End2Port = end2Port as INodePort;

            return ul;
        }

        /// <summary>
        /// Same pin-to-pin walk as CollectLinksForUnitedLinkTillEnd, adding each link to unitedLink
        /// and to doneLinks as it goes.
        /// </summary>
        private static IGoPort TestAddToUnitedLinkTillEnd(UnitedLink unitedLink, IGoPort startPort, HashSet<LinkBase> doneLinks)
        {
            PinNode.Port port = startPort as PinNode.Port;
            if (port != null)
            {
                port = port.GetOtherPort();

                LinkBase link = port.Links.First as LinkBase;
                if (link != null)
                {
                    TestAddToUnitedLink(unitedLink, link, doneLinks);
                    startPort = link.GetOtherPort(port);

                    startPort = TestAddToUnitedLinkTillEnd(unitedLink, startPort, doneLinks);
                }
            }

            return startPort;
        }

        private static void TestAddToUnitedLink(UnitedLink unitedLink, LinkBase link, HashSet<LinkBase> doneLinks)
        {
            unitedLink.AddLink(link);
            link.UnitedLink = unitedLink;

            doneLinks.Add(link);
        }

        #endregion

        #region ChangeValue

        /// <summary>
        /// Restores TestString from the event's old or new value, chosen by undo; every other hint
        /// goes to GoDocument.
        /// </summary>
        public override void ChangeValue(GoChangedEventArgs e, bool undo)
        {
            int hint = e.Hint;
            if (hint == Doc.ChangedTestString)
            {
                TestString = (string)e.GetValue(undo);
            }
            else
            {
                base.ChangeValue(e, undo);
            }
        }

        #endregion

        #region FindObjects

        /// <summary>
        /// Searches only DefaultLayer, so objects in LinksLayer are not found, and returns null
        /// rather than an empty list when nothing matches, so callers must check for null.
        /// </summary>
        public List<T> FindObjects<T>() where T : GoObject
        {
            GoLayer layer = DefaultLayer;
            List<T> list = (from obj in layer.OfType<T>()
                        select obj).ToList();
            return (list.Count > 0) ? list : null;
        }

        #endregion

        #region ProceedBeforeSave

        public void ProceedBeforeSave(TallaNix.Io.Saver saver)
        {
            // United links are written before their links, so their ids must exist before then.
            foreach (var unitedLink in _unitedLinkCollection)
                unitedLink.EnsureGlobalId();
        }

        #endregion

        #region Overrides

        /// <summary>
        /// Only nodes count as obstacles for link routing; links and other objects may be crossed.
        /// </summary>
        public override bool IsAvoidable(GoObject obj)
        {
            return obj is IGoNode;
        }

        public override void UpdateRoute(IGoRoutable obj)
        {
            base.UpdateRoute(obj);
        }

        public override void DoDelayedRouting(IGoCollection moved)
        {
            base.DoDelayedRouting(moved);
        }

        #endregion

    }
}
