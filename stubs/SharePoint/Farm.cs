// Stand-in for the SharePoint 2013 server object model, which can't be had here: an in-memory
// farm loaded from an XML farm file. This file holds the shared content store and its loader.
//
// Farm file format (file named by the environment variable SHAREPOINT_FARM; no variable or no
// file => SPFarm.Local is null). Paths are relative to the farm file's folder; guids may be
// written with or without braces.
//
// <Farm timerServiceName="SPTimerV4" currentUser="i:0#.w|dom\admin">
//   <Server name="localhost" services="Web Timer" />      services: Web => SPWebServiceInstance of
//                                                          SPWebService.ContentService, Timer => SPTimerServiceInstance
//   <Solution id="guid" name="x.wsp" features="relative/folder" />   folder scanned recursively for Feature.xml
//   <WebApplication url="http://127.0.0.1:8080">
//     <Site id="guid" url="/">                             SPSite.Url = webapp url + url
//       <User id="1" login="i:0#.w|dom\admin" name="Admin" siteAdmin="true" current="true" />
//       <Feature id="guid" />                              activated through Features.Add once the whole farm is built
//       <Web id="guid" url="/" title="Root">               first Web = RootWeb; nested Web = subweb (url relative to the site)
//         <Feature id="guid" />
//         <Property key="k" value="v" />
//         <WorkflowAssociation id="guid" baseId="guid" name=".." template=".." allowManual="true" declarative="true" faulting="false" />
//         <File url="Workflows/WF/WF.xoml.wfconfig.xml" src="relative/path.xml" />   (or the text as element content)
//         <List id="guid" title="Docs" url="Lists/Docs" contentTypesEnabled="false">
//           <Field name="Title" type="Text" displayName="Title" id="guid" required="false" hidden="false" readOnly="false" />
//           <ContentType id="0x0100.." name="Item"> <WorkflowAssociation .../> </ContentType>
//           <View id="guid" title="All Items" default="true" hidden="false" rowLimit="30"><Query>..</Query></View>
//           <WorkflowAssociation .../>
//           <Item Title="a" Status="x" />                  attribute per field; IDs 1,2,3...
//           <Folder name="f"> <Item .../> <Folder ...>..</Folder> </Folder>
//         </List>
//         <Web id="guid" url="/sub" title="Sub"> ... </Web>
//       </Web>
//     </Site>
//   </WebApplication>
// </Farm>
//
// Additions to the shared format (all optional):
//   Farm centralAdminUrl="http://host:port"   url of SPAdministrationWebApplication.Local (default http://localhost:2013).
//   User current="true"        marks the current user when Farm currentUser is absent.
//   Field id/required/hidden/readOnly   the field's Guid and flags (as in schema.xml).
//   Folder name="f"            a folder item of the list holding the nested Items/Folders
//                              (FileSystemObjectType.Folder, reached with SPQuery.Folder).
//   List template="Name"       after the farm file's features are activated, the Items/Folders go into the
//                              web's list of that title (e.g. one a feature receiver created), or into a list
//                              created then from that activated list template's schema.xml.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Workflow;

namespace Microsoft.SharePoint
{
    internal sealed class SiteData
    {
        public Guid Id; public string RelUrl; public SPWebApplication WebApp;
        public readonly List<SPUser> Users = new List<SPUser>();
        public readonly List<Guid> Features = new List<Guid>();
        public readonly List<WebData> Webs = new List<WebData>();
        public SPUser CurrentUser;
        public string Url => WebApp.Url.TrimEnd('/') + (RelUrl == "/" ? "" : RelUrl);
    }

    internal sealed class WebData
    {
        public Guid Id; public SiteData Site; public WebData Parent; public string RelUrl = "/"; public string Title;
        public readonly SPPropertyBag Properties = new SPPropertyBag();
        public readonly List<ListData> Lists = new List<ListData>();
        public readonly List<Guid> Features = new List<Guid>();
        public readonly List<SPUserCustomAction> CustomActions = new List<SPUserCustomAction>();
        public readonly List<SPWorkflowAssociation> Assocs = new List<SPWorkflowAssociation>();
        public readonly List<SPWorkflow> Workflows = new List<SPWorkflow>();
        public readonly Dictionary<string, byte[]> Files = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
        // server-relative url of the web, without trailing slash except for "/"
        public string ServerRelativeUrl
        {
            get
            {
                var s = (Site.RelUrl == "/" ? "" : Site.RelUrl.TrimEnd('/')) + (RelUrl == "/" ? "" : RelUrl);
                return s == "" ? "/" : s;
            }
        }
    }

