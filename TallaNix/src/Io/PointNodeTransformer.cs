/*
 * Maps a PointNode to and from an XML element with location, global id, voltage and name
 * attributes, plus a "ports" child that lists the node's four ports by index 0 to 3: top, right,
 * bottom and left. Reading follows the same order as for pins. Allocate suspends updates and
 * ConsumeAttributes stores the location in MemLocation. ConsumeBody walks the child elements and
 * binds each listed port to its shared id. ConsumeObjectFinish applies the location and resumes
 * updates.
 */
#region Using directives

using System;
using System.Drawing;
using Northwoods.Go;
using TallaNix.Model.Canvas;

#endregion // Using directives.


namespace TallaNix.Io
    {
    public class PointNodeTransformer : TransformerBase<PointNode>
        {
        /// <summary>
        /// A null name falls back to "n", so this element is always written.
        /// </summary>
        public PointNodeTransformer(string elementName)
            : base()
            {
            // n
            base.ElementName = elementName != null ? elementName : "n";
            }

        public override void GenerateAttributes(object obj)
            {
            var node = (PointNode)obj;
            // base
            WriteAttrVal("loc", node.Location);
            // узел
            WriteAttrVal("gid", node.EnsureGlobalId()); // global id
            WriteAttrVal("volt", node.VoltageInVolts);
            XmlWriter.WriteAttributeString("name", node.Name);
            // end
            }
        public override void GenerateBody(object obj)
            {
            var node = (PointNode)obj;
            // ports
            base.WriteStartElement("ports");
            // port elements
            this.GeneratePortElement(node, "0", node.TopPort);
            this.GeneratePortElement(node, "1", node.RightPort);
            this.GeneratePortElement(node, "2", node.BottomPort);
            this.GeneratePortElement(node, "3", node.LeftPort);
            // end
            base.WriteEndElement();
            }


        public override object Allocate()
            {
            var node = new PointNode(false, false);
            node.Initializing = true;
            node.SuspendsUpdates = true;
            // явная инициализация стиля
            node.Initialize();
            return node;
            }
        public override void ConsumeAttributes(object obj)
            {
            var node = (PointNode)obj;
            // base attributes are all automatically consumed first!!
            // положение
            MemLocation = PointFAttr("loc", PointF.Empty);
            // idNum
            int gId = Int32Attr("gid", 0);
            // A gid of 0 means no id was stored; the node keeps its current id and nothing is
            // registered.
            if (gId != 0)
                {
                node.GlobalId = gId;
                Reader.RegisterGlobalId(gId);
                }
            node.Name = StringAttr("name", null);
            node.VoltageInVolts = Int32Attr("volt", 0);
            // end
            }
        public override void ConsumeObjectFinish(object obj)
            {
            var node = (PointNode)obj;
            // base

            // явная инициализация стиля
            node.ProceedDataPropsCore();
            // завершить создание - дополнительные инициализации
            node.Initializing = false;
            node.Location = MemLocation;
            // end initialization
            node.SuspendsUpdates = false;
            }
        public override void ConsumeBody(object obj)
            {
            var node = (PointNode)obj;
            // The reader sits on this node's start tag, and remembering its depth lets the loop
            // stop at the matching end tag rather than at the end tag of a nested child.
            var r = XmlReader;
            // empty element <... />, nothing to read
            if (r.IsEmptyElement) return;

            // body - children
            int depth = r.Depth;
            // Unrecognised elements are not skipped as a whole: Read walks into their children,
            // and only an end tag at the saved depth ends the loop.
            while (r.Read())
                {
                if (r.NodeType == System.Xml.XmlNodeType.Element)
                    {
                    // ports element
                    if (r.LocalName.Equals("ports"))
                        {
                        this.ConsumePortsElement(node);
                        }
                    else
                        {
                        }
                    }
                else if (r.NodeType == System.Xml.XmlNodeType.EndElement && r.Depth == depth)
                    {
                    return; // matching "ElementName" end element node
                    }
                }
            }
        void ConsumePortsElement(PointNode node)
            {
            var r = XmlReader;
            // A self-closing ports element has no end tag, so returning here keeps the loop below
            // from reading past the node's content.
            if (r.IsEmptyElement) return;

            // body - children
            int depth = r.Depth;
            // Each p is consumed through its attributes alone; its end tag, if it has one, sits
            // deeper than depth and is passed over.
            while (r.Read())
                {
                if (r.NodeType == System.Xml.XmlNodeType.Element)
                    {
                    if (r.LocalName.Equals("p"))
                        {
                        this.ConsumePortElement(node);
                        }
                    else
                        { }
                    }
                else if (r.NodeType == System.Xml.XmlNodeType.EndElement && r.Depth == depth)
                    {
                    return; // matching "ports" end element node
                    }
                }
            }
        void ConsumePortElement(PointNode node)
            {
            string name = StringAttr("n", null);
            GoPort port = null;
            // For example, n="2" selects BottomPort, while a missing or unknown n leaves port null
            // and the element is ignored.
            switch (name)
                {
                case "0": port = node.TopPort; break;
                case "1": port = node.RightPort; break;
                case "2": port = node.BottomPort; break;
                case "3": port = node.LeftPort; break;
                }
            if (port == null) return;

            var id = StringAttr("id", null);
            if (id == null) return;
            // Hands the id string and port to the reader's MakeShared, the counterpart of
            // Writer.MakeShared used when writing.
            Reader.MakeShared(id, port);
            }
        }
    }
