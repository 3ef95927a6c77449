// Stand-in for the SharePoint 2013 server object model, which can't be had here: features read from
// the solution's Feature.xml files, their activation on sites and webs (element manifests made
// available, receivers called) and lists created from their list templates' schema.xml.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Xml.Linq;
using Microsoft.SharePoint.Administration;

namespace Microsoft.SharePoint
{
    /// <summary>
    /// Features are read from every Feature.xml under a solution's folder into definitions keyed by
    /// id on the farm. SPFeatureCollection.Add and Remove on a site or web run Activate and
    /// Deactivate, which keep the active ids in the site's or web's data under Store.Sync. The list
    /// templates of active features let CreateList build lists from their schema.xml.
    /// </summary>
    internal sealed class FeatureDefinition
    {
        public Guid Id; public string Title, Scope, ReceiverAssembly, ReceiverClass;
        // element manifests' elements, with the folder of their Elements.xml
        public readonly List<(XElement el, string dir)> Elements = new List<(XElement, string)>();
    }

    internal static class FeatureDefinitions
    {
        static XElement NoNs(XElement e) => new XElement(e.Name.LocalName,
            e.Attributes().Where(a => !a.IsNamespaceDeclaration).Select(a => new XAttribute(a.Name.LocalName, a.Value)),
            e.Nodes().Select(n => n is XElement c ? NoNs(c) : n is XText t ? (XNode)new XText(t) : null).Where(n => n != null));

        static XElement LoadNoNs(string path) => NoNs(XDocument.Load(path).Root);

        /// <summary>path relative to dir (backslashes allowed), each segment matched ignoring case when the exact one is missing.</summary>
        static string Resolve(string dir, string rel)
        {
            var cur = dir;
            foreach (var seg in rel.Replace('\\', '/').Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var next = Path.Combine(cur, seg);
                if (seg != ".." && seg != "." && !File.Exists(next) && !Directory.Exists(next) && Directory.Exists(cur))
                    next = Directory.EnumerateFileSystemEntries(cur).FirstOrDefault(p => string.Equals(Path.GetFileName(p), seg, StringComparison.OrdinalIgnoreCase)) ?? next;
                cur = next;
            }
            return cur;
        }

        public static void Scan(SPFarm farm, string folder)
        {
            if (!Directory.Exists(folder)) return;
            foreach (var file in Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories).Where(f => string.Equals(Path.GetFileName(f), "Feature.xml", StringComparison.OrdinalIgnoreCase)))
            {
                var x = LoadNoNs(file);
                var def = new FeatureDefinition
                {
                    Id = Store.ParseGuid((string)x.Attribute("Id")), Title = (string)x.Attribute("Title"), Scope = (string)x.Attribute("Scope"),
                    ReceiverAssembly = (string)x.Attribute("ReceiverAssembly"), ReceiverClass = (string)x.Attribute("ReceiverClass"),
                };
                foreach (var m in x.Elements("ElementManifests").Elements("ElementManifest"))
                {
                    var path = Resolve(Path.GetDirectoryName(file), (string)m.Attribute("Location"));
                    if (!File.Exists(path)) continue;
                    foreach (var el in LoadNoNs(path).Elements()) def.Elements.Add((el, Path.GetDirectoryName(path)));
                }
                farm.FeatureDefs[def.Id] = def;
            }
        }

        static FeatureDefinition Def(Guid id) => SPFarm.Local != null && SPFarm.Local.FeatureDefs.TryGetValue(id, out var d) ? d : null;

        /// <summary>List templates of the features active on the web and on its site.</summary>
        public static List<SPListTemplate> Templates(WebData web)
        {
            List<Guid> ids;
            lock (Store.Sync) ids = web.Site.Features.Concat(web.Features).ToList();
            return ids.Select(Def).Where(d => d != null).SelectMany(d => d.Elements.Where(e => e.el.Name == "ListTemplate").Select(e => new SPListTemplate
            {
                Feature = d, InternalName = (string)e.el.Attribute("Name"), DisplayName = (string)e.el.Attribute("DisplayName"),
                Type = (int?)e.el.Attribute("Type") ?? 100, SchemaPath = Resolve(e.dir, "schema.xml"),
            })).ToList();
        }

