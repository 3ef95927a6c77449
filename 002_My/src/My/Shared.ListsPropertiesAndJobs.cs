/*
 * Keeps settings and scheduled work for per-site or per-web tasks, logs and properties lists in
 * SharePoint. Settings are key/value rows in the properties list, read and written through the
 * ListPropertiesGetProperty and ListPropertiesSetProperty overloads that take a ListsLevel; some
 * values pack several parts with Consts.mDelimiterL1. ListsRecreateAndSetProperties runs on
 * activation or deactivation. On activation it checks and rebuilds the lists, installs the tasks
 * list's menu actions and records the application version. JobExecuteWebApplicationLevel runs a
 * timer-job callback only for webs whose recorded version equals the current one, so a failed
 * activation keeps a web out of job runs.
 */
using System;
using System.Linq;
using Microsoft.SharePoint.Workflow;
using System.Collections.Generic;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.WebPartPages;

namespace My
{
	public static partial class Shared
	{
		/// <summary>
		/// Builds one pc:Person element per entity from DisplayText and the AccountName and
		/// PrincipalType entries of EntityData; two entities give two sibling Person elements with
		/// no enclosing root.
		/// </summary>
		public static string ConvertAccountEntitiesToXmlAccountsInfo(PickerEntity[] accounts)
		{
			// Display names and account values are XML-escaped, and the fragments are joined with
			// no separator.
			return ArrayToString(
				(from pickerEntity in accounts select new { pickerEntity, displayName = pickerEntity.DisplayText })
					.Select(e => new { ato = e, name = ToString(e.pickerEntity.EntityData["AccountName"]) })
					.Select(e => new { atp = e, principalType = ToString(e.ato.pickerEntity.EntityData["PrincipalType"]) })
					.Select(e =>
						String.Format(
							"<pc:Person><pc:DisplayName>{0}</pc:DisplayName><pc:AccountId>{1}</pc:AccountId><pc:AccountType>{2}</pc:AccountType></pc:Person>",
							System.Security.SecurityElement.Escape(e.atp.ato.displayName),
							System.Security.SecurityElement.Escape(e.atp.name),
							System.Security.SecurityElement.Escape(e.principalType)
						)).ToArray(), "");
		}

		public static string ConvertInstalledProductNamesToStringValue(string[] productNames)
		{
			// Inverse of ConvertStringValueToInstalledProductNames; a name that itself contains
			// the delimiter would come back split into several names.
			return ArrayToString(productNames, Consts.mDelimiterL1);
		}

		public static string[] ConvertStringValueToInstalledProductNames(string stringValue)
		{
			// RemoveEmptyEntries makes an empty stored value yield an empty array, and drops empty
			// pieces between doubled delimiters.
			return stringValue.Split(new[] { Consts.mDelimiterL1 }, StringSplitOptions.RemoveEmptyEntries);
		}

		/// <summary>
		/// Null arguments fall back to the same defaults GetSettingsLogs uses (Normal, 30, 1000),
		/// and the three values are stored in the order level, days, lines, which GetSettingsLogs
		/// relies on.
		/// </summary>
		public static void SetSettingsLogs(SPWeb spWeb, ListsLevel listsLevel, LogLevel? logLevel, int? maximumDays, int? maximumLines)
		{
			if (logLevel == null)
				logLevel = LogLevel.Normal;
			if (maximumDays == null)
				maximumDays = 30;
			if (maximumLines == null)
				maximumLines = 1000;

			ListPropertiesSetProperty(spWeb, listsLevel, Consts.ListProperties.mValueLogsClearingParams,
				ArrayToString(new[] { ToString(logLevel), ToString(maximumDays), ToString(maximumLines) }, Consts.mDelimiterL1));
		}

		public static void GetSettingsLogs(SPWeb spWeb, ListsLevel listsLevel, out LogLevel logLevel, out int maximumDays, out int maximumLines)
		{
			// Defaults are kept unless the stored value splits into exactly three parts.
			logLevel = LogLevel.Normal;
			maximumDays = 30;
			maximumLines = 1000;
			var strSettings = ListPropertiesGetProperty(spWeb, listsLevel, Consts.ListProperties.mValueLogsClearingParams).Split(new[] { Consts.mDelimiterL1 }, StringSplitOptions.None);
			if (strSettings.Length == 3)
			{
				// Each part is parsed on its own, so a stored "Normal|x|500" (with the delimiter)
				// keeps the default 30 days but takes 500 lines.
				var logLevel1 = TryParse<LogLevel>(strSettings[0]);
				if (logLevel1 != null)
					logLevel = (LogLevel)logLevel1;
				var maximumDays1 = TryParse<int>(strSettings[1]);
				if (maximumDays1 != null)
					maximumDays = (int)maximumDays1;
				var maximumLines1 = TryParse<int>(strSettings[2]);
				if (maximumLines1 != null)
					maximumLines = (int)maximumLines1;
			}
		}

