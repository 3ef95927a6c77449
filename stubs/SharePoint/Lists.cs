// Stand-in for the SharePoint 2013 server object model, which can't be had here: lists, items,
// fields, content types, views and list templates. Every object is a fresh wrapper over the shared
// content of Farm.cs; list item values reach the content on Update().
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using Microsoft.SharePoint.Workflow;

namespace Microsoft.SharePoint
{
    public class SPList
    {
        internal readonly ListData Data;
        readonly SPWeb web;
        internal SPList(SPWeb web, ListData data) { this.web = web; Data = data; }

        public Guid ID => Data.Id;
        public string Title => Data.Title;
        /// <summary>All items of the list, in every folder (folders themselves excluded).</summary>
        public SPListItemCollection Items { get { lock (Store.Sync) return new SPListItemCollection(this, Data.Items.Where(i => i.FsType != SPFileSystemObjectType.Folder).ToList()); } }
        public SPFieldCollection Fields => new SPFieldCollection(this);
        public SPViewCollection Views => new SPViewCollection(this);
        public SPView DefaultView { get { lock (Store.Sync) { var v = Data.Views.FirstOrDefault(it => it.DefaultView) ?? Data.Views.FirstOrDefault(); return v == null ? null : new SPView(this, v); } } }
        public SPContentTypeCollection ContentTypes => new SPContentTypeCollection(Data.ContentTypes.Select(c => new SPContentType(c)).ToList());
        public bool ContentTypesEnabled => Data.ContentTypesEnabled;
        public SPWorkflowAssociationCollection WorkflowAssociations => new SPWorkflowAssociationCollection(Data.Assocs);
        public SPWeb ParentWeb => web;

        /// <summary>The items the query's CAML selects (SPException for a malformed query).</summary>
        public SPListItemCollection GetItems(SPQuery query) => new SPListItemCollection(this, Caml.Select(this, query));

        /// <summary>The items the view (null: none) selects after the first skip ones, at most its row limit (0: all).</summary>
        internal IEnumerable<SPListItem> ViewItems(SPView view, int skip = 0)
        {
            var items = GetItems(new SPQuery { Query = view?.Query }).Cast<SPListItem>().Skip(skip);
            return view?.Data.RowLimit > 0 ? items.Take((int)view.Data.RowLimit) : items;
        }

        /// <summary>
        /// Does nothing in this stub, since the list's properties have no setters here and items,
        /// views and fields write to the shared content themselves; in SharePoint, SPList.Update()
        /// commits changed list properties to the database.
        /// </summary>
        public void Update() { }
    }

    public class SPListCollection : IEnumerable
    {
        readonly SPWeb web;
        internal SPListCollection(SPWeb web) { this.web = web; }

        public SPList this[Guid uniqueID] => GetList(uniqueID, true);

        /// <summary>
        /// fetchMetadata is ignored in this stub, and the same wrapper over the list's content
        /// comes back either way; in SharePoint it decides whether the list's metadata is fetched
        /// along with the list.
        /// </summary>
        public SPList GetList(Guid uniqueID, bool fetchMetadata)
        {
            lock (Store.Sync)
                return new SPList(web, web.Data.Lists.FirstOrDefault(l => l.Id == uniqueID) ?? throw new SPException("List does not exist. The list " + uniqueID + " may have been deleted by another user."));
        }

        public SPList TryGetList(string listTitle)
        {
            lock (Store.Sync)
            {
                var l = web.Data.Lists.FirstOrDefault(it => string.Equals(it.Title, listTitle, StringComparison.OrdinalIgnoreCase));
                return l == null ? null : new SPList(web, l);
            }
        }

        public void Delete(Guid uniqueID)
        {
            lock (Store.Sync)
                if (web.Data.Lists.RemoveAll(l => l.Id == uniqueID) == 0) throw new SPException("List does not exist.");
        }

        /// <summary>Creates a list from the template's schema.xml, at Lists/title.</summary>
        public Guid Add(string title, string description, SPListTemplate template) => FeatureDefinitions.CreateList(web.Data, title, description, template);

        public IEnumerator GetEnumerator() { lock (Store.Sync) return web.Data.Lists.Select(l => new SPList(web, l)).ToList().GetEnumerator(); }
    }

    public class SPListItemCollection : IEnumerable
    {
        readonly SPList list; readonly List<ItemData> items;
        internal SPListItemCollection(SPList list, List<ItemData> items) { this.list = list; this.items = items; }

        /// <summary>A new item, added to the list (with its ID) on Update().</summary>
        public SPListItem Add() => new SPListItem(list, null);

        public void DeleteItemById(int id)
        {
            lock (Store.Sync)
            {
                if (list.Data.Items.RemoveAll(i => i.Id == id) == 0) throw new ArgumentException("Item does not exist. It may have been deleted by another user.");
                items.RemoveAll(i => i.Id == id);
            }
        }

