/*
 * Drives two running copies of the site over HTTP: it reads pages with the WebSite helpers, posts
 * their forms back, and checks what the pages show against the lists the fixture's farm starts
 * with. Each class gets its site through an xunit class fixture, so the facts of a class share one
 * running site and whatever state earlier facts leave in it. For that reason, the facts that
 * change a task or the job set it back before they end. The settings save works on the Ops web,
 * which no other fact reads.
 */
using System;
using System.Linq;
using My;
using Xunit;

// Issue 6, in the running site: the settings page, its save, the tasks list's menu actions and the logs page
// (each on its own web of site A), and the timer-job and feature pages (site B, whose job state they change).
public class WebTests : IClassFixture<WebSiteA>
{
    readonly WebSite site;
    /// <summary>
    /// xunit hands in the one WebSiteA it creates for this class and disposes it after the class's
    /// last fact.
    /// </summary>
    public WebTests(WebSiteA site) { this.site = site; }

    /// <summary>
    /// This warning shows until the scheduler job has run once. The site page puts it at the start
    /// of lblWarning; the web page is only searched for it.
    /// </summary>
    const string NotStarted = "The scheduling has not been started.";
    static readonly string JobName = Consts.JobScheduler.mJobName;
    /// <summary>
    /// Reads the five settings in the order the expected arrays use: log level, days kept, lines
    /// kept, workflows in parallel and delay. Field matches ids by their ending, and for the log
    /// level select it returns the selected option's value.
    /// </summary>
    static string[] Settings(string page) => new[] { "cmbLogLevel", "txtMaximumDays", "txtMaximumLines", "txtWorkflowsCountInParallel", "txtDelayBetweenRunningWorkflows" }.Select(id => WebSite.Field(page, id)).ToArray();

    [Fact]
    public void SettingsPageShowsTheListsAndWarnsUntilTheJobHasRunAndWhileItIsDisabled()
    {
        const string sitePage = "/_layouts/15/NorraNo/PageMainSite.aspx", webPage = "/team/_layouts/15/NorraNo/PageMainWeb.aspx";
        var page = site.Get(sitePage);
        // The root web's counts follow the seeded lists. There are three tasks (WebSiteA adds no
        // due one), none started or restarted, one completed (Approve drafts) and one in error
        // (Daily report). There are 12 log lines today: the 15 seeded lines less yesterday's
        // three.
        Assert.Equal(new[] { "3", "0", "0", "1", "1", "12" }, new[] { "Total", "Started", "Restarted", "Completed", "Error" }.Select(s => WebSite.Field(page, "lblTasksInfo" + s)).Append(WebSite.Field(page, "lblLogInfoLinesToday")));
        // The site settings come from the seeded properties Detailed<;>14<;>500, 5 and 200; the
        // Team web's come from Minimal<;>7<;>300, 3 and 50.
        Assert.Equal(new[] { "Detailed", "14", "500", "5", "200" }, Settings(page));
        Assert.StartsWith(NotStarted, WebSite.Field(page, "lblWarning"));
        page = site.Get(webPage);
        Assert.Equal(new[] { "Minimal", "7", "300", "3", "50" }, Settings(page));
        Assert.Contains(NotStarted, page);

        var jobs = site.Get("/_layouts/15/TimerJobs.aspx");
        // With no target, the post carries only the op field beside the page's own fields. Each
        // post returns the refreshed job page, whose form the next post sends back.
        jobs = site.Post("/_layouts/15/TimerJobs.aspx", jobs, null, ("op", "Run " + JobName));
        // One run of the job clears the warning on both the site page and the web page.
        Assert.DoesNotContain(NotStarted, site.Get(sitePage));
        Assert.DoesNotContain(NotStarted, site.Get(webPage));
        jobs = site.Post("/_layouts/15/TimerJobs.aspx", jobs, null, ("op", "Disable " + JobName));
        // A disabled job shows its own warning in place of the not-started one.
        Assert.StartsWith("Scheduling disabled.", WebSite.Field(site.Get(sitePage), "lblWarning"));
        // Enabling again leaves the job enabled for the facts that run after this one on the
        // shared site.
        site.Post("/_layouts/15/TimerJobs.aspx", jobs, null, ("op", "Enable " + JobName));
        Assert.DoesNotContain("Scheduling disabled.", site.Get(webPage));
    }