		public static SPList GetTasksList(SPWeb spWeb, ListsLevel listsLevel)
		{
			if (spWeb == null)
				return null;
			// Matches on the title Consts.ListTasks.mTitle gives for this level and takes the
			// first match, or null when none exists.
			return GetLists(spWeb).Where(it => it.Title == Consts.ListTasks.mTitle(listsLevel)).FirstOrDefault();
		}

		public static SPListItem GetTaskListItem(SPWeb spWeb, ListsLevel listsLevel, string taskName)
		{
			SPList spTasksList = GetTasksList(spWeb, listsLevel);
			if (spTasksList == null)
				return null;
			// Scans every item of the tasks list and compares the task name column as a string.
			return GetListItems(spTasksList).Where(it => ToString(it[Consts.ListTasks.mColumnTaskName]) == taskName).FirstOrDefault();
		}

		public static SPListItem GetTaskListItem(SPWeb spWeb, ListsLevel listsLevel, int spListItemId)
		{
			SPList spTasksList = GetTasksList(spWeb, listsLevel);
			if (spTasksList == null)
				return null;
			// Scans every item of the tasks list for the matching ID; null if the list or the item
			// is missing.
			return GetListItems(spTasksList).Where(it => it.ID == spListItemId).FirstOrDefault();
		}

		public static string GetListName(System.Web.HttpRequest httpRequest)
		{
			var key = Consts.PageParametersNames.mListItemUrl;
			// Returns null when the request carries no parameter with this key.
			if (!httpRequest.Params.AllKeys.ToList().Contains(key))
				return null;
			var path = ToString(httpRequest.Params[key]);
			var lst = path.Split('/');
			// Example: "/sites/a/Lists/Tasks/5" splits into six parts and yields "Tasks", the
			// next-to-last segment; fewer than four parts yield null.
			if (lst.Length < 4)
				return null;
			return lst[lst.Length - 2];
		}

		public static T GetEnumerableResult<T>(IEnumerable<T> enumerable, Func<IEnumerable<T>, T> func)
		{
			// Count enumerates the sequence before func runs, and an empty sequence returns
			// default(T) without calling func.
			if (enumerable.Count() != 0)
				return func(enumerable);
			return default(T);
		}

		public static Guid[] GetShowedListFieldIds(SPList spList)
		{
			if (spList == null)
				return new Guid[0];
			// Prefers visible required fields; only when there are none does it fall back to
			// fields whose internal name is Consts.mListFieldIdName.
			var result =
				(from it in spList.Fields.Cast<SPField>() where (!it.Hidden && it.Required) select it.Id).ToArray();
			var result2 =
				(from it in spList.Fields.Cast<SPField>() where (it.InternalName == Consts.mListFieldIdName) select it.Id).ToArray();
			return result.Length > 0 ? result : result2;
		}

		public static string GetDayOfWeekAbbreviature(DateTime dateTime)
		{
			// Uses the current culture's abbreviated day name.
			return dateTime.ToString("ddd");
		}

		public static string GetCountWordEnd(int number)
		{
			// Matches the whole number, so only 1, 2 and 3 get st, nd and rd, and every other
			// value, such as 0 or 21, gets th.
			switch (number)
			{
				case 1:
					return "st";
				case 2:
					return "nd";
				case 3:
					return "rd";
				default:
					return "th";
			}
		}

