/*
 * Turns strings into typed values and carries out SharePoint provisioning tasks. These tasks
 * locate Central Administration, install or remove user custom actions, rename a list column,
 * convert web URLs, recreate lists while carrying item values across, and collect the sites and
 * webs of web applications where the solution is deployed. TryParse picks a branch by the target
 * type and returns null when text does not parse. ListsRecreate first reads the old items' values,
 * then calls ListsAdd. ListsAdd goes through ListsAddDelete, which deletes every list with that
 * title and creates it again from a template found by GetListTemplate. DataBind then writes the
 * old values back as new items.
 */
using System;
using System.Globalization;
using System.Linq;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Workflow;
using System.Reflection;
using FieldInfo = System.Reflection.FieldInfo;

namespace My
{
    public static partial class Shared
    {
        #region TryParse

        //http://stackoverflow.com/questions/2961656/generic-tryparse
        public static T? TryParse<T>(this string val) where T : struct
        {
            //enum - gets first match or null but doesn't throw exception
            val = My.Shared.ToString(val);
            // Enum text must equal a member name exactly and is case-sensitive. For example, "1"
            // does not match a member whose value is 1, so text with no matching name gives null
            // rather than an exception.
            if (typeof(T).IsEnum)
                return
                    (from T it
                     in Enum.GetValues(typeof(T)).Cast<T>()
                     where it.ToString() == val
                     select (T?)it).FirstOrDefault();

            // Each supported type has its own branch. Any type with no branch, such as short or
            // char, falls through to the NotSupportedException at the end instead of returning
            // null.
            Type type = typeof(T);
            if (type == typeof(bool))
            {
                //parse numbers as numbers
                int? z = My.Shared.TryParse<int>(val);
                bool ok;
                bool parsedVal;

                // Numeric text goes through the int branch first, so "0" and "0x0" give false
                // while "5" or "-1" give true, because any nonzero number converts to true. Other
                // text goes to bool.TryParse, which accepts "true" or "False" in any case.
                if (z != null)
                {
                    ok = true;
                    parsedVal = Convert.ToBoolean(z, CultureInfo.InvariantCulture);
                }
                else
                    ok = bool.TryParse(val, out parsedVal);

                if (!ok)
                    return null;

                // Boxing and then unboxing is needed because the compiler cannot convert a bool to
                // the generic T directly.
                return (T)(object)parsedVal;
            }
            else if (type == typeof(int) || type == typeof(long))
            {
                //hex?
                NumberStyles numberStyle = NumberStyles.Any;

                // The prefix check is case-sensitive. "0x1F" becomes "1F" and is read with
                // HexNumber as 31. "0X1F" stays decimal under NumberStyles.Any and fails.
                if (val.StartsWith("0x"))
                {
                    val = val.Replace("0x", "");
                    numberStyle = System.Globalization.NumberStyles.HexNumber;
                }

                if (type == typeof(int))
                {
                    int parsedVal;
                    // NumberStyles.Any with the invariant culture also accepts group separators,
                    // signs and currency symbols, so "1,000" parses as 1000.
                    var ok = int.TryParse(val, numberStyle, CultureInfo.InvariantCulture, out parsedVal);

                    if (!ok)
                        return null;

                    return (T)(object)parsedVal;
                }
                else if (type == typeof(long))
                {
                    long parsedVal;
                    var ok = long.TryParse(val, numberStyle, CultureInfo.InvariantCulture, out parsedVal);

                    if (!ok)
                        return null;

                    return (T)(object)parsedVal;
                }
            }
            else if (type == typeof(float) || type == typeof(double) || type == typeof(decimal))
            {
                // A separator that appears more than once is treated as a thousands separator and
                // removed. "1.234.567" becomes 1234567, and "1,5" becomes "1.5" and gives 1.5.
                // Mixed separators such as "1,234.5" become "1.234.5", which has two decimal
                // points, so the parse fails and returns null.
                if (val.Where(it => it == ',').Count() > 1)
                    val = val.Replace(",", "");

                if (val.Where(it => it == '.').Count() > 1)
                    val = val.Replace(".", "");

                val = val.Replace(",", ".");

                if (type == typeof(float))
                {
                    float parsedVal;
                    var ok = float.TryParse(val, NumberStyles.Any, CultureInfo.InvariantCulture, out parsedVal);

                    if (!ok)
                        return null;

                    return (T)(object)parsedVal;
                }
                else if (type == typeof(double))
                {
                    double parsedVal;
                    var ok = double.TryParse(val, NumberStyles.Any, CultureInfo.InvariantCulture, out parsedVal);

                    if (!ok)
                        return null;

                    return (T)(object)parsedVal;
                }
                else if (type == typeof(decimal))
                {
                    decimal parsedVal;
                    var ok = decimal.TryParse(val, NumberStyles.Any, CultureInfo.InvariantCulture, out parsedVal);

                    if (!ok)
                        return null;

                    return (T)(object)parsedVal;
                }
            }
            else if (type == typeof(Guid))
            {
                // The Guid constructor throws on bad text, and every exception is caught and
                // turned into a null result.
                Guid parsedVal = Guid.Empty;
                bool ok = true;

                try
                {
                    parsedVal = new Guid(val); 
                }
                catch
                {
                    ok = false;
                }

                if (!ok)
                    return null;

                return (T)(object)parsedVal;
            }
            else if (type == typeof(DateTime))
            {
                long l;
                DateTime dt;
                // Both parses always run, and an integer reading takes priority. Digits are taken
                // as a tick count, so "0" gives DateTime.MinValue. Other text goes through
                // DateTime.TryParse with the current culture. A negative or too large tick count
                // makes the DateTime constructor throw, and that exception is not caught here.
                bool lOk = long.TryParse(val, out l);
                bool dtOk = DateTime.TryParse(val, out dt);

                if (!lOk)
                {
                    if (!dtOk)
                        return null;

                    return (T)(object)dt;
                }
                else
                    return (T)(object)(new DateTime(l));
            }
            else if (type == typeof(Version))
            {
                bool ok = false;
                Version parsedVal = null;
                try
                { 
                    parsedVal = new Version(val); 
                    ok = true;
                }
                catch
                {
                    ok = false;
                }

                if (!ok)
                    return null;

                return (T)(object)parsedVal;
            }
            
            throw new NotSupportedException(type.Name + " not supported");
        }

