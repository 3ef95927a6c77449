/*
 * Shows the logs list filtered to a date range, one page size at a time. On first load both date
 * pickers are set to today, the page-size list is filled, and FilterChanged runs once.
 * FilterChanged rebuilds a single filtered view on the logs list itself and binds the ListView to
 * it. Because that view is stored on the list, each call deletes every non-default view before
 * adding the new one.
 */
using System;
using System.Data;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.WebPartPages;

namespace NorraNo.ControlTemplates.NorraNo
{
    public class UserControlLogs : My.UserControlWithCheckRightsAndAdditionalProperties
    {
        protected Table Table4;
        protected Table Table1;
        protected Label Label1;
        protected Microsoft.SharePoint.WebControls.DateTimeControl dtpFilterDateFrom;
        protected Label Label5;
        protected Microsoft.SharePoint.WebControls.DateTimeControl dtpFilterDateTo;
        protected Label Label4;
        protected DropDownList cmbItemsPerPage;
        protected Microsoft.SharePoint.WebControls.ListView ltvItems;




        /// <summary>
        /// Parses the selected item's text, not its value, so "All" fails to parse and yields 0;
        /// with no selection the result is also 0.
        /// </summary>
        private int mLinesPerPage
        {
            get
            {
                var value = 0; if (cmbItemsPerPage.SelectedItem != null) { int.TryParse(cmbItemsPerPage.SelectedItem.Text, out value); }
                return value;
            }
        }


        protected void Page_Load(object sender, System.EventArgs e)
        {
            if (!IsPostBack)
            {
                dtpFilterDateFrom.SelectedDate = dtpFilterDateTo.SelectedDate = DateTime.Now;

                // 0 stands for no page limit and is shown as "All".
                var pageSizeValues = new[] { 10, 20, 30, 40, 50, 0 };
                (from it in My.Shared.GetLists(mSPWebCurrent) where it.Title == My.Consts.ListLogs.mTitle(mListsLevel) select it).Single();
                cmbItemsPerPage.Items.Clear();
                cmbItemsPerPage.Items.AddRange((from it in pageSizeValues select new ListItem(it == 0 ? "All" : it.ToString(), it.ToString())).ToArray());
                cmbItemsPerPage.SelectedIndex = 0;
                FilterChanged(null, null);
            }
        }

        protected void FilterChanged(object sender, EventArgs e)
        {
            // Single throws if no list, or more than one list, has this title.
            var listLogs = (from it in My.Shared.GetLists(mSPWebCurrent) where it.Title == My.Consts.ListLogs.mTitle(mListsLevel) select it).Single();

            // Copied into an array first, so deleting views does not change the collection being
            // enumerated.
            var filteredViews = (from it in listLogs.Views.Cast<SPView>() where !it.DefaultView select it).ToArray();
            for (var i = 0; i < filteredViews.Length; i++) { listLogs.Views.Delete(filteredViews[i].ID); }
            My.Threading.Update(listLogs);


            var linesPerPage = mLinesPerPage;
            // Newest first, and both bounds are inclusive over the ticks column; picking day D in
            // both pickers gives D 00:00 through D+1 00:00.
            var query = string.Format("<OrderBy><FieldRef Name=\"{0}\" Ascending=\"FALSE\"/></OrderBy>" +
                                      "<Where><And><Geq><FieldRef Name=\"{0}\"/><Value Type=\"Number\">{1}</Value></Geq><Leq><FieldRef Name=\"{0}\"/><Value Type=\"Number\">{2}</Value></Leq></And></Where>",
                                      My.Consts.ListLogs.mColumnDateTimeTicks, dtpFilterDateFrom.SelectedDate.Date.Ticks, dtpFilterDateTo.SelectedDate.Date.AddDays(1).Ticks);
            // A row limit of 0 comes with paging turned off, so "All" returns an unpaged view.
            var viewNew = listLogs.Views.Add("currentFilter", listLogs.DefaultView.ViewFields.ToStringCollection(), query, (uint)linesPerPage, linesPerPage != 0, false);
            viewNew.TabularView = false;

            My.Threading.Update(viewNew);
            My.Threading.Update(listLogs);


            // The ListView is pointed at the list and the new view by ID before binding.
            ltvItems.ListId = listLogs.ID.ToString();
            ltvItems.ViewId = viewNew.ID.ToString();

            ltvItems.DataBind();

            My.JavaScriptBuilder.SetStartupScript(this, Page, My.JavaScriptBuilder.CodeDoPostBack());
        }
    }
}
