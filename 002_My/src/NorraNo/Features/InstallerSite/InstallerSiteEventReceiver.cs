/*
 * Handles the lifecycle events of a site-collection feature. Install and uninstall only log a
 * message and register the event log source. Activation and deactivation share one path: it runs
 * the Compatibility cleanup, registers or unregisters the web part as a safe control on the web
 * application, and recreates the site-level lists. Activation then creates version-stamped timer
 * jobs. Deactivation deletes the jobs only when no other site collection in the web application
 * still has the feature.
 */
using System;
using System.Security.Permissions;
using System.Runtime.InteropServices;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Security;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.Workflow;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Channels;
using Microsoft.SharePoint.Client;
using System.Collections;
using Microsoft.SharePoint.WebControls;
using Microsoft.Win32;
using System.Security.Principal;
using System.Security.Cryptography.X509Certificates;
using My;

namespace NorraNo.Features.InstallerSite
{
    [Guid("7f437ae6-28d6-4856-b06b-e96297d2acc7")]
    public class InstallerSiteEventReceiver : SPFeatureReceiver
    {
        private const ListsLevel mListsLevel = ListsLevel.Site;

        public override void FeatureInstalled(SPFeatureReceiverProperties properties)
        {
            FeatureInstallUninstall(properties, true);
        }

        public override void FeatureActivated(SPFeatureReceiverProperties properties)
        {
            FeatureActivateDeactivate(properties, true);
        }

        public override void FeatureDeactivating(SPFeatureReceiverProperties properties)
        {
            FeatureActivateDeactivate(properties, false);
        }

        public override void FeatureUninstalling(SPFeatureReceiverProperties properties)
        {
            FeatureInstallUninstall(properties, false);
        }

        public override void FeatureUpgrading(SPFeatureReceiverProperties properties, string upgradeActionName, IDictionary<string, string> parameters)
        {
            // Upgrade only logs. Outdated jobs are replaced on activation by the version check
            // below.
            Shared.LogOSWriteInformation("Upgrading site collection feature.");
        }

        private static void FeatureInstallUninstall(SPFeatureReceiverProperties properties, bool isInstall)
        {
            Shared.LogOSWriteInformation((isInstall ? "Installing" : "Uninstalling") + " site collection feature.");
            Shared.LogOSRegisterSource();
        }

        private static void FeatureActivateDeactivate(SPFeatureReceiverProperties properties, bool isActivate)
        {
            var spSite = (SPSite)properties.Feature.Parent;
            var spWeb = spSite.RootWeb;
            // Lets the list and property changes below be saved on the root web even when the
            // request carries no form digest.
            spWeb.AllowUnsafeUpdates = true;
            var spWebApplication = spSite.WebApplication;

            Shared.LogOSWriteInformation((isActivate ? "Activating" : "Deactivating") + " site collection feature.", spWeb);
            Shared.LogOSRegisterSource();

            // The cleanup runs on both activation and deactivation, before the lists are
            // recreated.
            Compatibility.DeleteJobs();
            Compatibility.DeleteLists(spWeb);

            try
            {
                if (!Shared.IsFeatureEventReceiverRunnedFromVisualStudio())
                {
                    // Registration always runs on activation. Unregistration runs only when no
                    // other site collection in this web application has the feature, because the
                    // entry is made per web application.
                    if (isActivate || IsOtherSitesFeatureActivated(spWebApplication, spSite) == false)
                    {
                        Shared.SafeControlRegisterInstallOrUninstall(new[] { spWebApplication }, new[] { typeof(NorraNo.WebParts.NorraNoWebPart.NorraNoWebPart) }, isActivate, out var spErroredWebApplications);
                        // Failed web applications are logged by URL, joined with commas, and
                        // processing continues.
                        if (spErroredWebApplications.Length > 0)
                        {
                            Shared.LogOSWriteError($"Can't register/unregister web part on web applications: {Shared.ArrayToString(spErroredWebApplications.Select(it => $"\"{Shared.GetWebApplicationUrl(it)}\"").ToArray(), ", ")}.", spWeb, null);
                        }
                    }
                }
            }
            catch (Exception ex) { Shared.LogOSWriteError($"Can't register/unregister web part.", spWeb, ex); }

