/*
 * Static helpers for a SharePoint solution covering task run records, scheduling, feature
 * activation and list-form pages. A task item keeps one run status and time for each parsed
 * schedule time in a single column. Entries in that column are joined with the GetDelimiter(1)
 * marker "<;>", and each entry splits its status from its time with GetDelimiter(2) "<;;>".
 * SetRunStatusWithTime reads the stored statuses through GetRunStatusesWithTimes, which checks
 * their count against GetScheduleTimes, replaces one slot and writes the column back. The page
 * helpers use the same "<;>" format to pass ribbon postback arguments through a two-pass round
 * trip, and they parse request parameters, detect the dialog type and hide or adjust controls.
 */
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebPartPages;
using Microsoft.SharePoint.Workflow;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Xml.Linq;


/// <summary>
/// Исполняемый код для данного решения.
/// </summary>
namespace My
{
    /// <summary> 
    /// Shared code
    /// </summary>
    public static partial class Shared
    {
        /// <summary>
        /// Returns true only when the feature for the given level is active and the tasks list can
        /// be found; any exception is logged with the collected context and gives false.
        /// </summary>
        private static bool Int_CheckWebForExecututeTask(SPWeb spWebTaskLogsProperties, ListsLevel listsLevel)
        {
            string logMsg = "";

            try
            {
                // The context text is built before any check, so a later failure still logs which
                // web and level were involved.
                logMsg = logMsg + "spWebTaskLogsProperties=" + TryGetValue(() => GetWebAbsoluteUrl(spWebTaskLogsProperties)) + Environment.NewLine + "listsLevel=" + listsLevel + Environment.NewLine;

                // Site level checks the site-scoped feature on the site collection, Web level
                // the web-scoped feature on the web.
                Guid featureGuid = (listsLevel == ListsLevel.Site ? Consts.mFeatureSiteGuid : Consts.mFeatureWebGuid);

                // Because && short-circuits, the tasks list is looked up only when the feature is
                // active.
                return ((listsLevel == ListsLevel.Site ? IsFeatureActivated(spWebTaskLogsProperties.Site, featureGuid) : IsFeatureActivated(spWebTaskLogsProperties, featureGuid)) && !(GetTasksList(spWebTaskLogsProperties, listsLevel) == null));
            }
            catch (Exception e)
            {
                LogOSWriteError("Check web for execute task." + Environment.NewLine + logMsg, e);
            }

            return false;

        }


        public static void RedirectToListTasks(SPWeb spWeb, ListsLevel listsLevel, HttpContext httpContext)
        {
            // The target is the web-relative URL, then the level-specific tasks list path, then
            // its AllItems.aspx view.
            SPUtility.Redirect(GetWebRelativeUrl(spWeb) + Consts.ListTasks.mPath(listsLevel) + "/AllItems.aspx", SPRedirectFlags.Default, httpContext);
        }


        public static string GetWorkflowAssociationPropertiesEventDataXmlFromValues(SPWeb spWeb, ListsLevel listsLevel, WorkflowAssociationParameterInfo[] workflowParameterInfos, Dictionary<string, ValuesGroup<string, string>> workflowParamValues)
        {
            // The installed product names are read from the list properties of the given level and
            // passed to the overload that takes names instead of a web.
            string[] installedProductNames = ConvertStringValueToInstalledProductNames(ToString(ListPropertiesGetProperty(spWeb, listsLevel, Consts.ListProperties.mValueInstalledProductsNames)));
            return GetWorkflowAssociationPropertiesEventDataXmlFromValues(installedProductNames, workflowParameterInfos, workflowParamValues);
        }

        #region "Task properties work"

        /// <summary>
        /// Восстановить информацию о выполненном задании
        /// </summary>
        public static ValuesGroup<LogEvent?, DateTime?> GetRunStatusWithTime(SPListItem spListItemTask, int scheduleTimeIndex)
        {
            // The returned array has one slot per parsed schedule time, so an index beyond the
            // schedule count throws.
            return GetRunStatusesWithTimes(spListItemTask)[scheduleTimeIndex];
        }


        /// <summary>
        /// Восстановить информацию о выполненном задании
        /// </summary>
        public static LogEvent? GetRunStatusLast(SPListItem spListItemTask)
        {
            // The sort is descending and nulls sort last, so this returns the status with the
            // latest time; an empty schedule gives null.
            return GetRunStatusesWithTimes(spListItemTask)
                .OrderByDescending(it => it.mVal2)
                .Select(it => it.mVal1)
                .FirstOrDefault();
        }


