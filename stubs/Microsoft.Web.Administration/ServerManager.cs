// Replacement for Microsoft.Web.Administration (not served here), and with it the stand-in for IIS:
// it reads and commits IIS's own configuration file, applicationHost.config, at the path the
// IIS_APPHOST_CONFIG setting (environment) gives, else at Windows' own location. Only the members
// the wizard's IIS classes call.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Xml.Linq;

namespace Microsoft.Web.Administration
{
    public class ServerManager : IDisposable
    {
        private XDocument document;

        private static string ApplicationHostConfigPath
        {
            get
            {
                return Environment.GetEnvironmentVariable("IIS_APPHOST_CONFIG")
                    ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), @"inetsrv\config\applicationHost.config");
            }
        }

        /// <summary>IIS's configuration, read when first used: it fails there where IIS is not installed.</summary>
        private XDocument Document
        {
            get { return document ?? (document = XDocument.Load(ApplicationHostConfigPath)); }
        }

        public List<Site> Sites
        {
            get
            {
                XElement sites = Element(Document.Root, "system.applicationHost/sites", false);
                return sites == null ? new List<Site>() : sites.Elements("site").Select(s => new Site(s)).ToList();
            }
        }

        public Configuration GetApplicationHostConfiguration()
        {
            return new Configuration(Document);
        }

        public void CommitChanges()
        {
            Document.Save(ApplicationHostConfigPath);
        }

        public void Dispose()
        {
        }

        internal static XElement Element(XElement parent, string path, bool create)
        {
            foreach (string name in path.Split('/'))
            {
                XElement child = parent.Element(name);
                if (child == null && !create) return null;
                if (child == null) parent.Add(child = new XElement(name));
                parent = child;
            }
            return parent;
        }
    }

    public class Site
    {
        internal Site(XElement site)
        {
            Name = (string)site.Attribute("name");
            XElement bindings = site.Element("bindings");
            Bindings = bindings == null ? new List<Binding>() : bindings.Elements("binding").Select(b => new Binding
            {
                Protocol = (string)b.Attribute("protocol"),
                BindingInformation = (string)b.Attribute("bindingInformation")
            }).ToList();
        }

        public string Name { get; private set; }
        public List<Binding> Bindings { get; private set; }
    }

    public class Binding
    {
        public string Protocol { get; set; }
        /// <summary>address:port:host name, as "*:443:".</summary>
        public string BindingInformation { get; set; }
    }

    public class Configuration
    {
        private readonly XDocument document;

        internal Configuration(XDocument document)
        {
            this.document = document;
        }

        public ConfigurationSection GetSection(string sectionPath)
        {
            return GetSection(sectionPath, null);
        }

        /// <summary>
        /// The section as it applies to a location (a site; null: the global one); changes are written there.
        /// Like IIS for an undeclared section, it fails where the file has not the section's group.
        /// </summary>
        public ConfigurationSection GetSection(string sectionPath, string locationPath)
        {
            XElement root = document.Root;
            if (root.Element(sectionPath.Split('/')[0]) == null)
                throw new COMException(string.Format("The configuration section '{0}' cannot be read.", sectionPath));
            XElement location = locationPath == null ? null : root.Elements("location").FirstOrDefault(l => (string)l.Attribute("path") == locationPath);
            if (location == null && locationPath != null) root.Add(location = new XElement("location", new XAttribute("path", locationPath)));
            IEnumerable<XElement> applying = new[] { location, root }.Where(e => e != null).Select(e => ServerManager.Element(e, sectionPath, false));
            return new ConfigurationSection(applying.Where(e => e != null).ToList(), () => ServerManager.Element(location ?? root, sectionPath, true));
        }
    }

    /// <summary>An element as it applies: where it stands in the location first, then globally.</summary>
    public class ConfigurationElement
    {
        private readonly List<XElement> applying;
        private readonly Func<XElement> writable;

        internal ConfigurationElement(List<XElement> applying, Func<XElement> writable)
        {
            this.applying = applying;
            this.writable = writable;
        }

        /// <summary>The attribute's value where it is set first ("true"/"false" as bool), or null.</summary>
        public object this[string attributeName]
        {
            get
            {
                string value = applying.Select(e => (string)e.Attribute(attributeName)).FirstOrDefault(v => v != null);
                bool flag;
                return bool.TryParse(value, out flag) ? (object)flag : value;
            }
            set { writable().SetAttributeValue(attributeName, value is bool ? value.ToString().ToLowerInvariant() : Convert.ToString(value)); }
        }

        public ConfigurationElement GetChildElement(string elementName)
        {
            return new ConfigurationElement(applying.Select(e => e.Element(elementName)).Where(e => e != null).ToList(),
                () => ServerManager.Element(writable(), elementName, true));
        }

        /// <summary>The "add" entries of the element's collection, the location's first.</summary>
        public ConfigurationElementCollection GetCollection()
        {
            ConfigurationElementCollection entries = new ConfigurationElementCollection();
            entries.AddRange(applying.SelectMany(e => e.Elements("add")).Select(e => new ConfigurationElement(new List<XElement> { e }, () => e)));
            return entries;
        }
    }

    public class ConfigurationSection : ConfigurationElement
    {
        internal ConfigurationSection(List<XElement> applying, Func<XElement> writable) : base(applying, writable)
        {
        }
    }

    public class ConfigurationElementCollection : List<ConfigurationElement>
    {
    }
}
