/*
 * Drives the task form over HTTP against the running site that the WebSiteA fixture provides,
 * reading values out of the returned HTML with regular expressions. Each Post sends the previous
 * page's state, the control that posts back (null for a plain postback) and field changes, and the
 * page it returns is the state for the next step, so steps must run in order. All tests share one
 * fixture and so one site: the seeded tasks "Approve drafts" (ID 1 on the root web) and "Triage
 * issues" (ID 2 on the Team web) are what the edit, display and validation tests rely on.
 */
using System;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using My;
using Xunit;

// Issue 7, in the running site: the task form in the tasks lists' NewForm, EditForm and DispForm (site level on the root
// web, web level on the Team web of site A).
public class FormTests : IClassFixture<WebSiteA>
{
    readonly WebSite site;
    public FormTests(WebSiteA site) { this.site = site; }

    /// <summary>
    /// The web-level tasks list lives on the Team subweb, hence the /team prefix.
    /// </summary>
    static readonly string SiteTasks = Consts.ListTasks.mPath(ListsLevel.Site), WebTasks = "/team" + Consts.ListTasks.mPath(ListsLevel.Web);

    /// <summary>
    /// Matches the first select whose id ends with the given id, so prefixed ASP.NET client ids
    /// still match; the lazy match stops at that select's own closing tag, and a missing select
    /// gives an empty string.
    /// </summary>
    static string Select(string page, string id) => Regex.Match(page, "<select[^>]* id=\"[^\"]*" + id + "\".*?</select>", RegexOptions.Singleline).Value;
    static string[] Options(string page, string id) => Regex.Matches(Select(page, id), "<option(?: [a-z]+=\"[^\"]*\")*>([^<]*)</option>").Cast<Match>().Select(m => WebUtility.HtmlDecode(m.Groups[1].Value)).ToArray();
    /// <summary>
    /// Gives the value of the option whose text is exactly text; Regex.Escape is needed because
    /// texts such as "Title (Title)" hold parentheses. For &lt;option
    /// value="7"&gt;Open&lt;/option&gt;, asking for "Open" gives "7".
    /// </summary>
    static string Value(string page, string id, string text) => WebUtility.HtmlDecode(Regex.Match(Select(page, id), "value=\"([^\"]*)\">" + Regex.Escape(text) + "<").Groups[1].Value);
    static string Text(string page, string id) => WebUtility.HtmlDecode(Regex.Match(page, "<textarea[^>]* id=\"[^\"]*" + id + "\"[^>]*>(.*?)</textarea>", RegexOptions.Singleline).Groups[1].Value).Trim();
    /// <summary>
    /// The name of the checkbox whose label directly follows it, as for the weekday boxes.
    /// </summary>
    static string Box(string page, string label) => Regex.Match(page, "name=\"([^\"]*)\"[^>]*/><label[^>]*>" + label + "<").Groups[1].Value;
    static bool Checked(string page, string label) => Regex.IsMatch(page, "checked=\"checked\"[^>]*/><label[^>]*>" + label + "<");
    static string[] Fields(string page, params string[] ids) => ids.Select(id => WebSite.Field(page, id)).ToArray();
    /// <summary>
    /// Single throws if the title is missing or appears twice, so task names must be unique in the
    /// list.
    /// </summary>
    static string[] Row(string list, string title) => WebSite.Rows(list).Single(r => r[0] == title);