        public IEnumerator GetEnumerator() => items.Select(i => new SPListItem(list, i)).ToList().GetEnumerator();
    }

    public class SPListItem
    {
        internal ItemData Data;
        readonly SPList list;
        readonly Dictionary<string, object> pending = new Dictionary<string, object>();
        internal SPListItem(SPList list, ItemData data) { this.list = list; Data = data; }

        public int ID => Data?.Id ?? 0;
        public string Name => (Raw("FileLeafRef") ?? Raw("Title"))?.ToString();
        public SPList ParentList => list;
        public SPWorkflowCollection Workflows { get { lock (Store.Sync) return new SPWorkflowCollection(Data?.Workflows.ToList() ?? new List<SPWorkflow>()); } }
        public SPFileSystemObjectType FileSystemObjectType => Data?.FsType ?? SPFileSystemObjectType.File;
        public SPFolder Folder => FileSystemObjectType != SPFileSystemObjectType.Folder ? null
            : new SPFolder(list.ParentWeb, list.Data.Url + "/" + (Data.Folder == "" ? "" : Data.Folder + "/") + Raw("FileLeafRef"));

        object Raw(string internalName)
        {
            if (pending.TryGetValue(internalName, out var v)) return v;
            lock (Store.Sync) return Data != null && Data.Values.TryGetValue(internalName, out v) ? v : null;
        }

        FieldData Field(string name) => list.Data.Field(name) ?? throw new ArgumentException("Value does not fall within the expected range. (field \"" + name + "\")");

        internal static object Typed(FieldData f, object v)
        {
            if (v is string s && f != null && f.Type != "Text" && f.Type != "Note" && f.Type != "Choice")
                try { return Store.FromText(f, s); } catch (Exception) { }
            return v;
        }

        /// <summary>Value read as stored in the content (field types convert text to bool, DateTime, numbers).</summary>
        internal object Get(FieldData f) => Typed(f, Raw(f.InternalName == "LinkTitle" ? "Title" : f.InternalName));

        public object this[string fieldName]
        {
            get => Get(Field(fieldName));
            set => pending[Field(fieldName).InternalName] = value is SPFieldUrlValue u ? u.ToString() : value;
        }

        /// <summary>
        /// This indexer only reads in this stub, so a value is written by field name; in
        /// SharePoint, item[Guid] can also be set.
        /// </summary>
        public object this[Guid fieldId]
        {
            get => Get(list.Data.Fields.FirstOrDefault(f => f.Id == fieldId) ?? throw new ArgumentException("Value does not fall within the expected range."));
        }

        /// <summary>Writes the values set on this object to the content (a new item gets its ID here).</summary>
        public void Update()
        {
            lock (Store.Sync)
            {
                var now = DateTime.Now;
                var user = list.ParentWeb.CurrentUser;
                var userValue = user == null ? null : user.ID + ";#" + user.Name;
                if (Data == null) Data = Store.NewItem(list.Data, user);
                else if (!list.Data.Items.Contains(Data)) throw new ArgumentException("Item does not exist. It may have been deleted by another user.");
                Data.Values["Modified"] = now;
                Data.Values["Editor"] = userValue;
                foreach (var p in pending)
                {
                    Data.Values[p.Key] = p.Value;
                    if (p.Key == "ContentTypeId" && p.Value is SPContentTypeId id)
                        Data.Values["ContentType"] = list.Data.ContentTypes.FirstOrDefault(c => c.Id == id)?.Name;
                }
                pending.Clear();
            }
        }
    }

    public class SPField
    {
        readonly SPList list; readonly FieldData data; string title;
        internal SPField(SPList list, FieldData data) { this.list = list; this.data = data; title = data.Title; }

        public Guid Id => data.Id;
        public string Title { get => title; set => title = value; }
        public string StaticName => data.StaticName;
        public string InternalName => data.InternalName;
        public bool Hidden => data.Hidden;
        public bool Required => data.Required;
        public bool ReadOnlyField => data.ReadOnly;
        public string TypeAsString => data.Type;
        public void Update() { lock (Store.Sync) data.Title = title; }
    }

    public class SPFieldCollection : IEnumerable
    {
        readonly SPList list;
        internal SPFieldCollection(SPList list) { this.list = list; }
        public SPField this[Guid id] { get { lock (Store.Sync) return new SPField(list, list.Data.Fields.FirstOrDefault(f => f.Id == id) ?? throw new ArgumentException("Value does not fall within the expected range.")); } }
        public int Count { get { lock (Store.Sync) return list.Data.Fields.Count; } }
        public IEnumerator GetEnumerator() { lock (Store.Sync) return list.Data.Fields.Select(f => new SPField(list, f)).ToList().GetEnumerator(); }
    }

    /// <summary>A URL field value; its text form is "url, description" (commas in the url doubled).</summary>
    public class SPFieldUrlValue
    {
        public SPFieldUrlValue() { }