    [Fact]
    public void SaveStoresTheSettingsAndRejectsAnEmptyOrInvalidNumber()
    {
        // The Ops web holds no lists in the farm, so the values read back after the rejected saves
        // are the ones it starts with.
        const string url = "/ops/_layouts/15/NorraNo/PageMainWeb.aspx";
        var page = site.Get(url);
        // Both rejected saves post the page as first loaded, so each changes a single field, and
        // the error lands on the label beside that field.
        Assert.Equal("Enter value.", WebSite.Field(site.Post(url, page, "btnSave", ("txtMaximumLines", "")), "lblTxtMaximumLinesError"));
        Assert.Equal("Enter valid number.", WebSite.Field(site.Post(url, page, "btnSave", ("txtDelayBetweenRunningWorkflows", "100001")), "lblDelayBetweenRunningWorkflowsError"));
        // Nothing from the rejected saves was stored.
        Assert.Equal(new[] { "Normal", "30", "1000", "100", "1000" }, Settings(site.Get(url)));

        page = site.Post(url, page, "btnSave", ("cmbLogLevel", "Minimal"), ("txtMaximumDays", "9"), ("txtMaximumLines", "99"), ("txtWorkflowsCountInParallel", "4"), ("txtDelayBetweenRunningWorkflows", "40"));
        // A valid save ends on the settings page itself, after any redirect, and the page it
        // returns already shows the new values.
        Assert.Equal(site.Url + url, site.LastUrl);
        Assert.Equal(new[] { "Minimal", "9", "99", "4", "40" }, Settings(page));
    }

    [Fact]
    public void TheTasksListMenuRunsDisablesAndEnablesATaskThroughTheSettingsPage()
    {
        const string settings = "/team/_layouts/15/NorraNo/PageMainWeb.aspx";
        // The View all tasks button leads to the Team web's tasks list. Its url is kept to compare
        // where later requests end and to serve as the Referer for the menu links.
        var list = site.Post(settings, site.Get(settings), "btnViewAllTasks");
        var listUrl = site.LastUrl;
        // Column 0 holds the title and column 1 the enabled state, printed as True or False.
        Assert.Equal("True", WebSite.Rows(list).Single(r => r[0] == "Weekly digest")[1]);
        // Click follows the row's menu link for one CustomAction, sent as coming from the list
        // page; the site then returns to that list.
        string Click(string action) => site.Get(WebSite.Links(list, "Weekly digest").Single(l => l.Contains("CustomAction=" + action)), listUrl);

        list = Click("Run_now");
        Assert.Equal(listUrl, site.LastUrl);
        // Run now starts the task in the background, so the Team web's logs page is polled until a
        // line names the task.
        Assert.Contains("Weekly digest", WebSite.Until(() => site.Get("/team/_layouts/15/NorraNo/PageLogsWeb.aspx"), "Weekly digest"));

        // The same Disable link, followed as if from another site's page, must leave the task
        // enabled: the action needs the list page as Referer.
        site.Get(WebSite.Links(list, "Weekly digest").Single(l => l.Contains("CustomAction=Disable")), "http://other.example/");
        Assert.Equal("True", WebSite.Rows(site.Get(listUrl)).Single(r => r[0] == "Weekly digest")[1]);
        list = Click("Disable");
        Assert.Equal(listUrl, site.LastUrl);
        Assert.Equal("False", WebSite.Rows(list).Single(r => r[0] == "Weekly digest")[1]);
        // A disabled task's menu offers Enable but no longer Disable; after enabling, the reverse
        // holds.
        Assert.DoesNotContain(WebSite.Links(list, "Weekly digest"), l => l.Contains("CustomAction=Disable"));
        list = Click("Enable");
        // Enabling sets the task back to True, as the shared site had it.
        Assert.Equal("True", WebSite.Rows(list).Single(r => r[0] == "Weekly digest")[1]);
        Assert.DoesNotContain(WebSite.Links(list, "Weekly digest"), l => l.Contains("CustomAction=Enable"));
    }

