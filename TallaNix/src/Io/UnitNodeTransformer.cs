/*
 * Writes and reads a unit node with its bounds, substation id, name, timestamp, high-voltage side
 * and middle zone, followed by a body of zone elements z, each holding a ps list of point elements
 * p. Each point carries its own global id, names, voltage, size and port position, and, when it
 * has a port, a shared id and any end-segment length other than the default. Reading walks these
 * nested elements with three loops, each of which stops at the closing tag of the element it
 * started on. The _portPositionsMissing flag is reset by Allocate, set while points are read and
 * checked in ConsumeObjectFinish, which then builds the children and ends initialization.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Northwoods.Go;
using System.Xml;
using System.Drawing;

using TallaNix.Model.Canvas;
using QUANOVAN.Soldario.Util.Xml;


namespace TallaNix.Io
{
    public class UnitNodeTransformer : TransformerBase<UnitNode>
    {
        public UnitNodeTransformer( string elementName )
        {
            ElementName = elementName ?? "unit";
        }

        public override void GenerateAttributes( object obj )
        {
            UnitNode node = (UnitNode)obj;

            WriteAttrVal( "pos", node.Position );
            WriteAttrVal( "size", node.Size );
            WriteAttrVal( "sid", node.SubstationId );
            WriteAttrVal( "fgid", node.SubstationId );
            WriteAttrVal( "usedVer", node.UsedTimestamp.ToString( System.Globalization.CultureInfo.InvariantCulture ) );
            XmlWriter.WriteAttributeString( "name", node.Name );
            // hi is omitted when it is 0, which is also the value read back when it is absent.
            if( node.HiVoltageSide != 0 ) WriteAttrVal( "hi", node.HiVoltageSide );
            WriteAttrVal( "middleZone", node.MiddleZone.BoundsInBorder );
        }

        public override void GenerateBody( object obj )
        {
            UnitNode node = (UnitNode)obj;

            IEnumerator<UnitZone> itor = node.GetZoneEnumerator<UnitZone>();

            while( itor.MoveNext() )
            {
                UnitZone zone = itor.Current;
                GenerateZoneElement( node, zone );
            }
        }

        public const int EndSegmentLengthDefault = 10;

        /// <summary>
        /// A zone whose Points is null produces no element at all, so it is absent after a reload.
        /// </summary>
        protected virtual void GenerateZoneElement( UnitNode node, UnitZone zone )
        {
            if( zone.Points == null ) return;

            WriteStartElement( "z" );
            WriteAttrVal( "side", zone.Side );
            WriteAttrVal( "bounds", zone.BoundsInBorder );
            WriteStartElement( "ps" );

            foreach( UnitZonePoint p in zone.Points )
            {
                WriteStartElement( "p" );
                WriteAttrVal( "gid", p.GlobalId );
                XmlWriter.WriteAttributeString( "bay", p.BayName );
                XmlWriter.WriteAttributeString( "name", p.Name );
                WriteAttrVal( "volt", p.VoltageInVolts );
                WriteAttrVal( "size", p.Size );
                WriteAttrVal( "pp", p.PortPosition );

                if( p.Port != null )
                {
                    XmlWriter.WriteAttributeString( "port", Writer.MakeShared( p.Port ) );

                    // The length is rounded before the comparison: 12.4 is written as len 12,
                    // while 10.3 rounds to 10 and writes nothing.
                    int endSegmentLength = (int)Math.Round( p.Port.EndSegmentLength );

                    if( endSegmentLength != EndSegmentLengthDefault )
                        WriteAttrVal( "len", endSegmentLength );
                }

                WriteEndElement();
            }

            WriteEndElement();
            WriteEndElement();
        }

        /// <summary>
        /// Set when any point was read without a port position, so that the positions can be
        /// computed once all zones are loaded; resetting it in Allocate limits it to the node
        /// currently being read.
        /// </summary>
        bool _portPositionsMissing = false;

        public override object Allocate()
        {
            _portPositionsMissing = false;

            UnitNode unit = new UnitNode();
            unit.Initialize();
            return unit;
        }

        public override void ConsumeAttributes( object obj )
        {
            UnitNode node = (UnitNode)obj;

            // A missing pos or size falls back to 100,100 or 10 by 10.
            node.Position = PointFAttr( "pos", new PointF( 100, 100 ) );
            node.Size     = SizeFAttr( "size", new SizeF( 10, 10 ) );
            node.SubstationId  = Int32Attr( "sid", 0 );
            node.Name     = StringAttr( "name", null );
            // The timestamp was written as an unsigned value and is read back as one.
            node.UsedTimestamp = XmlFns.Parse( StringAttr( "usedVer", null ), 0u );
            node.HiVoltageSide = Int32Attr( "hi", 0 );

            // The middle zone is rebuilt as a plain UnitZoneBase that holds only the bounds that
            // were written.
            UnitZoneBase zone = new UnitZoneBase() { BoundsInBorder = RectangleFAttr( "middleZone", RectangleF.Empty ) };
            node.SetMiddleZone( zone );
        }

        public override void ConsumeBody( object obj )
        {
            UnitNode node = (UnitNode)obj;
            XmlReader rd = XmlReader;
            // A self-closing element has no end tag, so reading on would consume the elements that
            // follow it.
            if( rd.IsEmptyElement ) return;

            // The loop stops on the EndElement at this depth, leaving the reader on the node's own
            // closing tag; unrecognised elements are passed over as the reader moves through them.
            int originalDepth = rd.Depth;

            while( rd.Read() )
            {
                if( rd.NodeType == XmlNodeType.Element )
                {
                    if( rd.LocalName.Equals( "z" ) )
                    {
                        UnitZone z = ConsumeZoneElement( node );
                        node.SetZone( z );
                    }
                    else //unknown element skip
                    {
                    }
                }
                else if( rd.NodeType == XmlNodeType.EndElement && rd.Depth == originalDepth )
                    break;
            }
        }

        UnitZone ConsumeZoneElement( UnitNode node )
        {
            XmlReader rd = XmlReader;
            // Attributes are read while the reader is still on the z element, before it moves into
            // the children; side defaults to -1.
            UnitZone zone = new UnitZone() { Side = Int32Attr( "side", -1 ), BoundsInBorder = RectangleFAttr( "bounds", RectangleF.Empty ) };

            if( rd.IsEmptyElement ) return zone;

            int originalDepth = rd.Depth;

            while( rd.Read() )
            {
                if( rd.NodeType == XmlNodeType.Element )
                {
                    if( rd.LocalName.Equals( "ps" ) )
                    {
                        List<UnitZonePoint> zps = ConsumeZonePointCollectionElement( zone );
                        zone.Points = zps.ToArray();
                    }
                    else //unknown element skip
                    {
                    }
                }
                else if( rd.NodeType == XmlNodeType.EndElement && rd.Depth == originalDepth )
                    break;
            }

            return zone;
        }

        List<UnitZonePoint> ConsumeZonePointCollectionElement( UnitZone zone )
        {
            XmlReader rd = XmlReader;
            List<UnitZonePoint> c = new List<UnitZonePoint>();
            if( rd.IsEmptyElement ) return c;

            int originalDepth = rd.Depth;

            while( rd.Read() )
            {
                if( rd.NodeType == XmlNodeType.Element )
                {
                    if( rd.LocalName.Equals( "p" ) )
                    {
                        UnitZonePoint p = new UnitZonePoint();
                        p.Zone = zone;
                        p.GlobalId = Int32Attr( "gid", 0 );
                        p.BayName = StringAttr( "bay", null );
                        p.Name = StringAttr( "name", null );
                        p.VoltageInVolts = Int32Attr( "volt", 0 );
                        p.Size = SizeFAttr( "size", SizeF.Empty );

                        PointF pp = PointFAttr( "pp", PointF.Empty );
                        p.PortPosition = pp;
                        // A pp at the origin equals PointF.Empty, so it also counts as missing and
                        // triggers recalculation.
                        if( pp.IsEmpty ) _portPositionsMissing = true;

                        // Only a length other than 10 is stored, matching the writer, which omits
                        // len at the default.
                        int endSegmentLength = Int32Attr( "len", EndSegmentLengthDefault );
                        if( endSegmentLength != EndSegmentLengthDefault )
                            p.TmpEndSegmentLength = endSegmentLength;

                        string portId = StringAttr( "port", null );
                        if( portId != null )
                        {
                            // The zone point itself, not a port object, is registered under the
                            // id.
                            Reader.MakeShared( portId, p );
                        }

                        c.Add( p );
                    }
                    else //unknown element skip
                    {
                    }
                }
                else if( rd.NodeType == XmlNodeType.EndElement && rd.Depth == originalDepth )
                    break;
            }

            return c;
        }

        public override void ConsumeObjectFinish( object obj )
        {
            UnitNode node = (UnitNode)obj;

            // Port positions are computed before CreateChildren runs, and Initializing is cleared
            // last.
            if( _portPositionsMissing ) node.CalculatePortPositions( true );

            node.CreateChildren();
            node.Initializing = false;
        }
    }
}