        public SPFieldUrlValue(string fieldValue)
        {
            if (fieldValue == null) return;
            int i = -1;
            for (int p = 0; p < fieldValue.Length - 1 && i < 0; p++)
                if (fieldValue[p] == ',') { if (fieldValue[p + 1] == ',') p++; else if (fieldValue[p + 1] == ' ') i = p; }
            Url = (i < 0 ? fieldValue : fieldValue.Substring(0, i)).Replace(",,", ",");
            if (i >= 0) Description = fieldValue.Substring(i + 2);
        }

        public string Url { get; set; }
        public string Description { get; set; }
        public override string ToString() => (Url ?? "").Replace(",", ",,") + ", " + (Description ?? "");
    }

    public struct SPContentTypeId
    {
        readonly string id;
        internal SPContentTypeId(string id) { this.id = id; }
        public static bool operator ==(SPContentTypeId a, SPContentTypeId b) => string.Equals(a.id, b.id, StringComparison.OrdinalIgnoreCase);
        public static bool operator !=(SPContentTypeId a, SPContentTypeId b) => !(a == b);
        public override bool Equals(object obj) => obj is SPContentTypeId o && this == o;
        public override int GetHashCode() => (id ?? "").ToUpperInvariant().GetHashCode();
        public override string ToString() => id;
    }

    public class SPContentType
    {
        readonly CtData data;
        internal SPContentType(CtData data) { this.data = data; }
        public SPContentTypeId Id => data.Id;
        public string Name => data.Name;
        public SPWorkflowAssociationCollection WorkflowAssociations => new SPWorkflowAssociationCollection(data.Assocs);
    }

    public class SPContentTypeCollection : StandInCollection<SPContentType>
    {
        internal SPContentTypeCollection(List<SPContentType> items) : base(items) { }
    }

    public class SPView
    {
        readonly SPList list; internal readonly ViewData Data; bool tabular;
        internal SPView(SPList list, ViewData data) { this.list = list; Data = data; tabular = data.Tabular; }

        public Guid ID => Data.Id;
        public string Query => Data.Query;
        public bool DefaultView => Data.DefaultView;
        public bool Hidden => Data.Hidden;
        public string Title => Data.Title;
        /// <summary>
        /// Write-only in this stub, as the value can't be read back from the view; in SharePoint,
        /// TabularView can be both read and set.
        /// </summary>
        public bool TabularView { set => tabular = value; }
        public SPViewFieldCollection ViewFields => new SPViewFieldCollection(Data.ViewFields);
        public void Update() { lock (Store.Sync) Data.Tabular = tabular; }
    }

    public class SPViewFieldCollection
    {
        readonly List<string> names;
        internal SPViewFieldCollection(List<string> names) { this.names = names; }
        public StringCollection ToStringCollection() { var c = new StringCollection(); lock (Store.Sync) c.AddRange(names.ToArray()); return c; }
    }

    public class SPViewCollection : IEnumerable
    {
        readonly SPList list;
        internal SPViewCollection(SPList list) { this.list = list; }

        public SPView this[Guid id] { get { lock (Store.Sync) return new SPView(list, list.Data.Views.FirstOrDefault(v => v.Id == id) ?? throw new ArgumentException("Value does not fall within the expected range.")); } }

        public void Delete(Guid viewId) { lock (Store.Sync) if (list.Data.Views.RemoveAll(v => v.Id == viewId) == 0) throw new ArgumentException("Value does not fall within the expected range."); }

        public SPView Add(string strViewName, StringCollection strCollViewFields, string strQuery, uint iRowLimit, bool bPaged, bool bMakeViewDefault)
        {
            var v = new ViewData { Title = strViewName, Query = strQuery ?? "", RowLimit = iRowLimit, Paged = bPaged, DefaultView = bMakeViewDefault };
            if (strCollViewFields != null) v.ViewFields.AddRange(strCollViewFields.Cast<string>());
            lock (Store.Sync)
            {
                if (bMakeViewDefault || list.Data.Views.Count == 0) { list.Data.Views.ForEach(it => it.DefaultView = false); v.DefaultView = true; }
                list.Data.Views.Add(v);
            }
            return new SPView(list, v);
        }

        public IEnumerator GetEnumerator() { lock (Store.Sync) return list.Data.Views.Select(v => new SPView(list, v)).ToList().GetEnumerator(); }
    }

    public class SPListTemplate
    {
        internal FeatureDefinition Feature;
        internal string SchemaPath, DisplayName;
        internal int Type;
        internal SPListTemplate() { }
        public string InternalName { get; internal set; }
        public Guid FeatureId => Feature.Id;
    }

    public class SPListTemplateCollection : IEnumerable
    {
        readonly SPWeb web;
        internal SPListTemplateCollection(SPWeb web) { this.web = web; }
        public IEnumerator GetEnumerator() => FeatureDefinitions.Templates(web.Data).GetEnumerator();
    }
}
