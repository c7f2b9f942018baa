// Replacement for Microsoft.Web.Administration (not served here), and with it the stand-in for IIS:
// it reads and commits IIS's own configuration file, applicationHost.config, at the path the
// IIS_APPHOST_CONFIG setting (environment) gives, else at Windows' own location. Only the members
// the wizard's IIS classes call.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.Web.Administration
{
    public class ServerManager : IDisposable
    {
        private readonly XDocument document;

        public static string ApplicationHostConfigPath
        {
            get
            {
                return Environment.GetEnvironmentVariable("IIS_APPHOST_CONFIG")
                    ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), @"inetsrv\config\applicationHost.config");
            }
        }

        public ServerManager()
        {
            document = XDocument.Load(ApplicationHostConfigPath);
        }

        public bool IsApplicationHost
        {
            get { return document.Root.Element("system.applicationHost") != null; }
        }

        public List<Site> Sites
        {
            get
            {
                XElement sites = Element(document.Root, "system.applicationHost/sites", false);
                return sites == null ? new List<Site>() : sites.Elements("site").Select(s => new Site(s)).ToList();
            }
        }

        public Configuration GetApplicationHostConfiguration()
        {
            return new Configuration(document);
        }

        public void CommitChanges()
        {
            document.Save(ApplicationHostConfigPath);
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
            return new ConfigurationSection(document.Root, null, sectionPath);
        }

        /// <summary>The section as it applies to a location (a site); changes are written for that location.</summary>
        public ConfigurationSection GetSection(string sectionPath, string locationPath)
        {
            XElement location = document.Root.Elements("location").FirstOrDefault(l => (string)l.Attribute("path") == locationPath);
            if (location == null) document.Root.Add(location = new XElement("location", new XAttribute("path", locationPath)));
            return new ConfigurationSection(document.Root, location, sectionPath);
        }
    }

    public class ConfigurationSection
    {
        private readonly XElement root, location;
        private readonly string path;

        internal ConfigurationSection(XElement root, XElement location, string path)
        {
            this.root = root;
            this.location = location;
            this.path = path;
        }

        private IEnumerable<XElement> Applying()
        {
            XElement local = location == null ? null : ServerManager.Element(location, path, false);
            XElement global = ServerManager.Element(root, path, false);
            return new[] { local, global }.Where(e => e != null);
        }

        /// <summary>The attribute's value where the section applies (the location's first), or null.</summary>
        public object this[string attributeName]
        {
            get { return Applying().Select(e => (string)e.Attribute(attributeName)).FirstOrDefault(v => v != null); }
            set { ServerManager.Element(location ?? root, path, true).SetAttributeValue(attributeName, value is bool ? value.ToString().ToLowerInvariant() : Convert.ToString(value)); }
        }

        public ConfigurationElementCollection GetChildElement(string name)
        {
            return new ConfigurationElementCollection(Applying().Select(e => e.Element(name)).Where(e => e != null));
        }

        /// <summary>The "add" entries of the section's collection.</summary>
        public ConfigurationElementCollection GetCollection()
        {
            return new ConfigurationElementCollection(Applying());
        }
    }

    public class ConfigurationElementCollection : List<Dictionary<string, string>>
    {
        internal ConfigurationElementCollection(IEnumerable<XElement> owners)
        {
            foreach (XElement owner in owners)
                AddRange(owner.Elements("add").Select(e => e.Attributes().ToDictionary(a => a.Name.LocalName, a => a.Value)));
            Attributes = new Dictionary<string, string>();
            foreach (XAttribute attribute in owners.SelectMany(o => o.Attributes()))
                if (!Attributes.ContainsKey(attribute.Name.LocalName)) Attributes[attribute.Name.LocalName] = attribute.Value;
        }

        /// <summary>The attributes of the collection's own element (the location's first).</summary>
        public Dictionary<string, string> Attributes { get; private set; }
    }
}
