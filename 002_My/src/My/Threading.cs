/*
 * Wraps SharePoint writes in loops that sleep 100 ms and try again when the thrown SPException
 * message mentions a conflict. TryUpdate runs the bounded retry used by the view and list Update
 * helpers. The nested List helpers first copy the site, web and list GUIDs from the objects passed
 * in. On each attempt they reopen site and web through Shared.GetSite and GetWeb, allow unsafe
 * updates, reload the list and item, apply the field pairs and save. A save conflict therefore
 * restarts from freshly loaded objects rather than resaving stale ones.
 */
using System;
using System.Linq;
using System.Threading;
using Microsoft.SharePoint;

namespace My
{
    public static class Threading
    {
        /// <summary>
        /// Retries codeToRun while it throws an SPException whose message contains "conflict",
        /// sleeping 100 ms each time; the eleventh conflict is returned instead of retried. Returns
        /// null on success; any other SPException ends the loop and is returned, and other
        /// exceptions propagate.
        /// </summary>
        public static Exception TryUpdate(Action codeToRun)
        {
            int conflictsAmount = 0;
            while (true)
            {
                try
                {
                    codeToRun();
                }
                catch (Microsoft.SharePoint.SPException ex)
                {
                    if (ex.Message.ToLower().Contains("conflict"))
                    {
                        Thread.Sleep(100);
                        conflictsAmount++;
                        if (conflictsAmount > 10)
                        {
                            return ex;
                        }
                        continue;
                    }
                    return ex;
                }
                // Reached only when codeToRun returned without throwing, since every catch path
                // either returns or continues.
                break;
            }
            return null;
        }

        /// <summary>
        /// Any exception TryUpdate returns, such as a conflict that outlasts the retries, is
        /// discarded.
        /// </summary>
        public static void Update(Microsoft.SharePoint.SPView spObject)
        {
            TryUpdate(delegate() { spObject.Update(); });
        }

        /// <summary>
        /// List counterpart of the view overload; the exception TryUpdate returns is likewise
        /// dropped.
        /// </summary>
        public static void Update(Microsoft.SharePoint.SPList spObject)
        {
            TryUpdate(delegate() { spObject.Update(); });
        }

        public static class List
        {
            /// <summary>
            /// Adds one item, sets the given fields, saves the item and then the list. The ref
            /// parameter is reassigned to the list loaded in the last attempt.
            /// </summary>
            public static SPListItem ItemAdd(ref SPList spList, params ValuesGroup<string, object>[] fields)
            {
                // Only GUIDs outlive an attempt; each pass reopens site, web and list from them.
                Guid spSiteGuid = spList.ParentWeb.Site.ID;
                Guid spWebGuid = spList.ParentWeb.ID;
                Guid spListGuid = spList.ID;

                SPListItem spListItem = null;
                while (true)
                {
                    using (SPSite spSite = My.Shared.GetSite(spSiteGuid))
                    using (SPWeb spWeb = My.Shared.GetWeb(spSite, spWebGuid))
                    {
                        spWeb.AllowUnsafeUpdates = true;
                        spList = spWeb.Lists[spListGuid];
                        // After a save conflict the item added in the earlier pass already has an
                        // ID, so it is looked up in the reloaded list instead of adding a second
                        // item.
                        if ((object)spListItem != null)
                        {
                            spListItem = spList.Items.Cast<SPListItem>().Where(it => it.ID == spListItem.ID).FirstOrDefault();
                        }
                        // Reached on the first pass, or when the earlier item is not found in the
                        // reloaded list.
                        if ((object)spListItem == null)
                        {
                            spListItem = spList.Items.Add();
                        }
                        for (int i = 0; i < fields.Length; i++)
                        {
                            // mVal1 is used as the field key and mVal2 as its value; a key that
                            // appears twice ends with the later value.
                            spListItem[fields[i].mVal1] = fields[i].mVal2;
                        }
                        spListItem.Update();
                        try
                        {
                            // Only a save conflict on the list update restarts the loop, with no
                            // retry limit; other SPExceptions reach the caller.
                            spList.Update();
                        }
                        catch (SPException ex)
                        {
                            if (ex.Message.ToLower().Contains("save conflict"))
                            {
                                Thread.Sleep(100);
                                continue;
                            }
                            throw;
                        }
                    }
                    // Reached only after the list update succeeded, because a save conflict
                    // continues past it.
                    break;
                }
                return spListItem;
            }

