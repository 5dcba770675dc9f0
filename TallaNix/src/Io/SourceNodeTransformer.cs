/*
 * Writes and reads a source node: its location, global id, voltage, name, tmAdr text and a shared
 * id for its port. The port is registered with Writer.MakeShared or Reader.MakeShared so that link
 * elements can name it in their fr and to attributes. During a read the location is held in
 * MemLocation and applied only in ConsumeObjectFinish, after Initializing is cleared and before
 * updates resume.
 */
using System.Xml;
using System.Drawing;
using TallaNix.Model.Canvas;

using Northwoods.Go;

namespace TallaNix.Io
{
    public class SourceNodeTransformer : TransformerBase<SourceNode>
    {
        public SourceNodeTransformer( string elementName )
        {
            ElementName = elementName ?? "sou";
        }

        public override void GenerateAttributes( object obj )
        {
            SourceNode src = (SourceNode)obj;

            WriteAttrVal( "loc", src.Location );
            WriteAttrVal( "gid", src.EnsureGlobalId() );

            WriteAttrVal( "volt", src.VoltageInVolts );

            XmlWriter.WriteAttributeString( "name", src.Name );
            XmlWriter.WriteAttributeString( "tmAdr", src.TmStatusAdr );

            XmlWriter.WriteAttributeString( "port", Writer.MakeShared( src.Port ) );
        }

        public override object Allocate()
        {
            SourceNode node = new SourceNode( false, false );
            node.Initializing = true;
            node.SuspendsUpdates = true;
            node.Initialize();
            return node;
        }

        public override void ConsumeAttributes( object obj )
        {
            SourceNode src = (SourceNode)obj;

            // MemLocation holds the point until ConsumeObjectFinish, and a missing loc gives
            // PointF.Empty.
            MemLocation = PointFAttr( "loc", PointF.Empty );
            int gid = Int32Attr( "gid", 0 );
            if( gid != 0 )
            {
                src.GlobalId = gid;
                // A gid of 0 is treated as absent and leaves the node's id unset.
                Reader.RegisterGlobalId( gid );
            }

            src.Name = StringAttr( "name", null );
            src.VoltageInVolts = Int32Attr( "volt", 0 );
            src.TmStatusAdr = StringAttr( "tmAdr", null );

            string portId = StringAttr( "port", null );

            // The id is bound to this node's own Port object, which later link reads resolve
            // through FindShared.
            if( portId != null ) Reader.MakeShared( portId, src.Port );
        }

        public override void ConsumeObjectFinish( object obj )
        {
            SourceNode node = (SourceNode)obj;
            node.ProceedDataPropsCore();
            node.Initializing = false;
            node.Location = MemLocation;
            node.SuspendsUpdates = false;
        }
    }
}