    internal sealed class ListData
    {
        public Guid Id = Guid.NewGuid(); public WebData Web; public string Title, Description, Url; public bool ContentTypesEnabled;
        public readonly List<FieldData> Fields = new List<FieldData>();
        public readonly List<CtData> ContentTypes = new List<CtData>();
        public readonly List<ViewData> Views = new List<ViewData>();
        public readonly List<SPWorkflowAssociation> Assocs = new List<SPWorkflowAssociation>();
        public readonly List<ItemData> Items = new List<ItemData>();
        // form type (NewForm, EditForm, DisplayForm) => web part type names, from the template's schema.xml
        public readonly Dictionary<string, List<string>> Forms = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        public int NextId = 1;
        public FieldData Field(string name) =>
            Fields.FirstOrDefault(f => f.InternalName == name) ?? Fields.FirstOrDefault(f => f.StaticName == name) ?? Fields.FirstOrDefault(f => f.Title == name);
    }

    internal sealed class FieldData
    {
        public Guid Id = Guid.NewGuid(); public string InternalName, StaticName, Title, Type = "Text", Default; public bool Required, Hidden, ReadOnly;
    }

    internal sealed class CtData
    {
        public SPContentTypeId Id; public string Name;
        public readonly List<SPWorkflowAssociation> Assocs = new List<SPWorkflowAssociation>();
    }

    internal sealed class ViewData
    {
        public Guid Id = Guid.NewGuid(); public string Title, Query = ""; public bool DefaultView, Hidden, Tabular = true, Paged = true; public uint RowLimit = 30;
        public readonly List<string> ViewFields = new List<string>();
    }

    internal sealed class ItemData
    {
        public int Id; public SPFileSystemObjectType FsType = SPFileSystemObjectType.File; public string Folder = "";
        public readonly Dictionary<string, object> Values = new Dictionary<string, object>();
        public readonly List<SPWorkflow> Workflows = new List<SPWorkflow>();
    }

    /// <summary>The shared in-memory content of the loaded farm.</summary>
    internal static class Store
    {
        public static readonly object Sync = new object();

        public static IEnumerable<SiteData> Sites => SPFarm.Local == null ? Enumerable.Empty<SiteData>() : SPFarm.Local.WebApps.SelectMany(w => w.SiteList);

        public static SiteData Site(Guid id) => Sites.FirstOrDefault(s => s.Id == id);

        public static Guid ParseGuid(string s) => Guid.Parse(s.Trim().Trim('{', '}'));

        public static bool Bool(string s) => s != null && (s.Equals("true", StringComparison.OrdinalIgnoreCase) || s == "1");

        static readonly string[][] StdFields =
        {
            new[] { "ID", "Counter", "ID" }, new[] { "Title", "Text", "Title" }, new[] { "Created", "DateTime", "Created" },
            new[] { "Modified", "DateTime", "Modified" }, new[] { "Author", "User", "Created By" }, new[] { "Editor", "User", "Modified By" },
            new[] { "ContentTypeId", "ContentTypeId", "Content Type ID" }, new[] { "ContentType", "Computed", "Content Type" },
            new[] { "LinkTitle", "Computed", "Title" },
        };

        public static ListData NewList(WebData web, string title, string url)
        {
            var l = new ListData { Web = web, Title = title, Url = url };
            foreach (var f in StdFields)
                l.Fields.Add(new FieldData
                {
                    InternalName = f[0], StaticName = f[0], Type = f[1], Title = f[2], Required = f[0] == "Title",
                    ReadOnly = f[0] != "Title" && f[0] != "ContentType", Hidden = f[0] == "ContentTypeId"
                });
            web.Lists.Add(l);
            return l;
        }

        /// <summary>Adds or replaces a field (a standard one of the same name is replaced in place).</summary>
        public static FieldData AddField(ListData l, FieldData f)
        {
            var i = l.Fields.FindIndex(x => x.InternalName == f.InternalName);
            if (i >= 0) l.Fields[i] = f; else l.Fields.Add(f);
            return f;
        }

        /// <summary>Converts a value read from a file (text) to the CLR type of the field.</summary>
        public static object FromText(FieldData f, string s)
        {
            if (s == null) return null;
            switch (f?.Type)
            {
                case "Boolean": return Bool(s);
                case "DateTime": return DateTime.Parse(s, CultureInfo.InvariantCulture);
                case "Number": case "Currency": return double.Parse(s, CultureInfo.InvariantCulture);
                case "Integer": case "Counter": return int.Parse(s, CultureInfo.InvariantCulture);
                case "Guid": return ParseGuid(s);
                case "ContentTypeId": return new SPContentTypeId(s);
                default: return s;
            }
        }