        public static T TryParseClass<T>(string val) where T : class
        {
            Type type = typeof(T);
            // A Version needs two to four numeric parts. "1.2.3" parses, while "1" or "a.b" gives
            // null. Every other class type throws NotSupportedException.
            if (type == typeof(Version))
            {
                bool ok = false;
                Version parsedVal = null;
                try
                { 
                    parsedVal = new Version(val); 
                    ok = true;
                }
                catch
                {
                    ok = false;
                }

                if (!ok)
                    return null;

                return (T)(object)parsedVal;
            }

            throw new NotSupportedException(type.Name + " not supported");
        }

        #endregion

        #region SharePoint

        public static string GetSiteCentralAdministrationUrl()
        {
            // The Default zone URL of the local Central Administration application ends with "/".
            // It is trimmed so callers can append paths that begin with "/".
            string url = SPAdministrationWebApplication.Local.GetResponseUri(SPUrlZone.Default).AbsoluteUri;
            return url.TrimEnd('/');
        }

        public static SPSite GetSiteCentralAdministration()
        {
            return GetSite(GetSiteCentralAdministrationUrl());
        }

        public static bool IsCodeInBrowser()
        {
            // SPContext.Current is set only while code runs inside a SharePoint request, such as a
            // page or a web part. It is null in console tools, timer jobs and receivers that run
            // outside a request.
            return SPContext.Current != null;
        }

