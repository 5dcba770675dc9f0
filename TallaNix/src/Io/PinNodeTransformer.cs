/*
 * Maps a PinNode to and from an XML element holding its location, global id, voltage, name, two
 * port references and two link directions. On reading, the calls come in a fixed order. Allocate
 * builds the node with updates suspended. ConsumeAttributes fills in the data and keeps the
 * location aside in MemLocation. ConsumeObjectFinish then ends initialization, applies that
 * location and resumes updates.
 */
#region Using directives


using Northwoods.Go;
using Northwoods.Go.Xml;
using TallaNix.Model.Canvas;
using System.Drawing;

#endregion // Using directives.


namespace TallaNix.Io
    {
    public class PinNodeTransformer : TransformerBase<PinNode>
        {

        /// <summary>
        /// A null name falls back to "pin", so ElementName is never null here and GenerateElement
        /// in the base always writes the element.
        /// </summary>
        public PinNodeTransformer(string elementName)
            : base()
            {
            // pin
            base.ElementName = elementName != null ? elementName : "pin";
            }

        public override void GenerateAttributes(object obj)
            {
            var node = (PinNode)obj;
            // base
            WriteAttrVal("loc", node.Location);
            // узел
            WriteAttrVal("gid", node.EnsureGlobalId()); // global id
            WriteAttrVal("volt", node.VoltageInVolts);
            XmlWriter.WriteAttributeString("name", node.Name);
            // связь
            this.XmlWriter.WriteAttributeString("p1", Writer.MakeShared(node.Port1));
            this.XmlWriter.WriteAttributeString("p2", Writer.MakeShared(node.Port2));
            // направление линий
            this.WriteAttrVal("dir1", node.Port1LinkDir);
            this.WriteAttrVal("dir2", node.Port2LinkDir);
            // end
            }

        public override object Allocate()
            {
            var node = new PinNode(addDefaultLabel: false, addDefaultPorts: false);
            node.Initializing = true;
            node.SuspendsUpdates = true;
            // явная инициализация стиля
            node.Initialize();
            return node;
            }
        public override void ConsumeAttributes(object obj)
            {
            var node = (PinNode)obj;
            // base attributes are all automatically consumed first!!
            // положение
            MemLocation = PointFAttr("loc", PointF.Empty);
            // idNum
            int gId = Int32Attr("gid", 0);
            // Zero is the default for a missing gid and is skipped, so a node without a stored id
            // keeps the id it already has and nothing is registered with the reader.
            if (gId != 0)
                {
                node.GlobalId = gId;
                Reader.RegisterGlobalId(gId);
                }
            node.Name = StringAttr("name", null);
            node.VoltageInVolts = Int32Attr("volt", 0);
            // связь
            string sLink;
            // p1 and p2 hold the strings that Writer.MakeShared produced in GenerateAttributes; a
            // missing attribute leaves that port untouched.
            sLink = StringAttr("p1", null);
            if (sLink != null) Reader.MakeShared(sLink, node.Port1);
            sLink = StringAttr("p2", null);
            if (sLink != null) Reader.MakeShared(sLink, node.Port2);
            // направление линий
            node.Port1LinkDir = SingleAttr("dir1", 270f);
            node.Port2LinkDir = SingleAttr("dir2", 90f);
            // end
            }

        public override void ConsumeObjectFinish(object obj)
            {
            var node = (PinNode)obj;
            // base

            // явная инициализация стиля
            node.ProceedDataPropsCore();
            // завершить создание - дополнительные инициализации
            node.Initializing = false;
            // The location is applied only after Initializing is cleared, and it comes from the
            // value that ConsumeAttributes stored in MemLocation.
            node.Location = MemLocation;
            // end initialization
            node.SuspendsUpdates = false;
            }

        }
    }
