// Stand-in for the SharePoint 2013 server object model, which can't be had here: sites, webs,
// users, context, folders and files. Every SPSite/SPWeb is a fresh wrapper over the shared
// content of Farm.cs.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Web;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Workflow;

namespace Microsoft.SharePoint
{
    public class SPException : Exception
    {
        public SPException() { }
        public SPException(string message) : base(message) { }
        public SPException(string message, Exception innerException) : base(message, innerException) { }
    }

    /// <summary>Stand-in helper: a collection over a list of the content, enumerating a snapshot of it (callers may delete while enumerating).</summary>
    public abstract class StandInCollection<T> : IEnumerable
    {
        internal readonly List<T> Items;
        internal StandInCollection(List<T> items) { Items = items; }
        public IEnumerator GetEnumerator() => Items.ToList().GetEnumerator();
    }

    public class SPSite : IDisposable
    {
        internal readonly SiteData Data;
        internal readonly SPUser User;
        SPWeb rootWeb;

        internal SPSite(SiteData data, SPUser user) { Data = data; User = user; }

        static SiteData Find(Guid id) => Store.Site(id) ?? throw new FileNotFoundException("The site with the id " + id + " could not be found.");

        /// <summary>The site collection whose url is the longest prefix of requestUrl.</summary>
        public SPSite(string requestUrl)
        {
            var u = requestUrl.TrimEnd('/') + "/";
            Data = Store.Sites.Where(s => u.StartsWith(s.Url.TrimEnd('/') + "/", StringComparison.OrdinalIgnoreCase)).OrderByDescending(s => s.Url.Length).FirstOrDefault()
                ?? throw new FileNotFoundException("The Web application at " + requestUrl + " could not be found.");
        }
        public SPSite(Guid id) : this(Find(id), null) { }
        public SPSite(Guid id, SPUserToken userToken) : this(Find(id), userToken?.User) { }
        /// <summary>
        /// The zone is ignored, so the site keeps its one address, where SharePoint uses that
        /// zone's url.
        /// </summary>
        public SPSite(Guid id, SPUrlZone zone) : this(Find(id), null) { }
        public SPSite(Guid id, SPUrlZone zone, SPUserToken userToken) : this(Find(id), userToken?.User) { }

        public Guid ID => Data.Id;
        public string Url => Data.Url;
        public SPWeb RootWeb => rootWeb ?? (rootWeb = new SPWeb(this, Data.Webs[0]));
        public SPWebApplication WebApplication => Data.WebApp;
        public SPWebCollection AllWebs => new SPWebCollection(this, Data.Webs.ToList());
        public SPFeatureCollection Features => new SPFeatureCollection(this);
        public SPWorkflowManager WorkflowManager => new SPWorkflowManager();

        public SPWeb OpenWeb(Guid gWebId) =>
            new SPWeb(this, Data.Webs.FirstOrDefault(w => w.Id == gWebId) ?? throw new FileNotFoundException("There is no Web with the id " + gWebId + "."));

