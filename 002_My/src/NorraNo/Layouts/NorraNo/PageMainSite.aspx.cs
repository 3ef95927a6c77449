/*
 * Code-behind for an application page; Page_Load is empty, so it adds nothing to LayoutsPageBase.
 */
using System;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;

namespace NorraNo.Layouts.NorraNo
{
    public partial class PageMainSite : LayoutsPageBase
    {
        protected void Page_Load(object sender, EventArgs e)
        {

        }
    }
}
