/*
 * Application page code-behind whose empty Page_Load adds nothing to LayoutsPageBase.
 */
using System;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;

namespace NorraNo.Layouts.NorraNo
{
    public partial class PageLogsWeb : LayoutsPageBase
    {
        protected void Page_Load(object sender, EventArgs e)
        {

        }
    }
}