    [Fact]
    public void LogsPageListsTodaysLinesNewestFirstAndFollowsTheDatesAndThePageSize()
    {
        const string url = "/_layouts/15/NorraNo/PageLogsSite.aspx";
        // Column 3 of the logs table holds each line's description.
        string[] Lines(string p) => WebSite.Rows(p).Select(r => r[3]).ToArray();
        var page = site.Get(url);
        Assert.Equal(Enumerable.Range(3, 10).Reverse().Select(i => "line " + i), Lines(page));
        // Posting the page-size select as its own postback target with 0 shows all twelve of
        // today's lines.
        page = site.Post(url, page, "cmbItemsPerPage", ("cmbItemsPerPage", "0"));
        Assert.Equal(Enumerable.Range(1, 12).Reverse().Select(i => "line " + i), Lines(page));
        // Moving the start date to yesterday at 00:00 adds yesterday's three lines, seeded seconds
        // after that midnight. That gives 15 lines, with yesterday 1 oldest and last.
        page = site.Post(url, page, "dtpFilterDateFrom", ("dtpFilterDateFrom", DateTime.Today.AddDays(-1).ToString("yyyy-MM-dd HH:mm")));
        Assert.Equal(15, Lines(page).Length);
        Assert.Equal("yesterday 1", Lines(page).Last());
        // An end date of yesterday at 00:00 still takes in lines seconds later, so the page treats
        // that date as the whole day and only yesterday's three remain.
        page = site.Post(url, page, "dtpFilterDateTo", ("dtpFilterDateTo", DateTime.Today.AddDays(-1).ToString("yyyy-MM-dd HH:mm")));
        Assert.Equal(new[] { "yesterday 3", "yesterday 2", "yesterday 1" }, Lines(page));
    }
}

/// <summary>
/// Runs on WebSiteB, the farm with the due Every minute task, because running the job and switching
/// features changes the job itself.
/// </summary>
public class WebJobAndFeatureTests : IClassFixture<WebSiteB>
{
    readonly WebSite site;
    public WebJobAndFeatureTests(WebSiteB site) { this.site = site; }

    [Fact]
    public void TimerJobPageRunsTheSchedulerAndFeaturePageRunsTheReceivers()
    {
        const string jobs = "/_layouts/15/TimerJobs.aspx", features = "/team/_layouts/15/ManageFeatures.aspx", webPage = "/team/_layouts/15/NorraNo/PageMainWeb.aspx";
        // Running the scheduler job once runs the due task, whose name then shows up in the site's
        // log page after the background run.
        site.Post(jobs, site.Get(jobs), null, ("op", "Run " + Consts.JobScheduler.mJobName));
        Assert.Contains("Every minute", WebSite.Until(() => site.Get("/_layouts/15/NorraNo/PageLogsSite.aspx"), "Every minute"));
        Assert.DoesNotContain("has not been started", site.Get(webPage));

        var page = site.Get(features);
        // Op values name a feature by its id and scope. Deactivating the web feature on Team
        // brings the not-started warning back on that web.
        page = site.Post(features, page, null, ("op", "Deactivate " + Consts.mFeatureWebGuid + " Web"));
        Assert.Contains("has not been started", site.Get(webPage));
        // Deactivating the site feature takes the scheduler job off the job page.
        page = site.Post(features, page, null, ("op", "Deactivate " + Consts.mFeatureSiteGuid + " Site"));
        Assert.DoesNotContain(Consts.JobScheduler.mJobName, site.Get(jobs));
        page = site.Post(features, page, null, ("op", "Activate " + Consts.mFeatureSiteGuid + " Site"));
        page = site.Post(features, page, null, ("op", "Activate " + Consts.mFeatureWebGuid + " Web"));
        // After both features are activated again, site first, the feature page must show exactly
        // two as Active. Splitting on the marker gives one piece more than it has matches.
        Assert.Equal(2, page.Split(new[] { ">Active<" }, StringSplitOptions.None).Length - 1);
        Assert.Contains(Consts.JobScheduler.mJobName, site.Get(jobs));
    }
}