        public static Guid CreateList(WebData web, string title, string description, SPListTemplate template)
        {
            if (!File.Exists(template.SchemaPath)) throw new SPException("Cannot find the schema of the list template " + template.InternalName + ".");
            var schema = LoadNoNs(template.SchemaPath);
            var meta = schema.Element("MetaData");
            lock (Store.Sync)
            {
                if (web.Lists.Any(l => string.Equals(l.Title, title, StringComparison.OrdinalIgnoreCase)))
                    throw new SPException("A list, survey, discussion board, or document library with the specified title already exists in this Web site. Please choose another title.");
                var list = Store.NewList(web, title, "Lists/" + title);
                list.Description = description;
                foreach (var f in meta?.Element("Fields")?.Elements("Field") ?? Enumerable.Empty<XElement>()) Store.AddField(list, FarmLoader.ReadField(f, false));
                foreach (var c in meta?.Element("ContentTypes")?.Elements() ?? Enumerable.Empty<XElement>())
                    // As in SharePoint, a list's content type is a child of the one the schema names: its id gets "00" and a new guid.
                    list.ContentTypes.Add(new CtData { Id = new SPContentTypeId((string)c.Attribute("ID") + "00" + Guid.NewGuid().ToString("N").ToUpperInvariant()), Name = (string)c.Attribute("Name") ?? (c.Name == "ContentTypeRef" ? "Item" : "") });
                if (list.ContentTypes.Count == 0) list.ContentTypes.Add(new CtData { Id = new SPContentTypeId("0x01"), Name = "Item" });
                list.ContentTypesEnabled = Store.Bool((string)schema.Attribute("EnableContentTypes"));
                list.Views.AddRange((meta?.Element("Views")?.Elements("View") ?? Enumerable.Empty<XElement>()).Select(v => FarmLoader.ReadView(v, false)));
                foreach (var form in meta?.Element("Forms")?.Elements("Form") ?? Enumerable.Empty<XElement>())
                {
                    var types = new List<string>();
                    foreach (var wp in form.Descendants().Where(e => e.Name.LocalName.EndsWith("WebPart")))
                        try { types.AddRange(XElement.Parse(wp.Value.Trim()).Descendants().Where(e => e.Name.LocalName == "type").Select(e => (string)e.Attribute("name")).Where(n => n != null)); }
                        catch (System.Xml.XmlException) { }
                    list.Forms[(string)form.Attribute("Type")] = types;
                }
                return list.Id;
            }
        }

        /// <summary>Activates the feature on an SPSite or SPWeb: records it, provisions its elements, calls FeatureActivated.</summary>
        public static SPFeature Activate(object parent, Guid id)
        {
            var def = Def(id) ?? throw new SPException("Feature with Id '" + id + "' is not installed in this farm, and cannot be added to this scope.");
            // Only site and web scopes exist in this stub, so features scoped to Farm or
            // WebApplication can never be activated here, whereas SharePoint activates those
            // through the farm and web application feature collections.
            var scope = parent is SPSite ? "Site" : "Web";
            if (!string.Equals(def.Scope, scope, StringComparison.OrdinalIgnoreCase))
                throw new SPException("Feature '" + id + "' has scope " + def.Scope + " and cannot be activated at scope " + scope + ".");
            var web = parent is SPSite s ? s.RootWeb : (SPWeb)parent;
            var active = Active(parent);
            lock (Store.Sync)
            {
                if (active.Contains(id)) throw new SPException("Feature '" + def.Title + "' (ID: " + id + ") is already activated at scope.");
                active.Add(id);
                // Only Module and CustomAction elements are provisioned in this stub. Others, such
                // as ListInstance, Field and ContentType, are skipped, while SharePoint provisions
                // them on activation. Activation dependencies in Feature.xml are not read or
                // checked either, unlike SharePoint, which requires them to be active.
                foreach (var (el, dir) in def.Elements)
                    if (el.Name == "Module") Provision(web.Data, el, dir);
                    else if (el.Name == "CustomAction") web.Data.CustomActions.Add(CustomAction(web.Data, el, id));
            }
            var feature = new SPFeature(parent, id);
            try { Receiver(def)?.FeatureActivated(new SPFeatureReceiverProperties(feature)); }
            catch
            {
                lock (Store.Sync) { active.Remove(id); web.Data.CustomActions.RemoveAll(a => a.FeatureId == id); }
                throw;
            }
            return feature;
        }

        /// <summary>Calls FeatureDeactivating, then removes the activation and the feature's custom actions.</summary>
        public static void Deactivate(object parent, Guid id, bool force)
        {
            var active = Active(parent);
            lock (Store.Sync)
                if (!active.Contains(id))
                {
                    if (force) return;
                    throw new SPException("Feature with Id '" + id + "' is not activated at this scope.");
                }
            var def = Def(id);
            try { if (def != null) Receiver(def)?.FeatureDeactivating(new SPFeatureReceiverProperties(new SPFeature(parent, id))); }
            catch { if (!force) throw; }
            var web = parent is SPSite s ? s.RootWeb : (SPWeb)parent;
            lock (Store.Sync) { active.Remove(id); web.Data.CustomActions.RemoveAll(a => a.FeatureId == id); }
        }

