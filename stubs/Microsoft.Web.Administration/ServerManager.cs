// Stand-in for Microsoft.Web.Administration, IIS's configuration API, which needs IIS on Windows.
// It reads and writes a real applicationHost.config in the folder that the IIS_CONFIG_DIR environment
// variable names. The pools' runtime state is kept in runtime/<pool> beside it: the file exists while
// the pool is started and holds its worker process ids, one a line. Only the members that
// ConfigureWarmup and the W3svc stand-in call are here.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Xml.Linq;

namespace Microsoft.Web.Administration
{
    public enum ObjectState { Starting, Started, Stopping, Stopped, Unknown }

    public enum StartMode { OnDemand, AlwaysRunning }

    public enum IdleTimeoutAction { Terminate, Suspend }

    /// <summary>
    /// Reads and writes the server's applicationHost.config
    /// </summary>
    public class ServerManager : IDisposable
    {
        private readonly string _path;
        private readonly DateTime _loadedWriteTime;
        private readonly XDocument _document;
        private readonly string _runtimeFolder;

        public ServerManager()
        {
            var folder = Environment.GetEnvironmentVariable("IIS_CONFIG_DIR");
            if (String.IsNullOrEmpty(folder))
            {
                throw new InvalidOperationException("Set the IIS_CONFIG_DIR environment variable to the folder of applicationHost.config.");
            }

            _path = Path.Combine(folder, "applicationHost.config");
            _loadedWriteTime = File.GetLastWriteTimeUtc(_path);
            _document = XDocument.Load(_path);
            _runtimeFolder = Path.Combine(folder, "runtime");
        }

        /// <summary>
        /// Gets the sites of the server
        /// </summary>
        public IEnumerable<Site> Sites
        {
            get { return HostElement("sites").Elements("site").Select(e => new Site(e)); }
        }

        /// <summary>
        /// Gets the application pools of the server
        /// </summary>
        public IEnumerable<ApplicationPool> ApplicationPools
        {
            get { return HostElement("applicationPools").Elements("add").Select(e => new ApplicationPool(e, _runtimeFolder)); }
        }

        /// <summary>
        /// Gets the whole applicationHost.config
        /// </summary>
        public Configuration GetApplicationHostConfiguration()
        {
            return new Configuration(new ConfigurationElement(_document.Root));
        }

        /// <summary>
        /// Saves the changes, unless another program changed the file since it was read
        /// </summary>
        public void CommitChanges()
        {
            if (File.GetLastWriteTimeUtc(_path) != _loadedWriteTime)
            {
                throw new InvalidOperationException("Cannot commit configuration changes because the file has changed on disk: " + _path);
            }

            _document.Save(_path);
        }

        public void Dispose()
        {
        }

        private IEnumerable<XElement> HostElement(string name)
        {
            return _document.Root.Elements("system.applicationHost").Elements(name);
        }
    }

    /// <summary>
    /// The configuration of the server, or of one application's location
    /// </summary>
    public class Configuration
    {
        private readonly ConfigurationElement _root;

        internal Configuration(ConfigurationElement root)
        {
            _root = root;
        }

        /// <summary>
        /// Gets a section by its path, such as "system.webServer/globalModules"
        /// </summary>
        public ConfigurationSection GetSection(string sectionPath)
        {
            // Any section path is taken here and its elements are made on first write, unlike
            // Microsoft.Web.Administration, which throws for a section that its schema does not
            // declare.
            var names = sectionPath.Split('/');
            var parent = _root;
            foreach (var name in names.Take(names.Length - 1))
            {
                parent = new ConfigurationElement(parent, name);
            }

            return new ConfigurationSection(parent, names.Last());
        }
    }

    /// <summary>
    /// An element of the configuration file. One that is absent is added when an attribute is set.
    /// </summary>
    public class ConfigurationElement
    {
        private readonly ConfigurationElement _parent;
        private readonly string _name;
        private XElement _element;

        internal ConfigurationElement(XElement element)
        {
            _element = element;
        }

        internal ConfigurationElement(ConfigurationElement parent, string name)
        {
            _parent = parent;
            _name = name;
        }

        /// <summary>
        /// Gets an attribute: "true" and "false" read as bool, a missing attribute as null
        /// </summary>
        public ConfigurationAttribute GetAttribute(string attributeName)
        {
            // A missing attribute gives null here, unlike Microsoft.Web.Administration, which
            // gives the schema's default. Only "true" and "false" come back typed, and every other
            // value stays a string.
            var value = (string)GetElement(false)?.Attribute(attributeName);
            return new ConfigurationAttribute(value == "true" ? true : value == "false" ? false : value);
        }