        public static void MenuItemInstallUninstall(SPWeb spWebParam, SPUserCustomActionParam[] sctructSPUserCustomActions, bool install)
        { 
            // Only the IDs are taken, so the site and web are opened again here and disposed by
            // the using blocks. The caller's objects are never updated or disposed.
            Guid siteId = spWebParam.Site.ID;
            Guid webId = spWebParam.ID;

            using (var spSite = GetSite(siteId))
            using (var spWeb = GetWeb(spSite, webId))
            {
                // Setting this on the reopened web lets the deletes and adds below succeed even
                // during a GET request.
                spWeb.AllowUnsafeUpdates = true;

                // For each action, every existing action with the same Name is deleted before the
                // add. Installing twice therefore leaves one copy, and uninstalling removes all
                // copies of that name.
                Array.ForEach(sctructSPUserCustomActions, sctructSPUserCustomAction =>
                {
                    //remove
                    SPUserCustomAction[] spUserCustomActionsToRemove =
                        spWeb.UserCustomActions
                        .Cast<SPUserCustomAction>()
                        .Where(it => it.Name == sctructSPUserCustomAction.Name)
                        .ToArray();

                    // The matches were copied into an array first, so deleting them does not
                    // change the collection while it is being enumerated.
                    Array.ForEach(spUserCustomActionsToRemove, spUserCustomAction => spUserCustomAction.Delete());
                    spWeb.Update();

                    //add
                    if (install == true)
                    {
                        var spUserCustomAction = spWeb.UserCustomActions.Add();
                        sctructSPUserCustomAction.Fill(spUserCustomAction);
                        // The new action is saved before the web so the web update includes it.
                        spUserCustomAction.Update();
                        spWeb.Update();
                    }
                });
            }
        }

        public static void ListFieldTitleNameChange(Guid siteGuid, Guid webGuid, string listTitle, string fieldTitleDestinationTitle)
        {
            // The work runs inside the delegate given to Threading.TryUpdate. Any Exception it
            // returns is thrown again below, so callers see failures.
            Exception ex =
                Threading.TryUpdate(new Action(() =>
                { 
                    using (SPSite spSite = My.Shared.GetSite(siteGuid))
                    using (SPWeb spWeb = My.Shared.GetWeb(spSite, webGuid))
                    {
                        SPList spList = GetList(spWeb, listTitle);
                        // The column is found by its StaticName, which must equal
                        // Consts.mListColumnLinkTitle, not by any argument. If no column matches,
                        // nothing changes. If two match, SingleOrDefault throws. Only the display
                        // Title is changed.
                        SPField spField = spList.Fields.Cast<SPField>().SingleOrDefault(it => it.StaticName == Consts.mListColumnLinkTitle);
                        if (spField != null)
                        {
                            spField.Title = fieldTitleDestinationTitle;
                            spField.Update();
                        }
                    }
                }));

            if (ex != null)
                throw ex;
        }

        public static string GetListFieldUserValue(SPUser spUser)
        {
            // Builds the "ID;#Name" form that user fields store, so a user with ID 12 gives "12;#"
            // followed by the user's Name.
            return spUser.ID.ToString() + ";#" + spUser.Name;
        }

        public static bool IsFeatureEventReceiverRunnedFromVisualStudio()
        {
            var p = System.Diagnostics.Process.GetCurrentProcess();
            // Any process name that contains "vssphost" counts as a match, whatever version suffix
            // follows it.
            return p != null && p.ProcessName.Contains("vssphost");
        }

        #region Web urls

        public static string GetWebAbsoluteUrl(SPWeb spWeb)
        {
            return spWeb.Url;
        }

        public static string GetWebRelativeUrl(SPWeb spWeb)
        {
            // The root web's "/" is mapped to an empty string so callers can append "/Lists/..."
            // without getting a double slash. A subweb such as "/sites/a" is returned as it is.
            if (spWeb.ServerRelativeUrl == "/")
                return "";
            else
                return spWeb.ServerRelativeUrl;
        }

        public static string GetRelativeUrlFromAbsoluteUrl(string absoluteUrl, SPWeb spWebOfAbsoluteUrl)
        {
            string[] absoluteUrlParts =
                absoluteUrl
                .Split(new string[] { "/" }, StringSplitOptions.RemoveEmptyEntries);

            string[] webAbsoluteUrlParts =
                GetWebAbsoluteUrl(spWebOfAbsoluteUrl)
                .Split(new string[] { "/" }, StringSplitOptions.RemoveEmptyEntries);

            //remove parts from start of absoluteUrlParts that there are in webAbsoluteUrlParts
            string[] webRelativeUrlParts = absoluteUrlParts.Skip(webAbsoluteUrlParts.Length).ToArray();
            return "/" + ArrayToString(webRelativeUrlParts, "/");
        }

        #endregion

        #region Lists

