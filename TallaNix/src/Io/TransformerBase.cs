/*
 * Common base for the project's GoXmlTransformer subclasses, bound to one object type, TObject. It
 * supplies typed Reader and Writer casts and opens each element under ElementName. Attribute and
 * body writing are left empty for subclasses to fill. It also offers helpers for port child
 * elements and LinkRoamingData attributes. MemLocation lets a subclass hold a location read from
 * attributes until it finishes the object.
 */
#region Using directives

using System;
using System.Drawing;
using Northwoods.Go;
using Northwoods.Go.Xml;
using TallaNix.Model;

#endregion // Using directives.


namespace TallaNix.Io
    {
    public class TransformerBase<TObject> : GoXmlTransformer where TObject : class
        {
        protected PointF MemLocation = PointF.Empty;

        public TransformerBase()
            : base()
            {
            // устаноавливается тип для обработки
            base.TransformerType = typeof(TObject);
            }

        // typed версии
        public DocXmlReader Reader
            {
            // The cast throws InvalidCastException if the transformer is used with a reader of
            // another type; a null base reader comes back as null.
            get { return (DocXmlReader)base.Reader; }
            }
        public DocXmlWriter Writer
            {
            get { return (DocXmlWriter)base.Writer; }
            }
        
        // ////////////// WRITER

        public override bool GenerateElement(object obj)
            {
            // если null то пропускаем
            if (base.ElementName == null) return false;

            // start element
            base.WriteStartElement(base.ElementName);
            // True tells the caller the start tag is open; a null ElementName returns false before
            // anything is written.
            return true;
            }

        public override void GenerateAttributes(object obj)
            {
            }

        public override void GenerateBody(object obj)
            {
            }

        public override void GenerateElementFinish(object obj)
            {
            }

        
        // ////////////// READER

        public override object Allocate()
            {
            // этот метод можно переопределить
            // TObject needs a public parameterless constructor or this throws; subclasses override
            // to pass constructor arguments.
            return Activator.CreateInstance(typeof(TObject));
            }

        // /////////////// UTILS

        protected virtual void GeneratePortElement(GoNode node, string portName, GoPort port)
            {
            // Ports with no links are left out, so no p entry and no shared id exist for them.
            if (port.LinksCount == 0) return;

            // start element
            base.WriteStartElement("p");

            // attributes
            base.XmlWriter.WriteAttributeString("n", portName);
            base.XmlWriter.WriteAttributeString("id", Writer.MakeShared(port));
            
            // end element
            base.WriteEndElement();
            }


        protected void GenerateAttributes(LinkRoamingData roamingData)
            {
            if (roamingData == null) return;
            // write atributes
            if (roamingData.LineType != LineType.None) WriteAttrVal("t", (int)roamingData.LineType);
            if (!string.IsNullOrEmpty(roamingData.Name)) XmlWriter.WriteAttributeString("name", roamingData.Name);
            if (roamingData.LengthInMeter > 0) WriteAttrVal("len", roamingData.LengthInMeter);
            }
        protected void ConsumeAttributes(LinkRoamingData roamingData)
            {
            // read all the attributes, just like GenerateAttributes
            roamingData.LineType = (LineType)Int32Attr("t", 0);
            roamingData.Name = StringAttr("name", null);
            roamingData.LengthInMeter = Int32Attr("len", 0);
            }
        }
    }
