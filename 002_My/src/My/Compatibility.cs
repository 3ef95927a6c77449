/*
 * Removes timer jobs with the two scheduler names from the farm timer service, and deletes lists
 * whose title starts with the application title but is not one of the current titles built for any
 * ListsLevel value.
 */
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using System;
using System.Linq;
using System.Runtime.CompilerServices;

namespace My
{
    public static class Compatibility
    {
        public static void DeleteJobs()
        {
            SPTimerService spTimerService;
            // Any exception ends the loop silently, and jobs not yet deleted stay in place.
            try
            {
                spTimerService = SPFarm.Local.TimerService;
                string[] jobNames = new[] { Consts.JobScheduler.mJobName, Consts.JobScheduler.mJobNameLogsClearing };
                // The matches are copied to an array first, so Delete runs only after enumeration
                // of JobDefinitions has finished.
                foreach (SPJobDefinition spJob in spTimerService.JobDefinitions.Cast<SPJobDefinition>().Where(it => jobNames.Contains(it.Name)).ToArray())
                {
                    spJob.Delete();
                }
            }
            catch { }
        }

        public static void DeleteLists(SPWeb spWeb)
        {
            string[] titlesNew = Enum.GetValues(typeof(ListsLevel)).Cast<ListsLevel>().Select(it =>

                new string[] { Consts.ListTasks.mTitle(it), Consts.ListLogs.mTitle(it), Consts.ListProperties.mTitle(it) }).
                SelectMany(it => it).ToArray();
            string[] titles = Shared.GetLists(spWeb).Select(it => it.Title).ToArray();
            // The prefix test ignores case but the exclusion test does not, so a title differing
            // only in case from a current title is deleted.
            string[] titlesToDelete = titles.Where(it => it.ToLower().StartsWith(Consts.mApplicationTitle.ToLower()) && !titlesNew.Contains(it)).ToArray();
            Shared.ListsDelete(spWeb, titlesToDelete);
        }
    }
}