		public static void ListTasksItemMenuItemsRecreate(SPSite spSiteParam, SPWeb spWebParam, ListsLevel listsLevel, SPListItem spListItemParam)
		{
			SPSecurity.CodeToRunElevated spSecurity = null;

			{
				// IDs and the URL are copied out first so the elevated delegate can reopen site,
				// web, list and item under the elevated identity.
				var siteGuid = spSiteParam.ID;
				var webGuid = spWebParam.ID;
				var webUrl = spWebParam.Url;
				var spListGuid = spListItemParam.ParentList.ID;
				var spListItemId = spListItemParam.ID;

				try
				{
					if (spSecurity == null)
						spSecurity = delegate
						{
							using (SPSite spSite = GetSite(siteGuid))
							{
								using (SPWeb spWeb = GetWeb(spSite, webGuid))
								{
									try
									{
										spWeb.AllowUnsafeUpdates = true;
										var spList = GetList(spWeb, spListGuid);
										var spListItem = GetListItem(GetListItems(spList), spListItemId);
										// An enabled task gets the Disable content type and a
										// disabled one Enable; the content type's name must equal
										// the enum value's text.
										var tasksMenuItems = (bool)spListItem[Consts.ListTasks.mColumnEnabled] ? ListTasksMenuItems.Disable : ListTasksMenuItems.Enable;
										var spContentTypeName = ToString(tasksMenuItems);
										var spContentType = (from it in spList.ContentTypes.Cast<SPContentType>() where it.Name == spContentTypeName select it).FirstOrDefault();
										// A missing content type is thrown here and ends up in the
										// log below, so the item stays unchanged.
										if (spContentType == null)
											throw new Exception("spContentType == null");
										Threading.List.ItemUpdate(ref spListItem, new ValuesGroup<string, object> { mVal1 = Consts.mListItemColumnContentTypeId, mVal2 = spContentType.Id });
									}
									catch (Exception exception)
									{
										LogOSWriteError("Failed to recreate list 'tasks' menu for list item." + Environment.NewLine +
														"spWeb=" + webUrl, exception);
									}
								}
							}
						};
					// Errors inside the delegate are logged there; anything thrown by the
					// elevation call itself is swallowed by the empty catch.
					SPSecurity.RunWithElevatedPrivileges(spSecurity);
				}
				catch
				{
				}
			}
		}

		public static SPJobDefinition[] GetJobs(SPWebApplication spWebApplication)
		{
			var jobNames = new[] { Consts.JobScheduler.mJobName, Consts.JobScheduler.mJobNameLogsClearing };
			// Only job definitions named exactly as one of the two scheduler job names are
			// returned.
			return (from it in spWebApplication.JobDefinitions.Cast<SPJobDefinition>() where jobNames.Contains(it.Name) select it).ToArray();
		}

		public static void DeleteJobs(SPSite spSite, SPWeb spWeb, SPWebApplication spWebApplication, string[] names)
		{
			spWeb.AllowUnsafeUpdates = true;
			// Null names means both of this solution's jobs, the ones GetJobs returns.
			foreach (var spJobDefinition in (from it in GetJobs(spWebApplication) where names == null || names.Contains(it.Name) select it).ToArray())
			{
				spJobDefinition.Delete();
			}
		}

		public static double GetSum(IEnumerable<double> values)
		{
			if (values.Count() == 0)
				return 0;
			return values.Sum();
		}

		public static TimeSpan DateTimeDifference(DateTime dateTime1, DateTime dateTime2)
		{
			// The absolute value makes argument order irrelevant: 10:00 and 09:30 give 30 minutes
			// either way.
			return TimeSpan.FromTicks(Math.Abs((dateTime1 - dateTime2).Ticks));
		}

		/// <summary>
		/// These overloads without a ListsLevel always throw, so callers must use the overloads
		/// that take one.
		/// </summary>
		public static bool ListPropertiesSetProperty(SPWeb spWeb, string propertyName, string propertyValue)
		{
			throw new Exception("Old use.");
		}

		static SPListItem ListPropertiesGetPropertyItem(SPWeb spWeb, string propertyName, bool isAddIfNoExists)
		{
			throw new Exception("Old use.");
		}

		public static string ListPropertiesGetProperty(SPWeb spWeb, string propertyName)
		{
			throw new Exception("Old use.");
		}

		/// <summary>
		/// Returns false only when the properties list does not exist; otherwise the row is created
		/// if needed and its value column written.
		/// </summary>
		public static bool ListPropertiesSetProperty(SPWeb spWeb, ListsLevel listsLevel, string propertyName, string propertyValue)
		{
			SPListItem spListItem = ListPropertiesGetPropertyItem(spWeb, listsLevel, propertyName, true);
			if (spListItem == null)
				return false;
			Threading.List.ItemUpdate(ref spListItem, new ValuesGroup<string, object> { mVal1 = Consts.ListProperties.mColumnValue, mVal2 = propertyValue });
			return true;
		}

