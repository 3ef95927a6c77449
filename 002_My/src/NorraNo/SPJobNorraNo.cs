/*
 * Runs scheduled SharePoint workflows as a timer job. Each pass over a web reads the items of the
 * scheduler tasks list and decides from each task's periodicity, schedule slots and last-run times
 * whether a slot is due. For each due task it starts a background thread that launches the task's
 * workflow on each selected list item, or once for a site workflow. Per-slot run statuses
 * (Started, Restarted, Completed, Error), last-run times and a progress marker are written back to
 * the task item, and events are appended to a log list. A static per-process map records whether a
 * web has been handled at a lists level; on its first pass, slots left Started or Restarted are
 * marked Error and tasks with a stored progress marker resume from the recorded step. Threads
 * reopen SharePoint objects from GUIDs instead of sharing them, and call
 * My.SiteAndWebDispose.Dispose when they finish.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Workflow;
using NorraNo;

namespace NorraNo
{
    /// <summary>
    /// Timer job definition whose static methods hold the scheduling logic; Execute is the entry
    /// SharePoint calls, and all other work runs either inside ExecuteWeb or on threads started by
    /// RunTask.
    /// </summary>
    public class SPJobNorraNo : SPJobDefinition
    {
        // Variables

        static Dictionary<My.ListsLevel, Dictionary<Guid, bool>> mFirstExecuted = ((My.ListsLevel[])Enum.GetValues(typeof(My.ListsLevel)))
            .Select(it => new { key = it, val = new Dictionary<Guid, bool>() })
            .ToDictionary(it3 => it3.key, it5 => it5.val);


        // Constructors

        public SPJobNorraNo() { }

        /// <summary>
        /// Binds the job to a web application with no specific server; SPJobLockType.Job lets only
        /// one server run each scheduled occurrence.
        /// </summary>
        public SPJobNorraNo(string jobName, SPWebApplication spWebApplication)
            : base(jobName, spWebApplication, null, SPJobLockType.Job)
        {
        }


        // Job

        public override void Execute(System.Guid contentDbId)
        {
            // Failures of the walk go only to the OS log, so Execute itself never throws back to
            // the timer service.
            try
            {
                My.Shared.JobExecuteWebApplicationLevel(this, ExecuteWeb);
            }
            catch (Exception exception)
            {
                My.Shared.LogOSWriteError("Timer job.", exception);
            }
            // Sits outside the try, so disposal runs whether or not the walk threw.
            My.SiteAndWebDispose.Dispose();
        }

        /// <summary>
        /// Handles one web at one lists level. On the first pass for that pair it recovers from an
        /// interrupted process, then checks every task item and starts due ones through RunTask.
        /// Tasks run on their own threads, so this method returns without waiting for any workflow.
        /// </summary>
        public static void ExecuteWeb(SPSite spSite, SPWeb spWebTaskLogsProperties, My.ListsLevel listsLevel)
        {
            try
            {
                // The web ID is the key into mFirstExecuted for this level.
                var spWebID = spWebTaskLogsProperties.ID;
                // The tasks list of this web and level holds one item per scheduled task.
                var spListHarePointWorkflowScheduler = My.Shared.GetTasksList(spWebTaskLogsProperties, listsLevel);

                // True until this web and level complete a full pass in this process, which
                // includes after an earlier pass that threw, since the flag is set only at the end
                // of the try.
                if (!mFirstExecuted[listsLevel].Keys.Contains(spWebID) || !mFirstExecuted[listsLevel][spWebID])
                {
                    // The current application version is stored in the list properties each time
                    // recovery runs.
                    My.Shared.ListPropertiesSetProperty(spWebTaskLogsProperties, listsLevel, My.Consts.ListProperties.mValueTimerStartedApplicationVersion, My.Consts.ApplicationVersion.ToString());

                    My.Shared.LogOSWriteInformation(
                        "Timer job first started. " + Environment.NewLine +
                        "listsLevel=" + listsLevel,
                        spWebTaskLogsProperties);

                    // Recovery walks every task item and every run-status slot on it.
                    var spListItems = My.Shared.GetListItems(spListHarePointWorkflowScheduler);
                    Array.ForEach(spListItems, spListItemTask =>
                    {
                        var runStatusesWithTimes = My.Shared.GetRunStatusesWithTimes(spListItemTask);
                        // Slots share their index with schedule times and last runs, so i is the
                        // schedule slot index handed to SetRunStatusWithTime.
                        for (int i = 0; i < runStatusesWithTimes.Length; i++)
                        {
                            // Only mVal1, the nullable status, is read here.
                            var runStatusWithTime = runStatusesWithTimes[i].mVal1;
                            // A slot is skipped unless its last status is Started or Restarted. A
                            // status with no value is always skipped.
                            if (
                                (!My.LogEvent.Started.Equals(runStatusWithTime) || !runStatusWithTime.HasValue) &&
                                (!My.LogEvent.Restarted.Equals(runStatusWithTime) || !runStatusWithTime.HasValue))
                            {
                                continue;
                            }

                            // At first start, a Started or Restarted status cannot belong to a
                            // thread in this process, so the slot is marked as a timer error
                            // rather than left looking as if it were running.
                            My.Shared.SetRunStatusWithTime(spWebTaskLogsProperties, listsLevel, ref spListItemTask, i, My.LogEvent.Error, "SharePoint Timer error occured (" + DateTime.Now + ")");
                            // Each recovered slot gets its own Error line in the log list, under
                            // the task's name column.
                            Logging.AppendLine(
                                spWebTaskLogsProperties,
                                listsLevel,
                                My.Shared.ToString(spListItemTask[My.Consts.ListTasks.mColumnTaskName]),
                                My.LogEventObject.Task,
                                My.LogEvent.Error,
                                My.Shared.GetLogUrl(spWebTaskLogsProperties, listsLevel),
                                "SharePoint Timer error occured.");
                        }
                    });
                }

                // Task names are read into an array before the loop, so the list is enumerated
                // once up front even while RunTask threads update its items.
                foreach (var spListItemTask in My.Shared.GetListItems(spListHarePointWorkflowScheduler).Select(it => new { taskName = My.Shared.ToString(it[My.Consts.ListTasks.mColumnTaskName]), spListItem = it }).ToArray())
                {
                    var taskName = spListItemTask.taskName;
                    
                    var spListItem = spListItemTask.spListItem;

                    // On the first pass a stored progress marker takes priority over the schedule:
                    // the task resumes instead of being checked for being due.
                    if (!mFirstExecuted[listsLevel].Keys.Contains(spWebID) || !mFirstExecuted[listsLevel][spWebID])
                    {
                        int? inProgressStepIndexParam;
                        int? scheduleTimeIndex;
                        // The marker column holds a step index and a schedule slot index written
                        // by Int_StartWorkflow; if either comes back null, the task falls through
                        // to the normal schedule check.
                        My.Shared.ConvertFromWorkflowInProgressInfo(My.Shared.ToString(spListItem[My.Consts.ListTasks.mColumnWorkflowInProgressInfo]), out inProgressStepIndexParam, out scheduleTimeIndex);
                        if (inProgressStepIndexParam.HasValue && scheduleTimeIndex.HasValue)
                        {
                            // The step index makes RunTask skip item indexes below it, and the
                            // slot index receives the Restarted status and, on success, the new
                            // last-run time.
                            RunTask(spSite.ID, spWebTaskLogsProperties.ID, listsLevel, taskName, inProgressStepIndexParam, scheduleTimeIndex.Value);
                            // Skips the schedule check, so a resumed task is not also started as
                            // due in the same pass.
                            continue;
                        }
                    }

                    int scheduleTimeIndexOut;
                    // scheduleTimeIndexOut stays -1 unless the check returns true.
                    var runTask = CheckForRunTask(spWebTaskLogsProperties, listsLevel, taskName, out scheduleTimeIndexOut);
                    if (runTask)
                    {
                        // A null step index runs every item and marks the slot Started.
                        RunTask(spSite.ID, spWebTaskLogsProperties.ID, listsLevel, taskName, null, scheduleTimeIndexOut);
                    }
                }

                // Reached only when no exception escaped while handling the tasks, so a pass that
                // threw repeats recovery next time.
                mFirstExecuted[listsLevel][spWebID] = true;
            }
            catch (Exception exception)
            {
                // An error ends this web's pass and is only logged; the caller never sees it.
                My.Shared.LogOSWriteError("Execute web.", exception);
            }
        }

        /// <summary>
        /// Decides whether a task is due now and, if so, which schedule slot triggered it. Slots
        /// are checked in order and the first that matches either its exact scheduled minute or the
        /// catch-up rule wins. scheduleTimeIndex stays -1 whenever false is returned.
        /// </summary>
        public static Boolean CheckForRunTask(SPWeb spWebTaskLogsProperties, My.ListsLevel listsLevel, string taskName, out int scheduleTimeIndex)
        {
            scheduleTimeIndex = -1;

            // The task item is fetched again by name instead of taken from the caller.
            var spListHarePointWorkflowSchedulerItem = My.Shared.GetTaskListItem(spWebTaskLogsProperties, listsLevel, taskName);

            // Enabled is cast straight to bool; a disabled task is never due.
            var enabledBool = (bool)spListHarePointWorkflowSchedulerItem[My.Consts.ListTasks.mColumnEnabled];
            if (!enabledBool)
            {
                return false;
            }

            // Each schedule time is a pair: Key is the scheduled date and time, Value says whether
            // the slot stands for the last day of the month.
            var scheduleTimes = My.Shared.GetScheduleTimes(spListHarePointWorkflowSchedulerItem);
            // A task with no schedule slots is never due.
            if (scheduleTimes.Length == 0)
            {
                return false;
            }

            // The trigger type column must parse to a Periodicity; any other text leaves the task
            // idle.
            var triggersType = My.Shared.TryParse<My.Periodicity>(My.Shared.ToString(spListHarePointWorkflowSchedulerItem[My.Consts.ListTasks.mColumnTriggersType]));
            if (!triggersType.HasValue)
            {
                return false;
            }
            var periodicity = triggersType.Value;

            var datesTimesRunsLast = My.Shared.ConvertFromDateTimesLastRun(My.Shared.ToString(spListHarePointWorkflowSchedulerItem[My.Consts.ListTasks.mColumnLastRuns]));
            // Last runs are stored per slot; when their count differs from the slot count, for
            // example 3 stored times for 4 slots, every slot is treated as never run.
            if (datesTimesRunsLast.Length != scheduleTimes.Length)
            {
                datesTimesRunsLast = new DateTime?[scheduleTimes.Length];
            }

            // Recurs is the step between runs in units of the periodicity; empty or non-numeric
            // text means 1. For Week the step is multiplied by 7 below, so Recurs 2 means every 14
            // days.
            var recurs = My.Shared.TryParse<Int32>(My.Shared.ToString(spListHarePointWorkflowSchedulerItem[My.Consts.ListTasks.mColumnRecurs]));
            var timeInrement = !recurs.HasValue ? 1 : recurs.Value;

            // Creation time is the catch-up baseline for slots that never ran.
            var dateTimeCreated = (DateTime)spListHarePointWorkflowSchedulerItem[My.Consts.ListTasks.mColumnCreatedTime];
            var dateTimeNow = DateTime.Now;
            // Day count of the current month, used when a slot stands for the last day of the
            // month; in a 30-day month only day 30 matches.
            var daysInMonthNow = System.Globalization.CultureInfo.CurrentCulture.Calendar.GetDaysInMonth(dateTimeNow.Year, dateTimeNow.Month);
            for (int scheduleTimeIndexTmp = 0; scheduleTimeIndexTmp < scheduleTimes.Length; scheduleTimeIndexTmp++)
            {
                var scheduleDateTime = scheduleTimes[scheduleTimeIndexTmp].Key;
                var scheduleTimeIsLastDayOfmonth = scheduleTimes[scheduleTimeIndexTmp].Value;

                var dateTimeLastRun = datesTimesRunsLast[scheduleTimeIndexTmp];

                // For a one-time task, reaching a slot that already ran ends the whole check with
                // false, so later slots are not looked at.
                if (periodicity == My.Periodicity.One_time && dateTimeLastRun.HasValue)
                {
                    return false;
                }

                // Slots scheduled in the future are neither matched nor caught up.
                if (scheduleDateTime > dateTimeNow)
                {
                    continue;
                }

                // Elapsed time from the scheduled moment to now, kept as a plain span and as the
                // months and years computed by TimeSpanMonth and TimeSpanYear.
                var timeSpan = dateTimeNow - scheduleDateTime;
                var timeSpanMonth = My.Shared.TimeSpanMonth(scheduleDateTime, dateTimeNow);
                var timeSpanYear = My.Shared.TimeSpanYear(scheduleDateTime, dateTimeNow);
                // Seconds and smaller units are dropped so the step test works on whole minutes: 2
                // days 3 hours 15 minutes 40 seconds becomes 2 days 3 hours 15 minutes, and
                // TotalHours is then 51.25.
                timeSpan = new TimeSpan(timeSpan.Days, timeSpan.Hours, timeSpan.Minutes, 0);

                var check = false;
                // Exact-match test: every period above Minute requires the current time to sit on
                // the slot's own minute, plus the hour, weekday, day or month that the period
                // demands, and passes the elapsed amount and the step to IsMultiplicity.
                switch (periodicity)
                {
                    case My.Periodicity.Year:
                        // Year: the month must match, and the day must be the slot's day or, for a
                        // last-day slot, the last day of this month, at the slot's hour and
                        // minute.
                        check = My.Shared.IsMultiplicity(timeSpanYear, timeInrement) && dateTimeNow.Month == scheduleDateTime.Month && (scheduleTimeIsLastDayOfmonth ? dateTimeNow.Day == daysInMonthNow : dateTimeNow.Day == scheduleDateTime.Day) && dateTimeNow.Hour == scheduleDateTime.Hour && dateTimeNow.Minute == scheduleDateTime.Minute;
                        break;
                    case My.Periodicity.Month:
                        check = My.Shared.IsMultiplicity(timeSpanMonth, timeInrement) && (scheduleTimeIsLastDayOfmonth ? dateTimeNow.Day == daysInMonthNow : dateTimeNow.Day == scheduleDateTime.Day) && dateTimeNow.Hour == scheduleDateTime.Hour && dateTimeNow.Minute == scheduleDateTime.Minute;
                        break;
                    case My.Periodicity.Week:
                        // Week: weekday, hour and minute must match, and the elapsed days are
                        // tested against the step times 7.
                        check = My.Shared.IsMultiplicity((decimal)timeSpan.TotalDays, timeInrement * 7) && (dateTimeNow.DayOfWeek == scheduleDateTime.DayOfWeek) && (dateTimeNow.Hour == scheduleDateTime.Hour) && (dateTimeNow.Minute == scheduleDateTime.Minute);
                        break;
                    case My.Periodicity.Day:
                        check = My.Shared.IsMultiplicity((decimal)timeSpan.TotalDays, timeInrement * 1) && (dateTimeNow.Hour == scheduleDateTime.Hour) && (dateTimeNow.Minute == scheduleDateTime.Minute);
                        break;
                    case My.Periodicity.Hour:
                        // Hour: only the minute must match; with truncation, 09:15 against a slot
                        // at 06:15 on the same day gives TotalHours of exactly 3.
                        check = My.Shared.IsMultiplicity((decimal)timeSpan.TotalHours, timeInrement * 1) && (dateTimeNow.Minute == scheduleDateTime.Minute);
                        break;
                    case My.Periodicity.Minute:
                        // Minute: only the elapsed minutes are tested, with no clock field
                        // compared.
                        check = My.Shared.IsMultiplicity((decimal)timeSpan.TotalMinutes, timeInrement * 1);
                        break;
                    case My.Periodicity.One_time:
                        // One-time: every field from year to minute must equal the slot's, so it
                        // matches only during that single minute.
                        check = (scheduleDateTime.Year == dateTimeNow.Year) && (scheduleDateTime.Month == dateTimeNow.Month) && (scheduleDateTime.Day == dateTimeNow.Day) && (scheduleDateTime.Hour == dateTimeNow.Hour) && (scheduleDateTime.Minute == dateTimeNow.Minute);
                        break;
                }
                if (check)
                {
                    // The first matching slot is reported; later slots are not examined.
                    scheduleTimeIndex = scheduleTimeIndexTmp;
                    return true;
                }

                // Catch-up measures from the slot's last run, or from task creation if it never
                // ran, rather than from the scheduled time.
                var timeSpanCheck = (dateTimeNow - (dateTimeLastRun ?? dateTimeCreated));
                var timeSpanMonthCheck = My.Shared.TimeSpanMonth(dateTimeLastRun ?? dateTimeCreated, dateTimeNow);
                var timeSpanYearCheck = My.Shared.TimeSpanYear(dateTimeLastRun ?? dateTimeCreated, dateTimeNow);
                check = false;
                // Status is read for this slot only; because this comes after the exact-match
                // test, a slot still Started blocks catch-up but not an exact match.
                var runStatusWithTimeLast = My.Shared.GetRunStatusWithTime(spListHarePointWorkflowSchedulerItem, scheduleTimeIndexTmp).mVal1;
                // Catch-up is skipped while the slot's last status is Started or Restarted, so a
                // run that is still going is not started twice.
                if (
                    (!My.LogEvent.Started.Equals(runStatusWithTimeLast) || !runStatusWithTimeLast.HasValue) &&
                    (!My.LogEvent.Restarted.Equals(runStatusWithTimeLast) || !runStatusWithTimeLast.HasValue))
                {
                    // Marks periodicities without a catch-up step rule, so the never-run rule
                    // below is not applied to them.
                    bool isNextStatementJump = false;
                    switch (periodicity)
                    {
                        case My.Periodicity.Year:
                            check = timeSpanYearCheck >= timeInrement;
                            break;
                        case My.Periodicity.Month:
                            // Month compares the helper's month count with the step; with Recurs
                            // 3, a TimeSpanMonth result of 3 makes the slot due.
                            check = timeSpanMonthCheck >= timeInrement;
                            break;
                        case My.Periodicity.Week:
                            check = timeSpanCheck.TotalDays >= timeInrement*7;
                            break;
                        case My.Periodicity.Day:
                            check = timeSpanCheck.TotalDays >= timeInrement*1;
                            break;
                        case My.Periodicity.Hour:
                            // Example: Hour with Recurs 3 and a last run 3 hours 5 minutes ago
                            // gives TotalHours of about 3.08, which is at least 3, so the slot is
                            // due.
                            check = timeSpanCheck.TotalHours >= timeInrement*1;
                            break;
                        case My.Periodicity.Minute:
                            check = timeSpanCheck.TotalMinutes >= timeInrement*1;
                            break;
                        default:
                            isNextStatementJump = true;
                            break;
                    }

                    if (!isNextStatementJump)
                    {
                        // A slot that has never run is also due once more than one minute has
                        // passed since the task was created, whatever the step.
                        check = check || ((!dateTimeLastRun.HasValue) && (timeSpanCheck.TotalMinutes > 1));
                    }

                    // One-time tasks skip the rules above and are due once more than a minute has
                    // passed since creation; a one-time slot that reaches here has no last run,
                    // because one with a last run already returned false.
                    switch (periodicity)
                    {
                        case My.Periodicity.One_time:
                            check = (timeSpanCheck.TotalMinutes > 1);
                            break;
                    }

                    if (check)
                    {
                        scheduleTimeIndex = scheduleTimeIndexTmp;
                        return true;
                    }
                }
            }

            // No slot matched either test.
            return false;
        }

        /// <summary>
        /// Starts a background thread that runs one task end to end and returns at once. The thread
        /// reopens SharePoint objects from the GUIDs, gathers the task's parameters, picks the
        /// target items, cancels faulted instances and marks the slot Started or Restarted. It then
        /// runs one workflow per item through Int_StartWorkflow, and records the last run and
        /// Completed status, or the Error status if any stage threw. A set startStepIndexParam
        /// skips item indexes below it.
        /// </summary>
        public static void RunTask(Guid siteGuid, Guid webTaskLogsPropertiesGuid, My.ListsLevel listsLevel, string taskName, int? startStepIndexParam, int? scheduleTimeIndex)
        {
            // Locals are declared before the try so that the catch and finally blocks can still
            // use whatever was opened.
            var thread = new Thread(paramThread =>
            {
                SPSite spSite = null;
                SPWeb spWebTaskLogsProperties = null;
                SPWeb spWebWorkflowExecute = null;
                string pageLogsUrl = null;
                SPListItem spListItemTask = null;
                string exceptionMessage = "";
                bool runParallel = false;
                // Defaults for the run mode; they are replaced from the task item and list
                // properties once those are read.
                int maxWorkflowsCountInParallel = 1;
                int delayBetweenRunningWorkflows = 1000;

                try
                {
                    // -1 means a fresh run: every item index is at least 0, so none is skipped,
                    // and the slot is marked Started instead of Restarted.
                    var startStepIndex = (startStepIndexParam == null ? -1 : startStepIndexParam.Value);
                    Int_RefreshSiteAndWeb(siteGuid, webTaskLogsPropertiesGuid, listsLevel, taskName, out spSite, out spWebTaskLogsProperties, out spWebWorkflowExecute, out spListItemTask, out exceptionMessage);
                    // Any message from the refresh counts as failure, including a run-as user
                    // missing from the web even though the objects did open.
                    if (!String.IsNullOrEmpty(exceptionMessage))
                    {
                        My.Shared.LogOSWriteError("Can't start task." + Environment.NewLine + "spSite=" + My.Shared.ToString(!(spSite == null)) + Environment.NewLine + "spWebTaskLogsProperties=" + My.Shared.ToString(!(spWebTaskLogsProperties == null)) + Environment.NewLine + "spWebWorkflowExecute=" + My.Shared.ToString(!(spWebWorkflowExecute == null)) + Environment.NewLine + "listsLevel=" + listsLevel + Environment.NewLine + "taskListItem=" + My.Shared.ToString(!(spListItemTask == null)) + Environment.NewLine + exceptionMessage, (Exception)null);
                        throw new Exception("Can't start task. " + exceptionMessage);
                    }
                    if (spListItemTask == null) return;

                    string eventData;
                    string listItemsQuery;
                    My.WorkflowAssociationInfo workflowAssociationInfo;
                    Guid? spWorkflowAssociationGuid;
                    Guid? spListGuid;
                    Guid? viewGuid;
                    SPList list;
                    SPView view;
                    My.ListItemsType listItemsTypeChecked;
                    string spSelectedListItemGuid;
                    My.LogLevel logLevel;
                    // Each stage below wraps its failure in a new exception whose message starts
                    // with a stage label followed by the inner message, so the task log shows
                    // where the run stopped.
                    try
                    {
                        pageLogsUrl = My.Shared.GetLogUrl(spWebTaskLogsProperties, listsLevel);
                        int spTasksLastMessagesStackSizeTmp; int logSizeTmp;
                        // The log level later decides in Int_StartWorkflow whether Started,
                        // Completed and Error lines are written per workflow.
                        My.Shared.GetSettingsLogs(spWebTaskLogsProperties, listsLevel, out logLevel, out spTasksLastMessagesStackSizeTmp, out logSizeTmp);

                        spWorkflowAssociationGuid = My.Shared.TryParse<Guid>(My.Shared.ToString(spListItemTask[My.Consts.ListTasks.mColumnWfGuid]));
                        spListGuid = My.Shared.TryParse<Guid>(My.Shared.ToString(spListItemTask[My.Consts.ListTasks.mColumnListGuid]));
                        IEnumerable<My.WorkflowAssociationInfo> workflowAssociationInfos;
                        try
                        {
                            workflowAssociationInfos = My.Shared.GetWorkFlowInfos(spWebWorkflowExecute);
                        }
                        catch (Exception exception)
                        {
						    throw new Exception("Failed to get workflows. "+exception.Message);
                        }
                        // SingleOrDefault yields null when the stored association ID is missing or
                        // matches none, and throws if two associations share the ID.
                        workflowAssociationInfo = workflowAssociationInfos.SingleOrDefault(it => spWorkflowAssociationGuid.HasValue && (it.mSPWorkflowAssociation.Id == (spWorkflowAssociationGuid ?? Guid.Empty)));
                        // Missing flags default to running the last version and to sequential
                        // mode.
                        var alwaysRunLastVersion = ((bool?)spListItemTask[My.Consts.ListTasks.mColumnAlwaysRunLastVersion]) ?? true;
                        runParallel = ((bool?)spListItemTask[My.Consts.ListTasks.mColumnRunParallel]) ?? false;
                        // Batch size and delay in milliseconds come from list properties,
                        // defaulting to 100 and 1000 when absent or not numeric.
                        maxWorkflowsCountInParallel = My.Shared.TryParse<int>(My.Shared.ListPropertiesGetProperty(spWebTaskLogsProperties, listsLevel, My.Consts.ListProperties.mValueWorkflowsCountInParallel)) ?? 100;
                        delayBetweenRunningWorkflows = My.Shared.TryParse<int>(My.Shared.ListPropertiesGetProperty(spWebTaskLogsProperties, listsLevel, My.Consts.ListProperties.mValueDelayBetweenRunningWorkflows)) ?? 1000;
                        // When the stored association is not found, the latest version for that ID
                        // is looked up instead, unless the task turns this off.
                        if (spWorkflowAssociationGuid.HasValue && workflowAssociationInfo == null && alwaysRunLastVersion)
                        {
                            workflowAssociationInfo = My.Shared.GetWorkflowAssociationLatestVersion(spWebWorkflowExecute, spWorkflowAssociationGuid.Value);
                        }
                        if (workflowAssociationInfo == null)
                        {
                            throw new Exception("Can't find workflow association.");
                        }

                        var workflowAssociation = workflowAssociationInfo.mSPWorkflowAssociation;
                        var contentType = workflowAssociationInfo.mSPContentType;
                        list = workflowAssociationInfo.mSPList;

                        viewGuid = My.Shared.TryParse<Guid>(My.Shared.ToString(spListItemTask[My.Consts.ListTasks.mColumnListViewGuid]));
                        // A view is looked up only when a view ID is stored; a stored ID that
                        // matches no view stops the task, while no ID leaves the view null.
                        view = list == null ? null : list.Views.Cast<SPView>().Where(it => viewGuid.HasValue && (it.ID == viewGuid.Value)).FirstOrDefault();
                        if (viewGuid.HasValue)
                        {
                            if (view == null)
                            {
                                throw new Exception("Can't find list view with guid \"" + viewGuid + "\".");
                            }
                        }

                        My.ListItemsType? listItemsType;
                        // The ListItems column holds the selection mode plus either a chosen item
                        // ID or a CAML query text.
                        My.Shared.ConvertToSelectedItems(My.Shared.ToString(spListItemTask[My.Consts.ListTasks.mColumnListItems]), out listItemsType, out spSelectedListItemGuid, out listItemsQuery);
                        if (!listItemsType.HasValue)
                        {
                            throw new Exception("ListItemsType=null");
                        }
                        listItemsTypeChecked = listItemsType.Value;

                        // For a single-item task whose item is not found in the list, or in the
                        // view if one is set, the thread returns without running, logging or
                        // changing the slot status; the finally block still clears the progress
                        // info.
                        if (workflowAssociationInfo.mSPList != null && listItemsTypeChecked == My.ListItemsType.One)
                        {
                            var listItems = My.Shared.GetListItems(list, view, null);
                            if (listItems.Where(it => My.Shared.ToString(it.ID) == spSelectedListItemGuid).FirstOrDefault() == null)
                            {
                                return;
                            }
                        }

                        eventData = My.Shared.ToString(spListItemTask[My.Consts.ListTasks.mColumnEventData]);
                    }
                    catch (Exception exception)
                    {
						throw new Exception("Failed to get parameters of task. "+exception.Message);
                    }

                    // Only the association ID is passed to worker threads, which look the
                    // association up again in their own objects.
                    var spWorkflowAssociationId = workflowAssociationInfo.mSPWorkflowAssociation.Id;

                    var spListItems = new List<SPListItem>();
                    try
                    {
                        // Builds the work list: one null entry for a site workflow, meaning a
                        // single run with no item, or the list items picked by the selection mode.
                        // Any other workflow type ends the thread without logging.
                        switch (workflowAssociationInfo.mWorkflowType)
                        {
                            case My.WorkflowType.Site:
                                spListItems.Add(null);
                                break;
                            case My.WorkflowType.List:
                            case My.WorkflowType.ContentType:
                                {
                                    var listItems = new SPListItem[0];
                                    switch (listItemsTypeChecked)
                                    {
                                        case My.ListItemsType.All:
                                            listItems = My.Shared.GetListItems(list, view, null);
                                            break;
                                        case My.ListItemsType.One:
                                            // Item IDs are compared as strings with the stored
                                            // selection.
                                            listItems = My.Shared.GetListItems(list, view, null).Where(it => My.Shared.ToString(it.ID) == spSelectedListItemGuid).ToArray();
                                            break;
                                        case My.ListItemsType.CamlQuery:
                                            // The stored CAML text is passed as the SPQuery for
                                            // the list and view.
                                            listItems = My.Shared.GetListItems(list, view, new SPQuery { Query = listItemsQuery });
                                            break;
                                    }
                                    spListItems.AddRange(listItems);
                                }
                                break;
                            default:
                                return;
                        }
                    }
                    catch (Exception exception)
                    {
						throw new Exception("Set start info. "+exception.Message);
                    }

                    try
                    {
                        // Instances of this association that are both running and faulting are
                        // cancelled before the new run; a cancel that throws is skipped so the
                        // rest are still cancelled.
                        var errorWorkflows = My.Shared.GetWorkflows(spSite, spWebWorkflowExecute, workflowAssociationInfo).Where(it => IsWorkflowInError(it)).ToArray();
                        for (int i = 0; i < errorWorkflows.Length; i++)
                        {
                            try
                            {
                                SPWorkflowManager.CancelWorkflow(errorWorkflows[i]);
                            }
                            catch
                            {
                            }
                        }
                    }
                    catch (Exception exception)
                    {
						throw new Exception("Error in cancelling failed workflows. "+exception.Message);
                    }

                    SPListItem spListItemLogTaskStarted;
                    try
                    {
                        var logEvent = (startStepIndex < 0 ? My.LogEvent.Started : My.LogEvent.Restarted);
                        // The slot's status is set to Started or Restarted before any workflow
                        // starts. That status blocks catch-up in CheckForRunTask and is what
                        // first-start recovery looks for.
                        My.Shared.SetRunStatusWithTime(spWebTaskLogsProperties, listsLevel, ref spListItemTask, scheduleTimeIndex, logEvent, logEvent.ToString() + " (" + DateTime.Now + ")");
                        // The task-level Started log item is kept so that the worker at item index
                        // 0 can later point it at its workflow status page.
                        spListItemLogTaskStarted = Logging.AppendLine(spWebTaskLogsProperties, listsLevel, taskName, My.LogEventObject.Task, logEvent, pageLogsUrl, "");
                    }
                    catch (Exception exception)
                    {
						throw new Exception("Set start status. "+exception.Message);
                    }

                    // Results are indexed by item index and each worker writes only its own index,
                    // so the arrays need no lock; indexes below the start step stay null.
                    var spWorkflows = new SPWorkflow[spListItems.Count];
                    var exceptions = new Exception[spListItems.Count];
                    SPWorkflow spWorkflowLast = null;
                    var threads = new Thread[spListItems.Count];
                    try
                    {
                        for (int workflowIndex = 0; workflowIndex < spListItems.Count; workflowIndex++)
                        {
                            // On resume, items before the recorded step get no thread.
                            if (workflowIndex >= startStepIndex)
                            {
                                // The item ID, or null for a site workflow, is captured now so the
                                // worker can reopen the item itself.
                                var spListItemId = spListItems[workflowIndex] == null ? (int?)null : spListItems[workflowIndex].ID;
                                threads[workflowIndex] = new System.Threading.Thread((param1) =>
                                {
                                    // The start argument carries the item index and whether this
                                    // worker should write the progress marker.
                                    var paramParsed = (My.ValuesGroup<int, Boolean>)(param1);
                                    var workflowIndexSub = paramParsed.mVal1;
                                    var writeProgressStepIndex = paramParsed.mVal2;
                                    SPWorkflow spWorkflow = null;
                                    Exception exceptionTmp = null;
                                    // Int_StartWorkflow blocks until the workflow is no longer
                                    // running and reports failure through the out exception
                                    // instead of throwing.
                                    Int_StartWorkflow(siteGuid, webTaskLogsPropertiesGuid, listsLevel, taskName, spWorkflowAssociationId, spListItemId, eventData, scheduleTimeIndex, workflowIndexSub, writeProgressStepIndex, spListItemLogTaskStarted.ID, logLevel, out spWorkflow, pageLogsUrl, out exceptionTmp);
                                    spWorkflows[workflowIndexSub] = spWorkflow;
                                    exceptions[workflowIndexSub] = exceptionTmp;
                                    // Dispose is the worker's last step.
                                    My.SiteAndWebDispose.Dispose();
                                });
                                threads[workflowIndex].Name = "HarePoint Workflow Scheduler. Workflow run. Index = '" + workflowIndex + "'. spListItemId = '" + spListItemId + "'.";
                            }
                        }

                        // Keeps the original item index next to each created thread, since skipped
                        // indexes leave null gaps.
                        var threadsToRun = threads.Select((it, ind) => new { it, ind }).Where(pair => !(pair.it == null)).ToArray();
                        if (runParallel)
                        {
                            // Parallel mode runs the threads in the batches that SplitElements
                            // makes with maxWorkflowsCountInParallel; within a batch, threads
                            // start delayBetweenRunningWorkflows milliseconds apart, and the whole
                            // batch is joined before the next one starts.
                            var threadsToRunSeparated = My.Shared.SplitElements(threadsToRun, maxWorkflowsCountInParallel);
                            Array.ForEach(threadsToRunSeparated, tmp5 => {
                                var threadsWithFlags = tmp5.Select((it, ind3) => new { it = it.it, ind = it.ind, ind2 = ind3 }).ToArray();
                                Array.ForEach(threadsWithFlags, pair => {
                                    // Only the first thread of each batch writes the progress
                                    // marker, so a resume restarts from the start of the batch
                                    // that was running; if SplitElements makes batches of 100, an
                                    // interruption during items 100 to 199 leaves marker 100.
                                    pair.it.Start(new My.ValuesGroup<int, Boolean> { mVal1 = pair.ind, mVal2 = pair.ind2 == 0});
                                    // The delay also follows the last start of each batch.
                                    Thread.Sleep(delayBetweenRunningWorkflows);
                                });
                                Array.ForEach(tmp5, pair =>
                                {
                                    pair.it.Join();
                                });                            
						    });						
                        }
                        else
                        {
                            // Sequential mode starts and joins one thread at a time, and every
                            // thread writes the progress marker, so a resume restarts at the item
                            // that was running.
                            Array.ForEach(threadsToRun, pair =>
                            {
                                pair.it.Start(new My.ValuesGroup<int, Boolean> { mVal1 = pair.ind, mVal2 = true });
                                pair.it.Join();
                            });
                        }
                    }
                    catch (Exception exception)
                    {
						throw new Exception("Workflows run. "+exception.Message);
                    }
                    finally
                    {
                        try
                        {
                            // Any thread not yet Stopped, including ones never started because an
                            // exception left the loop early, is aborted, and failures of the abort
                            // are ignored.
                            Array.ForEach(threads.Where(it => it != null && !(it.ThreadState == ThreadState.Stopped)).ToArray(), it =>
                            {
                                try
                                {
                                    it.Abort();
                                }
                                catch { }
                            });
                        }
                        catch {}
                    }

                    var threadExceptionCount = exceptions.Where(it => !(it == null)).Count();
                    var threadExceptionLatest = exceptions.Where(it => !(it == null)).LastOrDefault();
                    // The task fails only when every item's worker failed, for example 5 of 5;
                    // with 4 failures out of 5 it still completes, and those errors appear only in
                    // the per-workflow log lines from Int_StartWorkflow.
                    if (threadExceptionCount > 0 && threadExceptionCount == spListItems.Count)
                    {
                        throw new Exception(My.Consts.Descriptions.mWorkflowError + Environment.NewLine + "Last exception:" + Environment.NewLine + My.Shared.ExceptionGetMessageWithStack(threadExceptionLatest));
                    }
                    // The last non-null workflow supplies the status page link for the Completed
                    // log line.
                    spWorkflowLast = (spWorkflows.Where(it => !(it == null)).LastOrDefault());

                    try
                    {
                        // The task item is reopened before writing, so the last-run and status
                        // updates go to a freshly read item.
                        Int_RefreshSiteAndWeb(siteGuid, webTaskLogsPropertiesGuid, listsLevel, taskName, out spSite, out spWebTaskLogsProperties, out spWebWorkflowExecute, out spListItemTask, out exceptionMessage);

                        My.LogEvent logEvent = My.LogEvent.Completed;
                        var dateTimeNow = DateTime.Now;

                        var scheduleTimes = My.Shared.GetScheduleTimes(spListItemTask);
                        var datesTimesRunsLast = My.Shared.ConvertFromDateTimesLastRun(My.Shared.ToString(spListItemTask[My.Consts.ListTasks.mColumnLastRuns]));
                        if (datesTimesRunsLast.Length != scheduleTimes.Length)
                        {
                            datesTimesRunsLast = new DateTime?[scheduleTimes.Length];
                        }
                        // Only the slot that triggered the run gets the new time; without a slot
                        // index, every stored time stays as it was.
                        if (scheduleTimeIndex.HasValue)
                        {
                            datesTimesRunsLast[scheduleTimeIndex.Value] = dateTimeNow;
                        }
                        try
                        {
                            // A failed update of last runs is ignored, so the status still becomes
                            // Completed.
                            My.Threading.List.ItemUpdate(ref spListItemTask, new[] { new My.ValuesGroup<string, object> { mVal1 = My.Consts.ListTasks.mColumnLastRuns, mVal2 = My.Shared.ConvertToDateTimesLastRun(datesTimesRunsLast) } });
                        }
                        catch { }

                        My.Shared.SetRunStatusWithTime(spWebTaskLogsProperties, listsLevel, ref spListItemTask, scheduleTimeIndex, logEvent, logEvent.ToString() + " (" + dateTimeNow + ")");
                        Logging.AppendLine(spWebTaskLogsProperties, listsLevel, taskName, My.LogEventObject.Task, logEvent, (spWorkflowLast == null ? (pageLogsUrl) : (My.Shared.GetWorkflowStatusUrlAbsolute(spWorkflowLast))), "");
                        My.Shared.LogOSWriteInformation("Task '" + taskName + "' succesfully completed." + Environment.NewLine + "listsLevel=" + listsLevel + Environment.NewLine, spWebWorkflowExecute);
                    }
                    catch (Exception exception)
                    {
						throw new Exception("Post workflows run actions. "+exception.Message);
                    }
                }
                catch (Exception exception)
                {
                    // Writes an Error log line, reopens the objects and sets the slot to Error;
                    // failures while doing so only reach the OS log.
                    try
                    {
                        exceptionMessage = exception.Message;
                        var logEvent = My.LogEvent.Error;
                        Logging.AppendLine(spWebTaskLogsProperties, listsLevel, taskName, My.LogEventObject.Task, logEvent, pageLogsUrl, exception.Message);
                        // The refresh overwrites exceptionMessage; the original message was
                        // already logged above.
                        Int_RefreshSiteAndWeb(siteGuid, webTaskLogsPropertiesGuid, listsLevel, taskName, out spSite, out spWebTaskLogsProperties, out spWebWorkflowExecute, out spListItemTask, out exceptionMessage);
                        My.Shared.SetRunStatusWithTime(spWebTaskLogsProperties, listsLevel, ref spListItemTask, scheduleTimeIndex, logEvent, "Error occured (" + DateTime.Now + ")");
                    }
                    catch (Exception exception2)
                    {
                        My.Shared.LogOSWriteError("Exception process.", exception2);
                    }

                    // The OS log entry is written even when marking the slot failed.
                    My.Shared.LogOSWriteError("Task error." + Environment.NewLine + "taskName=" + taskName + Environment.NewLine + "listsLevel=" + listsLevel + Environment.NewLine, spWebWorkflowExecute, exception);
                }
                finally
                {
                    try
                    {
                        if (spListItemTask != null)
                        {
                            // Progress info is cleared after success, failure and a skipped run,
                            // so a later first start does not resume this run.
                            My.Threading.List.ItemUpdate(ref spListItemTask, new[] { new My.ValuesGroup<string, object> { mVal1 = My.Consts.ListTasks.mColumnWorkflowInProgressInfo, mVal2 = null } });
                        }
                    }
                    catch (Exception exception)
                    {
                        My.Shared.LogOSWriteError("Reset progress info.", exception);
                    }
                    // Sits in the finally block, so it runs on every way out of the thread,
                    // including the early returns.
                    My.SiteAndWebDispose.Dispose();
                }
            });

            // No join follows, so ExecuteWeb moves on to the next task while this one runs.
            thread.Start(thread);
        }

        /// <summary>
        /// Opens, from GUIDs and the task name, the site, the web holding the task and log lists,
        /// the task item and the web where the workflow runs. It then reopens the site and workflow
        /// web as the task's run-as user when one is found. All outputs start null and the message
        /// empty; each failure appends to exceptionMessage, and a failed required step returns at
        /// once, leaving later outputs null. Callers treat a non-empty message as failure.
        /// </summary>
        public static void Int_RefreshSiteAndWeb(Guid siteGuid, Guid webTaskLogsPropertiesGuid, My.ListsLevel listsLevel, string taskName, out SPSite spSite, out SPWeb spWebTaskLogsProperties, out SPWeb spWebWorkflowExecute, out SPListItem spListItemTask, out string exceptionMessage)
        {
            spSite = null;
            spWebTaskLogsProperties = null;
            spWebWorkflowExecute = null;
            spListItemTask = null;
            exceptionMessage = "";
            try
            {
                try
                {
                    spSite = My.Shared.GetSite(siteGuid);
                }
                catch (Exception exception)
                {
                    spSite = null;
                    exceptionMessage += exception.Message + Environment.NewLine;
                }
                if (spSite == null)
                {
                    exceptionMessage += "Can't open site collection \"" + siteGuid + "\"." + Environment.NewLine;
                    return;
                }

                string spSiteUrl = spSite.Url;
                try
                {
                    spWebTaskLogsProperties = My.Shared.GetWeb(spSite, webTaskLogsPropertiesGuid);
                    // Unsafe updates are allowed on both webs so that list items and properties
                    // can be written from this code.
                    spWebTaskLogsProperties.AllowUnsafeUpdates = true;
                }
                catch (Exception exception)
                {
                    spWebTaskLogsProperties = null;
                    exceptionMessage += exception.Message + Environment.NewLine;
                }
                if (spWebTaskLogsProperties == null)
                {
                    exceptionMessage += "Can't open site with task of site collection \"" + spSiteUrl + "\"." + Environment.NewLine;
                    return;
                }

                try
                {
                    spListItemTask = My.Shared.GetTaskListItem(spWebTaskLogsProperties, listsLevel, taskName);
                }
                catch (Exception exception)
                {
                    spListItemTask = null;
                    exceptionMessage += exception.Message + Environment.NewLine;
                }
                if (spListItemTask == null)
                {
                    exceptionMessage += "Can't open task with name \"" + taskName + "\"." + Environment.NewLine;
                    return;
                }

                // Login of the user the task runs as; when empty, the site stays as opened without
                // a user token.
                var userString = My.Shared.ToString(spListItemTask[My.Consts.ListTasks.mColumnUserToRun]);

                // A missing or unreadable web GUID becomes Guid.Empty and is passed to GetWeb as
                // it is.
                var spWebWorkflowExecuteGuid = My.Shared.TryParse<Guid>(My.Shared.ToString(spListItemTask[My.Consts.ListTasks.mColumnWebGuid])) ?? Guid.Empty;
                var spWebName = My.Shared.ToString(spListItemTask[My.Consts.ListTasks.mColumnWebName]);
                try
                {
                    // The workflow web is first opened only to look up the run-as user among its
                    // users.
                    spWebWorkflowExecute = My.Shared.GetWeb(spSite, spWebWorkflowExecuteGuid);
                    spWebWorkflowExecute.AllowUnsafeUpdates = true;
                }
                catch (Exception exception)
                {
                    spWebWorkflowExecute = null;
                    exceptionMessage += exception.Message + Environment.NewLine;
                }
                if (spWebWorkflowExecute == null)
                {
                    exceptionMessage += "Can't open site with workflow with name \"" + spWebName + "\" of site collection \"" + spSiteUrl + "\"." + Environment.NewLine;
                    return;
                }

                // Users are matched by exact login name; SingleOrDefault throws if two users share
                // it, and the outer catch turns that into a message.
                var spUser = spWebWorkflowExecute.AllUsers.Cast<SPUser>().SingleOrDefault(it => it.LoginName == userString);
                // A named user that is not found adds a message but does not return, so the
                // objects are still opened without a token and the caller sees the message.
                if (!string.IsNullOrEmpty(userString) && spUser == null)
                {
                    exceptionMessage += "User with login \"" + userString + " \" not found in this site." + Environment.NewLine;
                }

                try
                {
                    // The site is opened again, with the user's token when found, and replaces the
                    // first one; the task web and task item still come from the first site.
                    if (spUser == null)
                    {
                        spSite = My.Shared.GetSite(siteGuid);
                    }
                    else
                    {
                        spSite = My.Shared.GetSite(siteGuid, spUser.UserToken);
                    }
                }
                catch (Exception exception)
                {
                    exceptionMessage += "Can't open site with task collection \"" + spSiteUrl + "\" from user \"" + userString + "\"." + Environment.NewLine + exception.Message + Environment.NewLine;
                    return;
                }
                try
                {
                    // The workflow web is reopened from the replaced site, so it carries whatever
                    // token that site was opened with.
                    spWebWorkflowExecute = My.Shared.GetWeb(spSite, spWebWorkflowExecuteGuid);
                    spWebWorkflowExecute.AllowUnsafeUpdates = true;
                }
                catch (Exception exception)
                {
                    spWebWorkflowExecute = null;
                    exceptionMessage += exception.Message + Environment.NewLine;
                }
                if (spWebWorkflowExecute == null)
                {
                    exceptionMessage += "Can't open site with workflow with name \"" + spWebName + "\" of site collection \"" + spSiteUrl + "\" from user \"" + userString + "\"." + Environment.NewLine;
                    return;
                }

                try
                {
                    // Reading workflow infos here is only a probe: a failure means this identity
                    // cannot reach the workflows and is reported as a message.
                    My.Shared.GetWorkFlowInfos(spWebWorkflowExecute);
                }
                catch (Exception exception)
                {
                    exceptionMessage += "Site \"" + spWebName + "\" of site collection \"" + spSiteUrl + "\" from user \"" + userString + "\" has't access to workflows." + Environment.NewLine + exception.Message + Environment.NewLine;
                    return;
                }
            }
            catch (Exception exception)
            {
                // An unexpected error keeps the earlier messages, adds its own and clears spSite,
                // while the other outputs keep whatever was opened.
                exceptionMessage = exceptionMessage + exception.Message + Environment.NewLine;
                spSite = null;
            }
        }

        /// <summary>
        /// Looks up the association by ID on the given web and returns it with its content type,
        /// its list and the item with the given ID. Single throws when the association is missing
        /// or appears twice. With no item ID, -1 is passed to GetListItem, which is the case for
        /// site workflows that have no item.
        /// </summary>
        public static void Int_RefreshTaskStartInfo(SPWeb spWebWorkflowExecute, Guid spWorkflowAssociationGuid, int? spListItemIdParam, out My.WorkflowAssociationInfo workflowAssociationInfo, out SPWorkflowAssociation spWorkflowAssociation, out SPContentType spContentType, out SPList spList, out SPListItem spListItem)
        {
            workflowAssociationInfo = My.Shared.GetWorkFlowInfos(spWebWorkflowExecute).Single(it => it.mSPWorkflowAssociation.Id == spWorkflowAssociationGuid);
            spWorkflowAssociation = workflowAssociationInfo.mSPWorkflowAssociation;
            spContentType = workflowAssociationInfo.mSPContentType;
            spList = workflowAssociationInfo.mSPList;
            var spListItems = My.Shared.GetListItems(spList);
            spListItem = My.Shared.GetListItem(spListItems, spListItemIdParam ?? -1);
        }

        /// <summary>
        /// Points a log item's Event link at a workflow status page. The column text is parsed into
        /// an SPFieldUrlValue so that only its URL changes and its description is kept.
        /// </summary>
        private static void Int_RefreshSpListItemLog(SPWeb spWebTaskLogsProperties, My.ListsLevel listsLevel, int spListItemLogId, string statusUrl)
        {
            //refresh log with link to status page
            var spListItemLog = My.Shared.GetListItem(My.Shared.GetListItems(My.Shared.GetList(spWebTaskLogsProperties, My.Consts.ListLogs.mTitle(listsLevel))), spListItemLogId);
            var spFieldUrlValue = new SPFieldUrlValue(My.Shared.ToString(spListItemLog[My.Consts.ListLogs.mColumnEvent]));
            spFieldUrlValue.Url = statusUrl;
            My.Threading.List.ItemUpdate(ref spListItemLog, new[] { new My.ValuesGroup<string, object> { mVal1 = My.Consts.ListLogs.mColumnEvent, mVal2 = spFieldUrlValue } });
        }

        /// <summary>
        /// Runs on a helper thread while Int_StartWorkflow waits on the workflow start call,
        /// searching for the new instance to link the Started log item to its status page. It waits
        /// one second, then makes up to 100 attempts about ten seconds apart, roughly 1000 seconds
        /// of waiting in all. The shared trigger's mVal1 ends it: it is set here when a link was
        /// written, or by Int_StartWorkflow once the start call returned.
        /// </summary>
        private static void Int_FindStartedWorkflowAndRefreshSpListItemLogStarted(Guid siteGuid, Guid spWebTaskLogsPropertiesGuid, Guid spWebWorkflowExecuteGuid, My.ListsLevel listsLevel, DateTime dateTimeStartedUtc, DateTime? dateTimeLastWorkflow, string[] lastWorkflowsStatusUrls, Guid spWorkflowAssociationGuid, int? listItemIdParam, int spListItemLogStartedId, My.ValuesGroup<Boolean, object> thrRefreshLogItemStartedLinkCancelTrigger)
        {
            // A missing item ID becomes 0, which is compared with an instance's ItemId for list
            // workflows.
            var listItemId = listItemIdParam ?? 0;
            // If the start call finished within this first second, the trigger is already set and
            // no search is made.
            Thread.Sleep(1000);
            if (thrRefreshLogItemStartedLinkCancelTrigger.mVal1)
            {
                return;
            }

            try
            {
                int attemptsCount = 100;
                for (int attempt = 0; attempt < attemptsCount; attempt++)
                {
                    // Every attempt opens its own site and webs and calls Dispose at the end of
                    // the attempt.
                    var spSite = My.Shared.GetSite(siteGuid);
                    var spWebTaskLogsProperties = My.Shared.GetWeb(spSite, spWebTaskLogsPropertiesGuid);
                    var spWebWorkflowExecute = My.Shared.GetWeb(spSite, spWebWorkflowExecuteGuid);
                    var workflowInfo = My.Shared.GetWorkFlowInfos(spWebWorkflowExecute).Where(it => it.mSPWorkflowAssociation.Id == spWorkflowAssociationGuid).FirstOrDefault();

                    var startedWorkflows = My.Shared.GetWorkflows(spSite, spWebWorkflowExecute, workflowInfo)
                        .Where(it =>
                        {
                            if (!IsWorkflowInProgress(it))
                            {
                                return false;
                            }
                            // An instance counts as new when there was no baseline, or when it was
                            // created at or after the newest earlier instance and is not one of
                            // the instances that had exactly that creation time.
                            var isNewWorkflow = !dateTimeLastWorkflow.HasValue ||
                                (it.Created >= dateTimeLastWorkflow.Value && !lastWorkflowsStatusUrls.Contains(My.Shared.GetWorkflowStatusUrlAbsolute(it)));
                            if (!isNewWorkflow)
                            {
                                return false;
                            }
                            // List workflows must be on the task's list and item; site workflows
                            // have an empty ListId.
                            if (workflowInfo.mSPList != null)
                            {
                                return it.ListId == workflowInfo.mSPList.ID && it.ItemId == listItemId;
                            }
                            return it.ListId == Guid.Empty;
                        })
                        .OrderByDescending(it => it.Created)
                        .ToArray();

                    // Prefers a new instance created within one minute of the start time, as
                    // measured by DateTimeDifference, and otherwise takes the newest new one.
                    var spWorkflow = startedWorkflows.FirstOrDefault(it => My.Shared.DateTimeDifference(it.Created, dateTimeStartedUtc).TotalMinutes < 1);
                    if (spWorkflow == null)
                    {
                        spWorkflow = startedWorkflows.FirstOrDefault();
                    }
                    if (spWorkflow != null)
                    {
                        Int_RefreshSpListItemLog(spWebTaskLogsProperties, listsLevel, spListItemLogStartedId, My.Shared.GetWorkflowStatusUrlAbsolute(spWorkflow));
                        // Setting the trigger ends the loop after this attempt's wait.
                        thrRefreshLogItemStartedLinkCancelTrigger.mVal1 = true;
                    }

                    Thread.Sleep(10000);
                    if (thrRefreshLogItemStartedLinkCancelTrigger.mVal1)
                    {
                        // Setting attempt to the count ends the loop once the current iteration
                        // finishes.
                        attempt = attemptsCount;
                    }
                    My.SiteAndWebDispose.Dispose();
                }
            }
            catch (Exception exception)
            {
                // A failure ends the search and is only logged; at this log level
                // Int_StartWorkflow still sets the link when the workflow finishes.
                My.Shared.LogOSWriteError("Refresh 'workflow started' log item.", exception);
            }
        }

        /// <summary>
        /// Starts one workflow instance for one item, or for the site, and blocks until it is no
        /// longer running, polling every ten seconds. It may write the progress marker first, and
        /// at Detailed log level it writes Started and Completed lines and runs the link search
        /// thread. It never throws: a failure is returned in the out exception, with an Error log
        /// line at Detailed or Normal level, and spWorkflow holds the last instance seen or null.
        /// </summary>
        public static void Int_StartWorkflow(Guid siteGuid, Guid webTaskLogsPropertiesGuid, My.ListsLevel listsLevel, string taskName, Guid spWorkflowAssiciationGuid, int? spListItemIdParam, string eventData, int? scheduleTimeIndex, int inProgressStepIndex, bool writeProgressStepIndex, int spListItemLogTaskStartedId, My.LogLevel logLevel, out SPWorkflow spWorkflow, string pageLogsUrl, out Exception exception)
        {
            SPSite spSite = null;
            SPWeb spWebTaskLogsProperties = null;
            SPWeb spWebWorkflowExecute = null;
            spWorkflow = null;
            SPListItem spListItemTask;
            exception = null;
            string spTitle = "";

            try
            {
                string exceptionMessage;
                Int_RefreshSiteAndWeb(siteGuid, webTaskLogsPropertiesGuid, listsLevel, taskName, out spSite, out spWebTaskLogsProperties, out spWebWorkflowExecute, out spListItemTask, out exceptionMessage);
                My.WorkflowAssociationInfo workflowAssociationInfo;
                SPWorkflowAssociation spWorkflowAssociation;
                SPContentType spContentType;
                SPList spList;
                SPListItem spListItem;
                Int_RefreshTaskStartInfo(spWebWorkflowExecute, spWorkflowAssiciationGuid, spListItemIdParam, out workflowAssociationInfo, out spWorkflowAssociation, out spContentType, out spList, out spListItem);
                // spTitle is extra text for this workflow's log lines: the content type name and,
                // for list and content type workflows, the value of the list's first shown field
                // on the item.
                if (workflowAssociationInfo.mWorkflowType == My.WorkflowType.ContentType)
                {
                    spTitle = spTitle + "Content type name: \"" + spContentType.Name + "\". ";
                }
                if ((workflowAssociationInfo.mWorkflowType == My.WorkflowType.ContentType || workflowAssociationInfo.mWorkflowType == My.WorkflowType.List))
                {
                    var shownFieldIds = My.Shared.GetShowedListFieldIds(spList);
                    if (shownFieldIds.Length > 0)
                    {
                        var fieldId0 = shownFieldIds[0];
                        spTitle = spTitle + "List item with field \"" + spList.Fields[fieldId0].Title + "\"=\"" + spListItem[fieldId0].ToString() + "\".";
                    }
                }

                // The marker is written only when a slot is known and RunTask chose this worker;
                // it records this worker's item index with the slot, so the first pass after a
                // restart resumes here. Failures to write it are ignored.
                if (
                    scheduleTimeIndex.HasValue && 
                    writeProgressStepIndex
                )
                {
                    try
                    {
                        My.Threading.List.ItemUpdate(ref spListItemTask, new[] { new My.ValuesGroup<string, object> { mVal1 = My.Consts.ListTasks.mColumnWorkflowInProgressInfo, mVal2 = My.Shared.ConvertToWorkflowInProgressInfo(inProgressStepIndex, scheduleTimeIndex.Value) } });
                    }
                    catch
                    {
                    }
                }

                var spWorkflowInstanceId = Guid.Empty;
                DateTime dateTimeStartedUtc = System.DateTime.UtcNow;
                int spListItemLogStartedId = -1;

                // The existing instances form a baseline so the link search can tell the new
                // instance apart.
                var allWorkflows = My.Shared.GetWorkflows(spSite, spWebWorkflowExecute, workflowAssociationInfo);

                // This orders by descending creation time, so it picks the newest existing
                // instance as the baseline.
                var dateTimeLastWorkflow = allWorkflows.OrderByDescending(it => it.Created).Select(it => (DateTime?)it.Created).FirstOrDefault();
                // All instances that share the newest creation time are excluded by status URL,
                // since Created alone cannot separate them.
                var lastWorkflowsStatusUrls = allWorkflows.Where(it => (it.Created == dateTimeLastWorkflow)).Select(it => My.Shared.GetWorkflowStatusUrlAbsolute(it)).ToArray();

                // Shared between this thread and the search thread; mVal1 set to true tells the
                // search to stop.
                var thrRefreshLogItemStartedLinkCancelTrigger = new My.ValuesGroup<Boolean, object>();

                bool isLogLevelDetailed = (logLevel == My.LogLevel.Detailed);
                if (isLogLevelDetailed)
                {
                    var spListItemLogStarted = Logging.AppendLine(spWebTaskLogsProperties, listsLevel, taskName, My.LogEventObject.Workflow, My.LogEvent.Started, pageLogsUrl, spTitle);
                    spListItemLogStartedId = spListItemLogStarted.ID;
                    //Refresh log item with status url.

                    var spSiteID = spSite.ID;
                    // Only GUIDs are captured for the search thread, which opens its own objects.
                    var spWebTaskLogPropertiesID = spWebTaskLogsProperties.ID;
                    var spWebWorkflowExecuteID = spWebWorkflowExecute.ID;
                    var workflowAssociationInfomSPWorkflowAssociationId = workflowAssociationInfo.mSPWorkflowAssociation.Id;
                    Thread thrRefreshLogItemStarted = new Thread(() =>
                    {
                        try
                        {
                            Int_FindStartedWorkflowAndRefreshSpListItemLogStarted(spSiteID, spWebTaskLogPropertiesID, spWebWorkflowExecuteID, listsLevel, dateTimeStartedUtc, dateTimeLastWorkflow, lastWorkflowsStatusUrls, workflowAssociationInfomSPWorkflowAssociationId, spListItemIdParam, spListItemLogStartedId, thrRefreshLogItemStartedLinkCancelTrigger);
                        }
                        catch { }
                        My.SiteAndWebDispose.Dispose();
                    });
                    thrRefreshLogItemStarted.Start();
                }
                //end refresh

                Int_RefreshSiteAndWeb(siteGuid, webTaskLogsPropertiesGuid, listsLevel, taskName, out spSite, out spWebTaskLogsProperties, out spWebWorkflowExecute, out spListItemTask, out exceptionMessage);
                // Together with the refresh just before it, this reads everything again right
                // before the start, after the logging and thread setup above.
                Int_RefreshTaskStartInfo(spWebWorkflowExecute, spWorkflowAssiciationGuid, spListItemIdParam, out workflowAssociationInfo, out spWorkflowAssociation, out spContentType, out spList, out spListItem);
                try
                {
                    switch (workflowAssociationInfo.mWorkflowType)
                    {
                        case My.WorkflowType.Site:
                            // Site workflows start with asynchronous run options and the site as
                            // context; list and content type workflows start on the item with the
                            // default options.
                            spWorkflow = spSite.WorkflowManager.StartWorkflow(spSite, spWorkflowAssociation, eventData, SPWorkflowRunOptions.Asynchronous);
                            break;
                        case My.WorkflowType.List:
                        case My.WorkflowType.ContentType:
                            spWorkflow = spSite.WorkflowManager.StartWorkflow(spListItem, spWorkflowAssociation, eventData);
                            break;
                    }
                }
                catch (Exception exceptionTmp)
                {
                    My.Shared.LogOSWriteError(
                        "Workflow manager error." + Environment.NewLine +
                        "taskName=" + taskName + Environment.NewLine +
                        "listsLevel=" + listsLevel + Environment.NewLine,
                        spWebWorkflowExecute, exceptionTmp);
                    // The rethrown message carries the manager error description and the stack
                    // trace of the inner exception, not its message; the OS log above has the full
                    // exception.
                    throw new Exception(My.Consts.Descriptions.mWorkflowManagerError + Environment.NewLine + exceptionTmp.StackTrace + Environment.NewLine);
                }
                finally
                {
                    // Set whether or not the start worked, so the search thread stops once the
                    // call has returned.
                    thrRefreshLogItemStartedLinkCancelTrigger.mVal1 = true;
                }
                if (spWorkflow == null)
                {
                    throw new Exception("spWorkflow == null" + Environment.NewLine);
                }
                spWorkflowInstanceId = spWorkflow.InstanceId;

                // Polls every ten seconds until the instance is no longer Running without
                // Faulting, reopening all objects each time and finding the instance again by
                // InstanceId.
                while (IsWorkflowInProgress(spWorkflow))
                {
                    Thread.Sleep(10000);

                    Int_RefreshSiteAndWeb(siteGuid, webTaskLogsPropertiesGuid, listsLevel, taskName, out spSite, out spWebTaskLogsProperties, out spWebWorkflowExecute, out spListItemTask, out exceptionMessage);
                    Int_RefreshTaskStartInfo(spWebWorkflowExecute, spWorkflowAssiciationGuid, spListItemIdParam, out workflowAssociationInfo, out spWorkflowAssociation, out spContentType, out spList, out spListItem);
                    
                    var workflows = My.Shared.GetWorkflows(spSite, spWebWorkflowExecute, workflowAssociationInfo);
                    spWorkflow = workflows.SingleOrDefault(it => it.InstanceId == spWorkflowInstanceId);
                }
                // At Detailed level both links are now set directly: this workflow's Started line
                // and, for the worker at item index 0, the task's Started line.
                if (isLogLevelDetailed)
                {
                    Int_RefreshSpListItemLog(spWebTaskLogsProperties, listsLevel, spListItemLogStartedId, My.Shared.GetWorkflowStatusUrlAbsolute(spWorkflow));
                    if (inProgressStepIndex == 0)
                    {
                        Int_RefreshSpListItemLog(spWebTaskLogsProperties, listsLevel, spListItemLogTaskStartedId, My.Shared.GetWorkflowStatusUrlAbsolute(spWorkflow));
                    }
                }
                // Running together with Faulting after the wait counts as a failure of this item.
                if (IsWorkflowInError(spWorkflow))
                {
                    throw new Exception("Workflow error after start." + Environment.NewLine + "InternalState=" + spWorkflow.InternalState.ToString() + Environment.NewLine);
                }

                if (logLevel == My.LogLevel.Detailed)
                {
                    Logging.AppendLine(spWebTaskLogsProperties, listsLevel, taskName, My.LogEventObject.Workflow, My.LogEvent.Completed, My.Shared.GetWorkflowStatusUrlAbsolute(spWorkflow), spTitle);
                }
            }
            catch (Exception exception2)
            {
                try
                {
                    exception = exception2;
                    // Error lines are skipped at levels other than Detailed and Normal; the
                    // exception is returned either way.
                    if (logLevel == My.LogLevel.Detailed || logLevel == My.LogLevel.Normal)
                    {
                        Logging.AppendLine(spWebTaskLogsProperties, listsLevel, taskName, My.LogEventObject.Workflow, My.LogEvent.Error, My.Shared.GetWorkflowStatusUrlAbsolute(spWorkflow), spTitle + Environment.NewLine + My.Shared.ExceptionGetMessageWithStack(exception));
                    }
                }
                catch (Exception exceptionTmp)
                {
                    My.Shared.LogOSWriteError("Process exception.", exceptionTmp);
                }
            }
        }

        /// <summary>
        /// Reads InternalState as text because it is a flags value; the text of a combined state
        /// names each set flag, so finding both names means running and faulting at once.
        /// </summary>
        private static Boolean IsWorkflowInError(SPWorkflow spWorkflow)
        {
            var status = spWorkflow.InternalState.ToString();
            return status.Contains(SPWorkflowState.Running.ToString()) && status.Contains(SPWorkflowState.Faulting.ToString());
        }

        /// <summary>
        /// In progress means the Running flag is set and Faulting is not; a state text without
        /// Running is never in progress.
        /// </summary>
        private static Boolean IsWorkflowInProgress(SPWorkflow spWorkflow)
        {
            var status = spWorkflow.InternalState.ToString();
            return (
                (status.Contains(SPWorkflowState.Running.ToString())) &&
                !(status.Contains(SPWorkflowState.Faulting.ToString()))
                );
        }


        /// <summary>
        /// Returning true grants additional update access to this persisted job object, so updating
        /// it is not limited to the default farm administration checks.
        /// </summary>
        protected override bool HasAdditionalUpdateAccess()
        {
            return true;
        }
    }
}
