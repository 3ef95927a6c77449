using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using My;
using Xunit;

// Issue 8, in the running site: the task form's dialogs (site level), the single-item picker and the workflow parameters page,
// opened as the form's script opens them (with the form's StaticVariablesGuid) and closed as it closes them (a postback of the form).
public class DialogTests : IClassFixture<WebSiteA>
{
    readonly WebSite site;
    public DialogTests(WebSiteA site) { this.site = site; }

    static readonly string Tasks = Consts.ListTasks.mPath(ListsLevel.Site), Form = Tasks + "/NewForm.aspx";
    const string Layouts = "/_layouts/15/NorraNo/", Ann = "<pc:Person><pc:DisplayName>Ann</pc:DisplayName><pc:AccountId>i:0#.w|dom\\ann</pc:AccountId><pc:AccountType>User</pc:AccountType></pc:Person>",
        RnD = "<pc:Person><pc:DisplayName>R&amp;D</pc:DisplayName><pc:AccountId>i:0#.w|dom\\rnd</pc:AccountId><pc:AccountType>User</pc:AccountType></pc:Person>";

    static string DialogUrl(string page, string form) => Layouts + page + "?StaticVariablesGuid=" + WebSite.Field(form, "hidStaticVariablesGuid") + "&IsDlg=1";

    /// <summary>Runs the task at once from its menu in the tasks list; gives the status pages of the workflows the run started, as its log lines link them.</summary>
    string[] Run(string task)
    {
        site.Get(WebSite.Links(site.Get(Tasks + "/AllItems.aspx"), task).Single(l => l.Contains("CustomAction=Run_now")), site.LastUrl);
        var logs = WebSite.Until(() => { var p = site.Get(Layouts + "PageLogsSite.aspx"); return Regex.IsMatch(p, task + "</td><td><a [^>]*>Task completed") ? p : ""; }, "</html>");
        return Regex.Matches(logs, task + "</td><td><a href=\"([^\"]*)\">Workflow started<").Cast<Match>().Select(m => site.Get(WebUtility.HtmlDecode(m.Groups[1].Value))).ToArray();
    }

    /// <summary>What the parameters dialog shows, per parameter: its editor's texts, checked box ("checked") or radio button (its label),
    /// selected options and the entries of its list.</summary>
    static string[] Editors(string page) => Regex.Matches(page, "<legend>\\s*<span>[^<]*</span>\\s*</legend>(.*?)</fieldset>", RegexOptions.Singleline).Cast<Match>()
        .Select(m => string.Join(" ", Regex.Matches(m.Groups[1].Value, "<textarea[^>]*>(?<v>.*?)</textarea>|<input type=\"text\"[^>]* value=\"(?<v>[^\"]*)\"|type=\"checkbox\"[^>]* (?<v>checked)="
            + "|type=\"radio\"[^>]* checked=\"checked\" /><label[^>]*>(?<v>[^<]*)|<select[^>]* size=[^>]*>(?<v>.*?)</select>|<option selected=\"selected\"[^>]*>(?<v>[^<]*)<", RegexOptions.Singleline)
            .Cast<Match>().Select(v => WebUtility.HtmlDecode(Regex.Replace(v.Groups["v"].Value, "<option[^\"]*\"[^\"]*\">|<[^>]*>", "").Trim())).Where(v => v != ""))).ToArray();

    /// <summary>The name of the n-th input, select or text area of the parameter's editor.</summary>
    static string Editor(string page, string parameter, int n = 0) => Regex.Matches(Regex.Match(page, "<span>" + parameter + ":</span>.*?</fieldset>", RegexOptions.Singleline).Value,
        "<(?:input|select|textarea)[^>]* name=\"([^\"]*)\"").Cast<Match>().ElementAt(n).Groups[1].Value;