		static SPListItem ListPropertiesGetPropertyItem(SPWeb spWeb, ListsLevel listsLevel, string propertyName, bool isAddIfNoExists)
		{
			SPList spListProperties = GetList(spWeb, Consts.ListProperties.mTitle(listsLevel));
			if (spListProperties == null) //list not exists
				return null;
			// Rows are matched by the key column compared as a string; with several matching rows
			// the item chosen is up to GetListItem.
			SPListItem spListItem = GetListItem(GetListItems(spListProperties), it => ToString(it[Consts.ListProperties.mColumnKey]) == propertyName);
			if (spListItem == null)
			{
				// A newly added row carries only the key; its value is left to the caller to
				// write.
				if (isAddIfNoExists)
				{
					spListItem = Threading.List.ItemAdd(ref spListProperties, new ValuesGroup<string, object>() { mVal1 = Consts.ListProperties.mColumnKey, mVal2 = propertyName });
				}
			}
			return spListItem;
		}

		public static string ListPropertiesGetProperty(SPWeb spWeb, ListsLevel listsLevel, string propertyName)
		{
			// Reading never creates a row; a missing list or key passes null to ToString.
			SPListItem spListItem = ListPropertiesGetPropertyItem(spWeb, listsLevel, propertyName, false);
			return ToString(spListItem == null ? null : spListItem[Consts.ListProperties.mColumnValue]);
		}
		
