// Stand-in for the SharePoint 2013 server object model, which can't be had here: SPQuery and the
// evaluation of its CAML (Where with And/Or/Eq/Neq/Lt/Leq/Gt/Geq/Contains/BeginsWith/IsNull/IsNotNull,
// OrderBy) over the in-memory list content.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml;
using System.Xml.Linq;

namespace Microsoft.SharePoint
{
    public class SPQuery
    {
        public string Query { get; set; }
        public SPFolder Folder { get; set; }
    }

    internal static class Caml
    {
        static SPException Bad(string what) => new SPException("One or more field types are not installed properly. Go to the list settings page to delete these fields. (" + what + ")");

        /// <summary>The items (files and folders) directly in the query's folder (list root by default) that the query selects, in its order.</summary>
        public static List<ItemData> Select(SPList list, SPQuery query)
        {
            XElement root;
            try { root = XElement.Parse("<Query>" + (query?.Query ?? "") + "</Query>"); }
            catch (XmlException ex) { throw new SPException("Cannot complete this action. Please try again. " + ex.Message, ex); }
            // A query written with its ViewFields and Query elements: the fields returned are all of them anyway.
            if (root.Element("Query") != null && root.Elements().All(e => e.Name == "Query" || e.Name == "ViewFields")) root = root.Element("Query");
            var folder = "";
            if (query?.Folder != null)
            {
                var p = query.Folder.Path;
                var lp = list.Data.Url;
                folder = p.Equals(lp, StringComparison.OrdinalIgnoreCase) ? "" : p.StartsWith(lp + "/", StringComparison.OrdinalIgnoreCase) ? p.Substring(lp.Length + 1) : p;
            }
            List<ItemData> items;
            lock (Store.Sync) items = list.Data.Items.Where(i => string.Equals(i.Folder, folder, StringComparison.OrdinalIgnoreCase)).ToList();
            // GroupBy is accepted but has no effect: the items are returned ungrouped, where
            // SharePoint groups them.
            foreach (var e in root.Elements())
                if (e.Name != "Where" && e.Name != "OrderBy" && e.Name != "GroupBy") throw Bad(e.Name.LocalName);
            var where = root.Element("Where");
            if (where != null)
            {
                if (where.Elements().Count() > 1) throw Bad("Where");
                var cond = where.Elements().FirstOrDefault();
                if (cond != null) items = items.Where(i => Eval(list, i, cond)).ToList();
            }
            var orderBy = root.Element("OrderBy");
            if (orderBy != null && orderBy.Elements("FieldRef").Any())
            {
                IOrderedEnumerable<ItemData> sorted = null;
                foreach (var fr in orderBy.Elements("FieldRef"))
                {
                    var f = FieldOf(list, fr);
                    var desc = string.Equals((string)fr.Attribute("Ascending"), "FALSE", StringComparison.OrdinalIgnoreCase);
                    Func<ItemData, object> key = i => SortKey(f, i);
                    sorted = sorted == null ? (desc ? items.OrderByDescending(key, Comparer.Instance) : items.OrderBy(key, Comparer.Instance))
                        : (desc ? sorted.ThenByDescending(key, Comparer.Instance) : sorted.ThenBy(key, Comparer.Instance));
                }
                items = sorted.ToList();
            }
            return items;
        }

        static FieldData FieldOf(SPList list, XElement fieldRef)
        {
            var name = (string)fieldRef?.Attribute("Name") ?? (string)fieldRef?.Attribute("ID");
            if (name == null) throw Bad("FieldRef");
            lock (Store.Sync)
                return list.Data.Fields.FirstOrDefault(f => f.InternalName == name) ?? (Guid.TryParse(name, out var g) ? list.Data.Fields.FirstOrDefault(f => f.Id == g) : null)
                    ?? throw Bad(name);
        }

        static object Value(FieldData f, ItemData i)
        {
            object v;
            lock (Store.Sync) i.Values.TryGetValue(f.InternalName, out v);
            return SPListItem.Typed(f, v);
        }

        static object SortKey(FieldData f, ItemData i)
        {
            var v = Value(f, i);
            return v is SPContentTypeId || v is Guid ? v.ToString() : v;
        }