        /// <summary>
        /// Восстановить информацию о выполненном задании
        /// </summary>
        public static ValuesGroup<LogEvent?, DateTime?>[] GetRunStatusesWithTimes(SPListItem spListItemTask)
        {
            // The stored text splits on "<;>" into entries, and each entry splits on "<;;>" into
            // its status and time; empty parts are kept, so positions match the written order.
            string[] runStatusesWithTimes = ToString(spListItemTask[Consts.ListTasks.mColumnRunStatusesWithTimes]).Split(new string[] { GetDelimiter(1) }, StringSplitOptions.None);

            ValuesGroup<LogEvent?, DateTime?>[] retVal = runStatusesWithTimes.Select(it =>
            {
                string[] res = it.Split(new string[] { GetDelimiter(2) }, StringSplitOptions.None);
                // An entry that does not have exactly two parts, such as the single empty string
                // from an empty column, is parsed from two nulls instead.
                if (res.Length != 2)
                {
                    res = new string[2];
                }
                return new ValuesGroup<LogEvent?, DateTime?>() { mVal1 = TryParse<LogEvent>(res[0]), mVal2 = TryParse<DateTime>(res[1]) };
            }).ToArray();

            KeyValuePair<DateTime, bool>[] scheduleTimes = GetScheduleTimes(spListItemTask);

            // When the stored count differs from the current schedule, every stored status is
            // dropped. For example, 3 stored entries against 2 schedule times give 2 empty groups,
            // and one stored entry against an empty schedule gives an empty array.
            if (retVal.Length != scheduleTimes.Length)
            {
                return scheduleTimes.Select(it => new ValuesGroup<LogEvent?, DateTime?>()).ToArray();
            }

            return retVal;
        }


        /// <summary>
        /// Установить информацию о выполненном задании
        /// </summary>
        public static void SetRunStatusWithTime(SPWeb spWebTaskLogsProperties, ListsLevel listsLevel, ref SPListItem spListItemTask, int? scheduleTimeIndex, LogEvent taskAction, string eventDescription)
        {
            // A null item is ignored and nothing is written.
            if (spListItemTask == null)
            {
                return;
            }

            // Statuses are read aligned to the current schedule. With a null index they are
            // written back unchanged, but the log link column is still updated.
            ValuesGroup<LogEvent?, DateTime?>[] update = GetRunStatusesWithTimes(spListItemTask);
            if (scheduleTimeIndex.HasValue)
            {
                // The slot records the action with the local time of the call; an index outside
                // the schedule throws here before anything is written.
                update[scheduleTimeIndex.Value] = new ValuesGroup<LogEvent?, DateTime?>() { mVal1 = taskAction, mVal2 = DateTime.Now };
            }

            string logUrl = GetLogUrl(spWebTaskLogsProperties, listsLevel);

            // Both columns go through one ItemUpdate call. The item is passed by ref, so the call
            // can reassign the caller's variable.
            Threading.List.ItemUpdate(ref spListItemTask, new ValuesGroup<string, object>[]
            {
                new ValuesGroup<string, object>()
                {
                    // Each slot becomes status + "<;;>" + time ticks; a missing status or time
                    // becomes "". For example, a set first slot and an empty second slot give
                    // "S<;;>ticks<;><;;>". An empty schedule makes ArrayToString return null for
                    // the column.
                    mVal1 = Consts.ListTasks.mColumnRunStatusesWithTimes,
                    mVal2 = ArrayToString(update.Select(it => ToString(it.mVal1) + GetDelimiter(2) + (!it.mVal2.HasValue ? ToString(it.mVal2) : ToString(it.mVal2.Value.Ticks))).ToArray(), GetDelimiter(1))
                },
                new ValuesGroup<string, object>()
                {
                    mVal1 = Consts.ListTasks.mColumnRunStatusLinkToLog,
                    mVal2 = new SPFieldUrlValue() { Url = logUrl, Description = eventDescription }
                }
            });
        }

        #endregion

        #region "Schedule functions"


