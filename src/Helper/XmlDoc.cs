/*
 * Wraps a root XElement with helpers that walk slash-separated element paths under the document's
 * default namespace, read and set element text, and save the result. The document counts as loaded
 * while Xml is not null. Loading from a path never throws; callers learn of failure through
 * IsLoaded. Save writes tab-indented UTF-8, adds a byte-order mark only on request, and creates
 * the target folder if it's missing.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Xml.Linq;
using System.IO;
using System.Xml;

namespace Disc2Device.Helper
{
    public class XmlDoc
    {
        public XElement Xml { get; set; }
        public XNamespace Namespace { get; set; }
        public bool IsLoaded { get { return Xml != null; } }

        public XmlDoc()
        {
            Xml = null;
        }

        /// <summary>
        /// Throws if xElement is null, because the default namespace is read from it.
        /// </summary>
        public XmlDoc(XElement xElement)
        {
            Xml = xElement;
            Namespace = Xml.GetDefaultNamespace();
        }
        
        /// <summary>
        /// A bad path or malformed XML doesn't throw here. Callers must check IsLoaded afterwards.
        /// </summary>
        public XmlDoc(string path)
        {
            LoadFromFile(path);
        }

        protected bool LoadFromFile(string path)
        {
            try
            {
                // It is mandatory to preserve whitespaces! 
                Xml = XElement.Load(path, LoadOptions.PreserveWhitespace);

                if (Xml != null)
                {
                    Namespace = Xml.GetDefaultNamespace() ?? string.Empty;
                }
            }
            catch (System.Exception)
            {
                // Any exception, from IO or from parsing, is caught here and leaves Xml null,
                // while Namespace keeps its previous value.
                Xml = null;
            }

            return IsLoaded;
        }

        /// <summary>
        /// Each segment selects the first child of the current element with that local name in
        /// Namespace, starting below root, so root itself is never matched. Example: "a/b" on
        /// &lt;r&gt;&lt;a&gt;&lt;b/&gt;&lt;/a&gt;&lt;/r&gt; gives &lt;b/&gt;. Any missing step
        /// returns null, and children in a different namespace aren't found.
        /// </summary>
        public XElement GetElement(string path, XElement root)
        {
            string[] parts = path.Split('/');

            foreach (string s in parts)
            {
                root = root.Element(Namespace + s);
                if (root == null)
                {
                    return null;
                }
            }
            return root;
        }

        public XElement GetElement(string path)
        {
            return GetElement(path, Xml);
        }

        /// <summary>
        /// Enumeration is deferred, so the path is only resolved when iteration starts. It yields
        /// every child of the found element, whatever its name, and nothing if the path is missing.
        /// </summary>
        public IEnumerable<XElement> GetElements(string path)
        {
            XElement elem = GetElement(path, Xml);
            if (elem == null)
            {
                yield break;
            }

            foreach (XElement e in elem.Elements())
            {
                yield return e;
            }
        }

        /// <summary>
        /// Works like GetElements(path) but yields only children named elementName in Namespace.
        /// </summary>
        public IEnumerable<XElement> GetElements(string path, string elementName)
        {
            XElement elem = GetElement(path, Xml);
            if (elem == null)
            {
                yield break;
            }

            foreach (XElement e in elem.Elements(Namespace + elementName))
            {
                yield return e;
            }
        }

        public string GetValue(string path, XElement root)
        {
            XElement elem = GetElement(path, root);
            if (elem == null)
            {
                return null;
            }
            return elem.Value;
        }

        /// <summary>
        /// Returns true only when the element exists and its text actually changed. A null or empty
        /// value is rejected, so this method can't clear an element. Setting Value replaces all of
        /// the element's child content with the text.
        /// </summary>
        public bool SetValue(string path, string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return false;
            }
            XElement elem = GetElement(path);
            if (elem != null && elem.Value != value)
            {
                elem.Value = value;
                return true;
            }
            return false;
        }

        public string GetValue(string path)
        {
            XElement elem = GetElement(path);
            if (elem == null)
            {
                return null;
            }
            return elem.Value;
        }

        /// <summary>
        /// Only a failure to create the directory is caught, and in that case nothing is written.
        /// Errors from XmlWriter.Create or Xml.Save propagate to the caller.
        /// </summary>
        public void Save(string fullPath, bool writeBOM = false)
        {
            XmlWriterSettings settings = new XmlWriterSettings();
            settings.Encoding = new UTF8Encoding(writeBOM);
            settings.Indent = true;
            settings.IndentChars = "\t";

            string directory = Path.GetDirectoryName(fullPath);
            if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
            {
                try
                {
                    Directory.CreateDirectory(directory);
                }
                catch (System.Exception)
                {
                    // we might not have the permission to create the dir in this folder or the path is wrong... whatever
                    return;
                }
            }

            using (XmlWriter writer = XmlWriter.Create(fullPath, settings))
            {
                Xml.Save(writer);
            }
        }

        /// <summary>
        /// Returns null when object.Equals(value, defaultValue) holds, so values equal to their
        /// default are left out. LINQ to XML constructors ignore null content, so the result can be
        /// passed straight into one. Example: ("n", 0, 0) gives null, while ("n", 5) gives n="5".
        /// </summary>
        public static XAttribute CreateAttribute(string name, object value, object defaultValue = null)
        {
            if (object.Equals(value, defaultValue))
            {
                return null;
            }

            return new XAttribute(name, value);
        }

        /// <summary>
        /// Returns null for null or empty strings, so this helper never produces an empty
        /// attribute.
        /// </summary>
        public static XAttribute CreateStringAttribute(string name, string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return null;
            }

            return new XAttribute(name, value);
        }
    }
}
