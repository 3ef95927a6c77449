using System;
using System.Web.UI.WebControls;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;

namespace NorraNo.Layouts.NorraNo
{
    public partial class PageListItemsWeb : LayoutsPageBase
    {
        protected Table tblItems;

        /// <summary>
        /// Lists the items as the site-level page does.
        /// </summary>
        protected void Page_Load(object sender, EventArgs e)
        {
            PageListItemsSite.FillItems(tblItems, Request);
        }
    }
}