        /// <summary>
        /// Расписание выполнения задания
        /// </summary>
        public static KeyValuePair<DateTime, bool>[] GetScheduleTimes(SPListItem spListItemTask)
        {
            // The triggers column is split into schedule entry strings by
            // ConvertFromScheduleDateTimes.
            string[] rslt = ConvertFromScheduleDateTimes(ToString(spListItemTask[Consts.ListTasks.mColumnTriggersList]));

            if (rslt.Length == 0)
            {
                return new KeyValuePair<DateTime, bool>[0];
            }

            // Each entry is parsed into a date and an enabled flag. Entries where either part
            // fails are dropped, so indexes count only valid entries, and that count is what the
            // stored run statuses must match.
            return rslt.Select(it => new
            {
                it,
                pair = new Func<KeyValuePair<DateTime, bool>?>(() =>
                {
                    DateTime? dt;
                    bool? isEnabled;
                    ConvertFromDateScheduleString(it, out dt, out isEnabled);

                    if (!dt.HasValue || !isEnabled.HasValue)
                    {
                        return null;
                    }

                    return new KeyValuePair<DateTime, bool>(dt.Value, isEnabled.Value);
                }).Invoke()
            }).Where(e => e.pair.HasValue).Select(e => e.pair.Value).ToArray();
        }


        /// <summary>
        /// Получить URL страницы, которая отображает логи
        /// </summary>
        public static string GetLogUrl(SPWeb spWebTaskLogsProperties, ListsLevel listsLevel)
        {
            // The URL is the web's absolute URL, then the layouts folder path, then a fixed
            // folder, then the level-specific logs page.
            return spWebTaskLogsProperties.Url + "/" + GetLayoutsFolderRealtivePath() + "/NorraNo/" + Consts.mPageLogs(listsLevel);
        }

        #endregion

        #region "Web interface support functions"

        /// <summary>
        /// Получить GUID представления пдн BRACKETS
        /// </summary>
        public static string GetListViewGuidWithBrackets(SPView spView)
        {
            var guid = spView.ID;
            // Format "B" wraps the GUID in braces, for example "{0A1B...}", and upper-casing makes
            // the hex digits capitals.
            return guid.ToString("B").ToUpper();
        }

        #endregion

        #region "Helper functions"
        /// <summary>
        /// Получить разделитель указанного уровня
        /// </summary>
        public static string GetDelimiter(int level)
        {
            // A level of zero or less counts as 1: level 1 gives "<;>", level 2 gives "<;;>".
            // Neither is a substring of the other, so two-level nesting splits cleanly as long as
            // values contain no such marker.
            return ("<" + new string(';', level <= 0 ? 1 : level) + ">");
        }
        /// <summary>
        /// Преобразовать string[] в string по разделителю
        /// </summary>
        public static string ArrayToString(string[] array, string delimiter)
        {
            // An empty array gives null and a one-element array gives that element without a
            // delimiter; a null array throws.
            if (array.Length <= 1)
            {
                return array.FirstOrDefault();
            }
            // For example, ["a","b","c"] with "<;>" gives "a<;>b<;>c".
            return array.Aggregate((it1, it2) => it1 + delimiter + it2);
        }


        /// <summary>
        /// Преобразовать любой объект (элемент, список, итератор IEnumerable) в строку. Если объект null, вернуть пустую строку
        /// </summary>
        public static string ToString<T>(T obj)
        {
            // For a nullable with no value, the null check in the overload also holds, so
            // ToString(default(DateTime?)) returns "".
            return ToString<T>(obj, it => it.ToString());
        }

        /// <summary>
        /// Преобразовать любой объект (элемент, список, итератор IEnumerable) в строку с помощью конвертора funcToString
        /// </summary>
        public static string ToString<T>(T obj, Func<T, string> funcToString)
        {
            if (obj != null)
            {
                return funcToString(obj);
            }
            return "";
        }
        #endregion


        /// <summary>
        /// Получить текущее решение
        /// </summary>
        public static SPSolution GetThisSolution(SPFarm spFarm)
        {
            // Both sides are lower-cased, so the match ignores case; null is returned when the
            // solution is not in the farm store.
            return spFarm.Solutions.Cast<SPSolution>().Where(it => it.Name.ToLower() == "NorraNo.wsp".ToLower()).FirstOrDefault();
        }