            // This step runs even if web part registration failed, because that failure is only
            // logged.
            Shared.ListsRecreateAndSetProperties(spSite, spWeb, mListsLevel, isActivate);

            if (isActivate)
            {
                try
                {
                    Func<SPJobDefinition, bool> funcIsOutdatedJobInstance = it => it == null || !it.Properties.Keys.Cast<object>().Contains(Consts.JobScheduler.mPropertyVersion) || Shared.TryParseClass<Version>(Shared.ToString(it.Properties[Consts.JobScheduler.mPropertyVersion])) == null || Shared.TryParseClass<Version>(Shared.ToString(it.Properties[Consts.JobScheduler.mPropertyVersion])) != Consts.ApplicationVersion;
                    // Each entry holds a job name, a factory and a schedule. The main job runs
                    // every minute in seconds 0–1, and the log-clearing job runs daily between
                    // 03:00:00 and 03:59:59.
                    var pairs =
                    new[]
                    {
                        new { jobName = Consts.JobScheduler.mJobName, funcCreate = new Func<SPJobDefinition>(() => {
                            return new SPJobNorraNo(Consts.JobScheduler.mJobName, spWebApplication);
                            }), schedule = (SPSchedule)new SPMinuteSchedule() { BeginSecond = 0, EndSecond = 1, Interval = 1, } },
                        new { jobName = Consts.JobScheduler.mJobNameLogsClearing, funcCreate = new Func<SPJobDefinition>(() => {
                            return new SPJobNorraNoLogsClearing(Consts.JobScheduler.mJobNameLogsClearing, spWebApplication);
                        }), schedule = (SPSchedule)new SPDailySchedule() { BeginHour = 3, EndHour = 3, BeginMinute = 0, EndMinute = 59, BeginSecond = 0, EndSecond = 59, } },
                    };

                    foreach (var pair in pairs)
                    {
                        // Only jobs of this web application are searched, and the first one with a
                        // matching name is checked.
                        var spJob =
                        spWebApplication.JobDefinitions.Cast<SPJobDefinition>().Where(it => it.Name == pair.jobName).
                        FirstOrDefault();
                        if (funcIsOutdatedJobInstance(spJob))
                        {
                            // Existing instances with this name are removed through
                            // Shared.DeleteJobs before the replacement is created.
                            Shared.DeleteJobs(spSite, spWeb, spWebApplication, new[] { pair.jobName });
                            spJob = pair.funcCreate();
                            // The version stamp lets the next activation skip recreation. Update
                            // saves the job with its property and schedule.
                            spJob.Properties[Consts.JobScheduler.mPropertyVersion] = Consts.ApplicationVersion.ToString();
                            spJob.Schedule = pair.schedule;
                            spJob.Update();
                        }
                    }
                }
                catch (Exception ex) { Shared.LogOSWriteError("Failed to create timer jobs.", spWeb, ex); }
            }
            else
            {
                try
                {
                    // The jobs belong to the web application, so they are removed only when this
                    // is the last site collection with the feature. Null is passed instead of a
                    // list of names.
                    if (!IsOtherSitesFeatureActivated(spWebApplication, spSite))
                    {
                        Shared.DeleteJobs(spSite, spWeb, spWebApplication, null);
                    }
                }
                catch (Exception ex) { Shared.LogOSWriteError($"Can't delete jobs.", spWeb, ex); }
            }

            // Runs after every step above, including steps whose failures were caught and logged.
            SiteAndWebDispose.Dispose();
        }

        /// <summary>
        /// Counts only other site collections in the same web application, compared by ID. Each
        /// enumerated site collection is closed once checked.
        /// </summary>
        private static bool IsOtherSitesFeatureActivated(SPWebApplication spWebApplication, SPSite spSite)
        {
            // Count() enumerates every site collection even after a match is found, so each one
            // passes through the using block.
            return spWebApplication.Sites.Cast<SPSite>().Where(it => { using (it) return it.ID != spSite.ID && Shared.IsFeatureActivated(it, Consts.mFeatureSiteGuid); }).Count() > 0;
        }
    }
}