        public static void ListsRecreate(SPWeb spWeb, ValuesGroup<Type, string, string, Guid>[] pairsListTypeListTitleListTemplateNameFeatureGuid, bool savePreviousValues)
        {
            // StaticName is used on both the old and new list so that fields are matched by
            // internal name, which does not change when a Title is renamed. The second list leaves
            // out read-only fields because values cannot be written back to them.
            Func<SPList, string[]> GetspListFieldNames = (spList) => { return spList.Fields.Cast<SPField>().Select(it => it.StaticName).ToArray(); };
            Func<SPList, string[]> GetspListFieldNamesCanWrite = (spList) => { return spList.Fields.Cast<SPField>().Where(it => !it.ReadOnlyField).Select(it => it.StaticName).ToArray(); };
    
            for (int i = 0; i < pairsListTypeListTitleListTemplateNameFeatureGuid.Length; i++)
            {
                var pair = pairsListTypeListTitleListTemplateNameFeatureGuid[i];
                Type type = pair.mVal1;
                // Each field of the given type is read with GetValue(null), and its value is
                // turned into a string. These strings are the column names whose values are
                // carried into the recreated list.
                var strings = type.GetFields(Consts.mBindingFlagsAll).Select(it => new { it, name = it.Name }).Select(e => new { e.it, e.name, value = My.Shared.ToString(e.it.GetValue(null)) }).Select(e => new { propertyName = e.name, propertyValue = e.value }).ToArray();

                string listTitle = pair.mVal2;
                string listTemplateName = pair.mVal3;
                Guid featureGuid = pair.mVal4;

                SPList spList = GetList(spWeb, listTitle);

                //get list template
                SPListTemplate spListTemplate = GetListTemplate(spWeb, listTemplateName, featureGuid);
                // When the template is not found, the entry is skipped before anything is deleted,
                // so the existing list stays as it is.
                if (spListTemplate == null)
                    continue;

                //get values of previous list items
                string[] spListPreviousFieldNames = new string[0];
                string[] spListPreviousFieldNamesCanWrite = new string[0];
                ValuesGroup<string, object>[][] previousListItemsValues = new ValuesGroup<string, object>[0][];

                // Old values are gathered only if a list with this title already exists. If
                // reading the field names fails, the error is logged and the names stay empty, so
                // no values are collected.
                if (spList != null)
                {
                    try
                    {
                        spListPreviousFieldNames = GetspListFieldNames(spList);
                        spListPreviousFieldNamesCanWrite = GetspListFieldNamesCanWrite(spList);
                    }
                    catch (Exception ex) { LogOSWriteError("Can't get spListPreviousFieldNames." + Environment.NewLine + "listTitle=" + listTitle + Environment.NewLine + "listTemplateName=" + listTemplateName, spWeb, ex); }

                    // Holds the type-declared names that exist in the old list, plus the Created,
                    // Created By, Modified and Modified By columns when they are writable there.
                    // Item pairs below come only from the type's names, so an audit column is kept
                    // only if the type also declares it.
                    string[] publicValueTypeFieldNames = strings.Where(it => spListPreviousFieldNames.Contains(it.propertyValue)).Select(it => it.propertyValue).ToArray();
                    string[] updatedFieldNames = publicValueTypeFieldNames.Concat(new string[] { Consts.mListColumnItemCreated, Consts.mListColumnItemCreatedBy, Consts.mListColumnItemModified, Consts.mListColumnItemModifiedBy }.Where(it => spListPreviousFieldNamesCanWrite.Contains(it))).ToArray();

                    try
                    {
                        // Each old item becomes an array of name/value pairs, limited to columns
                        // that are writable in the old list and present in updatedFieldNames. If
                        // this fails, the error is logged and the array stays empty.
                        previousListItemsValues =
                            GetListItems(spList)
                            .Select(it => new
                            {
                                it = it,
                                fieldNameValuePairs =
                                    strings
                                    .Where(e => spListPreviousFieldNamesCanWrite.Contains(e.propertyValue))
                                    .Select(e => new ValuesGroup<string, object>()
                                    {
                                        mVal1 = e.propertyValue,
                                        mVal2 = spListPreviousFieldNamesCanWrite.Contains(e.propertyValue) ?
                                            GetListItemValue(new SPListItem[] { it }, e.propertyValue, spWeb)
                                            : ""
                                    })
                                    .Where(e => updatedFieldNames.Contains(e.mVal1)).ToArray()
                            })
                            .Select(e => e.fieldNameValuePairs).ToArray();
                    }
                    catch (Exception ex)
                    {
                        LogOSWriteError("Can't get previousListItemsValues." + Environment.NewLine + "listTitle=" + listTitle + Environment.NewLine + "listTemplateName=" + listTemplateName, spWeb, ex);
                    }
                }

                // ListsAdd deletes every list with this title and creates a new one. From this
                // point the old items exist only in previousListItemsValues.
                ListsAdd(spWeb, new ValuesGroup<string, string, Guid>[] { new ValuesGroup<string, string, Guid>() { mVal1 = listTitle, mVal2 = listTemplateName, mVal3 = spListTemplate.FeatureId } });

                try
                {
                    spList = GetList(spWeb, listTitle);

                    //get new spListFieldNamesCanWrite
                    var spListFieldNamesCanWrite = GetspListFieldNamesCanWrite(spList);

                    // Counts how many writable field names of the old list also appear among the
                    // writable names of the new list.
                    var countOfJustMovedPreviousListItemsValues =
                        spListPreviousFieldNamesCanWrite
                        .Join(spListFieldNamesCanWrite,
                            previousFieldName => previousFieldName,
                            newFieldName => newFieldName,
                            (previousFieldName, newFieldName) => previousFieldName)
                        .Count();

                    // Values are restored only when that count equals the new list's writable
                    // field count. For example, if the new list has 10 writable fields and 9
                    // existed before, the count is 9, not 10, so no items are written back.
                    bool areAllFieldsInNewListTemMoved = countOfJustMovedPreviousListItemsValues == spListFieldNamesCanWrite.Length;

                    if (areAllFieldsInNewListTemMoved == true)
                    {
                        //set values of same fields to new list
                        if (savePreviousValues == true) //set previous values
                            Array.ForEach(previousListItemsValues, it => DataBind(new string[] { listTitle, "" }, it, spWeb, false));
                    }
                }
                catch (Exception ex)
                {
                    LogOSWriteError("Can't set previous list items values to new list." + Environment.NewLine + "listTitle=" + listTitle + Environment.NewLine + "listTemplateName=" + listTemplateName, spWeb, ex);
                }
            }
        }

