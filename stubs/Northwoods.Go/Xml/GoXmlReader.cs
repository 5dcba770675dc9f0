// Stand-in for GoDiagram's XML support (Northwoods.Go.Xml): reading objects through transformers.
using System.Collections.Generic;

namespace Northwoods.Go.Xml
{
    /// <summary>
    /// Reads a document written by GoXmlWriter. Each element named by a registered transformer is
    /// an object: Allocate, ConsumeAttributes, ConsumeBody and ConsumeObjectFinish run in turn,
    /// then ProcessObject; other elements are entered.
    /// </summary>
    public class GoXmlReader
    {
        private readonly Dictionary<string, GoXmlTransformer> _transformers = new Dictionary<string, GoXmlTransformer>();
        private readonly Dictionary<string, object> _shared = new Dictionary<string, object>();
        private bool _registered;

        public object RootObject { get; set; }

        public System.Xml.XmlReader XmlReader { get; private set; }

        public virtual void RegisterTransformers()
        {
        }

        public void AddTransformer(GoXmlTransformer t)
        {
            _transformers[t.ElementName] = t;
        }

        public object Consume(System.Xml.XmlReader r)
        {
            XmlReader = r;
            if (!_registered)
            {
                RegisterTransformers();
                _registered = true;
            }
            _shared.Clear();
            while (r.Read())
            {
                GoXmlTransformer t;
                if (r.NodeType != System.Xml.XmlNodeType.Element || !_transformers.TryGetValue(r.LocalName, out t))
                    continue;
                t.Reader = this;
                var obj = t.Allocate();
                t.ConsumeAttributes(obj);
                t.ConsumeBody(obj);
                t.ConsumeObjectFinish(obj);
                ProcessObject(obj);
            }
            return RootObject;
        }

        /// <summary>
        /// Called for each object read, after its transformer has finished it.
        /// </summary>
        protected virtual void ProcessObject(object obj)
        {
        }

        public void MakeShared(string id, object obj)
        {
            _shared[id] = obj;
        }

        public object FindShared(string id)
        {
            object obj;
            return id != null && _shared.TryGetValue(id, out obj) ? obj : null;
        }
    }
}
