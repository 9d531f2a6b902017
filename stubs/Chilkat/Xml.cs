// Stand-in for Chilkat's Xml class (Chilkat.Xml), which no registry serves: only the members that
// src/ calls. It holds an element tree over System.Xml and writes it with the given encoding.
using System.Xml;

namespace Chilkat
{
    public class Xml
    {
        private readonly XmlDocument doc;
        private XmlElement elem;

        public Xml()
        {
            doc = new XmlDocument();
            elem = doc.CreateElement("root");
            doc.AppendChild(elem);
        }

        private Xml(XmlDocument doc, XmlElement elem)
        {
            this.doc = doc;
            this.elem = elem;
        }

        public string Encoding { get; set; } = "utf-8";

        public string Tag
        {
            get { return elem.Name; }
            set
            {
                XmlElement nuevo = doc.CreateElement(value);
                while (elem.HasChildNodes)
                    nuevo.AppendChild(elem.FirstChild);
                elem.ParentNode.ReplaceChild(nuevo, elem);
                elem = nuevo;
            }
        }

        public Xml NewChild(string tag, string content)
        {
            XmlElement hijo = doc.CreateElement(tag);
            if (!string.IsNullOrEmpty(content))
                hijo.InnerText = content;
            elem.AppendChild(hijo);
            return new Xml(doc, hijo);
        }

        public bool SaveXml(string path)
        {
            var settings = new XmlWriterSettings { Encoding = System.Text.Encoding.GetEncoding(Encoding), Indent = true };
            using (XmlWriter w = XmlWriter.Create(path, settings))
            {
                doc.Save(w);
            }
            // Always true in this stub, and a failed write throws instead; Chilkat's SaveXml
            // returns false on failure and does not throw.
            return true;
        }
    }
}
