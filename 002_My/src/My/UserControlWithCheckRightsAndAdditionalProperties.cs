/*
 * Lets a user control load only when its list level permits. Site-level pages need a site
 * administrator on the root web, while web-level pages load for anyone, and the level is taken
 * from the request URL.
 */
using System;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using System.Linq;
using Microsoft.SharePoint.WebControls;

namespace My
{
    public class UserControlWithCheckRightsAndAdditionalProperties : UserControlWithAdditionalProperties
    {
        public ListsLevel mListsLevel
        {
            get
            {
                return GetListsLevel(Request.Url.AbsoluteUri);
            }
        }

        /// <summary>
        /// When the rights check fails, base.OnLoad is skipped, so neither
        /// SiteAndWebDispose.Dispose nor the Load event runs, and every child control is hidden.
        /// </summary>
        protected override void OnLoad(EventArgs e)
        {
            Boolean rightsSufficientSite = (mListsLevel == ListsLevel.Site) && mSPWebCurrent.IsRootWeb && mSPWebCurrent.CurrentUser.IsSiteAdmin;
            Boolean rightsSufficientWeb = (mListsLevel == ListsLevel.Web);

            if (rightsSufficientSite || rightsSufficientWeb)
            {
                base.OnLoad(e);
            }
            else
            {
                Array.ForEach(Controls.Cast<Control>().ToArray(), it => it.Visible = false);
            }
        }

        /// <summary>
        /// Drops the query, splits the URL on "/", cuts each segment at ".aspx" and lowercases it.
        /// Under "_layouts" the last segment is used, otherwise the one before it. For example,
        /// .../_layouts/X/PageMainSite.aspx?a=1 gives "pagemainsite", which ends in "site". Single
        /// throws unless exactly one level name ends the chosen segment.
        /// </summary>
        public static ListsLevel GetListsLevel(string urlAbsolute)
        {
            String urlNow = urlAbsolute.Split(new String[] { "?" }, StringSplitOptions.None).First();

            String[] splitted = urlNow.Split(new String[] { "/" }, StringSplitOptions.None);

            String[] parts = splitted.Select(it => it.Split(new String[] { ".aspx" }, StringSplitOptions.None).First().ToLower()).ToArray();

            String last = parts[parts.Length - (parts.Contains("_layouts") ? 1 : 2)];

            return Enum.GetValues(typeof(ListsLevel)).Cast<ListsLevel>().ToArray().Single(it => last.EndsWith(it.ToString().ToLower()));
        }
    }
}
