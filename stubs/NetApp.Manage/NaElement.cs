// Replacement of NetApp's client SDK (NetApp.Manage), written from its callers: an element of an
// ONTAP API request or reply, with a name, a text content and child elements.
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace NetApp.Manage
{
    public class NaElement
    {
        private readonly string _name;
        private string _content;
        private readonly List<NaElement> _children = new List<NaElement>();

        public NaElement(string name, string content = null)
        {
            _name = name;
            _content = content;
        }

        public string GetName() => _name;

        public string GetContent() => _content;

        public void SetContent(string content) => _content = content;

        public List<NaElement> GetChildren() => _children;

        public NaElement GetChildByName(string name) => _children.FirstOrDefault(c => c._name == name);

        public string GetChildContent(string name) => GetChildByName(name)?._content;

        public void AddChildElement(NaElement child) => _children.Add(child);

        public void AddNewChild(string name, string content) => _children.Add(new NaElement(name, content));

        public string ToPrettyString(string indent)
        {
            return indent + ToXml().ToString().Replace("\n", "\n" + indent);
        }

        internal XElement ToXml()
        {
            return new XElement(_name, _content, _children.Select(c => c.ToXml()));
        }

        internal static NaElement FromXml(XElement element)
        {
            var result = new NaElement(element.Name.LocalName, element.HasElements ? null : element.Value);
            result._children.AddRange(element.Elements().Select(FromXml));
            return result;
        }
    }
}
