/*
 * Drives the scheduler and logs-clearing timer jobs end to end against a farm described in XML.
 * Farm builds the farm from a fixed root web plus per-test lists and passes it to UseFarm, Task
 * builds task items, and Pass executes the scheduler job once. Ended and Until poll the logs list
 * and the task item until a run has finished. Runs, Events, Logs and Status read the outcome back,
 * matching workflow instances to their task by the eventData that Task writes. Farm must run
 * before any helper that opens the site, because they all resolve the per-test site and web ids.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Workflow;
using My;
using NorraNo;
using Xunit;

// The timer jobs run as the timer service runs them (Execute on the job definitions the site
// feature's receiver registered) over a farm file: a root web with the site-collection feature, a
// "Docs" list with list workflows, a site workflow, and the scheduler's lists filled with task items
// in the task form's formats. Results are read back from the lists and the workflow instances.
[Collection("mlstadm")]
public class JobTests : FarmTest
{
    /// <summary>
    /// Ids shared by the farm XML and the assertions. ListFlow and FaultyFlow are associated with
    /// Docs, and SiteFlow with the root web. OpenView keeps the Docs items whose Status is not
    /// closed, which are a, b and d.
    /// </summary>
    static readonly Guid ListFlow = new Guid("33333333-0000-0000-0000-000000000001"), FaultyFlow = new Guid("33333333-0000-0000-0000-000000000002"),
        SiteFlow = new Guid("33333333-0000-0000-0000-000000000003"), Docs = new Guid("44444444-0000-0000-0000-000000000001"), OpenView = new Guid("55555555-0000-0000-0000-000000000001");
    /// <summary>
    /// Base URL of the web application. Farm, StatusUrl and the expected log links are all built on
    /// it, so these must agree.
    /// </summary>
    const string Root = "http://127.0.0.1:8080";
    // Fresh ids per test: the job keeps its first-pass flags per web for the life of the process.
    readonly Guid site = Guid.NewGuid(), web = Guid.NewGuid(), sub = Guid.NewGuid();
    /// <summary>
    /// One instant per test. Every task's createdTime and schedule offset is taken from it, so
    /// tasks built at slightly different moments still line up.
    /// </summary>
    readonly DateTime now = DateTime.Now;

    // rootLists go into the root web; subLists, when given, into a subweb with the web feature.
    void Farm(XElement[] rootLists, params XElement[] subLists)
    {
        // The four Docs items get IDs 1 to 4 in document order (a to d), which Runs depends on.
        // FaultyFlow carries the faulting flag that the faulting-workflow test expects to end in a
        // workflow error.
        XElement rootWeb = XElement.Parse($@"<Web id=""{web}"" url=""/"" title=""Root"">
              <WorkflowAssociation id=""{SiteFlow}"" name=""Site flow"" allowManual=""true"" />
              <List id=""{Docs}"" title=""Docs""><Field name=""Status"" />
                <View id=""{OpenView}"" title=""Open""><Query><Where><Neq><FieldRef Name=""Status"" /><Value Type=""Text"">closed</Value></Neq></Where></Query></View>
                <WorkflowAssociation id=""{ListFlow}"" name=""List flow"" allowManual=""true"" />
                <WorkflowAssociation id=""{FaultyFlow}"" name=""Faulty flow"" allowManual=""true"" faulting=""true"" />
                <Item Title=""a"" Status=""open"" /><Item Title=""b"" Status=""new"" /><Item Title=""c"" Status=""closed"" /><Item Title=""d"" Status=""open"" />
              </List></Web>");
        // Adding the array appends each element as a child, so the task, property and log lists
        // sit in the root web next to Docs.
        rootWeb.Add(rootLists);
        // The subweb uses the per-test sub id, which the workflow-version and logs-clearing tests
        // open directly. It also activates the web-level feature.
        if (subLists.Length > 0)
            rootWeb.Add(new XElement("Web", new XAttribute("id", sub), new XAttribute("url", "/sub"), new XElement("Feature", new XAttribute("id", Consts.mFeatureWebGuid)), subLists));
        // One server that runs both the Web and Timer services, the solution holding the features,
        // and a site whose single user is current. The whole tree is serialised to a string for
        // UseFarm.
        UseFarm(new XElement("Farm", new XElement("Server", new XAttribute("name", "localhost"), new XAttribute("services", "Web Timer")),
            new XElement("Solution", new XAttribute("id", Guid.NewGuid()), new XAttribute("name", "s.wsp"), new XAttribute("features", Solution)),
            new XElement("WebApplication", new XAttribute("url", Root), new XElement("Site", new XAttribute("id", site), new XAttribute("url", "/"),
                new XElement("User", new XAttribute("id", 1), new XAttribute("login", @"dom\admin"), new XAttribute("current", true)),
                new XElement("Feature", new XAttribute("id", Consts.mFeatureSiteGuid)), rootWeb))).ToString());
    }

    /// <summary>
    /// The untyped items parameter lets callers pass single XElements or whole sequences of them as
    /// the list's children.
    /// </summary>
    static XElement List(string template, string title, params object[] items) => new XElement("List", new XAttribute("template", template), new XAttribute("title", title), items);
    /// <summary>
    /// The task list is always the site-level one; TaskItem and Logs read from the same level.
    /// </summary>
    static XElement Tasks(params XElement[] tasks) => List("LDHPSTasks", Consts.ListTasks.mTitle(ListsLevel.Site), tasks);
    /// <summary>
    /// Turns a flat key/value argument list into items: argument pairs (0,1), (2,3) and so on. For
    /// example, ("a","1","b","2") gives two items, a=1 and b=2.
    /// </summary>
    static XElement Properties(ListsLevel level, params string[] keysAndValues) => List("LDHPSProperties", Consts.ListProperties.mTitle(level),
        Enumerable.Range(0, keysAndValues.Length / 2).Select(i => new XElement("Item", new XAttribute("key", keysAndValues[2 * i]), new XAttribute("value", keysAndValues[2 * i + 1]))));

    // A task item as the task form saves it (LoadToSpListItem); more: other fields, as name/value pairs.
    XElement Task(string title, Guid flow, Periodicity periodicity, DateTime time, string items, params object[] more)
    {
        // The defaults give an enabled task on the root web that recurs every period, runs the
        // latest workflow version and runs its items one after another. A SiteFlow task gets an
        // empty list id. There is one trigger, so a single schedule slot. The title wrapped in
        // eventData is how Instances finds this task's workflows.
        var task = new XElement("Item", new XAttribute("Title", title), new XAttribute("enabled", true), new XAttribute("webGuid", web), new XAttribute("webName", "Root"),
            new XAttribute("workFlowGuid", flow), new XAttribute("listGuid", flow == SiteFlow ? "" : Docs.ToString()), new XAttribute("listViewGuid", ""),
            new XAttribute("listItems", items), new XAttribute("triggersType", periodicity), new XAttribute("recurs", "1"),
            new XAttribute("triggersList", Shared.ConvertToScheduleDateTimes(new[] { Shared.ConvertToDateScheduleString(time, false) })),
            new XAttribute("eventData", "<Data>" + title + "</Data>"), new XAttribute("createdTime", now), new XAttribute("alwaysRunLastVersion", true), new XAttribute("runParallel", false));
        // The extra pairs override the defaults through SetAttributeValue. For example,
        // ("enabled", false) replaces the true set above.
        for (int i = 0; i < more.Length; i += 2)
            task.SetAttributeValue((string)more[i], more[i + 1]);
        return task;
    }

    /// <summary>
    /// The stored selection for every item: type All with no item id and no query.
    /// </summary>
    static string All => Shared.ConvertFromSelectedItems(ListItemsType.All, "", "");

    /// <summary>
    /// Opens a new SPSite on every access. The polling helpers call it repeatedly.
    /// </summary>
    SPWeb RootWeb => new SPSite(site).OpenWeb(web);
    SPListItem TaskItem(string title) => Shared.GetTaskListItem(RootWeb, ListsLevel.Site, title);
    /// <summary>
    /// Reads slot 0, the only slot, because Task stores one trigger.
    /// </summary>
    LogEvent? Status(string title) => Shared.GetRunStatusWithTime(TaskItem(title), 0).mVal1;
    /// <summary>
    /// Single throws if no job definition, or more than one, has this name, so a missing
    /// registration fails the test here.
    /// </summary>
    SPJobDefinition Job(string name) => new SPSite(site).WebApplication.JobDefinitions.Cast<SPJobDefinition>().Single(j => j.Name == name);
    /// <summary>
    /// Execute with an empty target id. Runs it starts may still be going when it returns, so
    /// callers wait with Ended.
    /// </summary>
    void Pass() => Job(Consts.JobScheduler.mJobName).Execute(Guid.Empty);

    // The task's lines in the logs list: event, event link, description.
    (string, string, string)[] Logs(string task) => Shared.GetListItems(RootWeb.Lists.TryGetList(Consts.ListLogs.mTitle(ListsLevel.Site))).Where(i => (string)i["taskName"] == task)
        .Select(i => (new SPFieldUrlValue((string)i["event"]), (string)i["description"])).Select(l => (l.Item1.Description, l.Item1.Url, l.Item2)).ToArray();
    /// <summary>
    /// Only the event text, in list order, for example "Task started" followed by "Task completed".
    /// </summary>
    string[] Events(string task) => Logs(task).Select(l => l.Item1).ToArray();

    // The workflow instances a task started (they carry its initiation data), oldest first.
    SPWorkflow[] Instances(string task) => RootWeb.Lists[Docs].Items.Cast<SPListItem>().SelectMany(i => i.Workflows.Cast<SPWorkflow>())
        .Concat(RootWeb.Workflows.Cast<SPWorkflow>()).Where(w => w.EventData == "<Data>" + task + "</Data>").OrderBy(w => w.Created).ToArray();
    // Their items (a, b, c, d have IDs 1 to 4), or "web" for a site workflow.
    string[] Runs(string task) => Instances(task).Select(w => w.ItemId == 0 ? "web" : "abcd".Substring(w.ItemId - 1, 1)).ToArray();
    /// <summary>
    /// The expected status-page link uses braced upper-case guids. The List parameter is left out
    /// when ListId is empty, as it is for a site workflow.
    /// </summary>
    static string StatusUrl(SPWorkflow w) => Root + "/_layouts/15/WrkStat.aspx?" + (w.ListId == Guid.Empty ? "" : "List=" + w.ListId.ToString("B").ToUpper() + "&") + "WorkflowInstanceID=" + w.InstanceId.ToString("B").ToUpper();

    /// <summary>
    /// Polls done every 20 ms for up to 30 seconds and fails with `what` once the deadline has
    /// passed. A condition that is already true returns at once without sleeping.
    /// </summary>
    static void Until(Func<bool> done, string what)
    {
        DateTime end = DateTime.Now.AddSeconds(30);
        while (!done())
        {
            Assert.True(DateTime.Now < end, what);
            Thread.Sleep(20);
        }
    }

    // The job runs each task in a thread of its own: this waits (polling, bounded) until the task
    // has ended `runs` runs and its progress info is cleared.
    void Ended(string task, int runs = 1) => Until(() => Events(task).Count(e => e == "Task completed" || e == "Task error") == runs && Status(task) != LogEvent.Started
        && Shared.ToString(TaskItem(task)["workflowInProgressInfo"]) == "", "task " + task + " did not end");

    [Fact]
    public void ListTasksRunOnTheirItemsAndASiteTaskRunsOnce()
    {
        // Expected runs over Docs. "all", filtered by the Open view, gives a, b, d. "one" with
        // item id 2 gives b. "caml", matching Status open, gives a, d. "site" runs once, on the
        // web.
        Farm(new[] { Tasks(
            Task("all", ListFlow, Periodicity.Minute, now.AddMinutes(-1), All, "listViewGuid", OpenView),
            Task("one", ListFlow, Periodicity.Minute, now.AddMinutes(-1), Shared.ConvertFromSelectedItems(ListItemsType.One, "2", "")),
            Task("caml", ListFlow, Periodicity.Minute, now.AddMinutes(-1), Shared.ConvertFromSelectedItems(ListItemsType.CamlQuery, "", @"<Where><Eq><FieldRef Name=""Status"" /><Value Type=""Text"">open</Value></Eq></Where>")),
            Task("site", SiteFlow, Periodicity.Minute, now.AddMinutes(-1), All)) });

        // Every task was due a minute ago, so a single pass starts all four.
        Pass();
        foreach (var task in new[] { "all", "one", "caml", "site" })
            Ended(task);

        Assert.Equal(new[] { "a", "b", "d" }, Runs("all"));
        Assert.Equal(new[] { "b" }, Runs("one"));
        Assert.Equal(new[] { "a", "d" }, Runs("caml"));
        Assert.Equal(new[] { "web" }, Runs("site"));
        Assert.Equal(new[] { "Task started", "Task completed" }, Events("all"));
    }

    [Fact]
    public void ARunWritesItsLogLinesAndSetsTheSlot()
    {
        // With the Detailed clearing level, the expected log holds the per-workflow lines between
        // the task lines.
        Farm(new[] { Tasks(Task("t", ListFlow, Periodicity.Minute, now.AddMinutes(-1), Shared.ConvertFromSelectedItems(ListItemsType.One, "2", ""))),
            Properties(ListsLevel.Site, "logsClearingParams", "Detailed<;>30<;>1000") });

        Pass();
        Ended("t");

        // Every line links to the single instance's status page. Only the workflow lines carry the
        // item description.
        string status = StatusUrl(Instances("t").Single()), item = "List item with field \"Title\"=\"b\".";
        Assert.Equal(new[] { ("Task started", status, ""), ("Workflow started", status, item), ("Workflow completed", status, item), ("Task completed", status, "") }, Logs("t"));
        SPListItem task = TaskItem("t");
        Assert.Equal(LogEvent.Completed, Status("t"));
        // The recorded last run must fall between the test's start instant and now.
        Assert.InRange(Shared.ConvertFromDateTimesLastRun((string)task["lastRuns"]).Single().Value, now, DateTime.Now);
        var link = new SPFieldUrlValue((string)task["runStatusLinkToLog"]);
        // Only the first 11 characters of the description are compared: the status word and the
        // opening parenthesis.
        Assert.Equal((Root + "/_layouts/15/NorraNo/PageLogsSite.aspx", "Completed ("), (link.Url, link.Description.Substring(0, 11)));
    }

    [Fact]
    public void ATaskWhoseWorkflowWasReplacedRunsTheLatestVersionOnTheWorkflowsWeb()
    {
        Guid old = Guid.NewGuid(), latest = Guid.NewGuid();
        // The task targets the old association on the subweb. Both associations share SiteFlow as
        // their base, and alwaysRunLastVersion is on, so the only instance expected on the subweb
        // belongs to latest.
        Farm(new[] { Tasks(Task("v", old, Periodicity.Minute, now.AddMinutes(-1), All, "webGuid", sub, "listGuid", "")) },
            XElement.Parse($@"<WorkflowAssociation id=""{old}"" baseId=""{SiteFlow}"" name=""Flow v1"" />"),
            XElement.Parse($@"<WorkflowAssociation id=""{latest}"" baseId=""{SiteFlow}"" name=""Flow v2"" allowManual=""true"" />"));

        Pass();
        Ended("v");

        Assert.Equal(new[] { latest }, new SPSite(site).OpenWeb(sub).Workflows.Cast<SPWorkflow>().Select(w => w.AssociationId));
    }

    [Fact]
    public void ARunResumedOnAnItemNoLongerThereIsSkippedAndClearsItsProgress()
    {
        // Not due for an hour, so this pass can only resume it from the saved progress (step 0,
        // slot 0). That progress points at item id 9, which Docs does not contain.
        Farm(new[] { Tasks(Task("gone", ListFlow, Periodicity.Minute, now.AddHours(1), Shared.ConvertFromSelectedItems(ListItemsType.One, "9", ""),
            "workflowInProgressInfo", Shared.ConvertToWorkflowInProgressInfo(0, 0))) });

        Pass();

        // A skipped run writes no log lines, so Ended would never succeed. This waits for the
        // cleared progress info instead.
        Until(() => Shared.ToString(TaskItem("gone")["workflowInProgressInfo"]) == "", "progress info not cleared");
        Assert.Equal((0, 0), (Runs("gone").Length, Logs("gone").Length));
    }

    [Fact]
    public void DisabledAndNotYetDueTasksDoNotRunAndAOneTimeTaskRunsOnce()
    {
        // "off" is disabled and "later" is due in an hour, so neither runs. "once" is saved before
        // its past time, so it is due on the first pass.
        Farm(new[] { Tasks(
            Task("off", SiteFlow, Periodicity.Minute, now.AddMinutes(-1), All, "enabled", false),
            Task("later", SiteFlow, Periodicity.Minute, now.AddHours(1), All),
            Task("once", SiteFlow, Periodicity.One_time, now.AddMinutes(-5), All, "createdTime", now.AddMinutes(-10)),
            Task("every", SiteFlow, Periodicity.Minute, now.AddMinutes(-1), All)) });

        Pass();
        Ended("once");
        Ended("every");
        // Second pass: "every" runs again, while "once" must not run a second time.
        Pass();
        Ended("every", 2);

        Assert.Equal((0, 0, 1, 2), (Runs("off").Length, Runs("later").Length, Runs("once").Length, Runs("every").Length));
        // Tasks that never ran leave no log lines at all.
        Assert.Equal((0, 0), (Logs("off").Length, Logs("later").Length));
    }

    [Fact]
    public void CheckForRunTaskKeepsTheDueRulesAndCatchesUpMissedRuns()
    {
        // Titles r0, r1 and so on, paired with whether CheckForRunTask should report the task as
        // due. Row appends here, so each index matches its title.
        var expected = new List<(string, bool)>();
        XElement Row(bool due, Periodicity periodicity, int recurs, DateTime time, DateTime? lastRun = null, params object[] more)
        {
            expected.Add(("r" + expected.Count, due));
            // lastRuns holds one entry to match the single schedule slot. Null means the task
            // never ran.
            return Task("r" + (expected.Count - 1), SiteFlow, periodicity, time, All, new object[] { "recurs", recurs, "lastRuns", Shared.ConvertToDateTimesLastRun(new[] { lastRun }) }.Concat(more).ToArray());
        }
        DateTime n;
        bool[] due;
        do // again when the minute turns during the check: the rules compare whole minutes of DateTime.Now
        {
            // n is both the base of every schedule time and the minute the whole check has to
            // finish in.
            n = DateTime.Now;
            expected.Clear();
            // Worked cases: Minute with recurs 2 is due 4 minutes after its slot (two periods) but
            // not after 3. Month with recurs 3 is due 48 months on but not 49. For catch-up, Hour
            // is due when the last run was 61 minutes ago but not 59.
            Farm(new[] { Tasks(
                // In the slot's own minute, every `recurs` periods.
                Row(true, Periodicity.One_time, 1, n), Row(false, Periodicity.One_time, 1, n, n.AddMinutes(-1)),
                Row(true, Periodicity.Minute, 2, n.AddMinutes(-4)), Row(false, Periodicity.Minute, 2, n.AddMinutes(-3)),
                Row(true, Periodicity.Hour, 1, n.AddHours(-3)), Row(false, Periodicity.Hour, 1, n.AddHours(-3).AddMinutes(-10)),
                Row(true, Periodicity.Day, 2, n.AddDays(-4)), Row(false, Periodicity.Day, 2, n.AddDays(-3)),
                Row(true, Periodicity.Week, 1, n.AddDays(-14)), Row(false, Periodicity.Week, 1, n.AddDays(-10)),
                Row(true, Periodicity.Month, 3, n.AddMonths(-48)), Row(false, Periodicity.Month, 3, n.AddMonths(-49)),
                // Catch-up: a whole period since the last run (or, never run, a minute since saving), unless the slot is still Started.
                Row(true, Periodicity.Minute, 2, n.AddMinutes(-3), n.AddMinutes(-2)), Row(false, Periodicity.Minute, 2, n.AddMinutes(-3), n.AddMinutes(-1)),
                Row(true, Periodicity.Hour, 1, n.AddMinutes(-190), n.AddMinutes(-61)), Row(false, Periodicity.Hour, 1, n.AddMinutes(-190), n.AddMinutes(-59)),
                Row(true, Periodicity.Day, 1, n.AddHours(-123), n.AddHours(-25)), Row(false, Periodicity.Day, 1, n.AddHours(-123), n.AddHours(-23)),
                Row(true, Periodicity.Week, 1, n.AddDays(-10), n.AddDays(-8)), Row(false, Periodicity.Week, 1, n.AddDays(-10), n.AddDays(-6)),
                Row(true, Periodicity.Month, 1, n.AddMonths(-3).AddHours(-3), n.AddMonths(-1).AddDays(-1)), Row(false, Periodicity.Month, 1, n.AddMonths(-3).AddHours(-3), n.AddDays(-20)),
                Row(false, Periodicity.Day, 1, n.AddHours(-123), n.AddHours(-25), "runStatusesWithTimes", "Started<;;>" + n.AddHours(-1).Ticks),
                Row(true, Periodicity.Week, 1, n.AddDays(-10), null, "createdTime", n.AddHours(-1))) });
            // Calls CheckForRunTask directly, not through a job pass, and discards its out value.
            due = expected.Select(r => SPJobNorraNo.CheckForRunTask(RootWeb, ListsLevel.Site, r.Item1, out _)).ToArray();
        } while (DateTime.Now.Minute != n.Minute);

        Assert.Equal(expected.Select(r => r.Item2), due);
    }

    [Fact]
    public void TheFirstPassStampsTheTimerVersionAndMarksASlotLeftStartedAsError()
    {
        // The stored status form: the status word, the separator, then ticks.
        string started = "Started<;;>" + now.AddHours(-1).Ticks;
        Farm(new[] { Tasks(Task("left", SiteFlow, Periodicity.Minute, now.AddHours(1), All, "runStatusesWithTimes", started)) });
        // Before any pass, no timer version is recorded.
        Assert.Equal("", Shared.ListPropertiesGetProperty(RootWeb, ListsLevel.Site, "timerStartedApplicationVersion"));

        Pass();
        Assert.Equal(Consts.ApplicationVersion.ToString(), Shared.ListPropertiesGetProperty(RootWeb, ListsLevel.Site, "timerStartedApplicationVersion"));
        Assert.Equal(LogEvent.Error, Status("left"));
        Assert.Equal(new[] { ("Task error", Root + "/_layouts/15/NorraNo/PageLogsSite.aspx", "SharePoint Timer error occured.") }, Logs("left"));

        SPListItem task = TaskItem("left");
        // Restores Started. A second pass in the same process is expected to leave it alone and
        // log nothing new.
        task["runStatusesWithTimes"] = started;
        task.Update();
        Pass();
        Assert.Equal(LogEvent.Started, Status("left"));
        Assert.Single(Logs("left"));
    }

    [Fact]
    public void AFaultingWorkflowEndsTheTaskInErrorAndParallelRunsStartInBatches()
    {
        Farm(new[] { Tasks(
            Task("faulty", FaultyFlow, Periodicity.Minute, now.AddMinutes(-1), Shared.ConvertFromSelectedItems(ListItemsType.One, "1", "")),
            Task("parallel", ListFlow, Periodicity.Minute, now.AddMinutes(-1), All, "runParallel", true)),
            Properties(ListsLevel.Site, "workflowsCountInParallel", "2", "delayBetweenRunningWorkflows", "0") });

        Pass();
        Ended("faulty");
        Ended("parallel");

        Assert.Equal((LogEvent.Error, LogEvent.Completed), (Status("faulty"), Status("parallel")));
        Assert.Equal(new[] { "Task started", "Workflow error", "Task error" }, Events("faulty"));
        string[] runs = Runs("parallel"); // in the order the instances were created
        // Start order within a batch is free, so each batch is sorted before comparing. For
        // example, runs b a d c give "a b" and "c d".
        Assert.Equal(new[] { "a b", "c d" }, new[] { runs.Take(2), runs.Skip(2) }.Select(batch => string.Join(" ", batch.OrderBy(r => r))));
        // Each batch is joined: the task's Completed line links the run of its last item.
        Assert.Equal(StatusUrl(Instances("parallel").Single(w => w.ItemId == 4)), Logs("parallel").Last().Item2);
    }

    [Fact]
    public void LogsClearingRemovesTheLinesOlderThanTheDaysOrBeyondTheLines()
    {
        // Each log item's taskName is its age in days, so the surviving items can be read as ages.
        XElement LogList(ListsLevel level, params int[] daysAgo) => List("LDHPSLogs", Consts.ListLogs.mTitle(level),
            daysAgo.Select(d => new XElement("Item", new XAttribute("taskName", d), new XAttribute("Created", now.AddDays(-d)))));
        string[] Left(Guid w, ListsLevel level) => Shared.GetListItems(new SPSite(site).OpenWeb(w).Lists.TryGetList(Consts.ListLogs.mTitle(level))).Select(i => (string)i["taskName"]).ToArray();
        // Site level keeps lines younger than 10 days, up to 100: ages 11 and 12 go, leaving 1 and
        // 2. Web level keeps 100 days but only 2 lines: of ages 3, 1 and 2, the oldest (3) goes.
        Farm(new[] { Properties(ListsLevel.Site, "logsClearingParams", "Normal<;>10<;>100"), LogList(ListsLevel.Site, 1, 11, 2, 12) },
            Properties(ListsLevel.Web, "logsClearingParams", "Normal<;>100<;>2"), LogList(ListsLevel.Web, 3, 1, 2));

        // A separate job definition. One Execute is expected to clear both the root web and the
        // subweb.
        Job(Consts.JobScheduler.mJobNameLogsClearing).Execute(Guid.Empty);

        Until(() => Left(web, ListsLevel.Site).SequenceEqual(new[] { "1", "2" }) && Left(sub, ListsLevel.Web).SequenceEqual(new[] { "1", "2" }), "logs not cleared");
    }
}
