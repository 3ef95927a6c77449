/*
 * Application page code-behind exposing the protected UserControlMain1 field for a user control
 * with that id; Page_Load is empty.
 */
using System;
using System.Web.UI;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.WebPartPages;
using Microsoft.SharePoint;

namespace NorraNo.Layouts.NorraNo
{
    public partial class PageWorkflowParametersSite : LayoutsPageBase
    {
        protected UserControl UserControlMain1;

        protected void Page_Load(object sender, EventArgs e)
        {

        }
    }
}