		public static void ListsRecreateAndSetProperties(SPSite spSite, SPWeb spWeb, ListsLevel listsLevel, bool isActivate)
		{
			// All three lists get the same feature Guid, picked by level.
			var webTemplateId = listsLevel == ListsLevel.Site ? Consts.mFeatureSiteGuid : Consts.mFeatureWebGuid;
			var valuesList = new[]
			{
				new ValuesGroup<Type, string, string, Guid>() { mVal1 = typeof(Consts.ListTasks), mVal2 = Consts.ListTasks.mTitle(listsLevel), mVal3 = Consts.ListTasks.mTemplateName, mVal4 = webTemplateId },
				new ValuesGroup<Type, string, string, Guid>() { mVal1 = typeof(Consts.ListLogs), mVal2 = Consts.ListLogs.mTitle(listsLevel), mVal3 = Consts.ListLogs.mTemplateName, mVal4 = webTemplateId },
				new ValuesGroup<Type, string, string, Guid>() { mVal1 = typeof(Consts.ListProperties), mVal2 = Consts.ListProperties.mTitle(listsLevel), mVal3 = Consts.ListProperties.mTemplateName, mVal4 = webTemplateId }
			};
			try
			{
				// Reading every list's items is only a probe; any exception is treated as
				// corruption and all three titles are passed to ListsDelete, so the recreate step
				// below can rebuild them.
				valuesList.Select(it => GetListItems(GetList(spWeb, it.mVal2))).ToArray();
			}
			catch (Exception exception1)
			{
				LogOSWriteError("Check lists corrupted.", spWeb, exception1);
				try
				{
					ListsDelete(spWeb, valuesList.Select(it => it.mVal2).ToArray());
				}
				catch (Exception exception2)
				{
					LogOSWriteError("Delete corrupted lists.", spWeb, exception2);
				}
			}

			if (isActivate)
			{
				try
				{
					var activatedApplicationVersionCurrent = ListPropertiesGetProperty(spWeb, listsLevel, Consts.ListProperties.mValueActivatedApplicationVersion);
					var activatedApplicationVersion = TryParseClass<Version>(activatedApplicationVersionCurrent);
					// A missing or unparsable stored version counts as unchanged; only a parsed
					// version lower than the current one marks a change for ListsRecreate.
					var activatedApplicationVersionChanged = (activatedApplicationVersion != null && Consts.ApplicationVersion > activatedApplicationVersion);
					// Site and web are reopened by ID, replacing the parameters, so the following
					// steps see the lists as they are after deletion and recreation.
					GetSiteAndWeb(spSite.ID, spWeb.ID, out spSite, out spWeb);
					ListsRecreate(spWeb, valuesList, activatedApplicationVersionChanged);
					GetSiteAndWeb(spSite.ID, spWeb.ID, out spSite, out spWeb);
					// Sets each existing task item's content type so its Enable or Disable menu
					// entry matches its current state.
					Array.ForEach(GetListItems(GetTasksList(spWeb, listsLevel)), it => ListTasksItemMenuItemsRecreate(spSite, spWeb, listsLevel, it));
					// The tasks list's menu: on each item Run now, and Enable or Disable by the
					// item's content type set above; on the list a link to the settings page.
					var spListTasks = GetTasksList(spWeb, listsLevel);
					var urlPageMain = "{SiteUrl}/_layouts/15/NorraNo/" + Consts.mPageMain(listsLevel);
					// Run_now is registered on the list and the other values on the content type
					// of the same name; Single throws unless exactly one such content type exists,
					// which aborts this block. Underscores become spaces in titles, and the braced
					// URL tokens are filled in by SharePoint when the menu is shown.
					MenuItemInstallUninstall(spWeb, Enum.GetValues(typeof(ListTasksMenuItems)).Cast<ListTasksMenuItems>().Select(it => new SPUserCustomActionParam
					{
						Name = Consts.mListTasksItemMenuItemDescription(listsLevel) + it, Title = ToString(it).Replace("_", " "), Location = "EditControlBlock",
						RegistrationType = it == ListTasksMenuItems.Run_now ? SPUserCustomActionRegistrationType.List : SPUserCustomActionRegistrationType.ContentType,
						RegistrationId = it == ListTasksMenuItems.Run_now ? ToString(spListTasks.ID) : ToString(spListTasks.ContentTypes.Cast<SPContentType>().Single(e => e.Name == ToString(it)).Id),
						Url = urlPageMain + "?" + Consts.PageParametersNames.mMenuParamAction + "=" + it + "&" + Consts.PageParametersNames.mMenuParamListGuid + "={ListId}&" +
							Consts.PageParametersNames.mMenuParamListItemId + "={ItemId}&" + Consts.PageParametersNames.mMenuParamSourceUrl + "={Source}"
					}).Concat(new[] { new SPUserCustomActionParam { Name = Consts.mListTasksMenuItemDescription(listsLevel), Title = "Settings", Location = "Microsoft.SharePoint.StandardMenu", Group = "SettingsMenu",
						RegistrationType = SPUserCustomActionRegistrationType.List, RegistrationId = ToString(spListTasks.ID), Url = urlPageMain } }).ToArray(), true);
					// Written last, so any earlier failure in this block leaves the old version,
					// and JobExecuteWebApplicationLevel then skips this web.
					ListPropertiesSetProperty(spWeb, listsLevel, Consts.ListProperties.mValueActivatedApplicationVersion, Consts.ApplicationVersion.ToString());
				}
				catch (Exception exception)
				{
					LogOSWriteError("Recreate lists error.", spWeb, exception);
				}
				try
				{
					var siteId = spSite.ID;
					var webId = spWeb.ID;
					// TryUpdate returns the exception instead of throwing it; it is rethrown so
					// the catch below logs it.
					var updateException = Threading.TryUpdate(delegate
					{
						using (var tmpSite = GetSite(siteId))
						{
							using (var tmpWeb = GetWeb(tmpSite, webId))
							{
								var tmpTasksList = GetTasksList(tmpWeb, listsLevel);
								// Renames the display title of the LinkTitle field, if present, on
								// a freshly opened copy of the tasks list.
								var tmpField = tmpTasksList.Fields.Cast<SPField>().SingleOrDefault(it => it.StaticName == Consts.mListColumnLinkTitle);
								if (tmpField != null)
								{
									tmpField.Title = Consts.ListTasks.mColumnDisplayNameTaskName;
									tmpField.Update();
								}
							}
						}
					});
					if (updateException != null)
						throw updateException;
				}
				catch (Exception exception2)
				{
					LogOSWriteError("Failed to change list title field.", spWeb, exception2);
				}
				try
				{
					// A null product list is stored as an empty value.
					ListPropertiesSetProperty(spWeb, listsLevel, Consts.ListProperties.mValueInstalledProductsNames, ConvertInstalledProductNamesToStringValue(GetSharepointProductsNames() ?? new string[0]));
				}
				catch (Exception exception)
				{
					LogOSWriteError("Can't update property 'installedProductsNames'.", spWeb, exception);
				}
			}
			else
			{
				try
				{
					// A missing properties list is only logged; the write below then returns
					// false.
					if (GetList(spWeb, Consts.ListProperties.mTitle(listsLevel)) == null)
						LogOSWriteError("List of properties not exists.", spWeb, null);
					// Clears the stored timer-start version on deactivation.
					ListPropertiesSetProperty(spWeb, listsLevel, Consts.ListProperties.mValueTimerStartedApplicationVersion, "");
				}
				catch (Exception exception)
				{
					LogOSWriteError("Can't update property 'timerStartedApplicationVersion'.", spWeb, exception);
				}
				// The lists themselves are deleted only when the web's properties mark a full
				// removal.
				if (InstallerIsFullRemove(spWeb.Properties))
				{
					try
					{
						ListsAddDelete(spWeb,
							valuesList.Select(it => new ValuesGroup<string, string, Guid> { mVal1 = it.mVal2, mVal2 = it.mVal3, mVal3 = it.mVal4 })
								.ToArray(), isAdd: false);
					}
					catch (Exception exception)
					{
						LogOSWriteError("Can't delete lists in sites: " + ArrayToString(new[] { spWeb.Url }, ", ") + ".", spWeb, exception);
					}
				}
			}
		}

