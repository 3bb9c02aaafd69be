/*
 * Stores lists of strings grouped by subject in an XML file, with one child element of the root
 * per subject holding "value" elements. Every public call reloads the whole file, and Add and
 * Remove write it back right after changing it, so nothing but the path is kept between calls. A
 * missing file reads as an empty root and is created by the next Add or Remove.
 */
using System.Collections.Generic;
using System.Xml;

namespace ElbeDor.Integration
{
    public interface IValueRepository
    {
        IEnumerable<string> GetAll(string subject);
        void Add(string subject, string value);
        void Remove(string subject, string value);
    }
    public class ValueRepository : IValueRepository
    {
        private readonly string _filePath;

        public ValueRepository(string filePath)
        {
            _filePath = filePath;
        }

        public IEnumerable<string> GetAll(string subject)
        {
            var doc = Load();
            return GetAll(doc, subject);
        }

        public void Add(string subject, string value)
        {
            var doc = Load();
            Add(doc, subject, value);
            Save(doc);
        }

        public void Remove(string subject, string value)
        {
            var doc = Load();
            Remove(doc, subject, value);
            Save(doc);
        }

        private XmlDocument Load()
        {
            var doc = new XmlDocument();
            try
            {
                doc.Load(_filePath);
            }
            catch when (!System.IO.File.Exists(_filePath))
            {
                var decl = doc.CreateXmlDeclaration("1.0", "utf-8", null);
                doc.InsertBefore(decl, doc.DocumentElement);
                var root = doc.CreateElement("root");
                doc.AppendChild(root);
            }
            return doc;
        }

        private void Save(XmlDocument doc)
        {
            doc.Save(_filePath);
        }

        private IEnumerable<string> GetAll(XmlDocument doc, string subject)
        {
            var result = new List<string>();
            // The subject is used as an XPath expression relative to the root, so a plain name
            // selects the first child element with that name.
            var node = doc.DocumentElement.SelectSingleNode(subject);
            if (node != null)
            {
                foreach (XmlNode child in node.ChildNodes)
                {
                    // This collects the text of every child node, not only the "value" elements.
                    result.Add(child.InnerText);
                }
            }
            return result;
        }

        private void Add(XmlDocument doc, string subject, string value)
        {
            var root = doc.DocumentElement;
            var node = root.SelectSingleNode(subject);
            if (node == null)
            {
                node = doc.CreateElement(subject);
                root.AppendChild(node);
            }
            // Values are not checked for duplicates, so adding the same value twice stores two
            // elements.
            var element = doc.CreateElement("value");
            element.InnerText = value;
            node.AppendChild(element);
        }

        private void Remove(XmlDocument doc, string subject, string value)
        {
            var node = doc.DocumentElement.SelectSingleNode(subject);
            if (node != null)
            {
                XmlNode removeNode = null;
                foreach (XmlNode child in node.ChildNodes)
                {
                    if (child.Name == "value" &&
                        child.InnerText == value)
                    {
                        // Only the first match is removed, so if a value was stored twice, one
                        // copy remains.
                        removeNode = child;
                        break;
                    }
                }
                if (removeNode != null)
                {
                    node.RemoveChild(removeNode);
                }
            }
        }
    }
}
