/*
 * Stand-in for IIS's configuration API, Microsoft.Web.Administration, which NuGet does not serve
 * here and which needs IIS itself. It holds only the types and members that IIS7Updater uses and
 * keeps the configuration in an applicationHost.config-style XML file: the file named by the
 * environment variable APPHOST_CONFIG, else applicationHost.config in the current folder. With
 * IIS, reference the real assembly instead of this project.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Xml.Linq;

namespace Microsoft.Web.Administration
{
    #region Enumerations
    public enum ProcessModelIdentityType
    {
        LocalSystem,
        LocalService,
        NetworkService,
        SpecificUser,
        ApplicationPoolIdentity
    }

    public enum ManagedPipelineMode
    {
        Integrated,
        Classic
    }
    #endregion

    /*
     * ServerManager
     **************************************************************************
    */
    public class ServerManager : IDisposable
    {
        private String configPath;
        private XDocument document;

        #region Constructor
        /*
         * constructor
         *******************************************************************
        */
        public ServerManager()
        {
            configPath = Environment.GetEnvironmentVariable("APPHOST_CONFIG");
            if (String.IsNullOrEmpty(configPath))
                configPath = "applicationHost.config";

            // A missing file is an empty configuration.
            document = File.Exists(configPath)
                ? XDocument.Load(configPath)
                : new XDocument(new XElement("configuration"));
        }
        #endregion

        #region Members
        public ApplicationPoolCollection ApplicationPools
        {
            get
            {
                return new ApplicationPoolCollection(
                    ConfigurationElement.Child(ApplicationHost, "applicationPools"));
            }
        }

        public SiteCollection Sites
        {
            get
            {
                return new SiteCollection(ConfigurationElement.Child(ApplicationHost, "sites"));
            }
        }

        private XElement ApplicationHost
        {
            get
            {
                return ConfigurationElement.Child(document.Root, "system.applicationHost");
            }
        }

        /*
         * CommitChanges
         *******************************************************************
        */
        public void CommitChanges()
        {
            document.Save(configPath);
        }

        /*
         * Dispose
         *******************************************************************
        */
        public void Dispose()
        {
            // What was not committed is dropped.
            document = null;
        }
        #endregion
    }

    /*
     * ConfigurationElement
     **************************************************************************
    */
    public class ConfigurationElement
    {
        internal readonly XElement Element;

        internal ConfigurationElement(XElement element)
        {
            Element = element;
        }

        #region Members
        public Object this[String attributeName]
        {
            get
            {
                // Gives the attribute's raw text, or null when it is absent. The real indexer
                // returns a value typed and defaulted by the configuration schema, such as a bool
                // for enable32BitAppOnWin64.
                return (String)Element.Attribute(attributeName);
            }
            set
            {
                Element.SetAttributeValue(attributeName, value);
            }
        }

        /*
         * GetCollection
         *******************************************************************
        */
        public ConfigurationElementCollection GetCollection(String collectionName)
        {
            return new ConfigurationElementCollection(Child(Element, collectionName));
        }
        #endregion

        #region Helpers
        internal String GetString(String attributeName)
        {
            return (String)Element.Attribute(attributeName) ?? "";
        }

        internal bool GetBool(String attributeName, bool defaultValue)
        {
            return (bool?)Element.Attribute(attributeName) ?? defaultValue;
        }

        internal T GetEnum<T>(String attributeName, T defaultValue) where T : struct
        {
            XAttribute attribute = Element.Attribute(attributeName);
            return attribute == null ? defaultValue : Enum.Parse<T>(attribute.Value, true);
        }

        // The child element of that name, created when it is missing.
        internal static XElement Child(XElement parent, String name)
        {
            XElement child = parent.Element(name);
            if (child == null)
            {
                child = new XElement(name);
                parent.Add(child);
            }
            return child;
        }
        #endregion
    }

    /*
     * ConfigurationElementCollectionBase
     **************************************************************************
    */
    public class ConfigurationElementCollectionBase<T> : IEnumerable<T> where T : ConfigurationElement
    {
        private readonly XElement element;
        private readonly String itemName;
        private readonly Func<XElement, T> wrap;

        internal ConfigurationElementCollectionBase(XElement element, String itemName, Func<XElement, T> wrap)
        {
            this.element = element;
            this.itemName = itemName;
            this.wrap = wrap;
        }

        #region Members
        public T this[int index]
        {
            get
            {
                return wrap(element.Elements(itemName).ElementAt(index));
            }
        }

        public T CreateElement()
        {
            return wrap(new XElement(itemName));
        }

        public T Add(T item)
        {
            // Appends the element without checking keys, so a second site or pool with the same
            // name is simply added. The real collection throws when an entry would duplicate a
            // unique key.
            element.Add(item.Element);
            return item;
        }

        public void Remove(T item)
        {
            item.Element.Remove();
        }

        public void Clear()
        {
            element.Elements(itemName).Remove();
        }

        public IEnumerator<T> GetEnumerator()
        {
            foreach (XElement item in element.Elements(itemName).ToList())
                yield return wrap(item);
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
        #endregion

        // The item whose attribute has that value, ignoring case as IIS does; null when none has.
        internal T Find(String attributeName, String value)
        {
            foreach (T item in this)
            {
                if (String.Equals(item.GetString(attributeName), value, StringComparison.OrdinalIgnoreCase))
                    return item;
            }
            return null;
        }
    }

    /*
     * ConfigurationElementCollection
     **************************************************************************
    */
    public class ConfigurationElementCollection : ConfigurationElementCollectionBase<ConfigurationElement>
    {
        internal ConfigurationElementCollection(XElement element)
            : base(element, "add", x => new ConfigurationElement(x))
        {
        }
    }

    /*
     * Configuration
     **************************************************************************
    */
    public class Configuration
    {
        private readonly XElement location;

        internal Configuration(XElement root, String locationPath)
        {
            location = root.Elements("location")
                .FirstOrDefault(x => (String)x.Attribute("path") == locationPath);
            if (location == null)
            {
                location = new XElement("location", new XAttribute("path", locationPath));
                root.Add(location);
            }
        }

        /*
         * GetSection
         *******************************************************************
        */
        public ConfigurationElement GetSection(String sectionPath)
        {
            // Any section path is accepted, and missing elements are created one per segment, so
            // "system.webServer/defaultDocument" becomes two nested elements. The real GetSection
            // throws for a section that has no declaration in the schema.
            XElement section = location;
            foreach (String name in sectionPath.Split('/'))
                section = ConfigurationElement.Child(section, name);
            return new ConfigurationElement(section);
        }
    }

    #region Application pools
    /*
     * ApplicationPoolCollection
     **************************************************************************
    */
    public class ApplicationPoolCollection : ConfigurationElementCollectionBase<ApplicationPool>
    {
        internal ApplicationPoolCollection(XElement element)
            : base(element, "add", x => new ApplicationPool(x))
        {
        }

        public ApplicationPool this[String name]
        {
            get
            {
                return Find("name", name);
            }
        }

        public ApplicationPool Add(String name)
        {
            return Add(new ApplicationPool(new XElement("add", new XAttribute("name", name))));
        }
    }

    /*
     * ApplicationPool
     **************************************************************************
    */
    public class ApplicationPool : ConfigurationElement
    {
        internal ApplicationPool(XElement element) : base(element)
        {
        }

        public String Name
        {
            get { return GetString("name"); }
        }

        public String ManagedRuntimeVersion
        {
            get { return GetString("managedRuntimeVersion"); }
            set { this["managedRuntimeVersion"] = value; }
        }

        public bool Enable32BitAppOnWin64
        {
            get { return GetBool("enable32BitAppOnWin64", false); }
            set { this["enable32BitAppOnWin64"] = value; }
        }

        public ManagedPipelineMode ManagedPipelineMode
        {
            get { return GetEnum("managedPipelineMode", ManagedPipelineMode.Integrated); }
            set { this["managedPipelineMode"] = value; }
        }

        public bool AutoStart
        {
            get { return GetBool("autoStart", true); }
            set { this["autoStart"] = value; }
        }

        public ApplicationPoolProcessModel ProcessModel
        {
            get { return new ApplicationPoolProcessModel(Child(Element, "processModel")); }
        }
    }

    /*
     * ApplicationPoolProcessModel
     **************************************************************************
    */
    public class ApplicationPoolProcessModel : ConfigurationElement
    {
        internal ApplicationPoolProcessModel(XElement element) : base(element)
        {
        }

        public ProcessModelIdentityType IdentityType
        {
            get { return GetEnum("identityType", ProcessModelIdentityType.ApplicationPoolIdentity); }
            set { this["identityType"] = value; }
        }

        public String UserName
        {
            get { return GetString("userName"); }
            set { this["userName"] = value; }
        }

        public String Password
        {
            get { return GetString("password"); }
            set { this["password"] = value; }
        }
    }
    #endregion

    #region Sites
    /*
     * SiteCollection
     **************************************************************************
    */
    public class SiteCollection : ConfigurationElementCollectionBase<Site>
    {
        internal SiteCollection(XElement element)
            : base(element, "site", x => new Site(x))
        {
        }

        // A new site gets the next free id, a root application whose root virtual directory is
        // physicalPath, and an http binding on port.
        public Site Add(String name, String physicalPath, int port)
        {
            long id = 1;
            foreach (Site site in this)
                id = Math.Max(id, site.Id + 1);

            Site newSite = Add(new Site(new XElement("site",
                new XAttribute("name", name), new XAttribute("id", id),
                new XElement("bindings", new XElement("binding",
                    new XAttribute("protocol", "http"),
                    new XAttribute("bindingInformation", String.Format("*:{0}:", port)))))));
            newSite.Applications.Add("/", physicalPath);
            return newSite;
        }
    }

    /*
     * Site
     **************************************************************************
    */
    public class Site : ConfigurationElement
    {
        internal Site(XElement element) : base(element)
        {
        }

        public String Name
        {
            get { return GetString("name"); }
        }

        public long Id
        {
            get { return Int64.Parse(GetString("id")); }
        }

        public bool ServerAutoStart
        {
            get { return GetBool("serverAutoStart", true); }
            set { this["serverAutoStart"] = value; }
        }

        public ApplicationCollection Applications
        {
            get { return new ApplicationCollection(Element); }
        }

        public BindingCollection Bindings
        {
            get { return new BindingCollection(Child(Element, "bindings")); }
        }

        // The site's own applicationDefaults, else the one directly under sites.
        public ApplicationDefaults ApplicationDefaults
        {
            get
            {
                XElement defaults = Element.Element("applicationDefaults")
                    ?? Element.Parent.Element("applicationDefaults")
                    ?? new XElement("applicationDefaults");
                return new ApplicationDefaults(defaults);
            }
        }
    }

    /*
     * ApplicationDefaults
     **************************************************************************
    */
    public class ApplicationDefaults : ConfigurationElement
    {
        internal ApplicationDefaults(XElement element) : base(element)
        {
        }

        public String ApplicationPoolName
        {
            get { return GetString("applicationPool"); }
        }
    }

    /*
     * BindingCollection
     **************************************************************************
    */
    public class BindingCollection : ConfigurationElementCollectionBase<Binding>
    {
        internal BindingCollection(XElement element)
            : base(element, "binding", x => new Binding(x))
        {
        }
    }

    /*
     * Binding
     **************************************************************************
    */
    public class Binding : ConfigurationElement
    {
        internal Binding(XElement element) : base(element)
        {
        }

        public String Protocol
        {
            get { return GetString("protocol"); }
        }

        // bindingInformation is "address:port:host", such as "*:8080:" or "[::1]:443:shop".
        public IPEndPoint EndPoint
        {
            get
            {
                String information = GetString("bindingInformation");
                int hostColon = information.LastIndexOf(':');
                int portColon = information.LastIndexOf(':', hostColon - 1);
                String address = information.Substring(0, portColon).Trim('[', ']');
                int port = Int32.Parse(information.Substring(portColon + 1, hostColon - portColon - 1));
                return new IPEndPoint(
                    address == "*" || address == "" ? IPAddress.Any : IPAddress.Parse(address), port);
            }
        }
    }
    #endregion

    #region Applications
    /*
     * ApplicationCollection
     **************************************************************************
    */
    public class ApplicationCollection : ConfigurationElementCollectionBase<Application>
    {
        internal ApplicationCollection(XElement site)
            : base(site, "application", x => new Application(x))
        {
        }

        public Application this[String path]
        {
            get
            {
                return Find("path", path);
            }
        }

        // A new application gets a root virtual directory "/" at physicalPath.
        public Application Add(String path, String physicalPath)
        {
            Application application = Add(new Application(
                new XElement("application", new XAttribute("path", path))));
            application.VirtualDirectories.Add("/", physicalPath);
            return application;
        }
    }

    /*
     * Application
     **************************************************************************
    */
    public class Application : ConfigurationElement
    {
        internal Application(XElement element) : base(element)
        {
        }

        public String ApplicationPoolName
        {
            get { return GetString("applicationPool"); }
            set { this["applicationPool"] = value; }
        }

        public VirtualDirectoryCollection VirtualDirectories
        {
            get { return new VirtualDirectoryCollection(Element); }
        }

        /*
         * GetWebConfiguration
         *******************************************************************
        */
        // Works on the configuration/location element whose path is the site's name followed by
        // the application's path ("Shop" for the root application, "Shop/Blog" for "/Blog").
        public Configuration GetWebConfiguration()
        {
            // The real GetWebConfiguration reads the application's web.config file, not a location
            // element in applicationHost.config.
            String path = GetString("path");
            String siteName = (String)Element.Parent.Attribute("name");
            return new Configuration(Element.Document.Root, path == "/" ? siteName : siteName + path);
        }
    }

    /*
     * VirtualDirectoryCollection
     **************************************************************************
    */
    public class VirtualDirectoryCollection : ConfigurationElementCollectionBase<VirtualDirectory>
    {
        internal VirtualDirectoryCollection(XElement application)
            : base(application, "virtualDirectory", x => new VirtualDirectory(x))
        {
        }

        public VirtualDirectory this[String path]
        {
            get
            {
                return Find("path", path);
            }
        }

        public VirtualDirectory Add(String path, String physicalPath)
        {
            return Add(new VirtualDirectory(new XElement("virtualDirectory",
                new XAttribute("path", path), new XAttribute("physicalPath", physicalPath))));
        }
    }

    /*
     * VirtualDirectory
     **************************************************************************
    */
    public class VirtualDirectory : ConfigurationElement
    {
        internal VirtualDirectory(XElement element) : base(element)
        {
        }

        public String Path
        {
            get { return GetString("path"); }
        }

        public String PhysicalPath
        {
            get { return GetString("physicalPath"); }
            set { this["physicalPath"] = value; }
        }
    }
    #endregion
}
