// Stand-in for SharePoint 2013's web controls (Microsoft.SharePoint.WebControls and
// Microsoft.SharePoint.WebPartPages), which can't be had here. They are System.Web controls that
// render plain HTML.
using System;
using System.Collections;
using System.Collections.Specialized;
using System.Globalization;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace Microsoft.SharePoint.WebControls
{
    public enum SPControlMode { Invalid = 0, Display = 1, Edit = 2, New = 3 }

    /// <summary>An application page. Its HTML is written without indenting tabs: Mono's writer would put them into the text of a text area.</summary>
    public class LayoutsPageBase : Page
    {
        protected override HtmlTextWriter CreateHtmlTextWriter(System.IO.TextWriter tw) => new HtmlTextWriter(tw, "");
    }

    /// <summary>A section of an input form: its title and its input controls, instantiated from the templates at Init
    /// (controls of markup templates are bound to the fields of the page or user control that declares them).</summary>
    public abstract class InputFormSection : UserControl
    {
        [TemplateInstance(TemplateInstance.Single)] public ITemplate Template_Title { internal get; set; }
        [TemplateInstance(TemplateInstance.Single)] public ITemplate Template_InputFormControls { internal get; set; }

        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);
            var section = new HtmlTextWriterPanel("fieldset");
            var title = new HtmlTextWriterPanel("legend");
            Template_Title?.InstantiateIn(title);
            section.Controls.Add(title);
            Template_InputFormControls?.InstantiateIn(section);
            Controls.Add(section);
        }
    }

    /// <summary>One input control row of an input form section, instantiated from its template at Init.</summary>
    public abstract class InputFormControl : UserControl
    {
        [TemplateInstance(TemplateInstance.Single)] public ITemplate Template_Control { internal get; set; }

        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);
            var div = new HtmlTextWriterPanel("div");
            Template_Control?.InstantiateIn(div);
            Controls.Add(div);
        }
    }

    /// <summary>A plain container element (tag given) used by the form sections.</summary>
    internal sealed class HtmlTextWriterPanel : WebControl
    {
        readonly string tag;
        public HtmlTextWriterPanel(string tag) { this.tag = tag; }
        protected override string TagName => tag;
        protected override HtmlTextWriterTag TagKey => HtmlTextWriterTag.Unknown;
    }

    /// <summary>A date and time text box ("yyyy-MM-dd HH:mm", or "yyyy-MM-dd" with DateOnly); a changed date raises DateChanged (posting back at once with AutoPostBack).</summary>
    public class DateTimeControl : WebControl, IPostBackDataHandler
    {
        string Format => DateOnly ? "yyyy-MM-dd" : "yyyy-MM-dd HH:mm";
        public DateTime SelectedDate { get => ViewState["d"] is DateTime d ? d : DateTime.Now; set => ViewState["d"] = value; }
        public bool AutoPostBack { get; set; }
        public bool DateOnly { get; set; }
        public event EventHandler DateChanged;

        protected override void Render(HtmlTextWriter writer)
        {
            writer.AddAttribute(HtmlTextWriterAttribute.Type, "text");
            writer.AddAttribute(HtmlTextWriterAttribute.Id, ClientID);
            writer.AddAttribute(HtmlTextWriterAttribute.Name, UniqueID);
            writer.AddAttribute(HtmlTextWriterAttribute.Value, SelectedDate.ToString(Format, CultureInfo.InvariantCulture));
            if (AutoPostBack) writer.AddAttribute(HtmlTextWriterAttribute.Onchange, Page.ClientScript.GetPostBackEventReference(this, ""));
            writer.RenderBeginTag(HtmlTextWriterTag.Input);
            writer.RenderEndTag();
        }

        public bool LoadPostData(string postDataKey, NameValueCollection postCollection)
        {
            if (!DateTime.TryParse(postCollection[postDataKey], CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)
                || (DateOnly ? d.Date == SelectedDate.Date : d == SelectedDate)) return false;
            if (DateOnly) d = d.Date;
            SelectedDate = d;
            return true;
        }

        public void RaisePostDataChangedEvent() => DateChanged?.Invoke(this, EventArgs.Empty);
    }

    public class PickerEntity
    {
        internal PickerEntity() { }
        internal bool IsResolved;
        internal string Key;
        public string DisplayText { get; internal set; }
        public Hashtable EntityData { get; } = new Hashtable();
    }

    /// <summary>A text area of comma separated accounts, resolved against the current web's users (login or name): a posted
    /// account that resolves becomes its login; one that does not stays as typed and is reported in ErrorMessage.</summary>
    public class PeopleEditor : WebControl, IPostBackDataHandler
    {
        public string ErrorMessage { get { Resolve(); return errorMessage; } }
        string errorMessage;
        public string SelectionSet { get; set; }
        public int SharePointGroupID { get; set; }
        public int Rows { get; set; } = 3;
        public bool PlaceButtonsUnderEntityEditor { get; set; }
        public string CommaSeparatedAccounts { get => ViewState["a"] as string ?? ""; set => ViewState["a"] = value; }

        public ArrayList ResolvedEntities => new ArrayList(Resolve().Where(p => p.IsResolved).ToArray());

        PickerEntity[] Resolve()
        {
            var list = ResolveAccountsByArrKeys(Keys(CommaSeparatedAccounts)).Cast<PickerEntity>().ToArray();
            errorMessage = list.All(p => p.IsResolved) ? "" : "No exact match was found.";
            return list;
        }

        static string[] Keys(string accounts) => accounts.Split(',', ';').Select(s => s.Trim()).Where(s => s.Length > 0).ToArray();

        public ArrayList ResolveAccountsByArrKeys(string[] arrStrKeys)
        {
            var users = SPContext.Current?.Web.AllUsers.Cast<SPUser>().ToArray() ?? new SPUser[0];
            var result = new ArrayList();
            foreach (var key in arrStrKeys)
            {
                var u = users.FirstOrDefault(it => string.Equals(it.LoginName, key, StringComparison.OrdinalIgnoreCase))
                    ?? users.FirstOrDefault(it => string.Equals(it.Name, key, StringComparison.OrdinalIgnoreCase));
                var p = new PickerEntity { Key = u?.LoginName ?? key, DisplayText = u?.Name ?? key, IsResolved = u != null };
                if (u != null) { p.EntityData["AccountName"] = u.LoginName; p.EntityData["PrincipalType"] = "User"; }
                result.Add(p);
            }
            return result;
        }

        public void UpdateEntities(ArrayList entities) => CommaSeparatedAccounts = string.Join(",", entities.Cast<PickerEntity>().Select(p => p.Key));

        protected override void Render(HtmlTextWriter writer)
        {
            writer.AddAttribute(HtmlTextWriterAttribute.Id, ClientID);
            writer.AddAttribute(HtmlTextWriterAttribute.Name, UniqueID);
            writer.AddAttribute(HtmlTextWriterAttribute.Rows, Rows.ToString(CultureInfo.InvariantCulture));
            writer.RenderBeginTag(HtmlTextWriterTag.Textarea);
            writer.WriteEncodedText(CommaSeparatedAccounts);
            writer.RenderEndTag();
            if (!string.IsNullOrEmpty(ErrorMessage))
            {
                writer.AddAttribute(HtmlTextWriterAttribute.Class, "ms-error");
                writer.RenderBeginTag(HtmlTextWriterTag.Span);
                writer.WriteEncodedText(ErrorMessage);
                writer.RenderEndTag();
            }
        }

        public bool LoadPostData(string postDataKey, NameValueCollection postCollection)
        {
            UpdateEntities(ResolveAccountsByArrKeys(Keys(postCollection[postDataKey] ?? "")));
            return false;
        }

        public void RaisePostDataChangedEvent() { }
    }

    /// <summary>Shows a user field of a list item of the current web (the user's name).</summary>
    public class UserField : Control
    {
        public SPControlMode ControlMode { get; set; }
        public Guid ListId { get; set; }
        public int ItemId { get; set; }
        public string FieldName { get; set; }

        protected override void Render(HtmlTextWriter writer)
        {
            string text = "";
            try
            {
                var item = SPContext.Current?.Web.Lists[ListId].Items.Cast<SPListItem>().FirstOrDefault(it => it.ID == ItemId);
                text = item?[FieldName]?.ToString() ?? "";
                var i = text.IndexOf(";#", StringComparison.Ordinal);
                if (i >= 0) text = text.Substring(i + 2);
            }
            catch (SPException) { }
            writer.RenderBeginTag(HtmlTextWriterTag.Span);
            writer.WriteEncodedText(text);
            writer.RenderEndTag();
        }
    }

    /// <summary>A table of the items a view of a list of the current web selects (view fields as columns, at most its row limit; 0: all).
    /// A paged view shows one page and Previous / Next links that post back; the page starts again at the first when the list or view changes.</summary>
    public class ListView : Control, IPostBackEventHandler
    {
        public string ListId { get => ViewState["l"] as string; set { if (value != ListId) PageIndex = 0; ViewState["l"] = value; } }
        public string ViewId { get => ViewState["v"] as string; set { if (value != ViewId) PageIndex = 0; ViewState["v"] = value; } }
        int PageIndex { get => ViewState["p"] as int? ?? 0; set => ViewState["p"] = value; }

        public void RaisePostBackEvent(string eventArgument) => PageIndex = Math.Max(0, PageIndex + (eventArgument == "next" ? 1 : -1));

        protected override void Render(HtmlTextWriter writer)
        {
            var web = SPContext.Current?.Web;
            if (web == null || !Guid.TryParse(ListId, out var listId)) return;
            var list = web.Lists[listId];
            var view = Guid.TryParse(ViewId, out var viewId) ? list.Views[viewId] : list.DefaultView;
            var fields = view?.ViewFields.ToStringCollection().Cast<string>().ToArray() ?? new[] { "Title" };
            var limit = view?.Data.Paged == true ? (int)view.Data.RowLimit : 0;
            var items = list.ViewItems(view, PageIndex * limit);
            writer.AddAttribute(HtmlTextWriterAttribute.Class, "ms-listviewtable");
            writer.RenderBeginTag(HtmlTextWriterTag.Table);
            writer.RenderBeginTag(HtmlTextWriterTag.Tr);
            foreach (var f in fields)
            {
                writer.RenderBeginTag(HtmlTextWriterTag.Th);
                writer.WriteEncodedText(list.Data.Field(f)?.Title ?? f);
                writer.RenderEndTag();
            }
            writer.RenderEndTag();
            foreach (var item in items)
            {
                writer.RenderBeginTag(HtmlTextWriterTag.Tr);
                foreach (var f in fields)
                {
                    writer.RenderBeginTag(HtmlTextWriterTag.Td);
                    var fd = list.Data.Field(f);
                    writer.Write(CellHtml(fd, fd == null ? null : item.Get(fd)));
                    writer.RenderEndTag();
                }
                writer.RenderEndTag();
            }
            writer.RenderEndTag();
            if (limit > 0 && PageIndex > 0) PagingLink(writer, "previous", "Previous");
            if (limit > 0 && list.ViewItems(view, (PageIndex + 1) * limit).Any()) PagingLink(writer, "next", "Next");
        }

        void PagingLink(HtmlTextWriter writer, string argument, string text)
        {
            writer.AddAttribute(HtmlTextWriterAttribute.Href, Page.ClientScript.GetPostBackClientHyperlink(this, argument));
            writer.RenderBeginTag(HtmlTextWriterTag.A);
            writer.WriteEncodedText(text);
            writer.RenderEndTag();
            writer.Write(" ");
        }

        /// <summary>A cell's HTML: the value's text; a URL field's value as a link.</summary>
        internal static string CellHtml(FieldData f, object v)
        {
            string H(object o) => HttpUtility.HtmlEncode(Convert.ToString(o, CultureInfo.CurrentCulture));
            var url = f?.Type == "URL" && v != null ? new SPFieldUrlValue(v.ToString()) : null;
            return url == null ? H(v) : "<a href=\"" + H(url.Url) + "\">" + H(url.Description) + "</a>";
        }
    }
}