		public static void JobExecuteWebApplicationLevel(SPJobDefinition thisJob, Action<SPSite, SPWeb, ListsLevel> funcExecuteWeb)
		{
			SPWebApplication spWebApplication = (SPWebApplication)thisJob.Parent;
			SPSite[] spSites = GetSitesOfWebApplications(new[] { spWebApplication });
			// Only sites with the site-level feature activated are processed.
			SPSite[] spSitesWithActivatedFeature = (from spSite in spSites where IsFeatureActivated(spSite, Consts.mFeatureSiteGuid) select spSite).ToArray();
			// A site's webs are added for disposal only after all of them have run without
			// throwing, and are disposed at the end; GetSite registered the sites with
			// SiteAndWebDispose, which the job disposes.
			List<SPWeb> spWebsForDispose = new List<SPWeb>();
			Array.ForEach(spSitesWithActivatedFeature, delegate(SPSite spSite)
			{
				var str = "";
				try
				{
					str += "spSite=" + spSite + Environment.NewLine;
					// The root web is taken at Site level, followed by the site's webs at Web
					// level, so both list sets are handled.
					var valuesList = (new[] { new ValuesGroup<SPWeb, ListsLevel> { mVal1 = spSite.RootWeb, mVal2 = ListsLevel.Site } })
						.Concat((GetWebsOfSitesNoCheck(new[] { spSite }) ?? new SPWeb[0]).Select(it => new ValuesGroup<SPWeb, ListsLevel>() { mVal1 = it, mVal2 = ListsLevel.Web }).ToArray()).ToArray();
					// Int_CheckWebForExecututeTask filters the webs that are run; all webs, run or
					// not, are collected for disposal.
					var valuesListWorked = valuesList.Where(it => Int_CheckWebForExecututeTask(it.mVal1, it.mVal2)).ToArray();
					Array.ForEach(valuesListWorked, delegate(ValuesGroup<SPWeb, ListsLevel> it)
					{
						var spWeb = it.mVal1;
						var listsLevel = it.mVal2;
						var activatedApplicationVersion = TryParseClass<Version>(ListPropertiesGetProperty(spWeb, listsLevel, Consts.ListProperties.mValueActivatedApplicationVersion));
						// Version's != compares values; a null or unparsable stored version also
						// counts as a mismatch and is only logged.
						if (activatedApplicationVersion != Consts.ApplicationVersion)
							LogOSWriteError("Version dismatch." + Environment.NewLine +
											"listsLevel=" + listsLevel, spWeb, null);
						else
						{
							// A throw from the callback ends this site's loop and is caught per
							// site, so the other sites still run.
							funcExecuteWeb(spSite, spWeb, listsLevel);
						}
					});
					spWebsForDispose.AddRange(valuesList.Select(it => it.mVal1).ToArray());
				}
				catch (Exception exception)
				{
					LogOSWriteError("Execute site.", exception);
				}
			});
			DisposeObjects(spWebsForDispose.ToArray());
		}
	}
}
