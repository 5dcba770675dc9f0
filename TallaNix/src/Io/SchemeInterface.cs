/*
 * Adds an array of voltage levels to the header data; CopyTo first runs the header's own copy with
 * the same initial flag, then assigns this array to the substation.
 */
using System;

namespace TallaNix.Io
{
    public class SchemeInterface: SchemeInterfaceHeader
    {
        private Model.VoltageLevel[] voltageLevels;

        public TallaNix.Model.VoltageLevel[] VoltageLevels
        {
            get { return voltageLevels; }
            set { voltageLevels = value; }
        }

        public override void CopyTo(Model.Substation substation, bool initial)
        {
            base.CopyTo(substation, initial);
            substation.VoltageLevels = VoltageLevels;
        }
    }
}
