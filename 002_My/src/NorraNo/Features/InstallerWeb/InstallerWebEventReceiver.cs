/*
 * Feature receiver for a web-scoped feature. Install and uninstall only log and register the log
 * source. Activation and deactivation both also pass through Shared.ListsRecreateAndSetProperties
 * with the direction flag. After that they delete this application's web parts from the web part
 * gallery and dispose the sites and webs collected on the current thread. An upgrade only writes a
 * log entry.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.SharePoint;

namespace NorraNo.Features.InstallerWeb
{
    [Guid("0156074b-bfea-48a1-9465-4634ef7b9277")]
    public class InstallerWebEventReceiver : SPFeatureReceiver
    {
        /// <summary>
        /// Fixed level handed to ListsRecreateAndSetProperties on every activation and
        /// deactivation.
        /// </summary>
        private const My.ListsLevel mListsLevel = My.ListsLevel.Web;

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

        /// <summary>
        /// Makes no changes; the upgrade action name and parameters are not read.
        /// </summary>
        public override void FeatureUpgrading(SPFeatureReceiverProperties properties, string upgradeActionName, System.Collections.Generic.IDictionary<string, string> parameters)
        {
            My.Shared.LogOSWriteInformation("Upgrading site feature.");
        }

        private static void FeatureInstallUninstall(SPFeatureReceiverProperties properties,
            bool isInstall)
        {
            My.Shared.LogOSWriteInformation((isInstall ? "Installing" : "Uninstalling") + " site feature.");
            My.Shared.LogOSRegisterSource();
        }

        private static void FeatureActivateDeactivate(SPFeatureReceiverProperties properties, bool isActivate)
        {
            // The cast holds only when the feature's parent is a web; a parent of another kind
            // would throw InvalidCastException here.
            var spWeb = (SPWeb)properties.Feature.Parent;
            var spSite = spWeb.Site;

            My.Shared.LogOSWriteInformation((isActivate ? "Activating" : "Deactivating") + " site feature.", spWeb);
            My.Shared.LogOSRegisterSource();

            // Runs on both activation and deactivation; isActivate passes the direction on.
            My.Shared.ListsRecreateAndSetProperties(spSite, spWeb, mListsLevel, isActivate);

            // Удаление веб-дел из галлереи веб-дел.
            try
            {
                // Prefix match ignores case, so "NorraNo.webpart" and "norranoX.dwp" are both
                // removed. Errors are logged, not rethrown, so activation or deactivation still
                // completes.
                My.Threading.List.ItemsDelete(My.Shared.GetListItems(My.Shared.GetListByUrl(spWeb, "_catalogs/wp")).Where(it => it.Name.ToLower().StartsWith(My.Consts.mApplicationName.ToLower())).ToArray());
            }
            catch (Exception ex)
            {
                // Logged against the web, and the method goes on so the dispose step below still
                // runs.
                My.Shared.LogOSWriteError("Delete web part from gallery.", spWeb, ex);
            }

            // The sites and webs opened on the way, as the site collection feature does.
            My.SiteAndWebDispose.Dispose();
        }
    }
}