    [Fact]
    public void OneItemIsChosenInTheDialogSavedAndTheOnlyOneTheWorkflowRunsOn()
    {
        var page = site.Post(Form, site.Get(Form), null, ("txtTaskName", "One item"), ("ListItems", "rbnListItemsOne"));
        Assert.Equal("List item not selected.", WebSite.Field(site.Post(Form, page, "btnSave"), "lblTxtListItemOneError"));

        // The form's script: the page the item button opens, and the event its OK posts back with the item's ID in place of {0}.
        var script = Regex.Match(page, "NorraNoShowDialog\\(\"(\\w+\\.aspx)\", function \\(id\\) \\{ eval\\('__doPostBack\\(\"__Page\", \"([^\"]*)\\{0\\}\"\\);'").Groups;
        var items = Regex.Matches(site.Get(DialogUrl(script[1].Value, page)), "name=\"radioButtonId\" value=\"(\\d+)\" /></td><td>([^<]*)<").Cast<Match>().ToDictionary(m => WebUtility.HtmlDecode(m.Groups[2].Value), m => m.Groups[1].Value);
        Assert.Equal(new[] { "Budget", "Travel & policy" }, items.Keys);
        page = site.Post(Form, page, null, ("__EVENTTARGET", "__Page"), ("__EVENTARGUMENT", script[2].Value + items["Travel & policy"]));
        Assert.Contains("lblListItemOne\">Travel &amp; policy</span>", page);

        site.Post(Form, page, "btnSave");
        Assert.Equal("Documents #" + items["Travel & policy"], WebSite.Rows(Run("One item").Single())[0][1]);
    }

    [Fact]
    public void ParametersDialogEditsEachParameterIntoTheEventDataThatTheRunPasses()
    {
        var page = site.Post(Form, site.Get(Form), "cmbWorkFlowAssociations", ("txtTaskName", "Review all"), ("cmbWorkFlowAssociations", "Review"));
        var url = DialogUrl("PageWorkflowParametersSite.aspx", page);
        var dialog = site.Get(url);
        var shown = new[] { "Please review", "3", "checked", "Selected date and time 2027-01-15 08 00", "Approve it", "", "http://example.org/", "" };
        Assert.Equal(shown, Editors(dialog));

        dialog = site.Post(url, dialog, "btnAdd", ("crlPeopleEditor", "Ann"), ("cmbAssignmentType", "Parallel"));
        Assert.Equal(shown.Take(7).Append("i:0#.w|dom\\ann All at once All at once: i:0#.w|dom\\ann"), Editors(dialog));
        dialog = site.Post(url, dialog, "btnSave", (Editor(dialog, "Comment"), "Check the totals"), (Editor(dialog, "Days"), "5"), (Editor(dialog, "Urgent"), ""),
            (Editor(dialog, "Due", 2), "2027-03-01"), (Editor(dialog, "Due", 3), "9"), (Editor(dialog, "Due", 4), "30"), (Editor(dialog, "Outcome"), "reject"),
            (Editor(dialog, "Reviewers"), "R&D"), (Editor(dialog, "Link"), "Spec"), (Editor(dialog, "Link", 1), "http://example.org/spec"));
        Assert.Contains("window.frameElement.commitPopup();", dialog);
        site.Post(Form, site.Post(Form, page, null, ("__EVENTTARGET", "__Page"), ("__EVENTARGUMENT", "")), "btnSave");

        var runs = Run("Review all");
        Assert.Equal(2, runs.Length);
        Assert.All(runs.Select(r => WebSite.Rows(r)[0][4]), data =>
        {
            Assert.StartsWith("<dfs:myFields ", data);
            Assert.Equal(new[] { " <d:Comment>Check the totals</d:Comment>", " <d:Days>5</d:Days>", " <d:Urgent>0</d:Urgent>", " <d:Due>2027-03-01T09:30:00Z</d:Due>", " <d:Outcome>reject</d:Outcome>",
                " <d:Reviewers>" + RnD + "</d:Reviewers>", " <d:Link Description=\"Spec\">http://example.org/spec</d:Link>",
                " <d:Stages><d:Assignment><d:Assignee>" + Ann + "</d:Assignee><d:Stage>0</d:Stage><d:AssignmentType>Parallel</d:AssignmentType></d:Assignment></d:Stages>" }, data.Split('\n').Skip(1).Take(8));
        });

        var edit = site.Get(Tasks + "/" + WebSite.Links(site.Get(Tasks + "/AllItems.aspx"), "Review all").First(l => l.StartsWith("DispForm")).Replace("DispForm", "EditForm"));
        Assert.Equal(new[] { "Check the totals", "5", "", "Selected date and time 2027-03-01 09 30", "Reject it", "i:0#.w|dom\\rnd", "Spec http://example.org/spec", "All at once: i:0#.w|dom\\ann" },
            Editors(site.Get(DialogUrl("PageWorkflowParametersSite.aspx", edit))));
    }
}
