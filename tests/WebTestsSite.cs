/*
 * Starts, for each fixture instance, a private copy of the built web root under
 * fastcgi-mono-server4 with nginx in front, on a farm described by a farm.xml that the X helpers
 * build. It then gives tests a browser-like client over that site. The constructor's steps run in
 * a fixed order: farm file, copied root, fastcgi with its environment, nginx config and nginx,
 * then a wait until the timer-job page answers; Dispose undoes them before deleting the folder.
 * Get and Post share one HttpClient with a cookie container, so cookies carry across requests, and
 * both record LastUrl. Field, Rows, Links and Attr read pages with regular expressions, so they
 * depend on exact attribute quoting and order.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using My;

/// <summary>
/// The site as the README starts it (a copy of the web root the build laid out, fastcgi-mono-server4 behind nginx) on free ports,
/// on a farm of its own with the timer thread off (jobs run only from the timer-job page). The farm holds the
/// lists a 1.0 version of the solution left behind, so activating the features at load upgrades them with their
/// items: tasks, log lines and settings. dueTask adds a task the scheduler job finds due.
/// </summary>
public abstract class WebSite : IDisposable
{
    /// <summary>
    /// Found once by walking up from the test binaries' folder to the one holding NorraNo.sln.
    /// </summary>
    public static readonly string Repo = FindRepo(AppDomain.CurrentDomain.BaseDirectory);
    /// <summary>
    /// Folder of the solution sources; list schemas and the features folder the farm points at are
    /// read from here.
    /// </summary>
    static readonly string Src = Path.Combine(Repo, "002_My", "src", "NorraNo");
    /// <summary>
    /// Fixed ids shared by the farm and the seeded tasks: the root web, its Documents list, the
    /// Approval and Review associations on it, and the list's Current view. Other ids in the farm
    /// are new Guids each run.
    /// </summary>
    public const string Root = "8b0a4a55-4c6c-4d0e-9d2a-7d0f7a1c3e01", Docs = "8b0a4a55-4c6c-4d0e-9d2a-7d0f7a1c3e02", Approval = "8b0a4a55-4c6c-4d0e-9d2a-7d0f7a1c3e03",
        Review = "8b0a4a55-4c6c-4d0e-9d2a-7d0f7a1c3e04", Current = "8b0a4a55-4c6c-4d0e-9d2a-7d0f7a1c3e05";

    /// <summary>The declarative Review workflow's configuration: an initiation field of each type the parameters dialog edits. It starts with
    /// a byte order mark, as an editor saves UTF-8.</summary>
    const string ReviewConfig = "\uFEFF" + @"<WorkflowConfig><Template Name=""Review"" /><Initiation><Fields>
        <Field Name=""Comment"" Type=""Note""><Default>Please review</Default></Field>
        <Field Name=""Days"" Type=""Number""><Default>3</Default></Field>
        <Field Name=""Urgent"" Type=""Boolean""><Default>1</Default></Field>
        <Field Name=""Due"" Type=""DateTime""><Default>2027-01-15T08:00:00Z</Default></Field>
        <Field Name=""Outcome"" Type=""Choice"" Format=""Dropdown""><CHOICES><CHOICE DisplayName=""Approve it"">approve</CHOICE><CHOICE DisplayName=""Reject it"">reject</CHOICE></CHOICES><Default>approve</Default></Field>
        <Field Name=""Reviewers"" Type=""UserMulti"" UserSelectionScope=""PeopleOnly"" />
        <Field Name=""Link"" Type=""URL""><Default>http://example.org/</Default></Field>
        <Field Name=""Stages"" Type=""HybridUser"" Format=""Dropdown""><CHOICES><CHOICE DisplayName=""One by one"">Serial</CHOICE><CHOICE DisplayName=""All at once"">Parallel</CHOICE></CHOICES></Field>
        </Fields><Parameters>
        <Parameter Name=""Comment"" Type=""System.String"" /><Parameter Name=""Days"" Type=""System.Double"" /><Parameter Name=""Urgent"" Type=""System.Boolean"" />
        <Parameter Name=""Due"" Type=""System.DateTime"" /><Parameter Name=""Outcome"" Type=""System.String"" /><Parameter Name=""Reviewers"" Type=""System.String"" />
        <Parameter Name=""Link"" Type=""System.String"" /><Parameter Name=""Stages"" Type=""System.String"" />
        </Parameters></Initiation></WorkflowConfig>";
    public readonly string Url;
    /// <summary>
    /// A fresh folder per instance holds the farm file, the copied root, nginx's config, pid, log
    /// and temp folders, and fastcgi's TMPDIR, so Dispose can remove all of it at once.
    /// </summary>
    readonly string dir = Path.Combine(Path.GetTempPath(), "websites", Guid.NewGuid().ToString("N"));
    readonly Process fastcgi;
    /// <summary>
    /// The handler keeps cookies between requests and follows redirects, so each response is that
    /// of the final page.
    /// </summary>
    readonly HttpClient http = new HttpClient(new HttpClientHandler { CookieContainer = new CookieContainer() });

    protected WebSite(bool dueTask)
    {
        Directory.CreateDirectory(dir);
        // One port is for nginx, which the tests call, and one for the fastcgi socket that only
        // nginx talks to.
        int port = FreePort(), fcgiPort = FreePort();
        Url = "http://127.0.0.1:" + port;
        // The farm file must exist before fastcgi starts, since SHAREPOINT_FARM points the server
        // at it.
        File.WriteAllText(Path.Combine(dir, "farm.xml"), Farm(Url, dueTask).ToString());
        // The copy is awaited so the server never starts on a half-copied root; each instance
        // serves its own copy.
        Run("cp", $"-r {Repo}/web/root {dir}/root").WaitForExit();
        var start = new ProcessStartInfo("fastcgi-mono-server4", $"/applications=/:{dir}/root /socket=tcp:127.0.0.1:{fcgiPort}") { UseShellExecute = false };
        start.EnvironmentVariables["SHAREPOINT_FARM"] = Path.Combine(dir, "farm.xml");
        // With the timer off, jobs run only when a test posts Run on the timer-job page.
        start.EnvironmentVariables["SHAREPOINT_TIMER"] = "off";
        // TMPDIR points inside the instance folder, so the server's temp files are deleted with
        // it.
        start.EnvironmentVariables["TMPDIR"] = dir;
        fastcgi = Process.Start(start);
        // Doubled braces are literal braces of the interpolated string. daemon off keeps nginx in
        // the started process, and its pid, log and temp paths all sit in the instance folder.
        // Every request goes to the fastcgi port, with SCRIPT_FILENAME built from the copied root.
        File.WriteAllText(Path.Combine(dir, "nginx.conf"), $@"daemon off; pid {dir}/nginx.pid; error_log {dir}/error.log; events {{}}
            http {{ access_log off; client_body_temp_path {dir}/b; fastcgi_temp_path {dir}/f; proxy_temp_path {dir}/p; uwsgi_temp_path {dir}/u; scgi_temp_path {dir}/s;
            server {{ listen 127.0.0.1:{port}; root {dir}/root; location / {{ fastcgi_pass 127.0.0.1:{fcgiPort}; include /etc/nginx/fastcgi_params;
            fastcgi_param PATH_INFO """"; fastcgi_param SCRIPT_FILENAME $document_root$fastcgi_script_name; }} }} }}");
        // This is not awaited: with daemon off, nginx keeps running until Dispose stops it.
        Run("nginx", $"-c {dir}/nginx.conf");
        // Polls the timer-job page up to 600 times, 100 ms apart (about a minute), until it shows
        // Run now. Refused connections and non-OK answers, both thrown as HttpRequestException,
        // count as an empty page; if the text never shows, the constructor still returns.
        Until(() => { try { return Get("/_layouts/15/TimerJobs.aspx"); } catch (HttpRequestException) { return ""; } }, "Run now", 600);
    }

    public void Dispose()
    {
        // The stop command finds the pid file through the same config and is awaited before
        // fastcgi is killed. The folder is deleted only after both have exited, as they write into
        // it.
        Run("nginx", $"-c {dir}/nginx.conf -s stop").WaitForExit();
        fastcgi.Kill();
        fastcgi.WaitForExit();
        Directory.Delete(dir, true);
    }

    /// <summary>
    /// Starts the program directly, found on the PATH, without a shell; callers decide whether to
    /// wait.
    /// </summary>
    static Process Run(string file, string arguments) => Process.Start(new ProcessStartInfo(file, arguments) { UseShellExecute = false });

    /// <summary>
    /// When d ends with a slash, GetDirectoryName would return the same folder, so the trim is what
    /// moves each step up: "/r/tests/bin/" becomes "/r/tests/bin", whose parent is "/r/tests". If
    /// no folder up to the root holds the solution, GetDirectoryName returns null and Path.Combine
    /// throws.
    /// </summary>
    static string FindRepo(string d) => File.Exists(Path.Combine(d, "NorraNo.sln")) ? d : FindRepo(Path.GetDirectoryName(d.TrimEnd('/')));

    /// <summary>
    /// Binding port 0 lets the system pick a free loopback port, which is read and released before
    /// the server binds it.
    /// </summary>
    static int FreePort()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        try { return ((IPEndPoint)l.LocalEndpoint).Port; } finally { l.Stop(); }
    }

    /// <summary>
    /// Strings, taken in order, alternate attribute name and value; every non-string (elements,
    /// sequences of them, or null, which XElement skips) becomes content. For example, X("View",
    /// "title", "All", "default", "true") gives &lt;View title="All" default="true"/&gt;. Text
    /// content cannot be passed as a string, hence new XElement for the workflow file. A null value
    /// drops out of the pairs and shifts every later name and value, and an odd count of strings
    /// throws.
    /// </summary>
    static XElement X(string name, params object[] attributesAndChildren) => new XElement(name,
        attributesAndChildren.Where(o => o is string).Select((o, i) => (o, i)).Where(p => p.i % 2 == 0)
            .Select(p => new XAttribute((string)p.o, attributesAndChildren.Where(o => o is string).ElementAt(p.i + 1))),
        attributesAndChildren.Where(o => !(o is string)));

    /// <summary>A list as version 1.0 left it: titled as the code names it, with its template's fields and the given items.</summary>
    static XElement OldList(string title, string template, params object[] items) => X("List", "title", title,
        XDocument.Load(Path.Combine(Src, "Lists", template, "schema.xml")).Descendants().Where(e => e.Name.LocalName == "Field")
            .Select(f => X("Field", "name", (string)f.Attribute("Name"), "type", (string)f.Attribute("Type"))), items);

    /// <summary>
    /// The defaults make a one-time task dated the start of 2100, far ahead; Every minute passes
    /// Minute and 2026 instead. Every task targets the Approval workflow on the root web's
    /// Documents list. With no last status the run history is empty; otherwise it is the status and
    /// the ticks of 2026-01-01 joined by &lt;;;&gt;.
    /// </summary>
    static XElement Task(string title, bool enabled, string lastStatus, string periodicity = "One_time", int year = 2100) => X("Item", "Title", title,
        "enabled", enabled.ToString(), "webGuid", Root, "workFlowGuid", Approval, "listGuid", Docs, "listItems", "All<;><;>",
        "triggersType", periodicity, "triggersList", Shared.ConvertToDateScheduleString(new DateTime(year, 1, 1), false), "createdTime", "2026-01-01T00:00:00",
        "runStatusesWithTimes", lastStatus == null ? "" : lastStatus + "<;;>" + new DateTime(2026, 1, 1).Ticks);

    /// <summary>The Team web's lists whose Card content type has the Triage workflow (Open: the view without the Done item), and a Web-level task
    /// of it as the task form saves one: Triage on the Issues list's Open view, items by a query, every 2 days at two times.</summary>
    public const string Team = "8b0a4a55-4c6c-4d0e-9d2a-7d0f7a1c3e11", Issues = "8b0a4a55-4c6c-4d0e-9d2a-7d0f7a1c3e12", Triage = "8b0a4a55-4c6c-4d0e-9d2a-7d0f7a1c3e13",
        Open = "8b0a4a55-4c6c-4d0e-9d2a-7d0f7a1c3e14", TriageQuery = "<Where><Neq><FieldRef Name=\"Title\"/><Value Type=\"Text\">Printer</Value></Neq></Where>";

    /// <summary>
    /// Builds a list with content types on: one Card type carrying the Triage association, a
    /// default All view, an Open view under the given id whose query leaves out the Done item, and
    /// three items. Issues uses the fixed ids; Requests gets fresh Guids, so nothing else refers to
    /// it.
    /// </summary>
    static XElement Board(string id, string title, string triage, string open) => X("List", "id", id, "title", title, "contentTypesEnabled", "true",
        X("ContentType", "id", "0x0100A1", "name", "Card", X("WorkflowAssociation", "id", triage, "name", "Triage", "allowManual", "true")),
        X("View", "title", "All", "default", "true"), X("View", "id", open, "title", "Open", XElement.Parse("<Query><Where><Neq><FieldRef Name='Title'/><Value Type='Text'>Done</Value></Neq></Where></Query>")),
        X("Item", "Title", "Printer"), X("Item", "Title", "Laptop"), X("Item", "Title", "Done"));

    /// <summary>
    /// The items are encoded by Shared.ConvertFromSelectedItems from TriageQuery. Each of the two
    /// times goes through ConvertToDateScheduleString before ConvertToScheduleDateTimes combines
    /// them. It also carries names beside ids, event data, a user to run as and run options, which
    /// the tasks built by Task leave out.
    /// </summary>
    static XElement TriageTask() => X("Item", "Title", "Triage issues", "enabled", "True", "webGuid", Team, "webName", "Team", "workFlowGuid", Triage, "workFlowName", "Triage",
        "listGuid", Issues, "listName", "Issues", "listViewGuid", Open, "listItems", Shared.ConvertFromSelectedItems(ListItemsType.CamlQuery, "", TriageQuery),
        "triggersType", "Day", "recurs", "2", "triggersList", Shared.ConvertToScheduleDateTimes(new[] { new DateTime(2026, 1, 1, 8, 30, 0), new DateTime(2026, 1, 1, 17, 0, 0) }
            .Select(t => Shared.ConvertToDateScheduleString(t, false)).ToArray()), "triggersDescription", "At 08:30, 17:00 every 2 days",
        "eventData", "<Data>triage</Data>", "userToRun", @"i:0#.w|dom\admin", "createdTime", "2026-01-01T00:00:00", "alwaysRunLastVersion", "True", "runParallel", "False");

    /// <summary>
    /// Every log line belongs to Approve drafts. The time is stored twice, as a sortable s-format
    /// string and as ticks, both from the same value.
    /// </summary>
    static XElement Log(DateTime at, string description) => X("Item", "dateTime", at.ToString("s"), "dateTimeTicks", at.Ticks.ToString(),
        "taskName", "Approve drafts", "event", "http://127.0.0.1/, Task completed", "description", description);

    static XElement[] OldLists(ListsLevel level, string logSettings, string parallel, string delay, object tasks, object logs) => new[]
    {
        OldList(Consts.ListTasks.mTitle(level), "LDHPSTasks", tasks),
        OldList(Consts.ListLogs.mTitle(level), "LDHPSLogs", logs),
        OldList(Consts.ListProperties.mTitle(level), "LDHPSProperties", X("Item", "key", "activatedApplicationVersion", "value", "1.0.0.0"),
            X("Item", "key", "logsClearingParams", "value", logSettings), X("Item", "key", "workflowsCountInParallel", "value", parallel),
            X("Item", "key", "delayBetweenRunningWorkflows", "value", delay)),
    };

    /// <summary>
    /// Builds one server, the solution with its features folder, and one web application holding a
    /// site collection at / with three users and the site feature. The root web has the Documents
    /// list with two workflows, the Review config file, and the site-level lists: three tasks (four
    /// with dueTask) and 15 log lines, 12 today at 1 to 12 seconds past midnight and 3 yesterday.
    /// Team gets two tasks, no log lines and the two boards; Ops has only the web feature.
    /// </summary>
    static XElement Farm(string url, bool dueTask) => X("Farm", "currentUser", @"i:0#.w|dom\admin",
        X("Server", "name", "localhost", "services", "Web Timer"),
        X("Solution", "id", Consts.mApplicationSolutionId.ToString(), "name", "norrano.wsp", "features", Path.Combine(Src, "Features")),
        X("WebApplication", "url", url, X("Site", "id", Guid.NewGuid().ToString(), "url", "/",
            X("User", "id", "1", "login", @"i:0#.w|dom\admin", "name", "Admin", "siteAdmin", "true"), X("User", "id", "2", "login", @"i:0#.w|dom\ann", "name", "Ann"),
            X("User", "id", "3", "login", @"i:0#.w|dom\rnd", "name", "R&D"),
            X("Feature", "id", Consts.mFeatureSiteGuid.ToString()),
            X("Web", "id", Root, "url", "/", "title", "Root", X("Feature", "id", Consts.mFeatureWebGuid.ToString()),
                X("List", "id", Docs, "title", "Documents", X("WorkflowAssociation", "id", Approval, "name", "Approval", "allowManual", "true"),
                    X("WorkflowAssociation", "id", Review, "name", "Review", "allowManual", "true", "declarative", "true"),
                    X("View", "id", Current, "title", "Current", "default", "true", XElement.Parse("<Query><Where><Neq><FieldRef Name='Title'/><Value Type='Text'>Old minutes</Value></Neq></Where></Query>")),
                    X("Item", "Title", "Budget"), X("Item", "Title", "Travel & policy"), X("Item", "Title", "Old minutes")),
                new XElement("File", new XAttribute("url", "Workflows/Review/Review.xoml.wfconfig.xml"), ReviewConfig),
                OldLists(ListsLevel.Site, "Detailed<;>14<;>500", "5", "200",
                    new[] { Task("Approve drafts", true, "Completed"), Task("Daily report", false, "Error"), Task("Weekly digest", true, null) }
                        .Concat(dueTask ? new[] { Task("Every minute", true, null, "Minute", 2026) } : new XElement[0]),
                    Enumerable.Range(1, 12).Select(i => Log(DateTime.Today.AddSeconds(i), "line " + i))
                        .Concat(Enumerable.Range(1, 3).Select(i => Log(DateTime.Today.AddDays(-1).AddSeconds(i), "yesterday " + i)))),
                X("Web", "id", Team, "url", "/team", "title", "Team", X("Feature", "id", Consts.mFeatureWebGuid.ToString()),
                    OldLists(ListsLevel.Web, "Minimal<;>7<;>300", "3", "50", new[] { Task("Weekly digest", true, null), TriageTask() }, null),
                    Board(Issues, "Issues", Triage, Open), Board(Guid.NewGuid().ToString(), "Requests", Guid.NewGuid().ToString(), Guid.NewGuid().ToString())),
                X("Web", "id", Guid.NewGuid().ToString(), "url", "/ops", "title", "Ops", X("Feature", "id", Consts.mFeatureWebGuid.ToString()))))));

    /// <summary>GETs a url of the site (following redirects) as a browser does coming from referer.</summary>
    public string Get(string path, string referer = null) => Send(new HttpRequestMessage(HttpMethod.Get, path.StartsWith("http") ? path : Url + path), referer);

    /// <summary>Posts the page's form back with its fields as the page shows them (as a browser does: checked boxes, selected options, text areas; no disabled field), changed by the given (name, value) pairs, as a click
    /// on the submit button target does (or, for another control, its postback: __EVENTTARGET). Names are matched by their last part.</summary>
    public string Post(string path, string page, string target, params (string name, string value)[] changes)
    {
        // Inputs match only when every attribute is lowercase and double-quoted. Submit buttons
        // and disabled inputs are left out, checkboxes and radios count only when checked, and a
        // checked box without a value sends on. A select sends its selected option, else its
        // first; a sized select with nothing selected, or an option with no value, sends nothing.
        // A textarea drops the newline right after its tag and is entity-decoded. Nameless fields
        // are dropped.
        var fields = Regex.Matches(page, "<input(?: [a-z]+=\"[^\"]*\")* ?/?>").Cast<Match>().Select(m => m.Value)
            .Where(i => !i.Contains("type=\"submit\"") && !i.Contains("disabled=") && (!Regex.IsMatch(i, "type=\"(checkbox|radio)\"") || i.Contains("checked=")))
            .Select(i => (name: Attr(i, "name"), value: Attr(i, "value") ?? (i.Contains("type=\"checkbox\"") ? "on" : null)))
            .Concat(Regex.Matches(page, "<select name=\"([^\"]*)\"([^>]*)>(.*?)</select>", RegexOptions.Singleline).Cast<Match>().Where(m => !m.Groups[2].Value.Contains("disabled="))
                .Select(m => (m, options: Regex.Matches(m.Groups[3].Value, "<option(?: [a-z]+=\"[^\"]*\")*>").Cast<Match>().Select(o => o.Value).ToArray()))
                .Select(s => (name: s.m.Groups[1].Value, value: Attr(s.options.FirstOrDefault(o => o.Contains("selected=")) ?? (s.m.Groups[2].Value.Contains("size=") ? "" : s.options.FirstOrDefault() ?? ""), "value")))
                .Where(s => s.value != null))
            .Concat(Regex.Matches(page, "<textarea( [^>]*)>\r?\n?(.*?)</textarea>", RegexOptions.Singleline).Cast<Match>().Where(m => !m.Groups[1].Value.Contains("disabled="))
                .Select(m => (name: Attr(m.Groups[1].Value, "name"), value: WebUtility.HtmlDecode(m.Groups[2].Value))))
            .Where(f => f.name != null).ToList();
        // A submit button found by its full name is clicked by sending its short name with an
        // empty value, which the loop below turns into the full name. Any other control becomes
        // __EVENTTARGET with its full name, as an autopostback select does. A null target adds
        // nothing.
        if (target != null) changes = changes.Concat(new[] { page.Contains("type=\"submit\" name=\"" + Name(page, target) + "\"") ? (target, "") : ("__EVENTTARGET", Name(page, target)) }).ToArray();
        foreach (var c in changes)
        {
            // Each change replaces every field of that full name with one pair, so a name the page
            // lacks is added and a later change wins over an earlier one.
            fields.RemoveAll(f => f.name == Name(page, c.name));
            fields.Add((Name(page, c.name), c.value));
        }
        // Null values go as empty strings, and the page's own url is sent as the Referer.
        return Send(new HttpRequestMessage(HttpMethod.Post, Url + path) { Content = new FormUrlEncodedContent(fields.Select(f => new KeyValuePair<string, string>(f.name, f.value ?? ""))) }, Url + path);
    }

    static string Name(string page, string shortName)
    {
        // Control names nest with $, so the short name txtMaximumDays matches the first name
        // ending in $txtMaximumDays; the short name goes into the pattern unescaped. Names with no
        // such match, like op or __EVENTTARGET, are used unchanged.
        var m = Regex.Match(page, "name=\"([^\"]*\\$" + shortName + ")\"");
        return m.Success ? m.Groups[1].Value : shortName;
    }

    string Send(HttpRequestMessage request, string referer)
    {
        // The Referer must be an absolute url; without one the request carries none.
        if (referer != null) request.Headers.Referrer = new Uri(referer);
        using (var response = http.SendAsync(request).GetAwaiter().GetResult())
        {
            // Set before the status check, so even a failed request updates it, to the url reached
            // after redirects.
            LastUrl = response.RequestMessage.RequestUri.ToString();
            var text = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            // Any status but 200 throws with the body, which the constructor's startup wait counts
            // as not ready.
            if (response.StatusCode != HttpStatusCode.OK) throw new HttpRequestException(response.StatusCode + " " + text);
            return text;
        }
    }

    /// <summary>The url the last request ended on (after redirects).</summary>
    public string LastUrl { get; private set; }

    static string Attr(string tag, string name)
    {
        // The attribute needs a space before it and double quotes. Its value is entity-decoded,
        // and null means absent, which callers use to drop fields.
        var m = Regex.Match(tag, " " + name + "=\"([^\"]*)\"");
        return m.Success ? WebUtility.HtmlDecode(m.Groups[1].Value) : null;
    }

    /// <summary>Text of the element whose id ends with id; value of the input or selected option for those.</summary>
    public static string Field(string page, string id)
    {
        // The first span, select or input whose id ends with id wins. A span gives its decoded
        // inner text with any inner tags kept, a select gives the value of the option whose first
        // attribute is selected="selected", and an input gives its value. With no match, the empty
        // string yields null.
        var tag = Regex.Match(page, "<(span|select)[^>]* id=\"[^\"]*" + id + "\"[^>]*>(.*?)</(span|select)>|<input[^>]* id=\"[^\"]*" + id + "\"[^>]*>", RegexOptions.Singleline);
        if (tag.Value.StartsWith("<span")) return WebUtility.HtmlDecode(tag.Groups[2].Value);
        return Attr(tag.Value.StartsWith("<select") ? Regex.Match(tag.Value, "<option selected=\"selected\"[^>]*>").Value : tag.Value, "value");
    }

    /// <summary>Cells of the rows of the list table (header row left out), as text.</summary>
    public static string[][] Rows(string page) => Regex.Matches(Regex.Match(page, "<table class=\"ms-listviewtable\">.*?</table>", RegexOptions.Singleline).Value, "<tr>(.*?)</tr>", RegexOptions.Singleline)
        .Cast<Match>().Skip(1).Select(r => Regex.Matches(r.Value, "<td>(.*?)</td>", RegexOptions.Singleline).Cast<Match>()
            .Select(c => WebUtility.HtmlDecode(Regex.Replace(c.Groups[1].Value, "<[^>]*>", "")).Trim()).ToArray()).ToArray();

    /// <summary>The hrefs of the links in the list table row that holds text.</summary>
    public static string[] Links(string page, string text) => Regex.Matches(Regex.Match(page, "<tr>(?:(?!</tr>).)*>" + text + "<.*?</tr>", RegexOptions.Singleline).Value, "href=\"([^\"]*)\"")
        .Cast<Match>().Select(m => WebUtility.HtmlDecode(m.Groups[1].Value)).ToArray();

    /// <summary>Gets the page until it holds text (what a background thread of the site writes shows up), tries times at most.</summary>
    public static string Until(Func<string> get, string text, int tries = 100)
    {
        var page = get();
        // The first get always happens, then up to tries more, 100 ms apart, so 100 tries wait
        // about ten seconds. The last page is returned even without the text, leaving the caller's
        // assertion to show it.
        for (int i = 0; i < tries && !page.Contains(text); i++) { System.Threading.Thread.Sleep(100); page = get(); }
        return page;
    }
}

/// <summary>
/// No due task, so the root web seeds three tasks.
/// </summary>
public sealed class WebSiteA : WebSite { public WebSiteA() : base(false) { } }

/// <summary>
/// Adds the due Every minute task, for the facts that run the scheduler job.
/// </summary>
public sealed class WebSiteB : WebSite { public WebSiteB() : base(true) { } }