        sealed class Comparer : IComparer<object>
        {
            public static readonly Comparer Instance = new Comparer();
            public int Compare(object a, object b)
            {
                if (a == null || b == null) return a == null ? (b == null ? 0 : -1) : 1;
                if (IsNumber(a) && IsNumber(b)) return Convert.ToDouble(a).CompareTo(Convert.ToDouble(b));
                if (a is IComparable ca && a.GetType() == b.GetType()) return ca.CompareTo(b);
                return string.Compare(a.ToString(), b.ToString(), StringComparison.OrdinalIgnoreCase);
            }
        }

        static bool IsNumber(object o) => o is int || o is long || o is double || o is float || o is decimal || o is short || o is uint || o is ulong;

        static bool Eval(SPList list, ItemData item, XElement c)
        {
            var op = c.Name.LocalName;
            switch (op)
            {
                case "And":
                case "Or":
                    var parts = c.Elements().ToList();
                    if (parts.Count != 2) throw Bad(op);
                    return op == "And" ? Eval(list, item, parts[0]) && Eval(list, item, parts[1]) : Eval(list, item, parts[0]) || Eval(list, item, parts[1]);
                case "IsNull":
                case "IsNotNull":
                    var fv = Value(FieldOf(list, c.Element("FieldRef")), item);
                    var isNull = fv == null || fv is string s && s.Length == 0;
                    return op == "IsNull" ? isNull : !isNull;
                case "Eq": case "Neq": case "Lt": case "Leq": case "Gt": case "Geq": case "Contains": case "BeginsWith":
                    var f = FieldOf(list, c.Element("FieldRef"));
                    var ve = c.Element("Value") ?? throw Bad(op + " without Value");
                    return Compare(op, Value(f, item), ve);
                default:
                    // Other operators that SharePoint accepts, such as In, Membership or
                    // DateRangesOverlap, throw here.
                    throw Bad(op);
            }
        }

        static bool Compare(string op, object itemValue, XElement valueEl)
        {
            var type = (string)valueEl.Attribute("Type") ?? "Text";
            var text = valueEl.Elements().Any() ? valueEl.Elements().First().Name.LocalName : valueEl.Value;
            if (itemValue == null || itemValue is string e && e.Length == 0) return op == "Neq" && text.Length > 0;
            int cmp;
            switch (type)
            {
                case "Integer": case "Number": case "Counter": case "Currency":
                    if (!double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var d)) throw Bad("Value " + text);
                    double iv;
                    try { iv = Convert.ToDouble(itemValue, CultureInfo.InvariantCulture); } catch (FormatException) { return op == "Neq"; }
                    cmp = iv.CompareTo(d);
                    break;
                case "DateTime":
                    DateTime dt;
                    // Today is taken as it is: an OffsetDays attribute, which SharePoint adds to
                    // it, is ignored.
                    if (text == "Today") dt = DateTime.Today;
                    else if (text == "Now") dt = DateTime.Now;
                    else if (!DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out dt)) throw Bad("Value " + text);
                    if (!(itemValue is DateTime idt) && !DateTime.TryParse(itemValue.ToString(), CultureInfo.InvariantCulture, DateTimeStyles.None, out idt)) return op == "Neq";
                    if (dt.Kind == DateTimeKind.Utc) dt = dt.ToLocalTime();
                    var withTime = string.Equals((string)valueEl.Attribute("IncludeTimeValue"), "TRUE", StringComparison.OrdinalIgnoreCase);
                    cmp = withTime ? idt.CompareTo(dt) : idt.Date.CompareTo(dt.Date);
                    break;
                case "Boolean":
                    var b = text == "1" || text.Equals("true", StringComparison.OrdinalIgnoreCase);
                    var ib = itemValue is bool x ? x : Store.Bool(itemValue.ToString());
                    cmp = ib.CompareTo(b);
                    break;
                default:
                    // A LookupId attribute on the FieldRef is not read, so values of any other
                    // type are compared as case-insensitive text, where SharePoint compares lookup
                    // values by id when LookupId is TRUE.
                    cmp = string.Compare(itemValue.ToString(), text, StringComparison.OrdinalIgnoreCase);
                    break;
            }
            switch (op)
            {
                case "Eq": return cmp == 0;
                case "Neq": return cmp != 0;
                case "Lt": return cmp < 0;
                case "Leq": return cmp <= 0;
                case "Gt": return cmp > 0;
                case "Geq": return cmp >= 0;
                case "Contains": return itemValue.ToString().IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0;
                default: return itemValue.ToString().StartsWith(text, StringComparison.OrdinalIgnoreCase);
            }
        }
    }
}