        /// <summary>
        /// Получить все менеджеры веб-приложений на фарме
        /// </summary>
        public static SPWebApplication[] GetWebApplicationsOnFarm(SPFarm spFarm)
        {
            return GetWebApplicationsOnFarm(spFarm, null);
        }

        /// <summary>
        /// Получить все менеджеры веб-приложений на фарме с условием selector
        /// </summary>
        public static SPWebApplication[] GetWebApplicationsOnFarm(SPFarm spFarm, Func<SPWebApplication, bool> selector)
        {
            // Web applications are gathered from every SPWebService among the farm services; a
            // null selector keeps all of them.
            return spFarm.Services.OfType<SPWebService>().Select(it => it.WebApplications).SelectMany(it => it).Where(it => selector == null || selector(it)).ToArray();
        }


        /// <summary>
        /// Активировать/деактивировать фичу на сайтах
        /// </summary>
        public static void FeautureSiteActivateOrDeactivate(SPSite[] spSites, Guid featureGuid, bool install)
        {
            // Every current activation of the feature is removed with force before anything else.
            // Install therefore gives a fresh activation even when the feature was already active,
            // and false only deactivates.
            Array.ForEach(spSites, delegate (SPSite spSite)
            {
                var spFeatures = spSite.Features.Cast<SPFeature>().Where(it => it.DefinitionId == featureGuid || it.DefinitionId == featureGuid).ToArray();
                Array.ForEach(spFeatures, spFeature => spSite.Features.Remove(spFeature.DefinitionId, true));
                if (install)
                {
                    try
                    {
                        // An activation error reaches the caller, the earlier activation being
                        // already removed.
                        spSite.Features.Add(featureGuid);
                    }
                    catch
                    {
                        throw;
                    }
                }
            });
        }

        /// <summary>
        /// Активировать/деактивировать фичу на веб-сайтах
        /// </summary>
        public static void FeautureWebActivateOrDeactivate(SPWeb[] spWebs, Guid featureGuid, bool install)
        {
            Array.ForEach(spWebs, delegate (SPWeb spWeb)
            {
                // AllowUnsafeUpdates lets the feature changes be made without request security
                // validation; the flag stays set on the web after the call.
                spWeb.AllowUnsafeUpdates = true;
                var spFeatures = spWeb.Features.Cast<SPFeature>().Where(it => it.DefinitionId == featureGuid || it.DefinitionId == featureGuid).ToArray();
                Array.ForEach(spFeatures, spFeature => spWeb.Features.Remove(spFeature.DefinitionId, true));
                if (install)
                {
                    try
                    {
                        spWeb.Features.Add(featureGuid);
                    }
                    catch
                    {
                        // As on a site, an activation error reaches the caller.
                        throw;
                    }
                }
            });
        }




        #region "Web interface functions"

        public static void WebPartFixStyles(UserControl thisClass, SPWeb spWeb)
        {
        }


        /// <summary>
        /// Скрыть другие веб-части
        /// </summary>
        public static void WebPartHideOther(Control thisControl)
        {
            // Only a control whose direct parent is a WebPart has an effect; otherwise the method
            // returns without changes.
            WebPart thisWebPart = thisControl.Parent as WebPart;
            if (thisWebPart == null)
            {
                return;
            }
            // The web part's parent is cast to SPWebPartManager, so a different parent throws
            // here.
            SPWebPartManager spWebPartManager = (SPWebPartManager)thisWebPart.Parent;
            var webParts = spWebPartManager.WebParts.Cast<System.Web.UI.WebControls.WebParts.WebPart>().ToArray();
            // Every web part on the manager except this one is hidden, and this one is made
            // visible.
            Array.ForEach(webParts, webPart => webPart.Hidden = (webPart != thisWebPart));
        }


        public static void ListItemFormSetEventsForRibbon(object thisClass, Page page)
        {
            // Registers startup script that wires the ribbon Publish command so that its clicks
            // post back.
            JavaScriptBuilder.SetStartupScript(thisClass, page, JavaScriptBuilder.CodeSetRibbonEvents(new string[] { "Ribbon.ListForm.Edit.Commit.Publish" }));
        }