            /// <summary>
            /// Reloads the item by ID on every attempt and hands the reloaded item back through the
            /// ref parameter, or null if no item with that ID remains.
            /// </summary>
            public static void ItemUpdate(ref SPListItem spListItem, params ValuesGroup<string, object>[] fields)
            {
                Guid spSiteGuid = spListItem.ParentList.ParentWeb.Site.ID;
                Guid spWebGuid = spListItem.ParentList.ParentWeb.ID;
                Guid spListGuid = spListItem.ParentList.ID;

                // The ID is kept apart because spListItem is overwritten on each pass and may
                // become null.
                int listItemId = spListItem.ID;
                while (true)
                {
                    using (SPSite spSite = My.Shared.GetSite(spSiteGuid))
                    using (SPWeb spWeb = My.Shared.GetWeb(spSite, spWebGuid))
                    {
                        spWeb.AllowUnsafeUpdates = true;
                        SPList spList = spWeb.Lists[spListGuid];
                        spListItem = spList.Items.Cast<SPListItem>().Where(it => it.ID == listItemId).FirstOrDefault();
                        if ((object)spListItem == null)
                        {
                            // A missing item ends the method without writing anything and leaves
                            // the caller's variable null.
                            break;
                        }
                        for (int i = 0; i < fields.Length; i++)
                        {
                            spListItem[fields[i].mVal1] = fields[i].mVal2;
                        }
                        try
                        {
                            spListItem.Update();
                        }
                        catch (SPException ex)
                        {
                            // A save conflict re-reads the item and reapplies every field, with no
                            // retry limit; other SPExceptions reach the caller.
                            if (ex.Message.ToLower().Contains("save conflict"))
                            {
                                Thread.Sleep(100);
                                continue;
                            }
                            throw;
                        }
                    }
                    break;
                }
            }

            public static void ItemDelete(SPListItem spListItem)
            {
                ItemsDelete(new SPListItem[] { spListItem });
            }

            /// <summary>
            /// Every item is deleted from the list of the first element, since the site, web and
            /// list GUIDs are taken from spListItems[0] only.
            /// </summary>
            public static void ItemsDelete(SPListItem[] spListItems)
            {
                if (spListItems.Length == 0)
                {
                    return;
                }
                Guid spSiteGuid = spListItems[0].ParentList.ParentWeb.Site.ID;
                Guid spWebGuid = spListItems[0].ParentList.ParentWeb.ID;
                Guid spListGuid = spListItems[0].ParentList.ID;
                int[] ids = spListItems.Select(it => it.ID).ToArray();
                while (true)
                {
                    bool conflict = false;
                    using (SPSite spSite = My.Shared.GetSite(spSiteGuid))
                    using (SPWeb spWeb = My.Shared.GetWeb(spSite, spWebGuid))
                    {
                        spWeb.AllowUnsafeUpdates = true;
                        SPList spList = spWeb.Lists[spListGuid];
                        // Keeps only requested IDs still present in the list, so a pass after a
                        // conflict skips items already deleted; requested {3, 5, 9} with 5 gone
                        // leaves {3, 9}.
                        ids = Shared.GetListItems(spList).Select(it => it.ID).Join(ids, it => it, it2 => it2, (it, it2) => it).ToArray();
                        // Passes chunk size 100 to Shared.SplitElements; each chunk's deletions
                        // are followed by one list update.
                        foreach (int[] chunk in Shared.SplitElements(ids, 100))
                        {
                            Array.ForEach(chunk, it => { spList.Items.DeleteItemById(it); });
                            try
                            {
                                spList.Update();
                            }
                            catch (SPException ex)
                            {
                                // A save conflict abandons the remaining chunks and starts again
                                // with freshly loaded site, web and list; other SPExceptions reach
                                // the caller.
                                if (ex.Message.ToLower().Contains("save conflict"))
                                {
                                    Thread.Sleep(100);
                                    conflict = true;
                                    break;
                                }
                                throw;
                            }
                        }
                    }
                    // The flag carries the conflict out of the using blocks, so site and web are
                    // disposed before the next pass.
                    if (conflict)
                    {
                        continue;
                    }
                    break;
                }
            }
        }
    }
}
