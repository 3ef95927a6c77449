/*
 * Static SharePoint helpers that find lists, webs, sites, features and workflow associations, and
 * also convert text, dates and paths. Most lookups catch failures and return null; some also write
 * the error with LogOSWriteError. Sites and webs opened here are passed to SiteAndWebDispose.Add,
 * and DisposeSiteAndWebs closes webs before the sites they came from. The other helpers stand
 * alone: month and year spans, base64 and AES text conversion, web-local time, workflow status
 * URLs, and delegates built by reflection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Reflection;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Workflow;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.WebPartPages;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Security.Cryptography;
using System.Web;
using Microsoft.Win32;

namespace My
{
    public static partial class Shared
    {
        #region get specific sharepoint objects
        /// <summary>
        /// Finds the association with the given Id in the list fetched with false. It then looks in
        /// the default list for the one entry that has the same BaseId and that
        /// EqualsWithoutAssociation accepts. An unknown Id gives null. Because SingleOrDefault
        /// throws when more than one entry matches, two matches in either step throw out of this
        /// method.
        /// </summary>
        public static WorkflowAssociationInfo GetWorkflowAssociationLatestVersion(SPWeb spWeb, Guid workflowAssociationGuid)
        {
            WorkflowAssociationInfo[] workflowInfosSameId = Shared.GetWorkFlowInfos(spWeb, false);
            WorkflowAssociationInfo[] workflowInfosAllLatestVersions = Shared.GetWorkFlowInfos(spWeb);
            WorkflowAssociationInfo workflowInfoPrevious = workflowInfosSameId.SingleOrDefault(it => it.mSPWorkflowAssociation.Id == workflowAssociationGuid);
            return workflowInfoPrevious == null
                                                             ? null
                                                             : workflowInfosAllLatestVersions.SingleOrDefault(
                                                                   it =>
                                                                   it.mSPWorkflowAssociation.BaseId ==
                                                                   workflowInfoPrevious.mSPWorkflowAssociation.BaseId &&
                                                                   WorkflowAssociationInfo.EqualsWithoutAssociation(it, workflowInfoPrevious));
        }

        /// <summary>
        /// The true argument asks SharePoint to fetch the list's metadata. An unknown Guid or any
        /// other exception gives null instead of an exception.
        /// </summary>
        public static SPList GetList(SPWeb spWeb, Guid listGuid)
        {
            try
            {
                return spWeb.Lists.GetList(listGuid, true);
            }
            catch { }

            return null;
        }

        /// <summary>
        /// TryGetList already returns null for a title that isn't found; the catch also turns any
        /// other failure into null.
        /// </summary>
        public static SPList GetList(SPWeb spWeb, String listTitle)
        {
            try
            {
                return spWeb.Lists.TryGetList(listTitle);
            }
            catch { }

            return null;
        }

        /// <summary>
        /// The selector runs against every list in the web. If more than one list matches,
        /// SingleOrDefault throws, and that case returns null just as no match does.
        /// </summary>
        public static SPList GetList(SPWeb spWeb, Func<SPList, bool> selector)
        {
            try
            {
                return spWeb.Lists.Cast<SPList>().SingleOrDefault(it => selector(it));
            }
            catch { }

            return null;
        }

        /// <summary>
        /// The url is taken as relative to the web and joined to the web's relative URL with a
        /// single "/", so it should not start with a slash. Any failure to resolve it gives null.
        /// </summary>
        public static SPList GetListByUrl(SPWeb spWeb, String url) //example : url = "Lists/ListName"
        {
            try
            {
                return spWeb.GetList(Shared.GetWebRelativeUrl(spWeb) + "/" + url);
            }
            catch { }

            return null;
        }

        /// <summary>
        /// Iterates the web's whole list collection, so every list in the web is loaded.
        /// </summary>
        public static SPList[] GetLists(SPWeb spWeb)
        {
            return spWeb.Lists.Cast<SPList>().ToArray();
        }
        #endregion

        #region multiplicity check
        /// <summary>
        /// Tells whether val1 is a whole multiple of val2 by checking that the quotient has no
        /// fraction. For example, 10 and 2.5 give 4, so true; 10 and 3 give 3.33…, so false. A zero
        /// divisor returns true before the division, which would otherwise throw
        /// DivideByZeroException.
        /// </summary>
        public static bool IsMultiplicity(decimal val1, decimal val2)
        {
            if (val2 == 0)
                return true;

            var val3 = val1 / val2;

            return Math.Truncate(val3) == val3;
        }
        #endregion

        #region time span for SPList scheduling
        /// <summary>
        /// Counts the whole months from lower up to greater, and gives 0 when greater is earlier
        /// than lower. For example, Jan 31 to Mar 1 of a non-leap year: lower+1 month is Feb 28,
        /// which is not after Mar 1, so the count is 1. Lower+2 months is Mar 31, which is after
        /// Mar 1, so the result is 1.
        /// </summary>
        public static int TimeSpanMonth(DateTime lower, DateTime greater)
        {
            int ret = 0;

            while (true)
            {
                // Counted from the start each time, so a day the next month lacks does not drift.
                if (lower.AddMonths(ret + 1) > greater)
                    break;

                ret++;
            }

            return ret;
        }

        /// <summary>
        /// Counts the whole years from lower up to greater, the same way TimeSpanMonth counts
        /// months. For example, Feb 29, 2020 to Feb 28, 2021: AddYears(1) gives Feb 28, 2021, which
        /// is not after greater, so the result is 1.
        /// </summary>
        public static int TimeSpanYear(DateTime lower, DateTime greater)
        {
            int ret = 0;

            while (true)
            {
                // Counted from the start each time, so a day the next year lacks does not drift.
                if (lower.AddYears(ret + 1) > greater)
                    break;

                ret++;
            }

            return ret;
        }
        #endregion

        #region get site (SPSite)
        public static SPSite GetSite(Guid siteGuid)
        {
            return Shared.GetSite(siteGuid, (SPUserToken)null);
        }

        /// <summary>
        /// Unlike the Guid overloads, a bad URL is not caught here, so the SPSite constructor's
        /// exception reaches the caller.
        /// </summary>
        public static SPSite GetSite(String siteUrl)
        {
            var ret = new SPSite(siteUrl);

            SiteAndWebDispose.Add(ret);

            return ret;
        }

        /// <summary>
        /// Tries the Intranet zone, then the Default zone, then no zone at all, and logs each
        /// failure. With a null token the site opens under the current identity; otherwise it opens
        /// under that user's token. If all three attempts fail, the result is null.
        /// </summary>
        public static SPSite GetSite(Guid siteGuid, SPUserToken spUserToken)
        {
            SPSite ret = null;

            try
            {
                ret = spUserToken == null
                          ? new SPSite(siteGuid, SPUrlZone.Intranet)
                          : new SPSite(siteGuid, SPUrlZone.Intranet, spUserToken);
            }
            catch (Exception err)
            {
                LogOSWriteError("Can't open site with guid \"" + siteGuid + "\" in intranet zone.", err);
            }

            // Each later attempt runs only when the ones before it opened nothing.
            if (ret == null)
            {
                try
                {
                    ret = spUserToken == null
                              ? new SPSite(siteGuid, SPUrlZone.Default)
                              : new SPSite(siteGuid, SPUrlZone.Default, spUserToken);
                }
                catch (Exception err)
                {
                    LogOSWriteError("Can't open site with guid \"" + siteGuid + "\" in default zone.", err);
                }
            }

            if (ret == null)
            {
                try
                {
                    ret = spUserToken == null ? new SPSite(siteGuid) : new SPSite(siteGuid, spUserToken);
                }
                catch (Exception err)
                {
                    LogOSWriteError("Can't open site with guid \"" + siteGuid + "\".", err);
                }
            }

            SiteAndWebDispose.Add(ret);

            return ret;
        }
        #endregion

        #region dispose site and web (SPSite and SPWeb)
        public static void DisposeSiteAndWebs(SPSite spSite, params SPWeb[] spWebs)
        {
            DisposeSiteAndWebs(new[] { spSite }, spWebs);
        }

        /// <summary>
        /// Webs are closed first, so no web is closed after the site it was opened from.
        /// </summary>
        public static void DisposeSiteAndWebs(SPSite[] spSites, SPWeb[] spWebs)
        {
            DisposeObjects(spWebs);
            DisposeObjects(spSites);
        }

        /// <summary>
        /// Each site's WorkflowManager is disposed before the site itself is closed.
        /// </summary>
        public static void DisposeObjects(SPSite[] spSites)
        {
            DisposeObjects(spSites, it =>
            {
                it.WorkflowManager.Dispose();
                it.Close();
            });
        }

        public static void DisposeObjects(SPWeb[] spWebs)
        {
            DisposeObjects(spWebs, it =>
            {
                it.Close();
            });
        }

        /// <summary>
        /// Null entries are skipped. Each dispose call has its own empty catch, so one failure does
        /// not stop the rest. The outer catch logs failures around the loop itself, such as a null
        /// array, which makes Where throw.
        /// </summary>
        public static void DisposeObjects<T>(T[] objects, Action<T> funcDispose)
        {
            try
            {
                Array.ForEach(objects.Where(it => it != null).ToArray(), it =>
                {
                    try
                    {
                        funcDispose(it);
                    }
                    catch { }
                });
            }
            catch (Exception err)
            {
                LogOSWriteError("Dispose objects", err);
            }
        }
        #endregion

        #region get web
        /// <summary>
        /// A null webGuid returns the site's RootWeb instead of opening a web. A failure is logged
        /// and gives null, which is still passed to SiteAndWebDispose.Add.
        /// </summary>
        public static SPWeb GetWeb(SPSite spSite, Guid? webGuid)
        {
            SPWeb ret = null;

            try
            {
                ret = webGuid == null ? spSite.RootWeb : spSite.OpenWeb(webGuid.Value);
            }
            catch (Exception err)
            {
                LogOSWriteError("Get web with guid \"" + webGuid + "\".", err);
            }

            SiteAndWebDispose.Add(ret);

            return ret;
        }

        /// <summary>
        /// Reads from the AllWebs indexer without a try block and without passing the web to
        /// SiteAndWebDispose.Add, so errors reach the caller.
        /// </summary>
        public static SPWeb GetWebNoOpen(SPSite spSite, Guid webGuid)
        {
            return spSite.AllWebs[webGuid];
        }
        #endregion

        #region get sharepoint product names
        /// <summary>
        /// The server name is read first only so that it appears in the log message. The registry
        /// read runs with elevated privileges and sets ret through the closure, so any failure
        /// leaves ret null.
        /// </summary>
        public static String[] GetSharepointProductsNames()
        {
            string[] ret = null;
            string serverName = "";

            try
            {
                serverName = SPServer.Local.Name;

                SPSecurity.RunWithElevatedPrivileges(delegate()
                {
                    ret = MicrosoftRegistry.GetSharepointProductsNames();
                });
            }
            catch (Exception err)
            {
                LogOSWriteError("Failed to get SharePoint product names." + Environment.NewLine +
                                "serverName=" + serverName, err);
            }

            return ret;
        }
        #endregion

        #region get delegated client event
        /// <summary>
        /// Builds a delegate of type T for every method that the Consts binding flags expose.
        /// Static methods are bound alone and instance methods are bound to thisClass. Methods
        /// whose signature does not fit T give null, because throwOnBindFailure is false, and are
        /// dropped. Results are keyed by method name, so two fitting overloads with the same name
        /// make ToDictionary throw.
        /// </summary>
        public static Dictionary<String, T> GetDelegates<T>(object thisClass)
        {
            return thisClass.GetType()
                            .GetMethods(Consts.mBindingFlagsAll)
                            .Select(methodInfo => new
                            {
                                methodInfo,
                                delegateClientFunction =
                            (T)(object)(methodInfo.IsStatic
                                            ? Delegate.CreateDelegate(typeof(T), methodInfo, throwOnBindFailure: false)
                                            : Delegate.CreateDelegate(typeof(T), thisClass, methodInfo, throwOnBindFailure: false))
                            })
                            .Where(e => e.delegateClientFunction != null)
                            .Select(e => new
                            {
                                methodInfoName = e.methodInfo.Name,
                                delegateClientFunction = e.delegateClientFunction
                            })
                            .ToDictionary(p => p.methodInfoName,
                                          el => el.delegateClientFunction);
        }
        #endregion

        #region convert to and from base64 string
        /// <summary>
        /// Encodes the UTF-16 little-endian bytes, two per character, so "A" becomes bytes 41 00
        /// and then "QQA=". Null or empty input is returned unchanged.
        /// </summary>
        public static String ConvertToBase64String(String text)
        {
            return String.IsNullOrEmpty(text)
                ? text
                : Convert.ToBase64String(
                    Encoding.Unicode.GetBytes(text),
                    Base64FormattingOptions.None);
        }

        /// <summary>
        /// Expects text made by ConvertToBase64String; text that is not valid base64 throws
        /// FormatException here.
        /// </summary>
        public static String ConvertFromBase64String(String cryptedText)
        {
            return String.IsNullOrEmpty(cryptedText)
                ? cryptedText
                : Encoding.Unicode.GetString(Convert.FromBase64String(cryptedText));
        }
        #endregion

        #region convert to and from crypted string
        /// <summary>
        /// Encrypts with AES using the key and IV from Consts, then base64-encodes the result so
        /// that it can be stored as text.
        /// </summary>
        public static String ConvertToCryptedString(String text)
        {
            return Convert.ToBase64String(EncryptSimmetric(new AesManaged
                                                               {
                                                                   Key = Consts.mKey,
                                                                   IV = Consts.mVector
                                                               },
                                                           text));
        }

        /// <summary>
        /// Reverses ConvertToCryptedString. Null or invalid base64 input throws from
        /// Convert.FromBase64String, since nothing here catches it.
        /// </summary>
        public static String ConvertFromCryptedString(String cryptedText)
        {
            return DecryptSimmetric(new AesManaged
                                        {
                                            Key = Consts.mKey,
                                            IV = Consts.mVector
                                        },
                                    Convert.FromBase64String(cryptedText));
        }
        #endregion

        #region convert DateTime to Date in current Time Zone
        /// <summary>
        /// The result depends on the web's regional time zone setting, not on the server's clock
        /// zone.
        /// </summary>
        public static DateTime GetWebTime(SPWeb spWeb)
        {
            return spWeb.RegionalSettings.TimeZone.UTCToLocalTime(DateTime.UtcNow);
        }
        #endregion

        #region refresh page
        /// <summary>
        /// Passing endResponse false lets the current request finish instead of ending it with a
        /// ThreadAbortException.
        /// </summary>
        public static void RefreshPage()
        {
            // The page itself, as the postback that asks for the refresh requested it.
            HttpContext.Current.Response.Redirect(HttpContext.Current.Request.RawUrl, endResponse: false);
        }
        #endregion

        #region execute lambda with if exception is thrown, the call will return default value
        #region fucntion
        /// <summary>
        /// Any exception gives default(T): null for reference types and 0 or false for value types.
        /// A caller cannot tell that apart from a function that really returned the default.
        /// </summary>
        public static T TryGetValue<T>(Func<T> function)
        {
            try
            {
                return function();
            }
            catch { }

            return default(T);
        }
        #endregion
        #endregion

        #region is feature with feature guid activated
        public static bool IsFeatureActivated(SPSite spSite, Guid featureGuid)
        {
            return Shared.IsFeatureActivated(spSite.Features, featureGuid);
        }

        public static bool IsFeatureActivated(SPWeb spWeb, Guid featureGuid)
        {
            return Shared.IsFeatureActivated(spWeb.Features, featureGuid);
        }

        /// <summary>
        /// Features whose Definition is null map to null and so never match the Guid.
        /// </summary>
        public static bool IsFeatureActivated(SPFeatureCollection features, Guid featureGuid)
        {
            return features.Cast<SPFeature>().Select(it => it.Definition != null ? (Guid?)it.Definition.Id : null).Contains(featureGuid);
        }
        #endregion

        #region get absolute url of workflow status
        /// <summary>
        /// Builds the absolute URL of the WrkStat.aspx status page under the versioned _layouts
        /// folder. Both Guids are written in braces and in upper case. The List parameter and its
        /// trailing "&amp;" are left out when the workflow has no parent list.
        /// </summary>
        public static String GetWorkflowStatusUrlAbsolute(SPWorkflow spWorkflow)
        {
            String[] arr =
                {
                    Shared.GetWebAbsoluteUrl(spWorkflow.ParentWeb),
                    "/",
                    Shared.GetLayoutsFolderRealtivePath(),
                    "/WrkStat.aspx?",
                    spWorkflow.ParentList != null ? "List=" + spWorkflow.ParentList.ID.ToString("B").ToUpper() + "&" : "",
                    "WorkflowInstanceID=",
                    spWorkflow.InstanceId.ToString("B").ToUpper()
                };

            return string.Concat(arr);
        }
        #endregion

        #region is full remove of installer
        /// <summary>
        /// The key is lowered first because Contains on the Keys is a case-sensitive string
        /// compare. The value must also match exactly, since == compares strings ordinally.
        /// </summary>
        public static Boolean InstallerIsFullRemove(SPPropertyBag properties)
        {
            String keyName = Consts.mInstallerFullRemovingKeyName.ToLower();

            return properties.Keys.Cast<String>().Contains(keyName) &&
                    properties[keyName] == Consts.mInstallerFullRemovingKeyValue;
        }
        #endregion

        #region get _layouts folder relative path
        public static String GetLayoutsFolderRealtivePath()
        {
            return GetLayoutsOrControlsFolderRealtivePath("_layouts");
        }
        #endregion

        #region get _controltemplates folder relative path
        public static String GetControlsFolderRealtivePath()
        {
            return GetLayoutsOrControlsFolderRealtivePath("_controltemplates");
        }
        #endregion

        #region get _layouts or _controltemplates folder realtive path
        /// <summary>
        /// Returns the folder name plus "/15" with no leading slash, so callers such as
        /// GetWorkflowStatusUrlAbsolute add the "/" in front.
        /// </summary>
        private static String GetLayoutsOrControlsFolderRealtivePath(String folderName)
        {
            return folderName + "/15";
        }
        #endregion
    }
}
