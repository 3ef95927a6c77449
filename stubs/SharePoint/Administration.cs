// Stand-in for the SharePoint 2013 server object model (Microsoft.SharePoint.Administration), which
// can't be had here: farm, servers, services, web applications, solutions and timer job definitions
// of the in-memory farm that Farm.cs loads.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Net;

namespace Microsoft.SharePoint.Administration
{
    public class SPFarm
    {
        static readonly object loadSync = new object();
        static SPFarm local;
        static string localKey;

        internal string CurrentUserLogin;
        internal SPWebService ContentService, AdminService;
        internal SPAdministrationWebApplication Admin;
        internal readonly List<SPService> ServiceList = new List<SPService>();
        internal readonly List<SPServer> Servers = new List<SPServer>();
        internal readonly List<SPSolution> SolutionList = new List<SPSolution>();
        internal readonly List<SPWebApplication> WebApps = new List<SPWebApplication>();
        internal readonly Dictionary<Guid, FeatureDefinition> FeatureDefs = new Dictionary<Guid, FeatureDefinition>();

        internal SPFarm() { }

        /// <summary>The farm of the file named by SHAREPOINT_FARM (loaded again when that file or its time changes); null without one.</summary>
        public static SPFarm Local
        {
            get
            {
                var path = Environment.GetEnvironmentVariable("SHAREPOINT_FARM");
                if (string.IsNullOrEmpty(path) || !File.Exists(path)) return null;
                var key = Path.GetFullPath(path) + "|" + File.GetLastWriteTimeUtc(path).Ticks;
                lock (loadSync)
                {
                    if (key != localKey)
                    {
                        localKey = key;
                        local = null;
                        local = FarmLoader.Load(path);
                        FarmLoader.LoadContent(local, path);
                    }
                    return local;
                }
            }
        }

        public SPTimerService TimerService { get; internal set; }
        public SPSolutionCollection Solutions => new SPSolutionCollection(SolutionList);
        public SPServiceCollection Services => new SPServiceCollection(ServiceList);
    }

    public class SPServer
    {
        internal SPServer() { }
        public string Name { get; internal set; }
        public string DisplayName => Name;

        /// <summary>The farm server named as this machine (host name or localhost).</summary>
        public static SPServer Local
        {
            get
            {
                var host = Dns.GetHostName();
                return SPFarm.Local?.Servers.FirstOrDefault(s => string.Equals(s.Name, host, StringComparison.OrdinalIgnoreCase))
                    ?? SPFarm.Local?.Servers.FirstOrDefault(s => string.Equals(s.Name, "localhost", StringComparison.OrdinalIgnoreCase));
            }
        }
    }

    public class SPService
    {
        internal SPFarm Farm;
        internal readonly List<SPServiceInstance> InstanceList = new List<SPServiceInstance>();
        internal readonly List<SPJobDefinition> Jobs = new List<SPJobDefinition>();
        internal SPService() { }
        public string Name { get; internal set; }
        public SPServiceInstanceDependencyCollection Instances => new SPServiceInstanceDependencyCollection(InstanceList);
        public SPJobDefinitionCollection JobDefinitions { get { lock (Jobs) return new SPJobDefinitionCollection(Jobs.ToList()); } }
    }

    public class SPServiceCollection : StandInCollection<SPService>
    {
        internal SPServiceCollection(List<SPService> items) : base(items) { }
    }

    public class SPServiceInstance
    {
        internal SPServiceInstance() { }
        public SPServer Server { get; internal set; }
    }

    public class SPServiceInstanceDependencyCollection : StandInCollection<SPServiceInstance>
    {
        internal SPServiceInstanceDependencyCollection(List<SPServiceInstance> items) : base(items) { }
    }

    public class SPTimerService : SPService { internal SPTimerService() { } }
    public class SPTimerServiceInstance : SPServiceInstance { internal SPTimerServiceInstance() { } }
    public class SPWebServiceInstance : SPServiceInstance { internal SPWebServiceInstance() { } }

    public class SPWebService : SPService
    {
        internal readonly List<SPWebApplication> WebAppList = new List<SPWebApplication>();
        internal SPWebService() { }
        public static SPWebService ContentService => SPFarm.Local?.ContentService;
        public static SPWebService AdministrationService => SPFarm.Local?.AdminService;
        public SPWebApplicationCollection WebApplications => new SPWebApplicationCollection(WebAppList);
        /// <summary>The modifications stay recorded on each web application; nothing is written here.</summary>
        public void ApplyWebConfigModifications() { }
    }

    public class SPWebApplicationCollection : StandInCollection<SPWebApplication>, IEnumerable<SPWebApplication>
    {
        internal SPWebApplicationCollection(List<SPWebApplication> items) : base(items) { }
        public new IEnumerator<SPWebApplication> GetEnumerator() => Items.ToList().GetEnumerator();
    }

    public enum SPUrlZone { Default = 0, Intranet = 1, Internet = 2, Custom = 3, Extranet = 4 }

    public class SPWebApplication
    {
        internal SPFarm Farm;
        internal string Url;
        internal readonly List<SiteData> SiteList = new List<SiteData>();
        internal readonly List<SPJobDefinition> Jobs = new List<SPJobDefinition>();
        readonly Collection<SPWebConfigModification> mods = new Collection<SPWebConfigModification>();
        internal SPWebApplication() { }

        /// <summary>The web application whose url is the longest prefix of the uri.</summary>
        public static SPWebApplication Lookup(Uri requestUri)
        {
            var farm = SPFarm.Local;
            var u = requestUri.GetLeftPart(UriPartial.Path).TrimEnd('/') + "/";
            return farm?.WebApps.Concat(new[] { farm.Admin }).Where(w => u.StartsWith(w.Url, StringComparison.OrdinalIgnoreCase)).OrderByDescending(w => w.Url.Length).FirstOrDefault();
        }

