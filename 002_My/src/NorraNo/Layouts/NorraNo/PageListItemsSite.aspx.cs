using System;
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
        /// <summary>
        /// Nothing runs on load; this page does no work of its own in code-behind.
        /// </summary>
        protected void Page_Load(object sender, EventArgs e)
        {

        }
    }
}
