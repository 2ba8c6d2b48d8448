// Stand-in for Windows.Data.Xml.Dom (Windows Runtime): the toast template document with the
// members the scheduler calls (GetElementsByTagName, CreateTextNode, AppendChild), over System.Xml.
using System.Collections.Generic;

namespace Windows.Data.Xml.Dom
{
    public interface IXmlNode
    {
        IXmlNode AppendChild(IXmlNode newChild);
        string InnerText { get; }
    }

    public class XmlNode : IXmlNode
    {
        internal readonly System.Xml.XmlNode Node;
        internal XmlNode(System.Xml.XmlNode node) => Node = node;

        public IXmlNode AppendChild(IXmlNode newChild)
        {
            Node.AppendChild(((XmlNode)newChild).Node);
            return newChild;
        }

        public string InnerText => Node.InnerText;
    }

    public sealed class XmlText : XmlNode
    {
        internal XmlText(System.Xml.XmlText node) : base(node) { }
    }

    public sealed class XmlNodeList : IReadOnlyList<IXmlNode>
    {
        private readonly List<IXmlNode> _nodes = new List<IXmlNode>();
        internal XmlNodeList(System.Xml.XmlNodeList nodes)
        {
            foreach (System.Xml.XmlNode n in nodes) _nodes.Add(new XmlNode(n));
        }

        public IXmlNode this[int index] => _nodes[index];
        public int Count => _nodes.Count;
        public uint Length => (uint)_nodes.Count;
        public IEnumerator<IXmlNode> GetEnumerator() => _nodes.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => _nodes.GetEnumerator();
    }

    public sealed class XmlDocument
    {
        private readonly System.Xml.XmlDocument _doc = new System.Xml.XmlDocument();

        public void LoadXml(string xml) => _doc.LoadXml(xml);
        public string GetXml() => _doc.OuterXml;
        public XmlNodeList GetElementsByTagName(string tagName) => new XmlNodeList(_doc.GetElementsByTagName(tagName));
        public XmlText CreateTextNode(string data) => new XmlText(_doc.CreateTextNode(data));
    }
}
