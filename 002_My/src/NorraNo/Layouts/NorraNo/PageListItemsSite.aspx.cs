using System;
using System.Linq;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.WebPartPages;

namespace NorraNo.Layouts.NorraNo
{
    public partial class PageListItemsSite : LayoutsPageBase
    {
        protected Table tblItems;

        /// <summary>
        /// One row per item of the form's chosen list and view (the form's state comes as StaticVariablesGuid): a radio
        /// button whose value is the item's ID, and the text the form shows for the item.
        /// </summary>
        protected void Page_Load(object sender, EventArgs e)
        {
            FillItems(tblItems, Request);
        }

        internal static void FillItems(Table tblItems, System.Web.HttpRequest request)
        {
            var form = global::NorraNo.ControlTemplates.NorraNo.UserControlNewItem.mStaticVariables.GetVariables(My.Shared.GetPageParams(request)[My.Consts.PageParametersNames.mStaticVariablesGuid]).Current;
            var list = form.mSelectedWeb.Lists[form.mSelectedListId.Value];
            var fieldIds = My.Shared.GetShowedListFieldIds(list);
            tblItems.Rows.AddRange(My.Shared.GetListItems(list, form.mSelectedListView, null).Select(it => new TableRow { Cells = {
                new TableCell { Text = "<input type=\"radio\" name=\"" + My.Consts.PageParametersNames.mPageListItemsRadioButtonId + "\" value=\"" + it.ID + "\" />" },
                new TableCell { Text = System.Web.HttpUtility.HtmlEncode(fieldIds.Length == 0 ? it.ID.ToString() : My.Shared.ToString(it[fieldIds[0]])) } } }).ToArray());
        }
    }
}