        /// <summary>A new item added to the list, with its ID, dates, author/editor ("id;#name") and first content type.</summary>
        public static ItemData NewItem(ListData l, SPUser user)
        {
            var item = new ItemData { Id = l.NextId++ };
            var now = DateTime.Now;
            var u = user == null ? null : user.ID + ";#" + user.Name;
            item.Values["ID"] = item.Id; item.Values["Created"] = now; item.Values["Modified"] = now; item.Values["Author"] = u; item.Values["Editor"] = u;
            var ct = l.ContentTypes.FirstOrDefault();
            if (ct != null) { item.Values["ContentTypeId"] = ct.Id; item.Values["ContentType"] = ct.Name; }
            foreach (var f in l.Fields.Where(f => f.Default != null))
                item.Values[f.InternalName] = f.Type == "DateTime" && f.Default.Trim().Equals("[today]", StringComparison.OrdinalIgnoreCase) ? now.Date : FromText(f, f.Default);
            l.Items.Add(item);
            return item;
        }

        public static SPUser CurrentUser(SiteData s) => s.CurrentUser ?? s.Users.FirstOrDefault();

        public static SPWeb OpenWeb(WebData w) => new SPWeb(new SPSite(w.Site, null), w);
    }

    /// <summary>Reads a farm file into SPFarm objects and content.</summary>
    internal static class FarmLoader
    {
        public static SPFarm Load(string path)
        {
            var doc = XDocument.Load(path);
            var dir = Path.GetDirectoryName(Path.GetFullPath(path));
            var root = doc.Root;
            var farm = new SPFarm();
            farm.CurrentUserLogin = (string)root.Attribute("currentUser");
            farm.TimerService = new SPTimerService { Name = (string)root.Attribute("timerServiceName") ?? "SPTimerV4", Farm = farm };
            farm.ContentService = new SPWebService { Name = "", Farm = farm };
            farm.AdminService = new SPWebService { Name = "WSS_Administration", Farm = farm };
            farm.ServiceList.Add(farm.ContentService);
            farm.ServiceList.Add(farm.TimerService);
            farm.ServiceList.Add(farm.AdminService);
            foreach (var x in root.Elements("Server"))
            {
                var server = new SPServer { Name = (string)x.Attribute("name") };
                farm.Servers.Add(server);
                var services = ((string)x.Attribute("services") ?? "").Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries);
                if (services.Contains("Web", StringComparer.OrdinalIgnoreCase))
                    farm.ContentService.InstanceList.Add(new SPWebServiceInstance { Server = server });
                if (services.Contains("Timer", StringComparer.OrdinalIgnoreCase))
                    farm.TimerService.InstanceList.Add(new SPTimerServiceInstance { Server = server });
            }
            foreach (var x in root.Elements("Solution"))
            {
                var sol = new SPSolution { Id = Store.ParseGuid((string)x.Attribute("id")), Name = (string)x.Attribute("name"), Farm = farm };
                farm.SolutionList.Add(sol);
                var feat = (string)x.Attribute("features");
                if (feat != null) FeatureDefinitions.Scan(farm, Path.Combine(dir, feat));
            }
            foreach (var x in root.Elements("WebApplication"))
            {
                var wa = new SPWebApplication { Url = ((string)x.Attribute("url")).TrimEnd('/') + "/", Farm = farm };
                farm.WebApps.Add(wa);
                farm.ContentService.WebAppList.Add(wa);
            }
            farm.Admin = new SPAdministrationWebApplication { Url = ((string)root.Attribute("centralAdminUrl") ?? "http://localhost:2013").TrimEnd('/') + "/", Farm = farm };
            farm.AdminService.WebAppList.Add(farm.Admin);
            return farm;
        }

