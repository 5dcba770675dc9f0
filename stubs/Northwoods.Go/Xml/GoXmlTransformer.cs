// Stand-in for GoDiagram's XML support (Northwoods.Go.Xml): the per-type transformer.
using System;
using System.Drawing;
using System.Globalization;
using System.Linq;

namespace Northwoods.Go.Xml
{
    /// <summary>
    /// Writes objects of one type as XML elements and reads them back. Values are written in an
    /// invariant text form: points "x y", sizes "w h", rectangles "x y w h", point arrays
    /// "x1 y1 x2 y2 ...", colours "#AARRGGBB".
    /// </summary>
    public class GoXmlTransformer
    {
        /// <summary>
        /// Moves one type's values between objects and XML attributes in an invariant text form.
        /// Writing goes through Writer's XmlWriter, so Writer must be set before the Generate and
        /// WriteAttrVal calls, as GoXmlWriter.GenerateObject does. Reading uses Reader's XmlReader,
        /// positioned on the object's element. Floats are written in round-trip form. Each typed
        /// reader from Int32Attr to ColorAttr gives back its default when the attribute is missing
        /// or does not parse. For example, "1 2 3" passed to RectangleFAttr has three numbers
        /// instead of four, so the default comes back.
        /// </summary>
        private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;

        public GoXmlTransformer()
        {
        }

        public Type TransformerType { get; set; }

        public string ElementName { get; set; }

        public GoXmlReader Reader { get; internal set; }

        public GoXmlWriter Writer { get; internal set; }

        public System.Xml.XmlReader XmlReader
        {
            get { return Reader != null ? Reader.XmlReader : null; }
        }

        public System.Xml.XmlWriter XmlWriter
        {
            get { return Writer != null ? Writer.XmlWriter : null; }
        }

        #region Writing

        public void WriteStartElement(string name)
        {
            Writer.WriteStartElement(name);
        }

        public void WriteEndElement()
        {
            Writer.WriteEndElement();
        }

        /// <summary>
        /// Writes the start of the object's element; false skips the object.
        /// </summary>
        public virtual bool GenerateElement(object obj)
        {
            if (ElementName == null)
                return false;
            WriteStartElement(ElementName);
            return true;
        }

        public virtual void GenerateAttributes(object obj)
        {
        }

        public virtual void GenerateBody(object obj)
        {
        }

        public virtual void GenerateElementFinish(object obj)
        {
        }

        /// <summary>
        /// A null text writes no attribute.
        /// </summary>
        public void WriteAttrVal(string name, string val)
        {
            if (val != null)
                XmlWriter.WriteAttributeString(name, val);
        }

        public void WriteAttrVal(string name, int val)
        {
            WriteAttrVal(name, val.ToString(Invariant));
        }

        public void WriteAttrVal(string name, bool val)
        {
            WriteAttrVal(name, val ? "true" : "false");
        }

        public void WriteAttrVal(string name, float val)
        {
            WriteAttrVal(name, Text(val));
        }

        public void WriteAttrVal(string name, PointF val)
        {
            WriteAttrVal(name, Text(val.X, val.Y));
        }

        public void WriteAttrVal(string name, SizeF val)
        {
            WriteAttrVal(name, Text(val.Width, val.Height));
        }

        public void WriteAttrVal(string name, RectangleF val)
        {
            WriteAttrVal(name, Text(val.X, val.Y, val.Width, val.Height));
        }

        public void WriteAttrVal(string name, PointF[] val)
        {
            if (val != null)
                WriteAttrVal(name, Text(val.SelectMany(p => new[] { p.X, p.Y }).ToArray()));
        }

        public void WriteAttrVal(string name, Color val)
        {
            WriteAttrVal(name, "#" + val.ToArgb().ToString("X8", Invariant));
        }

        private static string Text(params float[] values)
        {
            return string.Join(" ", values.Select(v => v.ToString("R", Invariant)));
        }

        #endregion

        #region Reading

        public virtual object Allocate()
        {
            return TransformerType != null ? Activator.CreateInstance(TransformerType) : null;
        }

        public virtual void ConsumeAttributes(object obj)
        {
        }

        /// <summary>
        /// Entered on the object's element; skips its children and stops on its end element.
        /// </summary>
        public virtual void ConsumeBody(object obj)
        {
            var r = XmlReader;
            if (r.IsEmptyElement)
                return;
            int depth = r.Depth;
            while (r.Read())
                if (r.NodeType == System.Xml.XmlNodeType.EndElement && r.Depth == depth)
                    return;
        }

        public virtual void ConsumeObjectFinish(object obj)
        {
        }

        /// <summary>
        /// Called when an object named by a delayed reference has been read; the stand-in's
        /// reader has no delayed references.
        /// </summary>
        public virtual void UpdateReference(object obj, string prop, object referred)
        {
        }

        public bool IsAttrPresent(string name)
        {
            return XmlReader.GetAttribute(name) != null;
        }

        public string StringAttr(string name, string def)
        {
            return XmlReader.GetAttribute(name) ?? def;
        }

        public int Int32Attr(string name, int def)
        {
            int v;
            var s = XmlReader.GetAttribute(name);
            return s != null && int.TryParse(s, NumberStyles.Integer, Invariant, out v) ? v : def;
        }

        public bool BooleanAttr(string name, bool def)
        {
            switch (XmlReader.GetAttribute(name))
            {
                case "true": case "True": case "1": return true;
                case "false": case "False": case "0": return false;
                default: return def;
            }
        }

        public float SingleAttr(string name, float def)
        {
            var v = Floats(name, 1);
            return v != null ? v[0] : def;
        }

        public PointF PointFAttr(string name, PointF def)
        {
            var v = Floats(name, 2);
            return v != null ? new PointF(v[0], v[1]) : def;
        }

        public SizeF SizeFAttr(string name, SizeF def)
        {
            var v = Floats(name, 2);
            return v != null ? new SizeF(v[0], v[1]) : def;
        }

        public RectangleF RectangleFAttr(string name, RectangleF def)
        {
            var v = Floats(name, 4);
            return v != null ? new RectangleF(v[0], v[1], v[2], v[3]) : def;
        }

        public PointF[] PointFArrayAttr(string name, PointF[] def)
        {
            var v = Floats(name, -1);
            if (v == null || v.Length % 2 != 0)
                return def;
            return Enumerable.Range(0, v.Length / 2).Select(i => new PointF(v[2 * i], v[2 * i + 1])).ToArray();
        }

        public Color ColorAttr(string name, Color def)
        {
            var s = XmlReader.GetAttribute(name);
            int argb;
            if (s != null && s.StartsWith("#") && int.TryParse(s.Substring(1), NumberStyles.HexNumber, Invariant, out argb))
                return Color.FromArgb(argb);
            return def;
        }

        /// <summary>
        /// The attribute's numbers, or null when it is missing, malformed or of another count
        /// (count -1 takes any).
        /// </summary>
        private float[] Floats(string name, int count)
        {
            var s = XmlReader.GetAttribute(name);
            if (s == null)
                return null;
            var parts = s.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (count >= 0 && parts.Length != count)
                return null;
            var values = new float[parts.Length];
            for (int i = 0; i < parts.Length; i++)
                if (!float.TryParse(parts[i], NumberStyles.Float, Invariant, out values[i]))
                    return null;
            return values;
        }

        #endregion
    }
}
