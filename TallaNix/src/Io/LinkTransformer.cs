/*
 * Writes and reads one network link as an XML element, turning its end ports into shared-object
 * ids and its united-link membership into global ids. Writing looks up each port with
 * Writer.FindShared, so the ports must already have been registered by the node transformers, and
 * reading does the reverse with Reader.FindShared. A read runs Allocate, then ConsumeAttributes,
 * then ConsumeObjectFinish: Allocate raises Initializing and SuspendsUpdates on both the link and
 * its RealLink, and ConsumeObjectFinish lowers them once all data is in. A united link is found by
 * id in the document's collection, so it must be read before the links that join it.
 */
using System.Xml;
using TallaNix.Model.Canvas;
using TallaNix.Model;

using Northwoods.Go;

namespace TallaNix.Io
{
    public class LinkTransformer : TransformerBase<LinkBase>
    {
        public LinkTransformer( string elementName )
        {
            ElementName = elementName ?? "l";
        }

        public override void GenerateAttributes( object obj )
        {
            LinkBase link = (LinkBase)obj;

            GoPort p;
            string v;

            // An end without a GoPort writes no fr or to attribute, and reading then leaves that
            // end unset.
            p = link.FromPort as GoPort;
            if( p != null )
            {
                v = Writer.FindShared( p );
                WriteAttrVal( "fr", v );
            }

            p = link.ToPort as GoPort;
            if( p != null )
            {
                v = Writer.FindShared( p );
                WriteAttrVal( "to", v );
            }

            WriteAttrVal( "gid", link.EnsureGlobalId() );
            WriteAttrVal( "unitedGid", link.EnsureUnitedGlobalId() );

            // A member of a united link writes only the f1 flag, and its own roaming data is
            // written only when it stands alone.
            if( link.UnitedLink != null )
            {
                XmlWriter.WriteAttributeString( "f1", "1" );

            }
            else
            {
                LinkRoamingData rd = link.SelfRoamingData;
                if( rd != null ) GenerateAttributes( rd );
            }

            WriteAttrVal( "volt", link.VoltageInVolts );
            // isErrorMark appears only when true, which matches the false default used when
            // reading.
            if( link.IsErrorMark ) WriteAttrVal( "isErrorMark", true );

            WriteAttrVal( "points", link.RealLink.CopyPointsArray() );
        }

        public override object Allocate()
        {
            LinkBase link = new LinkBase( false );
            link.Initializing = true;
            link.SuspendsUpdates = true;

            link.RealLink.Initializing = true;
            link.RealLink.SuspendsUpdates = true;

            link.Initialize();
            return link;
        }

        public override void ConsumeAttributes( object obj )
        {
            LinkBase link = (LinkBase)obj;

            // A gid of 0 means none was written, so nothing is assigned or registered.
            int gid = Int32Attr( "gid", 0 );
            if( gid != 0 )
            {
                link.GlobalId = gid;
                Reader.RegisterGlobalId( gid );
            }

            string portId;
            portId = StringAttr( "fr", null );
            if( portId != null ) link.FromPort = TryResolvePort( portId );

            portId = StringAttr( "to", null );
            if( portId != null ) link.ToPort = TryResolvePort( portId );

            // Without a points attribute the link keeps the points that Initialize gave it.
            if( IsAttrPresent( "points" ) )
                link.RealLink.SetPoints( PointFArrayAttr( "points", null ) );

            int unitedGid = Int32Attr( "unitedGid", 0 );
            bool f1 = IsAttrPresent( "f1" );
            f1 = true;
            UnitedLink u = null;
            if( unitedGid != 0 && f1 )
            {
                u = Reader.Document.UnitedLinkCollection.Find( unitedGid );
                if( u != null )
                {
                    link.UnitedLink = u;
                    u.AddLink( link );
                }
            }

            // When no united link was found, the link becomes its own: for gid 42 and no
            // unitedGid, UnitedGlobalId is 42, and the roaming attributes are read from this
            // element.
            if( u == null )
            {
                if( unitedGid == 0 ) unitedGid = gid;
                link.UnitedGlobalId = unitedGid;
                Reader.RegisterGlobalId( unitedGid );
                LinkRoamingData rd = link.EnsureRoamingData();
                ConsumeAttributes( rd );
            }

            link.VoltageInVolts = Int32Attr( "volt", 0 );
            link.IsErrorMark = BooleanAttr( "isErrorMark", false );
        }

        public override void ConsumeObjectFinish( object obj )
        {
            LinkBase link = (LinkBase)obj;
            // The flags are lowered only after ProceedDataPropsCore, and bounds are invalidated
            // last so that they reflect the loaded points.
            link.ProceedDataPropsCore();
            link.Initializing = false;
            link.SuspendsUpdates = false;

            link.RealLink.Initializing = false;
            link.RealLink.SuspendsUpdates = false;

            ((LinkStroke)link.RealLink).InvalidateBounds();
        }

        /// <summary>
        /// Returns null for an unknown id; a shared object that is not itself a GoPort may still
        /// yield one through IPortAware.
        /// </summary>
        GoPort TryResolvePort( string id )
        {
            object p = Reader.FindShared( id );
            if( p == null ) return null;

            GoPort port = p as GoPort;
            if( port != null ) return port;

            IPortAware pa = p as IPortAware;
            return pa != null ? pa.Port : null;
        }

        public override void UpdateReference( object obj
            , string prop
            , object referred )
        {
            base.UpdateReference( obj, prop, referred );
        }

    }
}
