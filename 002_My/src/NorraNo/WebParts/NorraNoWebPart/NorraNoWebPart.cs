/*
 * Web part whose single child control is UserControlNewItem.ascx, loaded from the NorraNo folder
 * under the path returned by Shared.GetControlsFolderRealtivePath.
 */
using System.Web.UI;
using System.Web.UI.WebControls.WebParts;
using System.ComponentModel;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.WebPartPages;
using Microsoft.SharePoint.Navigation;
using My;

namespace NorraNo.WebParts.NorraNoWebPart
{
    /// <summary>
    /// ToolboxItem(false) keeps the class out of the designer toolbox.
    /// </summary>
    [ToolboxItemAttribute(false)]
    public class NorraNoWebPart : Microsoft.SharePoint.WebPartPages.WebPart
    {
        protected override void CreateChildControls()
        {
            base.CreateChildControls();

            // The "~/" prefix makes the path application-relative.
            Controls.Add(Page.LoadControl("~/" + My.Shared.GetControlsFolderRealtivePath() + "/NorraNo/UserControlNewItem.ascx"));
        }
    }
}