        public static List<Guid> Active(object parent) => parent is SPSite s ? s.Data.Features : ((SPWeb)parent).Data.Features;

        static SPFeatureReceiver Receiver(FeatureDefinition def)
        {
            if (string.IsNullOrEmpty(def.ReceiverAssembly) || string.IsNullOrEmpty(def.ReceiverClass)) return null;
            var type = Assembly.Load(def.ReceiverAssembly).GetType(def.ReceiverClass, true);
            return (SPFeatureReceiver)Activator.CreateInstance(type);
        }

        /// <summary>A Module's files: items of the list at the module's Url (the file's text kept as a web file too).</summary>
        static void Provision(WebData web, XElement module, string dir)
        {
            var url = ((string)module.Attribute("Url") ?? "").Trim('/');
            var list = web.Lists.FirstOrDefault(l => string.Equals(l.Url, url, StringComparison.OrdinalIgnoreCase));
            foreach (var f in module.Elements("File"))
            {
                var fileUrl = ((string)f.Attribute("Url") ?? (string)f.Attribute("Path")).Replace('\\', '/');
                var name = fileUrl.Substring(fileUrl.LastIndexOf('/') + 1);
                var src = Resolve(dir, (string)f.Attribute("Path") ?? fileUrl);
                if (File.Exists(src)) web.Files[(url == "" ? "" : url + "/") + fileUrl] = File.ReadAllBytes(src);
                if (list == null || list.Items.Any(i => string.Equals(i.Values.TryGetValue("FileLeafRef", out var n) ? n as string : null, name, StringComparison.OrdinalIgnoreCase))) continue;
                var item = Store.NewItem(list, null);
                item.Values["FileLeafRef"] = name;
                item.Values["Title"] = Path.GetFileNameWithoutExtension(name);
            }
        }

        static SPUserCustomAction CustomAction(WebData web, XElement x, Guid featureId)
        {
            var a = new SPUserCustomAction(web)
            {
                Name = (string)x.Attribute("Id"), Title = (string)x.Attribute("Title"), Description = (string)x.Attribute("Description"),
                Location = (string)x.Attribute("Location"), Group = (string)x.Attribute("GroupId"), RegistrationId = (string)x.Attribute("RegistrationId"),
                ImageUrl = (string)x.Attribute("ImageUrl"), ScriptSrc = (string)x.Attribute("ScriptSrc"), ScriptBlock = (string)x.Attribute("ScriptBlock"),
                Sequence = (int?)x.Attribute("Sequence") ?? 0, Url = (string)x.Element("UrlAction")?.Attribute("Url"),
                CommandUIExtension = x.Element("CommandUIExtension")?.ToString(SaveOptions.DisableFormatting), FeatureId = featureId,
            };
            if (Enum.TryParse((string)x.Attribute("RegistrationType"), out SPUserCustomActionRegistrationType rt)) a.RegistrationType = rt;
            if (Enum.TryParse((string)x.Attribute("Rights"), out SPBasePermissions r)) a.Rights = r;
            return a;
        }
    }

    public class SPFeatureDefinition
    {
        internal SPFeatureDefinition(Guid id) { Id = id; }
        public Guid Id { get; }
    }

    public class SPFeature
    {
        internal SPFeature(object parent, Guid id) { Parent = parent; DefinitionId = id; Definition = new SPFeatureDefinition(id); }
        public object Parent { get; }
        public Guid DefinitionId { get; }
        public SPFeatureDefinition Definition { get; }
    }

    public class SPFeatureCollection : IEnumerable
    {
        readonly object parent; // SPSite or SPWeb
        internal SPFeatureCollection(object parent) { this.parent = parent; }
        public SPFeature Add(Guid featureId) => FeatureDefinitions.Activate(parent, featureId);
        public void Remove(Guid featureId, bool force) => FeatureDefinitions.Deactivate(parent, featureId, force);
        public IEnumerator GetEnumerator() { lock (Store.Sync) return FeatureDefinitions.Active(parent).Select(id => new SPFeature(parent, id)).ToList().GetEnumerator(); }
    }

    public class SPFeatureReceiverProperties
    {
        internal SPFeatureReceiverProperties(SPFeature feature) { Feature = feature; }
        public SPFeature Feature { get; }
    }

    public abstract class SPFeatureReceiver
    {
        public virtual void FeatureInstalled(SPFeatureReceiverProperties properties) { }
        public virtual void FeatureActivated(SPFeatureReceiverProperties properties) { }
        public virtual void FeatureDeactivating(SPFeatureReceiverProperties properties) { }
        public virtual void FeatureUninstalling(SPFeatureReceiverProperties properties) { }
        public virtual void FeatureUpgrading(SPFeatureReceiverProperties properties, string upgradeActionName, IDictionary<string, string> parameters) { }
    }
}
