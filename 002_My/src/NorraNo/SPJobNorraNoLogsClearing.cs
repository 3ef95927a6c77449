/*
 * Timer job that clears logs. Execute hands ExecuteWeb to Shared.JobExecuteWebApplicationLevel,
 * which supplies the site, the properties web and a list level. ExecuteWeb starts a new thread
 * that calls Logging.ClearLogs with only the site and web IDs. Errors on either thread are written
 * through Shared.LogOSWriteError, and each thread calls SiteAndWebDispose afterwards.
 */
using System;
using System.Threading;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using My;

namespace NorraNo
{
    class SPJobNorraNoLogsClearing : SPJobDefinition
    {
        public SPJobNorraNoLogsClearing() : base() { }
        /// <summary>
        /// SPJobLockType.Job lets only one server run each scheduled instance; no server is bound
        /// here.
        /// </summary>
        public SPJobNorraNoLogsClearing(string jobName, SPWebApplication spWebApplication)
            : base(jobName, spWebApplication, null, SPJobLockType.Job)
        {
        }

        public override void Execute(Guid contentDbId)
        {
            try
            {
                My.Shared.JobExecuteWebApplicationLevel(this, ExecuteWeb);
            }
            catch (Exception ex)
            {
                My.Shared.LogOSWriteError("Timer job logs clearing.", ex);
            }
            // The sites this thread opened, as the scheduler job does.
            My.SiteAndWebDispose.Dispose();
        }

        public static void ExecuteWeb(SPSite spSite, SPWeb spWebTaskLogsProperties, ListsLevel listsLevel)
        {
            // The new thread receives only IDs, not the SPSite and SPWeb objects passed in.
            Guid spSiteGuid = spSite.ID;
            Guid spWebTaskLogsPropertiesGuid = spWebTaskLogsProperties.ID;

            (new Thread(delegate()
            {
                try
                {
                    Logging.ClearLogs(spSiteGuid, spWebTaskLogsPropertiesGuid, listsLevel);
                }
                catch (Exception ex)
                {
                    My.Shared.LogOSWriteError("Timer job logs clearing. Execute web.", ex);
                }
                // Runs after a failure too, since the catch above does not rethrow.
                My.SiteAndWebDispose.Dispose();
            })).Start();
        }
    }
}
