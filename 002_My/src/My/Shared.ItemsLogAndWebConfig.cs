/*
 * Gathers SharePoint helpers: listing the webs of site collections, reading list items through one
 * or more CAML queries, symmetric string encryption, XML conversions, Windows event log writing,
 * and adding or removing web.config entries across web applications. Most operations do not throw
 * on failure. They log through LogOSWriteError and return the objects that failed in an out array.
 * The event log writers produce output only after LogOSRegisterSource has created the event
 * source. The three public web.config registration methods turn types into
 * SPWebConfigModificationParam records, and a private overload applies those records to each web
 * application with retries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.UI.WebControls;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using System.IO;
using System.Security.Cryptography;
using System.Xml;
using System.Xml.Linq;

namespace My
{
    public static partial class Shared
    {
        /// <summary>
        /// Returns all webs that could be opened from the given site collections, flattened into
        /// one array. A site collection goes into exceptions if listing its webs failed or if at
        /// least one of its webs failed to open. Webs that did open are still returned for such a
        /// site.
        /// </summary>
        public static SPWeb[] GetWebsOfSites(SPSite[] spSites, out SPSite[] exceptions)
        {
            var exceptionsList = new List<SPSite>();

            // The Select is lazy, so the closure adds to exceptionsList only when the ToArray
            // below runs. That is why exceptions is read after it.
            var webs = spSites.Select(spSite =>
            {
                var siteGuid = spSite.ID;
                ValuesGroup<string, Guid>[] webUrlGuids = null; Exception exceptionSite = null;
                var spWebsList = new List<SPWeb>();

                try
                {
                    // Only URLs and IDs are collected under elevation, and the elevated site and
                    // webs are disposed there. The webs themselves are opened afterwards from the
                    // caller's spSite, outside the elevated block.
                    SPSecurity.RunWithElevatedPrivileges(new SPSecurity.CodeToRunElevated
                    (
                        () =>
                        {
                            try
                            {
                                var spSiteThis = Shared.GetSite(siteGuid);
                                var webs = spSiteThis.AllWebs.Cast<SPWeb>().ToArray();
                                webUrlGuids = webs.Select(it => new ValuesGroup<string, Guid>() { mVal1 = it.Url, mVal2 = it.ID }).ToArray();
                                Shared.DisposeSiteAndWebs(spSiteThis, webs);
                            }
                            catch (Exception exceptionApp)
                            {
                                // An exception inside the elevated delegate is captured here,
                                // while the outer catch handles a failure of the elevation call
                                // itself. Both lead to the same logging branch below.
                                webUrlGuids = null; exceptionSite = exceptionApp;
                            }
                        }
                    ));
                }
                catch (Exception exception) { webUrlGuids = null; exceptionSite = exception; }

                if (exceptionSite != null)
                {
                    Shared.LogOSWriteError("Can't get sites of site collection \"" + spSite.Url + "\".", exceptionSite);
                    exceptionsList.Add(spSite);
                }
                else
                {
                    // A failure for one web is logged and marks the whole site collection, but the
                    // remaining webs are still tried.
                    bool hasExceptions = false;
                    if (exceptionSite == null)
                        Array.ForEach(webUrlGuids, webUrlGuid =>
                        {
                            try
                            {
                                spWebsList.Add(Shared.GetWeb(spSite, webUrlGuid.mVal2));
                            }
                            catch (Exception exception)
                            {
                                hasExceptions = true;
                                Shared.LogOSWriteError("Can't get site \"" + webUrlGuid.mVal1 + "\" of site collection \"" + spSite.Url + "\".", exception);
                            }
                        });

                    // The site collection is added once, however many of its webs failed.
                    if (hasExceptions)
                        exceptionsList.Add(spSite);
                }

                return spWebsList.ToArray();
            }).SelectMany(it => it).ToArray();

            exceptions = exceptionsList.ToArray();

            return webs;
        }

        /// <summary>
        /// Null or empty text gives an empty array, which DecryptSimmetric maps back to an empty
        /// string, so the round trip holds. Decrypting needs the same Key and IV set on the
        /// algorithm instance.
        /// </summary>
        private static byte[] EncryptSimmetric(SymmetricAlgorithm symmetricAlgorithm, string plainText)
        {
            if (String.IsNullOrEmpty(plainText))
                return new byte[0];

            byte[] cipherText;

            ICryptoTransform encryptor = symmetricAlgorithm.CreateEncryptor();
            using (MemoryStream msEncrypt = new MemoryStream())
                using (CryptoStream csEncrypt = new CryptoStream(msEncrypt, encryptor, CryptoStreamMode.Write))
                {
                    // Disposing the writer flushes it and closes the CryptoStream, which writes
                    // the final padded block. Reading msEncrypt before this would miss that block.
                    // MemoryStream.ToArray still works after the stream is closed.
                    using (StreamWriter swEncrypt = new StreamWriter(csEncrypt)) { swEncrypt.Write(plainText); }
                    cipherText = msEncrypt.ToArray();
                }
                    
            return cipherText;
        }

        private static string DecryptSimmetric(SymmetricAlgorithm symmetricAlgorithm, byte[] cipherText)
        {
            // Mirrors the empty-input case of EncryptSimmetric.
            if (cipherText.Length == 0)
                return "";

            string plainText = null;

            ICryptoTransform decryptor = symmetricAlgorithm.CreateDecryptor();
            using (MemoryStream msDecrypt = new MemoryStream(cipherText))
                using (CryptoStream csDecrypt = new CryptoStream(msDecrypt, decryptor, CryptoStreamMode.Read))
                    using (StreamReader srDecrypt = new StreamReader(csDecrypt)) { plainText = srDecrypt.ReadToEnd(); }

            return plainText;
        }

        public static XmlDocument ConvertLinqToXmlDocument(XDocument xDocument)
        {
            XmlDocument xmlDocument = new XmlDocument();
            // Round-trips through the text form, so the result is an independent document.
            // XDocument.ToString leaves out any XML declaration.
            xmlDocument.Load(new StringReader(xDocument.ToString()));

            return xmlDocument;
        }

        public static XDocument ConvertXmlToLinqDocument(XmlNode xmlNode)
        {
            // XDocument.Parse throws if the node's OuterXml is not a single well-formed document.
            return XDocument.Parse(xmlNode.OuterXml);
        }

        public static string GetTextForHtmlElement(string text)
        {
            // Turns angle brackets into entity text and line breaks into <br/>, so the text can be
            // placed inside HTML markup. Other characters are left as they are.
            return text.Replace("<", "&lt").Replace(">", "&gt").Replace(Environment.NewLine, "<br/>");
        }

        public static void SetPasswordTextBoxText(TextBox textBox, string value)
        {
            textBox.Text = value;
            // A TextBox in password mode does not render its Text back to the browser, so the
            // value attribute is set as well to make the value appear in the rendered input.
            textBox.Attributes["value"] = value;
        }

        public static T[][] SplitElements<T>(T[] elements, int blockSizeParam)
        {
            // A block size of zero or less means a single block holding all elements (none when
            // there are no elements).
            var blockSize = blockSizeParam <= 0 ? Math.Max(elements.Length, 1) : blockSizeParam;

            // countBlocks is the ceiling of Length / blockSize. For example, 10 elements with
            // block size 3 give 3.33, which truncates to 3; that is not equal, so there are 4
            // blocks of 3, 3, 3 and 1. Decimal division avoids floating-point rounding.
            decimal decResult = (decimal)elements.Length / (decimal)blockSize;
            int countBlocks = Math.Truncate(decResult) == decResult ? (int)decResult : (int)decResult + 1;

            // The object array only supplies countBlocks indexes. Block ind takes up to blockSize
            // elements starting at ind * blockSize.
            return new object[countBlocks].Select((it, ind) => ind).Select(ind => elements.Skip(ind * blockSize).Take(blockSize).ToArray()).ToArray();
        }

        public static SPListItem[] GetListItems(SPList spList)
        {
            // With neither a view nor a query, this returns all items of the list.
            return GetListItems(spList, (SPView)null, (SPQuery)null);
        }

        public static SPListItem[] GetListItems(SPList spList, SPView spView, SPQuery spQuery)
        {
            // A view contributes only its CAML Query text. Null entries are dropped, so with only
            // one of the two that one filters alone, and with both the result is the intersection
            // of their matches.
            return GetListItems(spList, new SPQuery[] { 
                spView == null ? null : new SPQuery() { Query = spView.Query },
                spQuery
            }.Where(it => it != null).ToArray());
        }

        /// <summary>
        /// Runs each query separately, then keeps only items whose ID appears in every query's
        /// result. A null list gives an empty array, and an empty query array gives all items.
        /// </summary>
        public static SPListItem[] GetListItems(SPList spList, SPQuery[] spQueries)
        {
            if (spList == null) return new SPListItem[0];

            if (spQueries.Length == 0) return spList.Items.Cast<SPListItem>().ToArray();

            List<SPListItem[]> spItemsList = new List<SPListItem[]>();

            for (int ind = 0; ind < spQueries.Length; ind ++)  
            {
                var spQuery = spQueries[ind];

                var spListItemsTotal = new List<SPListItem>();
                var folders = new SPFolder[0];

                // First pass queries the list root. Each later pass queries every folder found in
                // the previous pass, level by level, until a pass finds no folders. A subfolder is
                // descended into only if the query itself returns it as an item. Only the Query
                // text of each SPQuery is copied, so its other settings are not applied.
                do
                {
                    var foldersThis = folders.Length != 0 ? folders : null;

                    SPListItem[] spListItems = foldersThis == null ? spList.GetItems(new SPQuery() { Query = spQuery.Query }).Cast<SPListItem>().ToArray() :
                        foldersThis.Select(
                        folder =>
                        {
                            var spListItemsFolder = spList.GetItems(new SPQuery() { Query = spQuery.Query, Folder = folder }).Cast<SPListItem>().ToArray();
                            return spListItemsFolder.Select(it => it);
                        }
                    ).SelectMany(it2 => it2).ToArray();

                    // Folder items and items of type Invalid are kept out of the result; only
                    // files and ordinary items remain.
                    spListItemsTotal.AddRange(spListItems.Where(it => it.FileSystemObjectType != SPFileSystemObjectType.Folder && it.FileSystemObjectType != SPFileSystemObjectType.Invalid));

                    folders = spListItems.Where(it => it.FileSystemObjectType == SPFileSystemObjectType.Folder).Select(it => it.Folder).ToArray();
                }
                while (folders.Length > 0);

                spItemsList.Add(spListItemsTotal.ToArray());
            }

            // At least one query result exists here, since the empty-query case returned earlier.
            var spItems = spItemsList[0];

            for (int ind = 1; ind < spItemsList.Count; ind++)
            {
                SPListItem[] spListItemsThis = spItemsList[ind];

                // Join on ID intersects the running result with the next query's items, keeping
                // the object from the later query and that query's order. For example, IDs {1,2,3}
                // followed by {3,1} give items 3 and 1.
                spItems = spListItemsThis.Join(spItems, it1 => it1.ID, it2 => it2.ID, (it1, it2) => it1).ToArray();
            }

            return spItems;
        }

        public static SPListItem GetListItem(SPListItem[] spListItems, int spListItemId)
        {
            // Returns null when no item has that ID.
            return GetListItem(spListItems, it => it.ID == spListItemId);
        }

        public static SPListItem GetListItem(SPListItem[] spListItems, Func<SPListItem, bool> selector)
        {
            // Returns the first item the selector accepts, or null when none does.
            return spListItems.Where(it => selector(it)).FirstOrDefault();
        }

        /// <summary>
        /// Creates the event source Consts.mApplicationTitle in the log
        /// Consts.mLogOSApplicationName when it is not there yet. LogOSWrite writes nothing until
        /// this has succeeded. Runs elevated and swallows every error, so a failed registration is
        /// silent.
        /// </summary>
        public static void LogOSRegisterSource()
        {
            try
            {
                SPSecurity.RunWithElevatedPrivileges(new SPSecurity.CodeToRunElevated
                (
                    () =>
                    {
                        try
                        {
                            if (!System.Diagnostics.EventLog.SourceExists(Consts.mApplicationTitle))
                                System.Diagnostics.EventLog.CreateEventSource(Consts.mApplicationTitle, Consts.mLogOSApplicationName);
                        }
                        catch { }
                    }
                ));
            }
            catch { }
        }

        /// <summary>
        /// Appends a line holding the web's URL, or "null" when no web is given.
        /// </summary>
        public static void LogOSWriteInformation(string message, SPWeb spWeb)
        {
            try
            {
                LogOSWriteInformation(message + Environment.NewLine + "spWeb=" + (spWeb == null ? "null" : spWeb.Url));
            }
            catch { }
        }

        public static void LogOSWriteInformation(string message)
        {
            try
            {
                LogOSWrite(message, System.Diagnostics.EventLogEntryType.Information);
            }
            catch { }
        }

        /// <summary>
        /// Like the information overload, adds the web's URL line before the exception text is
        /// appended.
        /// </summary>
        public static void LogOSWriteError(string message, SPWeb spWeb, Exception exception)
        {
            try
            {
                LogOSWriteError(message + Environment.NewLine + "spWeb=" + (spWeb == null ? "null" : spWeb.Url), exception);
            }
            catch { }
        }

        public static void LogOSWriteError(string message, Exception exception)
        {
            try
            {
                // ExceptionGetMessageWithStack starts with a newline, so the exception text begins
                // on its own line after the message.
                LogOSWrite(message + Environment.NewLine + ExceptionGetMessageWithStack(exception), System.Diagnostics.EventLogEntryType.Error);
            }
            catch { }
        }

        /// <summary>
        /// Every logging overload funnels into this method, and each swallows all exceptions, so
        /// callers never see logging failures.
        /// </summary>
        public static void LogOSWrite(string message, System.Diagnostics.EventLogEntryType eventType)
        {
            try
            {
                SPSecurity.RunWithElevatedPrivileges(new SPSecurity.CodeToRunElevated
                (
                    () =>
                    {
                        try
                        {
                            // When the source has not been registered, the message is dropped.
                            if (System.Diagnostics.EventLog.SourceExists(Consts.mApplicationTitle))
                            {
                                using (System.Diagnostics.EventLog eventLog = new System.Diagnostics.EventLog())
                                {
                                    eventLog.Source = Consts.mApplicationTitle;
                                    // Each entry ends with a separator line and the application
                                    // version.
                                    eventLog.WriteEntry(message + Environment.NewLine + "---" + Environment.NewLine + "version: " + Consts.ApplicationVersion.ToString(), eventType);
                                }
                            }
                        }
                        catch { }

                    }
                ));
            }
            catch { }
        }

        /// <summary>
        /// For a null exception, returns the stack of the current call instead, so an error logged
        /// without an exception still shows where it came from. Returns null only if building the
        /// text itself throws.
        /// </summary>
        public static string ExceptionGetMessageWithStack(Exception exception)
        {
            var stackTrace = "";

            try
            {
                stackTrace = new System.Diagnostics.StackTrace().ToString();
            }
            catch { }

            try
            {
                return exception == null ? Environment.NewLine + stackTrace : Environment.NewLine + exception.Message + Environment.NewLine + exception.StackTrace;
            }
            catch { }

            return null;
        }

        public static void WorkflowActionRegisterInstallOrUninstall(SPWebApplication[] webApplications, Type[] workflowActionTypes, bool install, out SPWebApplication[] webApplicationsNotUpdated)
        {
            // Adds or removes one authorizedType entry per type under the workflow compiler's
            // authorizedTypes section. Each entry is identified only by the assembly full name and
            // authorizes every type name in the type's namespace.
            WebConfigModificationInstallOrUninstall(webApplications,
                "configuration/System.Workflow.ComponentModel.WorkflowCompiler/authorizedTypes",
                workflowActionTypes,
                "authorizedType",
                it =>
                {
                    return new ValuesGroup<string, string, bool>[] {
                                    new ValuesGroup<string, string, bool>() { mVal1 = "Assembly", mVal2 = it.Assembly.FullName, mVal3 = true },
                                    new ValuesGroup<string, string, bool>() { mVal1 = "Namespace", mVal2 = it.Namespace, mVal3 = false },
                                    new ValuesGroup<string, string, bool>() { mVal1 = "TypeName", mVal2 = "*", mVal3 = false },
                                    new ValuesGroup<string, string, bool>() { mVal1 = "Authorized", mVal2 = "True", mVal3 = false }
                                };
                },
                install,
                out webApplicationsNotUpdated);
        }

        public static void HttpModuleInstallOrUninstall(SPWebApplication[] webApplications, Type[] httpModulesTypes, bool install, out SPWebApplication[] webApplicationsNotUpdated)
        {
            // Entries in system.webServer/modules are identified by the type's short name. The
            // type attribute combines the type's full name with Consts.mAssemblyFullName, not with
            // the type's own assembly.
            WebConfigModificationInstallOrUninstall(webApplications,
                "configuration/system.webServer/modules",
                httpModulesTypes,
                "add",
                it =>
                {
                    return new ValuesGroup<string, string, bool>[] {
                                    new ValuesGroup<string, string, bool>() { mVal1 = "name", mVal2 = it.Name, mVal3 = true },
                                    new ValuesGroup<string, string, bool>() { mVal1 = "type", mVal2 = it.FullName + ", " + Consts.mAssemblyFullName, mVal3 = false }
                                };
                },
                install,
                out webApplicationsNotUpdated);
        }

        public static void SafeControlRegisterInstallOrUninstall(SPWebApplication[] webApplications, Type[] safeControlTypes, bool install, out SPWebApplication[] webApplicationsNotUpdated)
        {
            // SafeControl entries are identified by assembly full name. They mark all type names
            // in the type's namespace as safe, but not safe against script.
            WebConfigModificationInstallOrUninstall(webApplications,
                "configuration/SharePoint/SafeControls",
                safeControlTypes,
                "SafeControl",
                it =>
                {
                    return new ValuesGroup<string, string, bool>[] {
                                    new ValuesGroup<string, string, bool>() { mVal1 = "Assembly", mVal2 = it.Assembly.FullName, mVal3 = true },
                                    new ValuesGroup<string, string, bool>() { mVal1 = "Namespace", mVal2 = it.Namespace, mVal3 = false },
                                    new ValuesGroup<string, string, bool>() { mVal1 = "TypeName", mVal2 = "*", mVal3 = false },
                                    new ValuesGroup<string, string, bool>() { mVal1 = "Safe", mVal2 = "True", mVal3 = false },
                                    new ValuesGroup<string, string, bool>() { mVal1 = "SafeAgainstScript", mVal2 = "False", mVal3 = false },
                                };
                },
                install,
                out webApplicationsNotUpdated);
        }

        static void WebConfigModificationInstallOrUninstall(SPWebApplication[] webApplications, string path, Type[] types, string tagName,
            Func<Type, ValuesGroup<string, string, bool>[]> funcGetAttributesNameValueIsUnique, bool install, out SPWebApplication[] webApplicationsNotUpdated)
        {
            //attributesNameValueIsUnique - если true, то значение будет использоваться при идентификации тэга

            WebConfigModificationInstallOrUninstall(webApplications,
                types.Select(type => new { type = type, attributesNameValue = funcGetAttributesNameValueIsUnique(type) }).
                    Select(e => new { e.type, e.attributesNameValue, attributesUniqueNameValue = e.attributesNameValue.Where(it => it.mVal3).ToArray() }).
                    Select(e => new SPWebConfigModificationParam()
                    {
                        Path = path,
                        Name = tagName + ArrayToString(e.attributesUniqueNameValue.Select(it => "[@" + it.mVal1 + "=\"" + it.mVal2 + "\"]").ToArray(), ""),
                        Sequence = 0,
                        Type = SPWebConfigModification.SPWebConfigModificationType.EnsureChildNode,
                        Value = "<" + tagName + " " + ArrayToString(e.attributesNameValue.Select(it => it.mVal1 + "=\"" + it.mVal2 + "\"").ToArray(), " ") + " />",
                    }).ToArray(), install, out webApplicationsNotUpdated);
        }

        /// <summary>
        /// For each web application: replaces modifications by Name, persists the collection, then
        /// applies it to the web.config files. Fills webApplicationsNotUpdated with the
        /// applications where either step failed.
        /// </summary>
        static void WebConfigModificationInstallOrUninstall(SPWebApplication[] webApplications, SPWebConfigModificationParam[] spWebConfigModificationParams, bool install, out SPWebApplication[] webApplicationsNotUpdated)
        {
            List<SPWebApplication> exceptions = new List<SPWebApplication>();

            try
            {
                // Runs the action up to 10 times. After failures 1 to 9 it sleeps 10 s if the
                // message contains busyExceptionText (case-insensitive), otherwise 1 s, and
                // returns the 10th exception; null means success. The worst case with the busy
                // message is 9 × 10 s = 90 s of waiting.
                Func<Action, string, Exception> funcTryUpdate = (parFunc, busyExceptionText) =>
                {
                    int attempt = 0;
                    var success = false;

                    while (!success)
                    {
                        try
                        {
                            parFunc();
                            success = true;
                        }
                        catch (Exception exception)
                        {
                            var isBusyException = !String.IsNullOrEmpty(busyExceptionText) && exception.Message.ToLower().Contains(busyExceptionText.ToLower());

                            attempt++;

                            if (attempt < 10)
                                System.Threading.Thread.Sleep(isBusyException ? 10000 : 1000);
                            else
                                return exception;

                        }
                    }

                    return null;
                };

                Array.ForEach(webApplications, spWebApplication =>
                {
                    Array.ForEach(spWebConfigModificationParams, spWebConfigModificationParam =>
                    {
                        // Matching by Name means a reinstall does not duplicate an entry and an
                        // uninstall removes every copy. ToArray snapshots the matches so Remove
                        // does not change the collection being enumerated. A later param with an
                        // earlier one's Name removes the entry that earlier param just added.
                        var existWebConfigModifications = spWebApplication.WebConfigModifications.Cast<SPWebConfigModification>().Where(it => it.Name == spWebConfigModificationParam.Name).ToArray();

                        Array.ForEach(existWebConfigModifications, spWebConfigModification =>
                        {
                            spWebApplication.WebConfigModifications.Remove(spWebConfigModification);
                        });

                        if (install)
                        {
                            SPWebConfigModification spWebConfigModification = new SPWebConfigModification();

                            spWebConfigModificationParam.Fill(spWebConfigModification);

                            spWebApplication.WebConfigModifications.Add(spWebConfigModification);
                        }
                    });

                    var success = true;

                    // Update persists the changed collection before the service is asked to apply
                    // it. No busy text is given, so every retry waits 1 s.
                    var exception = funcTryUpdate(() => spWebApplication.Update(), null);
                    if (exception != null)
                        LogOSWriteError("Can't update web application \"" + GetWebApplicationUrl(spWebApplication) + "\"." + Environment.NewLine +
                            (exception.Message.Contains("An update conflict has occurred, and you must re-try this action.") ? "It's known problem. For resolve it - follow the steps, described in the article: http://support.microsoft.com/kb/939308." : ""),
                            exception);
                    success = success && exception == null;

                    // Modifications of the administration web application are applied through the
                    // administration service, all others through the content service. A message
                    // that an apply is already running gets the longer 10 s wait.
                    exception = funcTryUpdate(() =>
                    {
                        if (spWebApplication.IsAdministrationWebApplication)
                            SPWebService.AdministrationService.ApplyWebConfigModifications();
                        else
                            SPWebService.ContentService.ApplyWebConfigModifications();
                    }, "A web configuration modification operation is already running.");
                    if (exception != null)
                        LogOSWriteError("Can't apply web config modifications in " + (spWebApplication.IsAdministrationWebApplication ? "administration service" : "content service") + ".", exception);
                    success = success && exception == null;

                    // An application counts as not updated if either step still failed after its
                    // retries.
                    if (!success)
                        exceptions.Add(spWebApplication);
                });

                webApplicationsNotUpdated = exceptions.ToArray();
            }
            catch
            {
                // Any exception escaping the loop, for example from Remove or Add, reports every
                // given application as not updated, including ones already processed.
                webApplicationsNotUpdated = webApplications.ToArray();
            }
        }

        public static string GetWebApplicationUrl(SPWebApplication spWebApplication)
        {
            // Uses the URL of the Default zone.
            return spWebApplication.GetResponseUri(SPUrlZone.Default).AbsoluteUri;
        }

        public static SPWebApplication GetWebApplicationFromUrl(string url)
        {
            // new Uri throws for a string that is not a valid absolute URI.
            return SPWebApplication.Lookup(new Uri(url));
        }

        public static WorkflowAssociationInfo[] GetWorkFlowInfos(SPWeb spWeb)
        {
            // Delegates to the two-argument overload with true as its second argument.
            return GetWorkFlowInfos(spWeb, true);
        }
    }
}
