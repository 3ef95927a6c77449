/*
 * Settings and status page for the tasks and logs lists, plus the landing point for custom menu
 * actions from the tasks list. Page_Load runs on every request: it clears and re-checks the timer
 * and job warning, fills the log-level list once, and counts today's log lines. On the first load
 * it also calls RefreshSettings to show task counts and stored settings. If the request carries a
 * menu action, that action runs and the user is redirected. btnSave checks four numeric boxes and
 * stores them only when all pass, then refreshes the page the same way Cancel does.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.WebPartPages;

namespace NorraNo.ControlTemplates.NorraNo
{
    public class UserControlMain : My.UserControlWithCheckRightsAndAdditionalProperties
    {
        protected HiddenField hidWebRelativeUrl;
        protected Table tblWarning;
        protected Label lblWarning;
        protected Table tblMain;
        protected UserControl InputFormSection1;
        protected UserControl InputFormControl1;
        protected Label Label1;
        protected Label lblTasksInfoTotal;
        protected Label Label3;
        protected Label lblTasksInfoStarted;
        protected Label Label5;
        protected Label lblTasksInfoRestarted;
        protected Label Label6;
        protected Label lblTasksInfoCompleted;
        protected Label Label9;
        protected Label lblTasksInfoError;
        protected Button btnViewAllTasks;
        protected UserControl InputFormSection2;
        protected UserControl InputFormControl2;
        protected Label Label11;
        protected Label lblLogInfoLinesToday;
        protected UserControl InputFormSection3;
        protected UserControl InputFormControl5;
        protected DropDownList cmbLogLevel;
        protected UserControl InputFormControl3;
        protected TextBox txtMaximumDays;
        protected Label lblTxtMaximumDaysError;
        protected UserControl InputFormControl4;
        protected TextBox txtMaximumLines;
        protected Label lblTxtMaximumLinesError;
        protected UserControl InputFormSection4;
        protected UserControl InputFormControl6;
        protected TextBox txtWorkflowsCountInParallel;
        protected Label lblWorkflowsCountInParallelError;
        protected UserControl InputFormControl7;
        protected TextBox txtDelayBetweenRunningWorkflows;
        protected Label lblDelayBetweenRunningWorkflowsError;
        protected UserControl ButtonSection1;
        protected Button btnSave;
        protected Button btnCancel;

        protected void Page_Load(object sender, EventArgs e)
        {
            // In the designer, none of the steps below run.
            if (DesignMode) { return; }

            if (!IsPostBack) { My.Shared.FixAspForm(this); }

            var pageParams = My.Shared.GetPageParams(Request);
            // Set only on the first load; on postbacks the field keeps its posted value.
            if (!IsPostBack) { hidWebRelativeUrl.Value = My.Shared.GetWebRelativeUrl(mSPWebCurrent); }

            // Reset on every request, so the warning appears only while one of the conditions
            // below still holds.
            tblMain.Enabled = true;

            tblWarning.Visible = false;
            lblWarning.Text = string.Empty;
            {
                // A version mismatch takes precedence; disabled jobs are reported only when the
                // versions match.
                var timerStartedApplicationVersion = My.Shared.ListPropertiesGetProperty(mSPWebCurrent, mListsLevel, My.Consts.ListProperties.mValueTimerStartedApplicationVersion);
                var jobCountDisabled = (from it in My.Shared.GetJobs(mSPWebApplicationCurrent) where it.IsDisabled select it).Count();
                if (timerStartedApplicationVersion != My.Consts.ApplicationVersion.ToString())
                {
                    tblWarning.Visible = true;
                    lblWarning.Text = My.Consts.Descriptions.mTimerNotStarted;
                }
                else if (jobCountDisabled > 0)
                {
                    tblWarning.Visible = true;
                    lblWarning.Text = My.Consts.Descriptions.mJobsDisabled;
                }
            }
            // Filled only while empty, because the items persist across postbacks. Text and value
            // are both the enum name, which RefreshSettings matches and btnSave parses back.
            if (cmbLogLevel.Items.Count == 0)
            {
                cmbLogLevel.Items.AddRange((from it in System.Enum.GetValues(typeof(My.LogLevel)).Cast<My.LogLevel>() select new ListItem { Text = it.ToString(), Value = it.ToString() }).ToArray());
            }
            if (!IsPostBack)
            {
                RefreshSettings();
            }
            {
                // Recomputed on every request, postbacks included, by comparing each item's date
                // column with today's date.
                var listLogs = (from it in My.Shared.GetLists(mSPWebCurrent) where it.Title == My.Consts.ListLogs.mTitle(mListsLevel) select it).FirstOrDefault();
                lblLogInfoLinesToday.Text = (from it in listLogs.Items.Cast<SPListItem>() where ((DateTime)it[My.Consts.ListLogs.mColumnDateTime]).Date == DateTime.Now.Date select it).Count().ToString();
            }
            // A custom menu action from the tasks list comes back through this page; it needs a
            // referrer from this site, so a link on another site does not run it, plus
            // CustomAction and Source, and always ends in a redirect to the tasks list.
            if (Request.UrlReferrer != null && Request.UrlReferrer.Authority == Request.Url.Authority && pageParams.Keys.Contains(My.Consts.PageParametersNames.mMenuParamAction) && pageParams.Keys.Contains(My.Consts.PageParametersNames.mMenuParamSourceUrl))
            {
                // The lists level comes from the Source URL, not from this page's mListsLevel.
                var listsLevel = GetListsLevel(pageParams[My.Consts.PageParametersNames.mMenuParamSourceUrl]);
                var customAction = My.Shared.TryParse<My.ListTasksMenuItems>(pageParams[My.Consts.PageParametersNames.mMenuParamAction]);
                // If the item id is missing or does not parse, no action runs, but the redirect
                // below still happens.
                var itemId = My.Shared.TryParse<int>(pageParams[My.Consts.PageParametersNames.mMenuParamListItemId]);
                SPListItem listItem = itemId == null ? null : My.Shared.GetTaskListItem(mSPWebCurrent, listsLevel, itemId.Value);
                if (listItem != null)
                {
                    // A null or unknown action matches no case and does nothing. Enable writes
                    // true and Disable writes false to the Enabled column. Either way, the item's
                    // menu entries are then rebuilt to match.
                    switch (customAction)
                    {
                        case My.ListTasksMenuItems.Run_now:
                            SPJobNorraNo.RunTask(mSPSiteCurrent.ID, mSPWebCurrent.ID, listsLevel, My.Shared.ToString<object>(listItem[My.Consts.ListTasks.mColumnTaskName]), null, null);
                            break;
                        case My.ListTasksMenuItems.Enable:
                        case My.ListTasksMenuItems.Disable:
                            My.Threading.List.ItemUpdate(ref listItem, new[] { new My.ValuesGroup<string, object> { mVal1 = My.Consts.ListTasks.mColumnEnabled, mVal2 = customAction == My.ListTasksMenuItems.Enable } });
                            My.Shared.ListTasksItemMenuItemsRecreate(mSPSiteCurrent, mSPWebCurrent, listsLevel, listItem);
                            break;
                    }
                }
                // Reached for every menu request, whether or not an action ran.
                My.Shared.RedirectToListTasks(mSPWebCurrent, listsLevel, Context);
            }
        }

        protected void btnViewAllTasks_Click(object sender, EventArgs e)
        {
            My.Shared.RedirectToListTasks(mSPWebCurrent, mListsLevel, Context);
        }

        protected void btnSave_Click(object sender, EventArgs e)
        {
            // Each entry pairs a box with its parsed value, its error label and an inclusive
            // range; for example, maximum lines must be from 1 to 10000.
            var values = new[]
            {
                new { textBox = txtMaximumDays, valueParsed = My.Shared.TryParse<int>(txtMaximumDays.Text), label = lblTxtMaximumDaysError, min = 1, max = 1000, type = typeof(int) },
                new { textBox = txtMaximumLines, valueParsed = My.Shared.TryParse<int>(txtMaximumLines.Text), label = lblTxtMaximumLinesError, min = 1, max = 10000, type = typeof(int) },
                new { textBox = txtWorkflowsCountInParallel, valueParsed = My.Shared.TryParse<int>(txtWorkflowsCountInParallel.Text), label = lblWorkflowsCountInParallelError, min = 1, max = 1000, type = typeof(int) },
                new { textBox = txtDelayBetweenRunningWorkflows, valueParsed = My.Shared.TryParse<int>(txtDelayBetweenRunningWorkflows.Text), label = lblDelayBetweenRunningWorkflowsError, min = 1, max = 100000, type = typeof(int) }
            };
            // Checking stops at the first failing box. Labels of earlier boxes are cleared, while
            // later ones keep their old text. For example, days "0" shows "not valid" under days,
            // and lines is not checked.
            for (var i = 0; i < values.Length; i++)
            {
                var it = values[i];
                if (string.IsNullOrEmpty(it.textBox.Text))
                {
                    it.label.Text = My.Consts.Descriptions.mEnteredValueNotEntered;
                    return;
                }
                if (it.valueParsed == null || it.valueParsed < it.min || it.valueParsed > it.max)
                {
                    it.label.Text = My.Consts.Descriptions.mEnteredValueNotValid;
                    return;
                }
                it.label.Text = "";
            }

            // Runs only after all four boxes pass. Days and lines are saved as parsed values,
            // while the two workflow settings are saved as the raw box text.
            My.Shared.SetSettingsLogs(mSPWebCurrent, mListsLevel,
                My.Shared.TryParse<My.LogLevel>(cmbLogLevel.SelectedItem.Value),
                values[0].valueParsed, values[1].valueParsed
                );
            My.Shared.ListPropertiesSetProperty(mSPWebCurrent, mListsLevel, My.Consts.ListProperties.mValueWorkflowsCountInParallel, txtWorkflowsCountInParallel.Text);
            My.Shared.ListPropertiesSetProperty(mSPWebCurrent, mListsLevel, My.Consts.ListProperties.mValueDelayBetweenRunningWorkflows, txtDelayBetweenRunningWorkflows.Text);
            // Ends with the same refresh the Cancel button does, so the page reloads and shows the
            // saved values.
            btnCancel_Click(null, null);
        }

        protected void btnCancel_Click(object sender, EventArgs e)
        {
            My.Shared.RefreshPage();
        }

        /// <summary>
        /// Fills the task counts and the settings boxes from stored values. It is called only on
        /// the first load.
        /// </summary>
        void RefreshSettings()
        {
            {
                var tasksList = My.Shared.GetTasksList(mSPWebCurrent, mListsLevel);
                // A null action counts every task; each other entry counts the tasks whose last
                // run status equals that event.
                var statuses = new[] { new { label = lblTasksInfoTotal, workflowAction = (My.LogEvent?)null }, new { label = lblTasksInfoStarted, workflowAction = (My.LogEvent?)My.LogEvent.Started },
                    new { label = lblTasksInfoRestarted, workflowAction = (My.LogEvent?)My.LogEvent.Restarted }, new { label = lblTasksInfoError, workflowAction = (My.LogEvent?)My.LogEvent.Error },
                    new { label = lblTasksInfoCompleted, workflowAction = (My.LogEvent?)My.LogEvent.Completed } };
                for (var i = 0; i < statuses.Length; i++)
                {
                    var it = statuses[i];
                    it.label.Text = (from listItem in My.Shared.GetListItems(tasksList) where it.workflowAction == null || My.Shared.GetRunStatusLast(listItem) == it.workflowAction select listItem).Count().ToString();
                }
            }
            My.LogLevel logLevel;
            int maximumDays, maximumLines;
            My.Shared.GetSettingsLogs(mSPWebCurrent, mListsLevel, out logLevel, out maximumDays, out maximumLines);
            // IndexOf gives -1 when the stored level's name is not in the list, which leaves the
            // list with nothing selected.
            cmbLogLevel.SelectedIndex =
                (from it in cmbLogLevel.Items.Cast<ListItem>() select it.Value).ToList().IndexOf(My.Shared.ToString(logLevel));
            txtMaximumDays.Text = My.Shared.ToString(maximumDays);
            txtMaximumLines.Text = My.Shared.ToString(maximumLines);
            // If the stored property is missing or does not parse, the box shows 100; the delay
            // box below falls back to 1000 the same way.
            txtWorkflowsCountInParallel.Text = My.Shared.ToString(My.Shared.TryParse<int>(My.Shared.ListPropertiesGetProperty(mSPWebCurrent, mListsLevel, My.Consts.ListProperties.mValueWorkflowsCountInParallel)) ?? 100);
            txtDelayBetweenRunningWorkflows.Text = My.Shared.ToString(My.Shared.TryParse<int>(My.Shared.ListPropertiesGetProperty(mSPWebCurrent, mListsLevel, My.Consts.ListProperties.mValueDelayBetweenRunningWorkflows)) ?? 1000);
        }

    }
}