        /// <summary>
        /// The field's value on the first item, as the item holds it, so that it can be written
        /// back to an item of a list with the same field.
        /// </summary>
        public static object GetListItemValue(SPListItem[] spListItems, string fieldName, SPWeb spWeb)
        {
            // An empty array gives null. Only the first item is read.
            return spListItems.Select(it => it[fieldName]).FirstOrDefault();
        }

        /// <summary>
        /// Adds one item with these field values to the list titled listTitles[0] on the web.
        /// </summary>
        public static void DataBind(string[] listTitles, ValuesGroup<string, object>[] fields, SPWeb spWeb, bool isUpdate)
        {
            SPList spList = GetList(spWeb, listTitles[0]);
            Threading.List.ItemAdd(ref spList, fields);
        }

        public static void ListsAdd(SPWeb spWeb, ValuesGroup<string, string, Guid>[] pairsListTitleListTemplateNameFeatureGuid)
        {
            ListsAddDelete(spWeb, pairsListTitleListTemplateNameFeatureGuid, true);
        }
        
        public static void ListsDelete(SPWeb spWeb, string[] listTitles)
        {
            // Deleting passes no template and Guid.Empty. With isAdd false, the template is never
            // looked up.
            ListsAddDelete(spWeb, listTitles.Select(it => new ValuesGroup<string, string, Guid>() { mVal1 = it, mVal2 = null, mVal3 = Guid.Empty }).ToArray(), false);
        }

        private static void ListsAddDelete(SPWeb spWeb, ValuesGroup<string, string, Guid>[] pairsListTitleListTemplateNameFeatureGuid, bool isAdd)
        {
            for (int i = 0; i < pairsListTitleListTemplateNameFeatureGuid.Length; i++)
            {
                var pair = pairsListTitleListTemplateNameFeatureGuid[i];
                string listTitle = pair.mVal1;
                string listTemplateName = pair.mVal2;
                Guid featureGuid = pair.mVal3;

                try
                {
                    //delete
                    var spLists = spWeb.Lists.Cast<SPList>().Where(it => it.Title == listTitle).ToArray();
                    Array.ForEach(spLists, spList => spWeb.Lists.Delete(spList.ID));
                    spWeb.Update();

                    if (isAdd == true)
                    {
                        SPListTemplate spListTemplate = GetListTemplate(spWeb, listTemplateName, featureGuid);
                        // When the template is missing, the old list has already been deleted and
                        // stays deleted. The error is logged and the loop moves to the next entry.
                        if (spListTemplate == null)
                        {
                            LogOSWriteError("Can't find list template with name \"" + listTemplateName + "\"", spWeb, null);
                            continue;
                        }

                        spWeb.Lists.Add(listTitle, "", spListTemplate);
                        spWeb.Update();
                    }
                }
                catch (Exception ex)
                {
                    // Errors are logged for each entry, so one failing list does not stop the
                    // others.
                    LogOSWriteError("Can't recreate list." + Environment.NewLine + "listTitle=" + listTitle + Environment.NewLine + "listTemplateName=" + listTemplateName, spWeb, ex);
                }
            }
        }