        public SPJobDefinitionCollection JobDefinitions { get { lock (Jobs) return new SPJobDefinitionCollection(Jobs.ToList()); } }
        public SPSiteCollection Sites => new SPSiteCollection(SiteList);
        public Collection<SPWebConfigModification> WebConfigModifications => mods;
        public virtual bool IsAdministrationWebApplication => false;
        /// <summary>
        /// The zone is ignored and the one Url is returned, while SharePoint returns the address of
        /// the given zone.
        /// </summary>
        public Uri GetResponseUri(SPUrlZone zone) => new Uri(Url);
        /// <summary>
        /// Update does nothing here; in SharePoint it saves the web application's changes, such as
        /// added WebConfigModifications, to the farm configuration.
        /// </summary>
        public void Update() { }
    }

    public class SPAdministrationWebApplication : SPWebApplication
    {
        internal SPAdministrationWebApplication() { }
        public static SPAdministrationWebApplication Local => SPFarm.Local?.Admin;
        public override bool IsAdministrationWebApplication => true;
    }

    public class SPSiteCollection : IEnumerable
    {
        readonly List<SiteData> items;
        internal SPSiteCollection(List<SiteData> items) { this.items = items; }
        public IEnumerator GetEnumerator() => items.Select(s => new SPSite(s, null)).ToList().GetEnumerator();
    }

    public class SPWebConfigModification
    {
        public enum SPWebConfigModificationType { EnsureChildNode = 0, EnsureAttribute = 1, EnsureSection = 2 }
        public string Name { get; set; }
        public string Owner { get; set; }
        public string Path { get; set; }
        public uint Sequence { get; set; }
        public SPWebConfigModificationType Type { get; set; }
        public string Value { get; set; }
    }

    public class SPSolution
    {
        internal SPFarm Farm;
        internal Guid Id;
        internal SPSolution() { }
        public string Name { get; internal set; }
        /// <summary>
        /// Every web application of the farm is listed, whatever the solution, whereas SharePoint
        /// lists only those the solution was deployed to.
        /// </summary>
        public Collection<SPWebApplication> DeployedWebApplications => new Collection<SPWebApplication>(Farm.WebApps.ToList());
    }

    public class SPSolutionCollection : StandInCollection<SPSolution>
    {
        internal SPSolutionCollection(List<SPSolution> items) : base(items) { }
        public SPSolution this[Guid id] => Items.FirstOrDefault(s => s.Id == id);
    }

    public enum SPJobLockType { None = 0, ContentDatabase = 1, Job = 2 }

    public class SPJobDefinition
    {
        public SPJobDefinition() { }

        public SPJobDefinition(string name, SPWebApplication webApplication, SPServer server, SPJobLockType lockType)
        {
            // The server and lock type are dropped, unlike SharePoint, which keeps them as the
            // job's Server and LockType.
            Name = name; Parent = webApplication;
        }

        public string Name { get; private set; }
        /// <summary>Settable (the stand-in's job page toggles it); a disabled job is not run by the timer.</summary>
        public bool IsDisabled { get; set; }
        public Hashtable Properties { get; } = new Hashtable();
        public SPSchedule Schedule { get; set; }
        public object Parent { get; private set; }

        // As in SharePoint, a job is listed by its parent only: a web application's jobs are not
        // among the timer service's (which holds the parentless, farm-wide ones).
        IEnumerable<List<SPJobDefinition>> Registries()
        {
            if (Parent is SPWebApplication wa) yield return wa.Jobs;
            else if (SPFarm.Local?.TimerService != null) yield return SPFarm.Local.TimerService.Jobs;
        }

        /// <summary>Registers the job with its parent, replacing one of the same name.</summary>
        public void Update()
        {
            foreach (var r in Registries())
                lock (r) { r.RemoveAll(j => j.Name == Name); r.Add(this); }
        }

        public void Delete()
        {
            foreach (var r in Registries())
                lock (r) r.RemoveAll(j => j == this || j.Name == Name && j.Parent == Parent);
        }

        public virtual void Execute(Guid targetInstanceId) { }
        protected virtual bool HasAdditionalUpdateAccess() => false;
    }

    public class SPJobDefinitionCollection : StandInCollection<SPJobDefinition>
    {
        internal SPJobDefinitionCollection(List<SPJobDefinition> items) : base(items) { }
    }

    public abstract class SPSchedule
    {
        /// <summary>Whether the job is due at now, having last run at last (null: never).</summary>
        internal abstract bool IsDue(DateTime? last, DateTime now);
    }

    public class SPMinuteSchedule : SPSchedule
    {
        public int BeginSecond { get; set; }
        public int EndSecond { get; set; }
        public int Interval { get; set; }
        /// <summary>
        /// BeginSecond and EndSecond are ignored: a job is due once Interval minutes (at least one)
        /// have passed since its last run, while SharePoint starts it within those seconds.
        /// </summary>
        internal override bool IsDue(DateTime? last, DateTime now) => last == null || now - last.Value >= TimeSpan.FromMinutes(Math.Max(1, Interval));
    }

    public class SPDailySchedule : SPSchedule
    {
        public int BeginHour { get; set; }
        public int EndHour { get; set; }
        public int BeginMinute { get; set; }
        public int EndMinute { get; set; }
        public int BeginSecond { get; set; }
        public int EndSecond { get; set; }
        internal override bool IsDue(DateTime? last, DateTime now)
        {
            var t = now.TimeOfDay;
            return (last == null || last.Value.Date < now.Date)
                && t >= new TimeSpan(BeginHour, BeginMinute, BeginSecond) && t <= new TimeSpan(EndHour, EndMinute, EndSecond);
        }
    }
}
