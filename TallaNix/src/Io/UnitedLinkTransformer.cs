/*
 * Writes and reads a united link as its global id followed by its roaming data. Once read, the
 * link can be found by id through the document's UnitedLinkCollection when member link elements
 * are read.
 */
using TallaNix.Model;

namespace TallaNix.Io
{
    public class UnitedLinkTransformer : TransformerBase<UnitedLink>
    {
        public UnitedLinkTransformer( string elementName )
        {
            ElementName = elementName ?? "ul";
        }

        public override void GenerateAttributes( object obj )
        {
            UnitedLink ul = (UnitedLink)obj;

            WriteAttrVal( "gid", ul.GlobalId );

            GenerateAttributes( ul.RoamingData );
        }

        public override object Allocate()
        {
            return new UnitedLink();
        }

        public override void ConsumeAttributes( object obj )
        {
            UnitedLink ul = (UnitedLink)obj;

            // A gid of 0 is treated as absent and leaves the id unset and unregistered.
            int gid = Int32Attr( "gid", 0 );
            if( gid != 0 )
            {
                ul.GlobalId = gid;
                Reader.RegisterGlobalId( gid );
            }

            ConsumeAttributes( ul.EnsureRoamingData() );
        }
    }
}