        /// <summary>For the web host: the deepest web of this site whose url the (absolute or server-relative) url lies in.</summary>
        internal SPWeb WebForUrl(string url)
        {
            var path = (Uri.TryCreate(url, UriKind.Absolute, out var abs) ? abs.AbsolutePath : url.Split('?')[0]).TrimEnd('/') + "/";
            var w = Data.Webs.Where(it => path.StartsWith(it.ServerRelativeUrl.TrimEnd('/') + "/", StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(it => it.ServerRelativeUrl.Length).FirstOrDefault() ?? Data.Webs[0];
            return new SPWeb(this, w);
        }

        /// <summary>
        /// Close and Dispose free nothing, where SharePoint releases the site's resources.
        /// </summary>
        public void Close() { }
        public void Dispose() { }
    }

    public class SPWebCollection : IEnumerable
    {
        readonly SPSite site; readonly List<WebData> items;
        internal SPWebCollection(SPSite site, List<WebData> items) { this.site = site; this.items = items; }
        public SPWeb this[Guid id] => new SPWeb(site, items.FirstOrDefault(w => w.Id == id) ?? throw new ArgumentException("There is no Web with the id " + id + "."));
        public IEnumerator GetEnumerator() => items.Select(w => new SPWeb(site, w)).ToList().GetEnumerator();
    }

    public class SPWeb : IDisposable
    {
        internal readonly WebData Data;
        readonly SPSite site;

        internal SPWeb(SPSite site, WebData data) { this.site = site; Data = data; }

        public Guid ID => Data.Id;
        public string Url => Data.Site.WebApp.Url.TrimEnd('/') + (Data.ServerRelativeUrl == "/" ? "" : Data.ServerRelativeUrl);
        public string Title => Data.Title;
        public string ServerRelativeUrl => Data.ServerRelativeUrl;
        public SPSite Site => site;
        public bool IsRootWeb => Data.Parent == null;
        public SPUser CurrentUser => site.User ?? Store.CurrentUser(Data.Site);
        public bool AllowUnsafeUpdates { get; set; }
        public SPListCollection Lists => new SPListCollection(this);
        public SPListTemplateCollection ListTemplates => new SPListTemplateCollection(this);
        public SPFeatureCollection Features => new SPFeatureCollection(this);
        public SPUserCustomActionCollection UserCustomActions => new SPUserCustomActionCollection(Data);
        public SPWorkflowAssociationCollection WorkflowAssociations => new SPWorkflowAssociationCollection(Data.Assocs);
        public SPWorkflowCollection Workflows { get { lock (Store.Sync) return new SPWorkflowCollection(Data.Workflows.ToList()); } }
        public SPPropertyBag Properties => Data.Properties;
        public SPRegionalSettings RegionalSettings => new SPRegionalSettings();
        public SPUserCollection AllUsers => new SPUserCollection(Data.Site.Users);

        /// <summary>Web-relative path of a url given absolute, server-relative or web-relative.</summary>
        internal string WebPath(string url)
        {
            if (Uri.TryCreate(url, UriKind.Absolute, out var abs) && abs.Scheme.StartsWith("http")) url = abs.AbsolutePath;
            url = Uri.UnescapeDataString(url);
            var w = Data.ServerRelativeUrl.TrimEnd('/');
            if (url.StartsWith("/") && (w == "" || url.Equals(w, StringComparison.OrdinalIgnoreCase) || url.StartsWith(w + "/", StringComparison.OrdinalIgnoreCase)))
                url = url.Substring(w.Length);
            return url.Trim('/');
        }

        public SPFolder GetFolder(string strUrl) => new SPFolder(this, WebPath(strUrl));

        /// <summary>The list whose url (or a page in it) the url names; FileNotFoundException when none.</summary>
        public SPList GetList(string strUrl)
        {
            var path = WebPath(strUrl);
            lock (Store.Sync)
            {
                var l = Data.Lists.Where(it => path.Equals(it.Url, StringComparison.OrdinalIgnoreCase) || path.StartsWith(it.Url + "/", StringComparison.OrdinalIgnoreCase))
                    .OrderByDescending(it => it.Url.Length).FirstOrDefault();
                if (l == null) throw new FileNotFoundException("The list " + strUrl + " could not be found.");
                return new SPList(this, l);
            }
        }

        /// <summary>
        /// Update does nothing here, whereas SharePoint saves changed web settings with it.
        /// </summary>
        public void Update() { }
        public void Close() { }
        public void Dispose() { }
    }

    public sealed class SPUserToken
    {
        internal readonly SPUser User;
        internal SPUserToken(SPUser user) { User = user; }
    }

    public class SPUser
    {
        internal SPUser(int id, string login, string name, bool siteAdmin) { ID = id; LoginName = login; Name = name; IsSiteAdmin = siteAdmin; }
        public int ID { get; }
        public string Name { get; }
        public string LoginName { get; }
        public bool IsSiteAdmin { get; }
        public SPUserToken UserToken => new SPUserToken(this);
    }

    public class SPUserCollection : StandInCollection<SPUser>
    {
        internal SPUserCollection(List<SPUser> items) : base(items) { }
    }

    /// <summary>
    /// The current request's context. Stand-in: Current is settable (the web host sets it per request,
    /// kept in HttpContext.Current.Items; outside a request a static value); null by default.
    /// </summary>
    public class SPContext
    {
        const string Key = "Microsoft.SharePoint.SPContext";
        static SPContext staticCurrent;

        /// <summary>Stand-in: a context for this web (and its site).</summary>
        public SPContext(SPWeb web) { Web = web; Site = web.Site; }

        public static SPContext Current
        {
            get => HttpContext.Current != null ? HttpContext.Current.Items[Key] as SPContext : staticCurrent;
            set { if (HttpContext.Current != null) HttpContext.Current.Items[Key] = value; else staticCurrent = value; }
        }

        public SPSite Site { get; }
        public SPWeb Web { get; }
    }

    public static class SPSecurity
    {
        public delegate void CodeToRunElevated();
        /// <summary>
        /// The delegate runs under the caller's identity; SharePoint runs it as the application
        /// pool account.
        /// </summary>
        public static void RunWithElevatedPrivileges(CodeToRunElevated secureCode) => secureCode();
    }

    public class SPPropertyBag : StringDictionary { }

    public class SPRegionalSettings
    {
        internal SPRegionalSettings() { }
        public SPTimeZone TimeZone => new SPTimeZone();
        /// <summary>
        /// Read from the current thread's culture; SharePoint takes it from the web's regional
        /// settings.
        /// </summary>
        public bool Time24 => !CultureInfo.CurrentCulture.DateTimeFormat.ShortTimePattern.Contains("h");
    }

    public class SPTimeZone
    {
        internal SPTimeZone() { }
        /// <summary>
        /// Conversion uses the server's local time zone, while SharePoint converts to the web's
        /// regional time zone.
        /// </summary>
        public DateTime UTCToLocalTime(DateTime date) => DateTime.SpecifyKind(date, DateTimeKind.Utc).ToLocalTime();
    }

    [Flags]
    public enum SPBasePermissions : ulong
    {
        EmptyMask = 0, ViewListItems = 1, AddListItems = 2, EditListItems = 4, DeleteListItems = 8, ManageLists = 0x800, ManageWeb = 0x40000000, FullMask = ulong.MaxValue
    }

    public enum SPUserCustomActionRegistrationType { None = 0, List = 1, ContentType = 2, ProgId = 3, FileType = 4 }

    public class SPUserCustomAction
    {
        internal WebData Web;
        internal Guid FeatureId;
        internal SPUserCustomAction(WebData web) { Web = web; }

        public string CommandUIExtension { get; set; }
        public string Description { get; set; }
        public string Group { get; set; }
        public string ImageUrl { get; set; }
        public string Location { get; set; }
        public string Name { get; set; }
        public string RegistrationId { get; set; }
        public SPUserCustomActionRegistrationType RegistrationType { get; set; }
        public SPBasePermissions Rights { get; set; }
        public string ScriptBlock { get; set; }
        public string ScriptSrc { get; set; }
        public int Sequence { get; set; }
        public string Title { get; set; }
        public string Url { get; set; }

        public void Update() { lock (Store.Sync) if (!Web.CustomActions.Contains(this)) Web.CustomActions.Add(this); }
        public void Delete() { lock (Store.Sync) Web.CustomActions.Remove(this); }
    }

    public class SPUserCustomActionCollection : IEnumerable
    {
        readonly WebData web;
        internal SPUserCustomActionCollection(WebData web) { this.web = web; }
        public SPUserCustomAction Add() => new SPUserCustomAction(web);
        public IEnumerator GetEnumerator() { lock (Store.Sync) return web.CustomActions.ToList().GetEnumerator(); }
    }

    public enum SPFileSystemObjectType { Invalid = -1, File = 0, Folder = 1, Web = 2 }

    /// <summary>A folder of a web: a folder of its files (File elements), a list's root folder or a list folder item.</summary>
    public class SPFolder
    {
        internal readonly SPWeb Web;
        internal readonly string Path; // web-relative, no slashes at the ends

        internal SPFolder(SPWeb web, string path) { Web = web; Path = path; }

        string Prefix => Path == "" ? "" : Path + "/";

        IEnumerable<string> FilePaths { get { lock (Store.Sync) return Web.Data.Files.Keys.Where(k => k.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase)).ToList(); } }

        IEnumerable<string> ItemFolderPaths
        {
            get
            {
                lock (Store.Sync)
                    return Web.Data.Lists.SelectMany(l => new[] { l.Url }.Concat(l.Items.Where(i => i.FsType == SPFileSystemObjectType.Folder)
                        .Select(i => l.Url + "/" + (i.Folder == "" ? "" : i.Folder + "/") + i.Values["FileLeafRef"]))).ToList();
            }
        }

        public bool Exists => Path == "" || FilePaths.Any() || ItemFolderPaths.Any(p => p.Equals(Path, StringComparison.OrdinalIgnoreCase) || p.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase));

