using System.Xml;
using Northwoods.Go;
using TallaNix.Model;
using TallaNix.Model.Canvas;

namespace TallaNix.Io
{
    /// <summary>
    /// Загружает модель из файла XML, записанного DocXmlWriter.
    /// </summary>
    public class DocXmlReader : Northwoods.Go.Xml.GoXmlReader
    {
        /// <summary>
        /// Reads a whole diagram. Voltages go into the application's voltage collection, united
        /// links into the document (before the links that refer to them), nodes and links into
        /// their layers; the document is completed at the end.
        /// </summary>
        public static Doc ReadFile(XmlReader sourceReader)
        {
            var reader = new DocXmlReader();
            reader.RootObject = new Doc();
            reader.Consume(sourceReader);
            var doc = reader.Document;
            doc.CompleteAfterLoad();
            doc.Complete();
            return doc;
        }

        public Doc Document
        {
            get { return (Doc)RootObject; }
        }

        public void RegisterGlobalId(int id)
        {
            Document.RegisterGlobalId(id);
        }

        public override void RegisterTransformers()
        {
            AddTransformer(new SourceNodeTransformer("sou"));
            AddTransformer(new PointNodeTransformer("n"));
            AddTransformer(new PinNodeTransformer("pin"));
            AddTransformer(new UnitNodeTransformer("unit"));
            AddTransformer(new LinkTransformer("l"));
            AddTransformer(new VoltageTransformer("volt"));
            AddTransformer(new UnitedLinkTransformer("ul"));
        }

        protected override void ProcessObject(object obj)
        {
            var voltage = obj as Voltage;
            if (voltage != null)
            {
                AppInfrastructure.Instance.VoltageCollection.Merge(voltage);
                return;
            }
            var unitedLink = obj as UnitedLink;
            if (unitedLink != null)
            {
                unitedLink.Doc = Document;
                Document.UnitedLinkCollection.AddUnitedLink(unitedLink);
                return;
            }
            var goObject = obj as GoObject;
            if (goObject != null)
                Document.Add(goObject);
        }
    }
}
