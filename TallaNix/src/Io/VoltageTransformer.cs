/*
 * Writes and reads one voltage level with its color. A missing volt reads as 0 and a missing color
 * as black.
 */
using System.Drawing;
using TallaNix.Model;

namespace TallaNix.Io
{
    public class VoltageTransformer : TransformerBase<Voltage>
    {
        public VoltageTransformer( string elementName )
        {
            ElementName = elementName ?? "volt";
        }

        public override void GenerateAttributes( object obj )
        {
            Voltage voltage = (Voltage)obj;

            WriteAttrVal( "volt", voltage.VoltageInVolts );
            WriteAttrVal( "color", voltage.Color );
        }

        public override void ConsumeAttributes( object obj )
        {
            Voltage voltage = (Voltage)obj;

            voltage.VoltageInVolts = Int32Attr( "volt", 0 );
            voltage.Color = ColorAttr( "color", Color.Black );
        }
    }
}
