using System.Drawing;
using TallaNix.Model;

namespace TallaNix.Io
{
    /// <summary>
    /// Reads and writes one voltage level and its display colour; a missing colour loads as black.
    /// </summary>
    public class VoltageTransformer : TransformerBase<Voltage>
    {
        public VoltageTransformer( string elementName )
        {
            ElementName = elementName ?? "volt";
        }

        public override void GenerateAttributes( object obj )
        {
            Voltage nv = (Voltage)obj;

            WriteAttrVal( "volt", nv.VoltageInVolts );
            WriteAttrVal( "color", nv.Color );
        }

        public override void ConsumeAttributes( object obj )
        {
            Voltage nv = (Voltage)obj;

            nv.VoltageInVolts = Int32Attr( "volt", 0 );
            nv.Color = ColorAttr( "color", Color.Black );
        }
    }
}
