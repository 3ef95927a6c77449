// Stand-in for the pages SharePoint 2013 itself serves, which can't be had here: the list view
// (items of the default view, each with the menu of Edit Item and the custom actions registered for it), the
// workflow status page, the feature page and the timer-job page. Their .aspx files in the web
// root only name these classes and the master page.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Web;
using System.Web.UI.WebControls;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Workflow;

namespace Microsoft.SharePoint.WebHost
{
    /// <summary>A page whose content is the HTML Html() gives; a POST with "op" runs Do(op), then reloads the page (or shows the error Do returns).</summary>
    public abstract class StandInPage : WebControls.LayoutsPageBase
    {
        protected Literal Body;
        protected SPWeb Web => SPContext.Current.Web;

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            var op = Request.Form["op"];
            var error = op == null ? null : Do(op);
            if (op != null && error == null) Response.Redirect(Request.RawUrl);
            Body.Text = (error == null ? "" : "<p class=\"ms-error\">" + H(error) + "</p>") + Html();
        }

        protected virtual string Do(string op) => null;
        protected abstract string Html();

        protected static string H(object o) => HttpUtility.HtmlEncode(Convert.ToString(o, CultureInfo.CurrentCulture));
        protected static string Button(string op, string text) => "<button type=\"submit\" name=\"op\" value=\"" + H(op) + "\">" + H(text) + "</button>";
        protected static string Table(IEnumerable<string> head, IEnumerable<IEnumerable<string>> rows) =>
            "<table class=\"ms-listviewtable\"><tr>" + string.Concat(head.Select(h => "<th>" + H(h) + "</th>")) + "</tr>"
            + string.Concat(rows.Select(r => "<tr>" + string.Concat(r.Select(c => "<td>" + c + "</td>")) + "</tr>")) + "</table>";
    }

    /// <summary>&lt;web&gt;/&lt;list url&gt;/AllItems.aspx: the default view's items, a menu per item and the list's actions.</summary>
    public class ListViewPage : StandInPage
    {
        protected override string Html()
        {
            var list = (SPList)Context.Items[RequestModule.ListKey];
            var view = list.DefaultView;
            var fields = view.ViewFields.ToStringCollection().Cast<string>().DefaultIfEmpty("Title").Select(list.Data.Field).Where(f => f != null).ToArray();
            var items = list.ViewItems(view);
            var actions = Actions(Web).OrderBy(a => a.Sequence).ToArray();
            var listActions = actions.Where(a => a.Location != "EditControlBlock" && Registered(a, list, null)).Select(a => Link(a, list, null));
            Title = list.Title;
            return "<h2>" + H(list.Title) + "</h2><p><a href=\"NewForm.aspx\">New item</a> " + string.Join(" ", listActions) + "</p>"
                + Table(fields.Select(f => f.Title).Concat(new[] { "" }), items.Select(item => fields.Select(f =>
                    f.InternalName == "Title" || f.InternalName == "LinkTitle" ? "<a href=\"DispForm.aspx?ID=" + item.ID + "\">" + H(item.Get(f)) + "</a>" : WebControls.ListView.CellHtml(f, item.Get(f)))
                    .Concat(new[] { "<span class=\"ms-ecb\">" + string.Join(" | ", new[] { "<a href=\"EditForm.aspx?ID=" + item.ID + "\">Edit Item</a>" }.Concat(actions.Where(a => a.Location == "EditControlBlock" && Registered(a, list, item)).Select(a => Link(a, list, item)))) + "</span>" })));
        }

        /// <summary>The web's custom actions, and those of site collection features (kept on the root web).</summary>
        static IEnumerable<SPUserCustomAction> Actions(SPWeb web)
        {
            var own = web.UserCustomActions.Cast<SPUserCustomAction>();
            return web.IsRootWeb ? own : own.Concat(web.Site.RootWeb.UserCustomActions.Cast<SPUserCustomAction>()
                .Where(a => SPFarm.Local.FeatureDefs.TryGetValue(a.FeatureId, out var d) && d.Scope == "Site"));
        }

        /// <summary>Content type registrations match the item's content type (or one of the list's, for list actions) and its children; list ones the list's id.</summary>
        static bool Registered(SPUserCustomAction a, SPList list, SPListItem item)
        {
            var id = a.RegistrationId ?? "";
            switch (a.RegistrationType)
            {
                case SPUserCustomActionRegistrationType.ContentType:
                    var ids = item == null ? list.Data.ContentTypes.Select(c => c.Id.ToString()) : new[] { Convert.ToString(item["ContentTypeId"]) };
                    return ids.Any(c => c.StartsWith(id, StringComparison.OrdinalIgnoreCase));
                case SPUserCustomActionRegistrationType.List:
                    return Guid.TryParse(id, out var g) && g == list.ID;
                default: return false;
            }
        }

        string Link(SPUserCustomAction a, SPList list, SPListItem item)
        {
            var site = Web.Site.RootWeb.ServerRelativeUrl.TrimEnd('/');
            var url = (a.Url ?? "").Replace("~sitecollection", site).Replace("~site", Web.ServerRelativeUrl.TrimEnd('/'))
                .Replace("{SiteUrl}", Web.Url).Replace("{ListId}", list.ID.ToString("B")).Replace("{ItemId}", item?.ID.ToString(CultureInfo.InvariantCulture) ?? "")
                .Replace("{Source}", HttpUtility.UrlEncode(Request.Url.AbsoluteUri));
            return "<a href=\"" + H(url) + "\">" + H(a.Title) + "</a>";
        }
    }

    /// <summary>&lt;web&gt;/&lt;list url&gt;/NewForm.aspx, EditForm.aspx?ID=, DispForm.aspx?ID=: the web parts the list's schema puts on that form,
    /// children of the page's web part manager.</summary>
    public class ListFormPage : WebControls.LayoutsPageBase
    {
        protected WebPartPages.SPWebPartManager Parts;

        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);
            var list = (SPList)Context.Items[RequestModule.ListKey];
            var form = System.IO.Path.GetFileNameWithoutExtension(Request.Path);
            Title = list.Title;
            if (list.Data.Forms.TryGetValue(form == "DispForm" ? "DisplayForm" : form, out var types))
                foreach (var type in types) Parts.Controls.Add((System.Web.UI.Control)Activator.CreateInstance(Type.GetType(type, true)));
        }
    }

    /// <summary>_layouts/15/WrkStat.aspx?List={id}&amp;WorkflowInstanceID={id}: a workflow instance's association, start time, state and the event data it was started with.</summary>
    public class WorkflowStatusPage : StandInPage
    {
        protected override string Html()
        {
            var id = Guid.Parse(Request.QueryString["WorkflowInstanceID"]);
            var list = Request.QueryString["List"] == null ? null : Web.Lists[Guid.Parse(Request.QueryString["List"])];
            var workflows = list == null ? Web.Workflows.Cast<SPWorkflow>() : list.Items.Cast<SPListItem>().SelectMany(i => i.Workflows.Cast<SPWorkflow>());
            var wf = workflows.FirstOrDefault(w => w.InstanceId == id);
            if (wf == null) return "<p>The workflow instance does not exist.</p>";
            var assocs = list == null ? Web.WorkflowAssociations.Cast<SPWorkflowAssociation>()
                : list.WorkflowAssociations.Cast<SPWorkflowAssociation>().Concat(list.ContentTypes.Cast<SPContentType>().SelectMany(c => c.WorkflowAssociations.Cast<SPWorkflowAssociation>()));
            return Table(new[] { "Workflow", "Item", "Started", "Status", "Event data" }, new[] { new[] {
                H(assocs.FirstOrDefault(a => a.Id == wf.AssociationId)?.Name), list == null ? "" : H(list.Title + " #" + wf.ItemId), H(wf.Created), H(wf.InternalState), H(wf.EventData) } });
        }
    }

    /// <summary>_layouts/15/ManageFeatures.aspx: the solution's features of the site collection and of this web, activated and deactivated through their receivers.</summary>
    public class FeaturesPage : StandInPage
    {
        protected override string Do(string op)
        {
            var p = op.Split(' ');
            var features = p[2] == "Site" ? Web.Site.Features : Web.Features;
            if (p[0] == "Activate") features.Add(Guid.Parse(p[1])); else features.Remove(Guid.Parse(p[1]), false);
            return null;
        }

        protected override string Html() => Section("Site", "Site collection features", Web.Site.Features) + Section("Web", "Site features", Web.Features);

        static string Section(string scope, string title, SPFeatureCollection active)
        {
            var ids = active.Cast<SPFeature>().Select(f => f.DefinitionId).ToArray();
            return "<h3>" + title + "</h3>" + Table(new[] { "Feature", "Status", "" }, SPFarm.Local.FeatureDefs.Values.Where(d => d.Scope == scope).Select(d => new[]
            {
                H(d.Title), ids.Contains(d.Id) ? "Active" : "",
                Button((ids.Contains(d.Id) ? "Deactivate " : "Activate ") + d.Id + " " + scope, ids.Contains(d.Id) ? "Deactivate" : "Activate"),
            }));
        }
    }

    /// <summary>_layouts/15/TimerJobs.aspx: the web application's job definitions, enabled, disabled or run now in this process.</summary>
    public class TimerJobsPage : StandInPage
    {
        SPJobDefinition[] Jobs => Web.Site.WebApplication.JobDefinitions.Cast<SPJobDefinition>().ToArray();

        protected override string Do(string op)
        {
            var name = op.Substring(op.IndexOf(' ') + 1);
            var job = Jobs.First(j => j.Name == name);
            if (op.StartsWith("Run ")) return SPTimerServiceHost.RunNow(job)?.ToString();
            job.IsDisabled = op.StartsWith("Disable ");
            return null;
        }

        protected override string Html() => Table(new[] { "Job", "Schedule", "Status", "" }, Jobs.Select(j => new[]
        {
            H(j.Name), H(j.Schedule?.GetType().Name.Substring(2)), j.IsDisabled ? "Disabled" : "Enabled",
            Button((j.IsDisabled ? "Enable " : "Disable ") + j.Name, j.IsDisabled ? "Enable" : "Disable") + " " + Button("Run " + j.Name, "Run now"),
        }));
    }
}