        #endregion

        #region List template

        public static SPListTemplate GetListTemplate(SPWeb spWeb, string templateName, Guid featureTemplateGuid)
        {
            // A template must match both the internal name and the feature ID. No match gives
            // null, and two matches make SingleOrDefault throw, which this method does not catch.
            return spWeb.ListTemplates.Cast<SPListTemplate>().SingleOrDefault(it =>
                it.InternalName == templateName &&
                it.FeatureId == featureTemplateGuid
            );
        }

        #endregion
        
        #region Sites

        public static void GetSiteAndWeb(Guid siteGuid, Guid? webGuid, out SPSite spSite, out SPWeb spWeb)
        {
            // Passes a null user token.
            GetSiteAndWeb(siteGuid, webGuid, null, out spSite, out spWeb);
        }

        public static void GetSiteAndWeb(Guid siteGuid, Guid? webGuid, SPUserToken spUserToken, out SPSite spSite, out SPWeb spWeb)
        {
            spSite = null;
            spWeb = null;

            // If the site cannot be opened, both outputs stay null and the web is not tried.
            try { spSite = GetSite(siteGuid, spUserToken); }
            catch { spSite = null; return; }

            try
            {
                // If the web fails, spWeb is null but spSite is still open and returned. Callers
                // must check each output separately and dispose the site. AllowUnsafeUpdates is
                // set on every web that opens.
                spWeb = GetWeb(spSite, webGuid);
                spWeb.AllowUnsafeUpdates = true;
            }
            catch { spWeb = null; }
        }

        #endregion

        #region Solutions and sites

        public static SPSolution GetCurrentSolution(SPFarm spFarm)
        {
            return spFarm.Solutions[Consts.mApplicationSolutionId];
        }

        public static SPWebApplication[] GetWebApplicationsWhereDeployedSolution(SPFarm spFarm)
        {
            // Returns the web applications where the solution whose ID is
            // Consts.mApplicationSolutionId is deployed.
            return
                GetCurrentSolution(spFarm)
                .DeployedWebApplications.Cast<SPWebApplication>().ToArray();
        }

        //SPSite with Resources and not like SPContext.Current.Site, in SPContext.Current.Site resources data are refreshed too late  
        public static SPSite[] GetSitesOfWebApplications(SPWebApplication[] spWebApplications)
        {
            // Sites from every web application are flattened into one array in enumeration order.
            // The sites returned are those opened by GetSite and are not disposed here.
            return
                spWebApplications
                .Select(it => it.Sites.Cast<SPSite>().ToArray())
                .SelectMany(it => it)
                // Each enumerated site is a new object, closed once its ID has opened the one
                // returned.
                .Select(it => { using (it) return GetSite(it.ID); })
                .ToArray();
        }

        public static SPWeb[] GetWebsOfSitesNoCheck(SPSite[] spSites)
        {
            try
            {
                // Enumerating AllWebs opens one SPWeb per web, and none of them is disposed here.
                // If any step throws, the error is logged and null is returned instead of a
                // partial array, so callers must check for null.
                return 
                    spSites
                    .Select(spSite => spSite.AllWebs.Cast<SPWeb>())
                    .SelectMany(it => it)
                    .ToArray();
            }
            catch (Exception ex)
            {
                LogOSWriteError("Get webs of site \"" + My.Shared.ArrayToString(spSites.Select(it => ToString(it)).ToArray(), "\", \"") + "\".", ex);
            }

            return null;
        }
    #endregion
    #endregion
}
}