        /// <summary>Builds the content (after SPFarm.Local is set, so receivers can reach the farm), then activates features.</summary>
        public static void LoadContent(SPFarm farm, string path)
        {
            var root = XDocument.Load(path).Root;
            var dir = Path.GetDirectoryName(Path.GetFullPath(path));
            var activations = new List<(XElement x, object scope)>();
            var templated = new List<(WebData web, XElement x)>();
            var waEls = root.Elements("WebApplication").ToList();
            lock (Store.Sync)
                for (int i = 0; i < waEls.Count; i++)
                    foreach (var sx in waEls[i].Elements("Site"))
                    {
                        var site = new SiteData { Id = Store.ParseGuid((string)sx.Attribute("id")), RelUrl = (string)sx.Attribute("url") ?? "/", WebApp = farm.WebApps[i] };
                        farm.WebApps[i].SiteList.Add(site);
                        foreach (var ux in sx.Elements("User"))
                        {
                            var u = new SPUser((int)ux.Attribute("id"), (string)ux.Attribute("login"), (string)ux.Attribute("name") ?? (string)ux.Attribute("login"), Store.Bool((string)ux.Attribute("siteAdmin")));
                            site.Users.Add(u);
                            if (Store.Bool((string)ux.Attribute("current")) || (farm.CurrentUserLogin != null && string.Equals(u.LoginName, farm.CurrentUserLogin, StringComparison.OrdinalIgnoreCase)))
                                site.CurrentUser = u;
                        }
                        if (site.Users.Count == 0) site.Users.Add(new SPUser(1073741823, "SHAREPOINT\\system", "System Account", true));
                        foreach (var fx in sx.Elements("Feature")) activations.Add((fx, site));
                        foreach (var wx in sx.Elements("Web")) LoadWeb(site, null, wx, dir, activations, templated);
                    }
            foreach (var a in activations)
            {
                var id = Store.ParseGuid((string)a.x.Attribute("id"));
                try
                {
                    if (a.scope is SiteData s) new SPSite(s, null).Features.Add(id);
                    else Store.OpenWeb((WebData)a.scope).Features.Add(id);
                }
                catch (Exception ex) { Console.Error.WriteLine("Farm file: activating feature " + id + " failed: " + ex); }
            }
            foreach (var t in templated)
            {
                var web = Store.OpenWeb(t.web);
                var l = web.Lists.TryGetList((string)t.x.Attribute("title"))?.Data;
                if (l == null)
                {
                    var tpl = web.ListTemplates.Cast<SPListTemplate>().First(it => it.InternalName == (string)t.x.Attribute("template"));
                    l = web.Lists[web.Lists.Add((string)t.x.Attribute("title"), "", tpl)].Data;
                }
                lock (Store.Sync) FillList(l, t.x);
            }
        }

        static void LoadWeb(SiteData site, WebData parent, XElement wx, string dir, List<(XElement, object)> activations, List<(WebData, XElement)> templated)
        {
            var web = new WebData { Id = Store.ParseGuid((string)wx.Attribute("id")), Site = site, Parent = parent, Title = (string)wx.Attribute("title") ?? "" };
            var url = (string)wx.Attribute("url") ?? "/";
            web.RelUrl = parent == null ? "/" : "/" + url.Trim('/');
            site.Webs.Add(web);
            Store.NewList(web, "Web Part Gallery", "_catalogs/wp").Fields.Add(new FieldData { InternalName = "FileLeafRef", StaticName = "FileLeafRef", Title = "Name", Type = "File", Required = true });
            foreach (var fx in wx.Elements("Feature")) activations.Add((fx, web));
            foreach (var px in wx.Elements("Property")) web.Properties[(string)px.Attribute("key")] = (string)px.Attribute("value");
            foreach (var ax in wx.Elements("WorkflowAssociation")) web.Assocs.Add(Assoc(ax));
            foreach (var fx in wx.Elements("File"))
            {
                var src = (string)fx.Attribute("src");
                web.Files[((string)fx.Attribute("url")).Trim('/')] = src != null ? File.ReadAllBytes(Path.Combine(dir, src)) : Encoding.UTF8.GetBytes(fx.Value);
            }
            foreach (var lx in wx.Elements("List"))
            {
                if (lx.Attribute("template") != null) { templated.Add((web, lx)); continue; }
                var l = Store.NewList(web, (string)lx.Attribute("title"), (string)lx.Attribute("url") ?? "Lists/" + (string)lx.Attribute("title"));
                if (lx.Attribute("id") != null) l.Id = Store.ParseGuid((string)lx.Attribute("id"));
                l.ContentTypesEnabled = Store.Bool((string)lx.Attribute("contentTypesEnabled"));
                foreach (var f in lx.Elements("Field")) Store.AddField(l, ReadField(f, true));
                foreach (var c in lx.Elements("ContentType"))
                {
                    var ct = new CtData { Id = new SPContentTypeId((string)c.Attribute("id")), Name = (string)c.Attribute("name") };
                    ct.Assocs.AddRange(c.Elements("WorkflowAssociation").Select(Assoc));
                    l.ContentTypes.Add(ct);
                }
                if (l.ContentTypes.Count == 0) l.ContentTypes.Add(new CtData { Id = new SPContentTypeId("0x01"), Name = "Item" });
                l.Views.AddRange(lx.Elements("View").Select(v => ReadView(v, true)));
                l.Assocs.AddRange(lx.Elements("WorkflowAssociation").Select(Assoc));
                FillList(l, lx);
            }
            foreach (var sub in wx.Elements("Web")) LoadWeb(site, web, sub, dir, activations, templated);
        }