    [Fact]
    public void NewTaskIsFilledInStepBySavedAndRunByTheTimer()
    {
        var url = SiteTasks + "/NewForm.aspx";
        var page = site.Get(url);
        // A new task starts with the suggested name task1.
        Assert.Equal("task1", WebSite.Field(page, "txtTaskName"));
        Assert.Equal(new[] { "Root", "Team", "Ops" }, Options(page, "cmbSites"));
        Assert.Equal("Approval (List)", Options(page, "cmbWorkFlowAssociations")[0]);

        page = site.Post(url, page, "cmbSites", ("cmbSites", WebSite.Team));
        page = site.Post(url, page, "cmbWorkFlowAssociations", ("cmbWorkFlowAssociations", "Triage"));
        // Choosing Triage narrows the workflow list to its content-type association, and the lists
        // offered follow from it.
        Assert.Equal(new[] { "Triage (ContentType)" }, Options(page, "cmbWorkFlowAssociations"));
        Assert.Equal(new[] { "Issues", "Requests" }, Options(page, "cmbLists"));
        page = site.Post(url, page, "cmbLists", ("cmbLists", "Requests"));
        Assert.Equal("Card", WebSite.Field(page, "lblEditContentType"));
        Assert.Equal(new[] { "All", "Open" }, Options(page, "cmbListViews"));
        // Views are chosen by value, looked up from the shown text.
        page = site.Post(url, page, "cmbListViews", ("cmbListViews", Value(page, "cmbListViews", "Open")));
        Assert.Contains("Title (Title)", Options(page, "cmbFields"));

        // Switching to query selection fills the query box with starter text that begins with
        // <ViewFields>.
        page = site.Post(url, page, null, ("ListItems", "rbnListItemsQuery"));
        Assert.StartsWith("<ViewFields>", Text(page, "txtListItemsByQuery"));
        // The insert event places the selected field at character 11: "<Where><Eq>" is 7 + 4
        // characters long, so the FieldRef and a placeholder Value land between <Eq> and </Eq>.
        page = site.Post(url, page, null, ("txtListItemsByQuery", "<Where><Eq></Eq></Where>"), ("cmbFields", Value(page, "cmbFields", "Title (Title)")),
            ("__EVENTTARGET", "__Page"), ("__EVENTARGUMENT", "__Page<;>btnFieldInsert<;>11"));
        var query = Text(page, "txtListItemsByQuery");
        Assert.Equal("<Where><Eq><FieldRef Name=\"Title\"/><Value Type=\"Text\">FIELD VALUE</Value></Eq></Where>", query);

        page = site.Post(url, page, "cmbPeriodicity", ("cmbPeriodicity", "Month"));
        // A day of 0 is shown as "Last day" and 15 as "15th day".
        page = site.Post(url, page, "btnAddTime", ("cmbDay", "0"), ("cmbHour", "9"), ("cmbMinute", "30"));
        page = site.Post(url, page, "btnAddTime", ("cmbDay", "15"), ("cmbHour", "10"), ("cmbMinute", "0"));
        Assert.Equal(new[] { "Last day 09:30", "15th day 10:00" }, Options(page, "lstTimes"));
        page = site.Post(url, page, "btnDeleteTime", ("lstTimes", Value(page, "lstTimes", "15th day 10:00")));
        Assert.Equal(new[] { "Last day 09:30" }, Options(page, "lstTimes"));
        page = site.Post(url, page, "cmbPeriodicity", ("cmbPeriodicity", "Week"));
        // Weekday boxes are found by their labels because their generated names are not known
        // ahead.
        page = site.Post(url, page, null, (Box(page, "Mon"), "on"), (Box(page, "Wed"), "on"));
        Assert.Equal(("Select days of week and time", true, false, true), (WebSite.Field(page, "lblSelectDateTimesTitle"), Checked(page, "Mon"), Checked(page, "Tue"), Checked(page, "Wed")));

        page = site.Post(url, page, "cmbPeriodicity", ("cmbPeriodicity", "Minute"));
        // The placeholder in the query is replaced by Laptop, and the people picker resolves "Ann"
        // to the account shown on the display form.
        var list = site.Post(url, page, "btnSave", ("txtRecurTimes", "2"), ("txtListItemsByQuery", query.Replace("FIELD VALUE", "Laptop")), ("crlPeopleEditor", "Ann"));
        // Unescaped because the redirect URL may arrive percent-encoded.
        Assert.Equal(site.Url + SiteTasks + "/AllItems.aspx", Uri.UnescapeDataString(site.LastUrl));
        // The first seven columns: name, enabled, site, workflow, list, schedule, and an empty run
        // status, since the task has not run yet.
        Assert.Equal(new[] { "task1", "True", "Team", "Triage", "Requests", "Every 2 minutes", "" }, Row(list, "task1").Take(7));
        page = site.Get(SiteTasks + "/" + WebSite.Links(list, "task1")[0]);
        Assert.Equal(new[] { "Open", "List items, selected by CAML query:", @"i:0#.w|dom\ann" }, Fields(page, "lblDispListViews", "lblDispListItemsType", "lblDispUserAccount"));
        Assert.Contains("Laptop", WebSite.Field(page, "lblDispListItemsQuery"));

        var jobs = site.Get("/_layouts/15/TimerJobs.aspx");
        // Runs the scheduler job from the timer jobs page instead of waiting for its minute
        // schedule.
        site.Post("/_layouts/15/TimerJobs.aspx", jobs, null, ("op", "Run " + Consts.JobScheduler.mJobName));
        string[][] Logs() => WebSite.Rows(site.Get("/_layouts/15/NorraNo/PageLogsSite.aspx")).Where(r => r[1] == "task1").ToArray();
        // The job runs apart from this request, so the log is read again through WebSite.Until
        // before the events are checked.
        WebSite.Until(() => string.Join("|", Logs().Select(r => r[2])), "Task completed");
        // Newest first: the task starts, starts the workflow, the workflow completes, then the
        // task completes.
        Assert.Equal(new[] { "Task completed", "Workflow completed", "Workflow started", "Task started" }, Logs().Select(r => r[2]));
        // Only the workflow rows name an item, and that item is Laptop, the one the query picks.
        Assert.Equal(new[] { "", "Laptop", "Laptop", "" }, Logs().Select(r => Regex.Match(r[3], "\"Title\"=\"([^\"]*)\"").Groups[1].Value));
        // The run status column now starts with Completed.
        Assert.StartsWith("Completed", Row(site.Get(SiteTasks + "/AllItems.aspx"), "task1")[6]);
    }