namespace Microsoft.SharePoint.WebPartPages
{
    /// <summary>Renders its content only (no chrome; Mono's WebPart does not implement the panel attributes), unless hidden.</summary>
    public class WebPart : System.Web.UI.WebControls.WebParts.WebPart
    {
        protected override void Render(HtmlTextWriter writer) { if (!Hidden) RenderChildren(writer); }
    }

#pragma warning disable CS0436 // WebPartManager and WebPartCollection below stand in for System.Web's on purpose
    /// <summary>Holds the web parts of a form page as its children.</summary>
    public class SPWebPartManager : System.Web.UI.WebControls.WebParts.WebPartManager { }
}

// Mono's System.Web has WebPart but no WebPartManager or WebPartCollection, so a SPWebPartManager derived from the
// framework's class (as the reference assemblies have it) would not load under Mono. This assembly defines the two,
// with only what the code reaches through SPWebPartManager: its web parts. The project never names them itself.
namespace System.Web.UI.WebControls.WebParts
{
    public class WebPartManager : Control
    {
        public WebPartCollection WebParts => new WebPartCollection(Controls.OfType<WebPart>());
    }

    public sealed class WebPartCollection : ReadOnlyCollectionBase
    {
        internal WebPartCollection(System.Collections.Generic.IEnumerable<WebPart> parts) => InnerList.AddRange(parts.ToArray());
    }
}
