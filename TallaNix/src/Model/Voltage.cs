using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace TallaNix.Model
{
    /// <summary>
    /// A voltage level and the colour that draws it.
    /// </summary>
    public class Voltage
    {
        private Color _color = Color.Black;
        private Pen _pen;

        public int VoltageInVolts { get; set; }

        public Color Color
        {
            get { return _color; }
            set
            {
                _color = value;
                _pen = null;
            }
        }

        public Pen Pen
        {
            get { return _pen ?? (_pen = new Pen(_color)); }
        }

        public override string ToString()
        {
            return VoltageInVolts >= 1000 ? (VoltageInVolts / 1000) + " кВ" : VoltageInVolts + " В";
        }
    }

    /// <summary>
    /// The voltage levels the application knows, one per value.
    /// </summary>
    public class VoltageCollection : IEnumerable<Voltage>
    {
        private readonly List<Voltage> _items = new List<Voltage>();

        /// <summary>
        /// Adds the standard levels of the network that are not there yet, each with its usual
        /// colour.
        /// </summary>
        public void AutoComplete()
        {
            AddMissing(750000, Color.FromArgb(0, 0, 200));
            AddMissing(500000, Color.FromArgb(165, 15, 10));
            AddMissing(330000, Color.FromArgb(0, 140, 0));
            AddMissing(220000, Color.FromArgb(200, 200, 0));
            AddMissing(110000, Color.FromArgb(0, 180, 255));
            AddMissing(35000, Color.FromArgb(130, 100, 50));
            AddMissing(20000, Color.FromArgb(160, 0, 160));
            AddMissing(10000, Color.FromArgb(100, 0, 100));
            AddMissing(6000, Color.FromArgb(0, 100, 100));
            AddMissing(400, Color.FromArgb(128, 128, 128));
        }

        private void AddMissing(int volts, Color color)
        {
            if (Find(volts) == null)
                _items.Add(new Voltage { VoltageInVolts = volts, Color = color });
        }

        /// <summary>
        /// Takes the colour of a level that is there, or adds the level.
        /// </summary>
        public void Merge(Voltage voltage)
        {
            var known = Find(voltage.VoltageInVolts);
            if (known != null)
                known.Color = voltage.Color;
            else
                _items.Add(voltage);
        }

        /// <summary>
        /// The level with this value, or null.
        /// </summary>
        public Voltage Find(int volts)
        {
            return _items.FirstOrDefault(v => v.VoltageInVolts == volts);
        }

        public IEnumerator<Voltage> GetEnumerator()
        {
            return _items.ToList().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    /// <summary>
    /// The data of a line that goes to the server with it: its name, kind and length.
    /// </summary>
    public class LinkRoamingData
    {
        public string Name { get; set; }
        public LineType LineType { get; set; }
        public int LengthInMeter { get; set; }
    }

    /// <summary>
    /// A chain of links through pins, with the node ports at its two ends.
    /// </summary>
    public class UnitedLinkInfo
    {
        public INodePort End1Port { get; set; }
        public INodePort End2Port { get; set; }
        public List<Canvas.LinkBase> Links { get; set; }
    }
}