    [Fact]
    public void SaveShowsTheMessageOfEachCheckAndSavesNothing()
    {
        var url = SiteTasks + "/NewForm.aspx";
        // Counted first so the end of the test can show that no failed save stored a task.
        var tasks = WebSite.Rows(site.Get(SiteTasks + "/AllItems.aspx")).Length;
        var page = site.Get(url);
        // Posts Save from the given page state with the changes and returns the text of the named
        // error label.
        string Save(string page0, string error, params (string, string)[] changes) => WebSite.Field(site.Post(url, page0, "btnSave", changes), error);
        Assert.Equal("Task name can't be empty.", Save(page, "lblTxtTaskNameError", ("txtTaskName", "")));
        // "Approve drafts" is the seeded task on the root web.
        Assert.Equal("Task with that name already exists.", Save(page, "lblTxtTaskNameError", ("txtTaskName", "Approve drafts")));
        Assert.Contains("No exact match was found.", site.Post(url, page, "btnSave", ("crlPeopleEditor", "nobody")));
        var day = site.Post(url, page, "cmbPeriodicity", ("cmbPeriodicity", "Day"));
        Assert.Equal("Number recur times must be whole number greater than 0.", Save(day, "lblTxtRecurTimesError", ("txtRecurTimes", "0")));
        // Day periodicity needs at least one start time, and none were added.
        Assert.Equal("Number of start times should be at least one.", Save(day, "lblLstTimesError"));
        var query = site.Post(url, page, null, ("ListItems", "rbnListItemsQuery"));
        Assert.Equal("Wrong CAML query. Check fields name, type, value.", Save(query, "lblTxtListItemsByQueryError", ("txtListItemsByQuery", "<Where><Eq>")));
        var ops = site.Post(url, page, "cmbSites", ("cmbSites", Value(page, "cmbSites", "Ops")));
        // After switching to Ops, no workflow is selected.
        Assert.Equal("Workflow not selected.", Save(ops, "lblCmbWorkFlowsError"));
        // Every save above failed, so the row count is unchanged.
        Assert.Equal(tasks, WebSite.Rows(site.Get(SiteTasks + "/AllItems.aspx")).Length);
    }