        public SPFolderCollection SubFolders
        {
            get
            {
                var names = FilePaths.Concat(ItemFolderPaths.Select(p => p + "/")).Where(p => p.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase))
                    .Select(p => p.Substring(Prefix.Length)).Where(p => p.Contains('/')).Select(p => p.Substring(0, p.IndexOf('/')))
                    .Distinct(StringComparer.OrdinalIgnoreCase);
                return new SPFolderCollection(names.Select(n => new SPFolder(Web, Prefix + n)).ToList());
            }
        }

        public SPFileCollection Files =>
            new SPFileCollection(FilePaths.Where(p => p.IndexOf('/', Prefix.Length) < 0).Select(p => new SPFile(Web.Data, p)).ToList());
    }

    public class SPFolderCollection : StandInCollection<SPFolder>
    {
        internal SPFolderCollection(List<SPFolder> items) : base(items) { }
    }

    public class SPFile
    {
        readonly WebData web; readonly string path;
        internal SPFile(WebData web, string path) { this.web = web; this.path = path; }
        public string Name => path.Substring(path.LastIndexOf('/') + 1);
        public bool Exists { get { lock (Store.Sync) return web.Files.ContainsKey(path); } }
        public Stream OpenBinaryStream() { lock (Store.Sync) return new MemoryStream(web.Files[path], false); }
    }

    public class SPFileCollection : StandInCollection<SPFile>
    {
        internal SPFileCollection(List<SPFile> items) : base(items) { }
    }
}
