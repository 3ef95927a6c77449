// Stand-in for SharePoint 2013's web front end, which can't be had here: the request module that
// web.config registers. Per request it sets SPContext.Current from the URL (site collection and
// deepest web), and it serves the pages SharePoint keeps for every web from the one copy in the
// web root: <web>/_layouts/... and the list pages <web>/<list url>/<page>.aspx. Once per process
// it loads the farm (SHAREPOINT_FARM) and starts the timer service (not when SHAREPOINT_TIMER=off).
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Web;
using System.Web.UI;
using Microsoft.SharePoint.Administration;

namespace Microsoft.SharePoint.WebHost
{
    public sealed class RequestModule : IHttpModule
    {
        internal const string ListKey = "Microsoft.SharePoint.WebHost.List";
        static int timerStarted;

        public void Init(HttpApplication application) => application.PostResolveRequestCache += (s, e) => OnRequest(((HttpApplication)s).Context);

        public void Dispose() { }

        static void OnRequest(HttpContext context)
        {
            if (SPFarm.Local == null) return;
            if (Interlocked.Exchange(ref timerStarted, 1) == 0 && Environment.GetEnvironmentVariable("SHAREPOINT_TIMER") != "off") SPTimerServiceHost.Start();
            SPSite site;
            try { site = new SPSite(context.Request.Url.GetLeftPart(UriPartial.Path)); }
            catch (FileNotFoundException) { return; }
            var path = Uri.UnescapeDataString(context.Request.Url.AbsolutePath);
            var data = site.Data.Webs.Where(w => (path.TrimEnd('/') + "/").StartsWith(w.ServerRelativeUrl.TrimEnd('/') + "/", StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(w => w.ServerRelativeUrl.Length).First();
            var web = data.Parent == null ? site.RootWeb : site.OpenWeb(data.Id);
            SPContext.Current = new SPContext(web);
            var rest = path.Substring(data.ServerRelativeUrl.TrimEnd('/').Length);
            string page = null;
            if (rest.StartsWith("/_layouts/", StringComparison.OrdinalIgnoreCase)) page = rest;
            else if (rest.EndsWith(".aspx", StringComparison.OrdinalIgnoreCase) && !rest.StartsWith("/_"))
            {
                try { context.Items[ListKey] = web.GetList(path); }
                catch (FileNotFoundException) { return; }
                var name = Path.GetFileNameWithoutExtension(rest);
                page = "/_layouts/15/" + (new[] { "NewForm", "EditForm", "DispForm" }.Contains(name, StringComparer.OrdinalIgnoreCase) ? "ListForm.aspx" : "ListView.aspx");
            }
            if (page == null || page == path) return;
            var file = context.Server.MapPath(page);
            if (File.Exists(file)) context.RemapHandler(PageParser.GetCompiledPageInstance(page, file, context));
        }
    }
}
