/*
 * Writes and prunes entries in a SharePoint log list chosen by list level. AppendLine finds the
 * list by title and adds one item with the current time, its ticks, the task name, a link-valued
 * event and a description. ClearLogs reads retention settings, sorts items newest first and
 * deletes those that are too old or past the line cap.
 */
using Microsoft.SharePoint;
using My;
using static My.Consts;
using System;
using System.Collections.Generic;
using System.Linq;

namespace NorraNo
{
	public static class Logging
	{
		public static SPListItem AppendLine(SPWeb spWeb, ListsLevel listsLevel, string taskName, LogEventObject logEventObject, LogEvent logEvent, string workflowStatusUrl, string description)
		{
			DateTime now = DateTime.Now;
			// If no list has the level's title, nothing is written and the method returns null.
			SPList list = Shared.GetLists(spWeb).Where(it => it.Title == ListLogs.mTitle(listsLevel)).FirstOrDefault();
			if (list != null)
			{
				return My.Threading.List.ItemAdd(ref list, new ValuesGroup<string, object>[]
				{
					new ValuesGroup<string, object>
					{
						mVal1 = ListLogs.mColumnDateTime,
						mVal2 = now
					},
					new ValuesGroup<string, object>
					{
						mVal1 = ListLogs.mColumnDateTimeTicks,
						mVal2 = now.Ticks
					},
					new ValuesGroup<string, object>
					{
						mVal1 = ListLogs.mColumnTaskName,
						mVal2 = taskName
					},
					new ValuesGroup<string, object>
					{
						mVal1 = ListLogs.mColumnEvent,
						mVal2 = new SPFieldUrlValue
						{
							Description = logEventObject.ToString() + " " + logEvent.ToString().ToLower(),
							Url = workflowStatusUrl
						}
					},
					new ValuesGroup<string, object>
					{
						mVal1 = ListLogs.mColumnDescription,
						mVal2 = description
					}
				});
			}
			return null;
		}

		public static void ClearLogs(Guid siteGuid, Guid webGuid, ListsLevel listsLevel)
		{
			SPSite site;
			SPWeb web;
			Shared.GetSiteAndWeb(siteGuid, webGuid, out site, out web);
			LogLevel logLevel;
			int days;
			int maximumLines;
			Shared.GetSettingsLogs(web, listsLevel, out logLevel, out days, out maximumLines);
			TimeSpan timeSpan = new TimeSpan(days, 0, 0, 0);
			// Items whose created value is null are dropped here, so they are never deleted.
			SPListItem[] items = (
				from it in Shared.GetListItems(Shared.GetList(web, ListLogs.mTitle(listsLevel)))
				let tmp = it[mListColumnItemCreated]
				where tmp != null
				let dateTime = (DateTime)tmp
				orderby dateTime descending
				select it).ToArray();
			DateTime now = DateTime.Now;
			// An item goes if either limit is hit. With maximumLines 100, index 99 is kept and
			// index 100, the 101st newest, is removed. With days 0, any item not created in the
			// future is removed.
			SPListItem[] itemsToDelete = (
				from pair in items.Select((SPListItem it2, int ind2) => new { it2, ind2 })
				let dateTime = (DateTime)pair.it2[mListColumnItemCreated]
				where now - dateTime >= timeSpan || pair.ind2 + 1 > maximumLines
				select pair.it2).ToArray();
			My.Threading.List.ItemsDelete(itemsToDelete);
		}
	}
}