        /// <summary>
        /// Sets an attribute, written as IIS writes it
        /// </summary>
        public void SetAttributeValue(string attributeName, object value)
        {
            GetElement(true).SetAttributeValue(attributeName, value is bool ? ((bool)value ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Gets the collection of the element's "add" elements
        /// </summary>
        public ConfigurationElementCollection GetCollection()
        {
            return new ConfigurationElementCollection(this);
        }

        // the attribute's text, or IIS's default when it is absent
        internal string GetText(string attributeName, string defaultValue)
        {
            return (string)GetElement(false)?.Attribute(attributeName) ?? defaultValue;
        }

        // the element, or null when it is absent and not to be created
        internal XElement GetElement(bool create)
        {
            if (_element == null && _parent != null)
            {
                var parent = _parent.GetElement(create);
                _element = parent?.Element(_name);
                if (_element == null && create)
                {
                    _element = new XElement(_name);
                    parent.Add(_element);
                }
            }

            return _element;
        }
    }

    /// <summary>
    /// A section of the configuration
    /// </summary>
    public class ConfigurationSection : ConfigurationElement
    {
        internal ConfigurationSection(ConfigurationElement parent, string name) : base(parent, name)
        {
        }
    }

    /// <summary>
    /// The value of an attribute
    /// </summary>
    public class ConfigurationAttribute
    {
        internal ConfigurationAttribute(object value)
        {
            Value = value;
        }

        /// <summary>
        /// Gets the value, null when the attribute is absent
        /// </summary>
        public object Value { get; private set; }
    }

    /// <summary>
    /// The "add" elements of a configuration element
    /// </summary>
    public class ConfigurationElementCollection : IEnumerable<ConfigurationElement>
    {
        private readonly ConfigurationElement _owner;

        internal ConfigurationElementCollection(ConfigurationElement owner)
        {
            _owner = owner;
        }

        /// <summary>
        /// Creates an element to add to the collection
        /// </summary>
        public ConfigurationElement CreateElement()
        {
            return new ConfigurationElement(new XElement("add"));
        }

        public void Add(ConfigurationElement element)
        {
            _owner.GetElement(true).Add(element.GetElement(false));
        }

        public void Remove(ConfigurationElement element)
        {
            element.GetElement(false).Remove();
        }

        public IEnumerator<ConfigurationElement> GetEnumerator()
        {
            var element = _owner.GetElement(false);
            var adds = element != null ? element.Elements("add") : Enumerable.Empty<XElement>();
            return adds.Select(e => new ConfigurationElement(e)).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    /// <summary>
    /// A website
    /// </summary>
    public class Site : ConfigurationElement
    {
        internal Site(XElement element) : base(element)
        {
        }

        public string Name
        {
            get { return GetText("name", null); }
        }

        public IEnumerable<Application> Applications
        {
            get { return GetElement(false).Elements("application").Select(e => new Application(e, Name)); }
        }

        public IEnumerable<Binding> Bindings
        {
            get { return GetElement(false).Elements("bindings").Elements("binding").Select(e => new Binding(e)); }
        }
    }

    /// <summary>
    /// An application of a website
    /// </summary>
    public class Application : ConfigurationElement
    {
        private readonly string _siteName;

        internal Application(XElement element, string siteName) : base(element)
        {
            _siteName = siteName;
        }

        public string Path
        {
            get { return GetText("path", null); }
        }

        public string ApplicationPoolName
        {
            get { return GetText("applicationPool", null); }
        }

        /// <summary>
        /// Gets the application's configuration: its location "SITE/app" in applicationHost.config
        /// </summary>
        public Configuration GetWebConfiguration()
        {
            // The settings go into a location element of applicationHost.config here, whereas
            // Microsoft.Web.Administration gives the configuration of the application's own
            // web.config.
            var locationPath = _siteName + Path.TrimEnd('/');
            var root = GetElement(false).Document.Root;
            var location = root.Elements("location").FirstOrDefault(l => (string)l.Attribute("path") == locationPath);
            if (location == null)
            {
                location = new XElement("location", new XAttribute("path", locationPath));
                root.Add(location);
            }

            return new Configuration(new ConfigurationElement(location));
        }
    }

    /// <summary>
    /// A binding of a website, such as http on "*:80:"
    /// </summary>
    public class Binding : ConfigurationElement
    {
        internal Binding(XElement element) : base(element)
        {
        }

        public string Protocol
        {
            get { return GetText("protocol", null); }
        }

        public IPEndPoint EndPoint
        {
            get
            {
                var information = GetText("bindingInformation", null);
                var portEnd = information.LastIndexOf(':');
                var portStart = information.LastIndexOf(':', portEnd - 1);
                var address = information.Substring(0, portStart).Trim('[', ']');
                return new IPEndPoint(address == "*" ? IPAddress.Any : IPAddress.Parse(address), Int32.Parse(information.Substring(portStart + 1, portEnd - portStart - 1)));
            }
        }
    }

    /// <summary>
    /// An application pool, with IIS's defaults for the settings that are absent
    /// </summary>
    public class ApplicationPool : ConfigurationElement
    {
        private readonly string _runtimeFile;

        internal ApplicationPool(XElement element, string runtimeFolder) : base(element)
        {
            _runtimeFile = Path.Combine(runtimeFolder, Name);
        }

        public string Name
        {
            get { return GetText("name", null); }
        }

        public bool AutoStart
        {
            get { return Boolean.Parse(GetText("autoStart", "true")); }
        }

        public StartMode StartMode
        {
            get { return Enum.Parse<StartMode>(GetText("startMode", "OnDemand"), true); }
            set { SetAttributeValue("startMode", value); }
        }

        public ApplicationPoolProcessModel ProcessModel
        {
            get { return new ApplicationPoolProcessModel(this); }
        }

        public ApplicationPoolRecycling Recycling
        {
            get { return new ApplicationPoolRecycling(this); }
        }

        /// <summary>
        /// Gets the state: started while its runtime file exists
        /// </summary>
        public ObjectState State
        {
            get { return File.Exists(_runtimeFile) ? ObjectState.Started : ObjectState.Stopped; }
        }

        /// <summary>
        /// Gets the worker processes that serve the pool
        /// </summary>
        public IEnumerable<WorkerProcess> WorkerProcesses
        {
            get { return ReadWorkerIds().Select(id => new WorkerProcess(id)).ToList(); }
        }

        /// <summary>
        /// Starts the pool; its first request starts a worker process
        /// </summary>
        public ObjectState Start()
        {
            WriteWorkerIds(new int[0]);
            return State;
        }

        /// <summary>
        /// Stops the pool
        /// </summary>
        public ObjectState Stop()
        {
            File.Delete(_runtimeFile);
            return State;
        }

        /// <summary>
        /// Replaces the pool's worker process with a new one
        /// </summary>
        public void Recycle()
        {
            if (State != ObjectState.Started)
            {
                throw new InvalidOperationException("The application pool is not started: " + Name);
            }

            // The new worker id is a random number here, not a running process.
            WriteWorkerIds(new[] { Random.Shared.Next(1000, 100000) });
        }

        private IEnumerable<int> ReadWorkerIds()
        {
            return State == ObjectState.Started ? File.ReadAllLines(_runtimeFile).Select(Int32.Parse).ToList() : new List<int>();
        }

        // written whole and then moved, so that a reader never sees half a file
        private void WriteWorkerIds(IEnumerable<int> ids)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_runtimeFile));
            var temp = String.Format("{0}.{1}.tmp", _runtimeFile, Environment.ProcessId);
            File.WriteAllLines(temp, ids.Select(id => id.ToString(CultureInfo.InvariantCulture)));
            File.Move(temp, _runtimeFile, true);
        }
    }

    /// <summary>
    /// The processModel element of an application pool
    /// </summary>
    public class ApplicationPoolProcessModel : ConfigurationElement
    {
        internal ApplicationPoolProcessModel(ConfigurationElement pool) : base(pool, "processModel")
        {
        }

        public TimeSpan IdleTimeout
        {
            get { return TimeSpan.Parse(GetText("idleTimeout", "00:20:00"), CultureInfo.InvariantCulture); }
            set { SetAttributeValue("idleTimeout", value); }
        }

        public IdleTimeoutAction IdleTimeoutAction
        {
            get { return Enum.Parse<IdleTimeoutAction>(GetText("idleTimeoutAction", "Terminate"), true); }
        }
    }

    /// <summary>
    /// The recycling element of an application pool
    /// </summary>
    public class ApplicationPoolRecycling : ConfigurationElement
    {
        internal ApplicationPoolRecycling(ConfigurationElement pool) : base(pool, "recycling")
        {
        }

        public bool DisallowOverlappingRotation
        {
            get { return Boolean.Parse(GetText("disallowOverlappingRotation", "false")); }
        }

        public bool DisallowRotationOnConfigChange
        {
            get { return Boolean.Parse(GetText("disallowRotationOnConfigChange", "false")); }
            set { SetAttributeValue("disallowRotationOnConfigChange", value); }
        }
    }

    /// <summary>
    /// A worker process (w3wp.exe) of an application pool
    /// </summary>
    public class WorkerProcess
    {
        internal WorkerProcess(int processId)
        {
            ProcessId = processId;
        }

        public int ProcessId { get; private set; }
    }
}
