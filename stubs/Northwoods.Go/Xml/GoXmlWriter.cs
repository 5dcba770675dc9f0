// Stand-in for GoDiagram's XML support (Northwoods.Go.Xml): writing objects through transformers.
using System;
using System.Collections;
using System.Collections.Generic;

namespace Northwoods.Go.Xml
{
    /// <summary>
    /// Writes a root element holding the objects, each by the transformer registered for its type
    /// (or the nearest base type). Objects that others refer to get shared ids.
    /// </summary>
    public class GoXmlWriter
    {
        /// <summary>
        /// Generate registers transformers on its first run only, clears the shared ids, then
        /// writes the root element around GenerateDefinitions and GenerateObjects. Each object goes
        /// to the transformer for its type or its nearest base type. Shared ids count from 1 within
        /// a run, so the third object made shared gets "3".
        /// </summary>
        private readonly Dictionary<Type, GoXmlTransformer> _transformers = new Dictionary<Type, GoXmlTransformer>();
        private readonly Dictionary<object, string> _shared = new Dictionary<object, string>(ReferenceComparer.Instance);
        private bool _registered;

        public GoXmlWriter()
        {
            RootElementName = "root";
        }

        public string RootElementName { get; set; }

        public IEnumerable Objects { get; set; }

        public System.Xml.XmlWriter XmlWriter { get; private set; }

        public virtual void RegisterTransformers()
        {
        }

        public void AddTransformer(GoXmlTransformer t)
        {
            _transformers[t.TransformerType] = t;
        }

        public void Generate(System.Xml.XmlWriter w)
        {
            XmlWriter = w;
            if (!_registered)
            {
                RegisterTransformers();
                _registered = true;
            }
            _shared.Clear();
            w.WriteStartDocument();
            WriteStartElement(RootElementName);
            GenerateDefinitions();
            GenerateObjects();
            WriteEndElement();
            w.WriteEndDocument();
            w.Flush();
        }

        protected virtual void GenerateDefinitions()
        {
        }

        protected virtual void GenerateObjects()
        {
            if (Objects != null)
                foreach (var obj in Objects)
                    GenerateObject(obj);
        }

        public void WriteStartElement(string name)
        {
            XmlWriter.WriteStartElement(name);
        }

        public void WriteEndElement()
        {
            XmlWriter.WriteEndElement();
        }

        /// <summary>
        /// Writes one object; an object whose type has no transformer is passed over.
        /// </summary>
        public void GenerateObject(object obj)
        {
            var t = FindTransformer(obj);
            if (t == null)
                return;
            t.Writer = this;
            if (!t.GenerateElement(obj))
                return;
            t.GenerateAttributes(obj);
            t.GenerateBody(obj);
            t.GenerateElementFinish(obj);
            WriteEndElement();
        }

        private GoXmlTransformer FindTransformer(object obj)
        {
            for (var type = obj != null ? obj.GetType() : null; type != null; type = type.BaseType)
            {
                GoXmlTransformer t;
                if (_transformers.TryGetValue(type, out t))
                    return t;
            }
            return null;
        }

        /// <summary>
        /// The object's shared id, made on first use ("1", "2", ...).
        /// </summary>
        public string MakeShared(object obj)
        {
            string id;
            if (!_shared.TryGetValue(obj, out id))
            {
                id = (_shared.Count + 1).ToString(System.Globalization.CultureInfo.InvariantCulture);
                _shared[obj] = id;
            }
            return id;
        }

        public string FindShared(object obj)
        {
            string id;
            return obj != null && _shared.TryGetValue(obj, out id) ? id : null;
        }
    }
}