        /// <summary>
        /// Handles the two-pass ribbon round trip. A postback whose single argument is "False"
        /// emits a script that posts back again with the same sender and event but "True". On that
        /// second pass, Publish calls funcBtnSaveClick with null sender and arguments.
        /// </summary>
        public static void ListItemProcessRibbonEvents(object thisClass, Page page, Action<object, EventArgs> funcBtnSaveClick)
        {
            Dictionary<string, string> pageParams = GetPageParams(page.Request);

            // Nothing happens unless the request has the postback event argument under its cleaned
            // key name.
            if (pageParams.Keys.Contains(Consts.mPostBackEventArgument))
            {
                string senderParentId = null;
                string eventArgument = null;
                string[] args = null;
                bool isConverted = ConvertFromClientControlEventArg(pageParams[Consts.mPostBackEventArgument], out senderParentId, out eventArgument, out args);
                if (isConverted && senderParentId == Consts.mSenderRibbon)
                {
                    // Only exactly one argument is handled; other counts are ignored.
                    if (args.Length == 1)
                    {
                        // bool.ToString gives "False" and "True", so a posted value
                        // "<sender><;>Ribbon.ListForm.Edit.Commit.Publish<;>False" is answered
                        // with the same text ending in "True".
                        if (args[0] == false.ToString())
                        {
                            JavaScriptBuilder.SetStartupScript(thisClass, page, JavaScriptBuilder.CodeDoPostBack(ConvertToClientControlEventArg(senderParentId, eventArgument, true.ToString())));
                        }
                        else
                        {
                            // Any event other than Publish is ignored on the second pass.
                            switch (eventArgument)
                            {
                                case "Ribbon.ListForm.Edit.Commit.Publish":
                                    {
                                        funcBtnSaveClick(null, null);

                                        break;
                                    }
                            }
                        }
                    }
                }
            }
        }


        /// <summary>
        /// Сконвертировать с добавлением
        /// </summary>
        public static string ConvertToClientControlEventArg(string senderParentId, string senderId, params string[] args)
        {
            // Builds "parent<;>id<;>joined args". With no args, ArrayToString returns null and the
            // concatenation gives a trailing "<;>", which parses back as one empty argument.
            return senderParentId + (GetDelimiter(1) + (senderId + (GetDelimiter(1) + (ArrayToString(args.ToArray(), GetDelimiter(1)) + ""))));
        }

        /// <summary>
        /// Сконвертировать с удалением
        /// </summary>
        public static bool ConvertFromClientControlEventArg(string clientControlEventArg, out string senderParentId, out string senderId, out string[] args)
        {
            // The out values are reset first, so on a false result they are empty rather than
            // null.
            senderParentId = "";
            senderId = "";
            args = new string[0];

            string[] vals = clientControlEventArg.Split(new string[] { GetDelimiter(1) }, StringSplitOptions.None);
            // Fewer than three parts means the text is not in this format. Because empty parts are
            // kept, "a<;>b<;>" still has three parts.
            if (vals.Length < 3)
            {
                return false;
            }

            senderParentId = vals[0];
            senderId = vals[1];
            // Everything after the second part becomes args, so an argument that itself contains
            // "<;>" comes back as several.
            args = vals.Skip(2).ToArray();
            return true;
        }


        /// <summary>
        /// Исправить кнопки и ссылки в асп-форме для корректного обработки в контекстном меню
        /// </summary>
        public static void FixAspForm(Control control)
        {
            // The list includes the control itself as well as all of its descendants.
            Control[] childs = GetChilds(new Control[] { control });

            // Reflection finds any control type with a CausesValidation property, and every match,
            // including the root control, is set to false.
            var controlsWithCausesValidation = childs.Select(it => new
            {
                it,
                property = it.GetType().GetProperty("CausesValidation")
            }).Where(e => e.property != null).Select(e => new
            {
                e.it,
                e.property
            }).ToArray();

            Array.ForEach(controlsWithCausesValidation, pair => pair.property.SetValue(pair.it, false, null));
        }


        /// <summary>
        /// Получить все дочерние контролы указанного контрола
        /// </summary>
        public static Control[] GetChilds(Control[] controls)
        {
            List<Control> finded = new List<Control>();
            Control[] prevResult = controls;
            // Walks level by level: the given controls first, then their direct children, and so
            // on until a level has no children; the given controls are part of the result.
            while (prevResult.Length > 0)
            {
                finded.AddRange(prevResult);
                prevResult = prevResult.Select(it => it.Controls.Cast<Control>()).SelectMany(it2 => it2).ToArray();
            }
            return finded.ToArray();
        }


