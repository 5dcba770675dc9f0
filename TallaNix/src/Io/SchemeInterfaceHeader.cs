/*
 * Holds a substation's header values and copies them onto a Substation with CopyTo: timestamp and
 * name on every call, the global id only when initial is true, and TempPath not at all.
 */
using TallaNix.Model;

namespace TallaNix.Io
{
    public class SchemeInterfaceHeader
    {
        public virtual void CopyTo(Substation substation, bool initial)
        {
            if (initial)
                substation.GlobalId = GlobalId;
            substation.Timestamp = Timestamp;
            substation.Name = Name;
        }

        #region Whole

        public int GlobalId { get; set; }

        public uint Timestamp { get; set; }

        public string Name { get; set; }

        public string TempPath { get; set; }

        #endregion
    }
}
