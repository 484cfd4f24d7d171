/*
 * Stand-in for Microsoft.Web.Administration, the IIS management library, which no registry serves
 * and whose server, IIS, is not on this machine. It holds only the members ImageCloudClass.setIISRedirect
 * calls and reads them from IIS's applicationHost.config file as plain XML.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Xml;

namespace Microsoft.Web.Administration
{
    public class ServerManager : IDisposable
    {
        public Configuration GetApplicationHostConfiguration()
        {
            XmlDocument doc = new XmlDocument();
            doc.Load(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), @"inetsrv\config\applicationHost.config"));
            return new Configuration(doc);
        }

        public void Dispose()
        {
        }
    }

    public class Configuration
    {
        private XmlDocument doc;

        internal Configuration(XmlDocument doc)
        {
            this.doc = doc;
        }

        public ConfigurationSection GetSection(string sectionPath)
        {
            return new ConfigurationSection((XmlElement)doc.SelectSingleNode("configuration/" + sectionPath));
        }
    }

    public class ConfigurationElement
    {
        protected XmlElement node;

        internal ConfigurationElement(XmlElement node)
        {
            this.node = node;
        }

        public object this[string attributeName]
        {
            // Gives the raw attribute text, empty when absent; the real library types the value by
            // the IIS schema.
            get { return node.GetAttribute(attributeName); }
        }
    }

    public class ConfigurationSection : ConfigurationElement
    {
        internal ConfigurationSection(XmlElement node) : base(node)
        {
        }

        public ConfigurationElementCollection GetCollection()
        {
            return new ConfigurationElementCollection(node);
        }
    }

    public class ConfigurationElementCollection : ConfigurationElement, IEnumerable<ConfigurationElement>
    {
        internal ConfigurationElementCollection(XmlElement node) : base(node)
        {
        }

        public IEnumerator<ConfigurationElement> GetEnumerator()
        {
            foreach (XmlNode child in node.ChildNodes)
            {
                // Every child element counts as an item, clear and remove elements too; the real
                // collection applies them.
                if (child is XmlElement) yield return new ConfigurationElement((XmlElement)child);
            }
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