        public static ListDialogType GetListDialogType(HttpRequest httpRequest, out bool isLinkToItemClicked)
        {
            // Uses the default page parameter that carries the list item URL.
            return GetListDialogType(httpRequest, out isLinkToItemClicked, Consts.PageParametersNames.mListItemUrl);
        }

        public static ListDialogType GetListDialogType(HttpRequest httpRequest, out bool isLinkToItemClicked, string parameterUrlName)
        {
            isLinkToItemClicked = false;
            // A missing parameter becomes "", which falls through to New. The checks run in order
            // New, Edit, Disp, and the case-sensitive Contains decides.
            string Url = ToString(httpRequest.Params[parameterUrlName]);


            if (Url.Contains("NewItem.aspx") == true)
            {
                return ListDialogType.New;
            }
            else if (Url.Contains("EditForm.aspx") == true)
            {
                return ListDialogType.Edit;
            }
            else if (Url.Contains("DispForm.aspx") == true)
            {
                // The link flag is set only for display forms that have a Source parameter and no
                // RootFolder parameter.
                isLinkToItemClicked = (httpRequest.Params.AllKeys.Contains("Source") == true && httpRequest.Params.AllKeys.Contains("RootFolder") == false);

                return ListDialogType.Disp;
            }
            else
            {
                return ListDialogType.New;
            }
        }

        public static void SetListItemDialogTitle(object thisClass, Page page, ListDialogType listDialogType)
        {
            // A dialog type without a configured title falls back to the application title.
            string dialogTitle = Consts.mListDialogTitles.Keys.Contains(listDialogType) ? Consts.mListDialogTitles[listDialogType] : Consts.mApplicationTitle;

            JavaScriptBuilder.SetStartupScript(thisClass, page, JavaScriptBuilder.CodeSetTitleSharepointListDialog(dialogTitle));
        }


        public static int GetListDialogItemId(HttpRequest httpRequest)
        {
            string idNameFull = Consts.PageParametersNames.mListItemPopUpListItemId;

            // This key check on AllKeys is case-sensitive, unlike the Params indexer, so the
            // parameter name must match its case exactly.
            if (httpRequest.Params.AllKeys.ToList().Contains(idNameFull) == false)
                return -1;
            string strId = ToString(httpRequest.Params[idNameFull]);
            int id;
            // A missing or non-numeric ID gives -1; for example "12" gives 12 and "abc" gives -1.
            bool parsed = Int32.TryParse(strId, out id);
            if (parsed == false)
                return -1;

            return id;
        }
        #endregion


        #region "Unsorted functions"

        /// <summary>
        /// Получить параметры переданные страницей
        /// </summary>
        public static Dictionary<string, string> GetPageParams(HttpRequest httpRequest)
        {

            // Key cleanup removes "&", "amp", ",", "." and ";" in that order, anywhere in the
            // name, and then trims. For example, "&amp;ID" becomes "amp;ID", then ";ID", then
            // "ID".
            Func<string, string> funcReplace = (string it) =>
            {
                string ret = it;
                var trimVal = new string[]
                {
                    "&",
                    "amp",
                    ",",
                    ".",
                    ";"
                };
                Array.ForEach(trimVal, (string str) => ret = ret.Replace(str, ""));
                ret = ret.Trim();
                return ret;
            };
            // A bare token without "=" has a null key; it names no parameter and is skipped.
            return httpRequest.Params.AllKeys.Where(key => key != null).Select(key => new
            {
                key,
                val = httpRequest.Params[key]
            }).ToDictionary(p => funcReplace(p.key), el => ToString(el.val));

        }


        /// <summary>
        /// Является ли событие одного окна в тех же параметрах что и выбора веб-приложения
        /// </summary>
        public static bool IsWebApplicationSelectorEvent(Page page)
        {
            // The test uses cleaned keys, so a name arriving with a leading "amp;" also matches.
            return GetPageParams(page.Request).Keys.Contains("WebApplicationId");
        }


        /// <summary>
        /// Проверить url на наличие ошибок
        /// </summary>
        public static bool CheckUrl(string url)
        {
            // Returns true only when System.Uri accepts the string as an absolute URI; null,
            // relative or malformed text throws inside the constructor and gives false.
            try
            {
                var uri = new Uri(url);
                return true;
            }
            catch
            {
                return false;
            }
        }
        #endregion
    }
}