        /// <summary>Adds the Item and Folder elements of x to the list.</summary>
        static void FillList(ListData l, XElement x, string folder = "")
        {
            foreach (var e in x.Elements())
            {
                if (e.Name != "Item" && e.Name != "Folder") continue;
                var item = Store.NewItem(l, null);
                item.Folder = folder;
                if (e.Name == "Folder")
                {
                    var name = (string)e.Attribute("name");
                    item.FsType = SPFileSystemObjectType.Folder;
                    item.Values["Title"] = name; item.Values["FileLeafRef"] = name;
                    FillList(l, e, folder == "" ? name : folder + "/" + name);
                    continue;
                }
                foreach (var a in e.Attributes())
                {
                    var f = l.Field(a.Name.LocalName);
                    item.Values[f?.InternalName ?? a.Name.LocalName] = Store.FromText(f, a.Value);
                }
            }
        }

        /// <summary>A Field element of a schema.xml, or (farm) of the farm file, which names the attributes in camelCase and has no StaticName or Default.</summary>
        public static FieldData ReadField(XElement f, bool farm)
        {
            string A(string schemaName, string farmName) => (string)f.Attribute(farm ? farmName : schemaName);
            var name = A("Name", "name") ?? A("StaticName", "name");
            return new FieldData
            {
                Id = A("ID", "id") != null ? Store.ParseGuid(A("ID", "id")) : Guid.NewGuid(),
                InternalName = name, StaticName = A("StaticName", "name") ?? name, Title = A("DisplayName", "displayName") ?? name, Type = A("Type", "type") ?? "Text",
                Required = Store.Bool(A("Required", "required")), Hidden = Store.Bool(A("Hidden", "hidden")), ReadOnly = Store.Bool(A("ReadOnly", "readOnly")),
                Default = farm ? null : (string)f.Element("Default"),
            };
        }

        /// <summary>A View element of a schema.xml, or (farm) of the farm file, which has its own attribute names, an id and the row limit as an attribute.</summary>
        public static ViewData ReadView(XElement v, bool farm)
        {
            string A(string schemaName, string farmName) => (string)v.Attribute(farm ? farmName : schemaName);
            var vd = new ViewData
            {
                Title = A("DisplayName", "title") ?? (farm ? null : ""), DefaultView = Store.Bool(A("DefaultView", "default")), Hidden = Store.Bool(A("Hidden", "hidden")),
                Query = Inner(v.Element("Query")), RowLimit = (farm ? (uint?)v.Attribute("rowLimit") : uint.TryParse((string)v.Element("RowLimit"), out var rl) ? rl : (uint?)null) ?? 30,
            };
            if (farm && v.Attribute("id") != null) vd.Id = Store.ParseGuid((string)v.Attribute("id"));
            vd.ViewFields.AddRange(v.Elements("ViewFields").Elements("FieldRef").Select(e => (string)e.Attribute("Name")));
            return vd;
        }

        public static string Inner(XElement e) => e == null ? "" : string.Concat(e.Nodes().Select(n => n.ToString(SaveOptions.DisableFormatting)));

        static SPWorkflowAssociation Assoc(XElement x) => new SPWorkflowAssociation
        {
            Id = Store.ParseGuid((string)x.Attribute("id")),
            BaseId = x.Attribute("baseId") != null ? Store.ParseGuid((string)x.Attribute("baseId")) : Guid.Empty,
            Name = (string)x.Attribute("name"),
            BaseTemplate = new SPWorkflowTemplate { Name = (string)x.Attribute("template") ?? (string)x.Attribute("name") },
            AllowManual = Store.Bool((string)x.Attribute("allowManual")),
            IsDeclarative = Store.Bool((string)x.Attribute("declarative")),
            Faulting = Store.Bool((string)x.Attribute("faulting")),
        };
    }
}