    [Fact]
    public void EditFormShowsTheStoredTaskAndSavesTheChanges()
    {
        var url = WebTasks + "/EditForm.aspx?ID=2";
        var page = site.Get(url);
        // The seeded Team task as stored: workflow, list, view, Day periodicity, recurring every 2
        // days.
        Assert.Equal(new[] { "Triage issues", "Triage", "Issues", WebSite.Open, "Day", "2" }, Fields(page, "txtTaskName", "cmbWorkFlowAssociations", "cmbLists", "cmbListViews", "cmbPeriodicity", "txtRecurTimes"));
        Assert.Equal((true, WebSite.TriageQuery, "<Data>triage</Data>", @"i:0#.w|dom\admin"), (Checked(page, "Items by CAML query"), Text(page, "txtListItemsByQuery"), Text(page, "txtEventData"), Text(page, "crlPeopleEditor")));
        Assert.Equal(new[] { "08:30", "17:00" }, Options(page, "lstTimes"));

        page = site.Post(url, page, "btnDeleteTime", ("lstTimes", Value(page, "lstTimes", "17:00")));
        const string query = "<Where><Eq><FieldRef Name=\"Title\"/><Value Type=\"Text\">Laptop</Value></Eq></Where>";
        // The new name holds angle brackets, to check encoding: the list shows them as typed and
        // the display form escapes them.
        var list = site.Post(url, page, "btnSave", ("txtTaskName", "Triage <laptops>"), ("txtRecurTimes", "3"), ("txtListItemsByQuery", query), ("crlPeopleEditor", "Ann"));
        // With one time left and every 3 days, the schedule reads "At 08:30 every 3 days".
        Assert.Equal(new[] { "Triage <laptops>", "True", "Team", "Triage", "Issues", "At 08:30 every 3 days" }, Row(list, "Triage <laptops>").Take(6));
        Assert.Contains("lblDispTaskName\">Triage &lt;laptops&gt;</span>", site.Get(WebTasks + "/DispForm.aspx?ID=2"));
        // Reloading shows that the query, the user and the single time were stored.
        page = site.Get(url);
        Assert.Equal((query, @"i:0#.w|dom\ann"), (Text(page, "txtListItemsByQuery"), Text(page, "crlPeopleEditor")));
        Assert.Equal(new[] { "08:30" }, Options(page, "lstTimes"));
    }

    [Fact]
    public void DisplayFormShowsTheTaskReadOnlyWithWhoCreatedAndModifiedIt()
    {
        var page = site.Get(SiteTasks + "/DispForm.aspx?ID=1");
        Assert.Equal(new[] { "Approve drafts", "Root", "Approval (List)", "Documents", "List items: all" }, Fields(page, "lblDispTaskName", "lblDispSites", "lblDispWorkFlows", "lblDispList", "lblDispListItemsType"));
        // The seeded trigger date is formatted with this process's short date pattern, so the
        // assertion assumes the site renders in the same culture.
        Assert.StartsWith("At " + new DateTime(2100, 1, 1).ToString("d"), WebSite.Field(page, "lblDispTriggers"));
        // Read-only: no name text box and no Save button.
        Assert.DoesNotContain("txtTaskName", page);
        Assert.DoesNotContain("value=\"Save\"", page);
        // The seeded task is created and modified on the day of the run.
        Assert.Equal(DateTime.Today, DateTime.Parse(WebSite.Field(page, "lblCreatedAt")).Date);
        Assert.Equal(DateTime.Today, DateTime.Parse(WebSite.Field(page, "lblModifiedAt")).Date);
        // Both the creator and the last editor are shown as Admin.
        Assert.Equal(new[] { "Admin", "Admin" }, Regex.Matches(page, "(?:pnlUserCreated|pnlUserModified)\"[^>]*>\\s*<span>([^<]*)</span>").Cast<Match>().Select(m => m.Groups[1].Value));
    }
}
