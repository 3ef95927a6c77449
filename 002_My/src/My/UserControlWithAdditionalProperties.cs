/*
 * Base user control that takes the current SharePoint site, web, web application and HTTP request
 * from ambient context and calls SiteAndWebDispose.Dispose during load.
 */
using System;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;

namespace My
{
    public class UserControlWithAdditionalProperties : UserControl
    {
        public SPSite mSPSiteCurrent
        {
            get
            {
                return SPContext.Current.Site;
            }
        }

        public SPWeb mSPWebCurrent
        {
            get
            {
                // Every read sets AllowUnsafeUpdates again on the shared context web, so the flag
                // follows the current request's HTTP method.
                SPWeb web = SPContext.Current.Web;
                // A GET carries no form digest, so its updates need this; a postback's updates keep
                // the digest check.
                web.AllowUnsafeUpdates = Request.HttpMethod == "GET";
                return web;
            }
        }

        public SPWebApplication mSPWebApplicationCurrent
        {
            get
            {
                return mSPSiteCurrent.WebApplication;
            }
        }

        public HttpRequest Request
        {
            get
            {
                return HttpContext.Current.Request;
            }
        }

        /// <summary>
        /// SiteAndWebDispose.Dispose runs before base.OnLoad, so it runs before the control's Load
        /// handlers. A subclass that skips this base call skips both.
        /// </summary>
        protected override void OnLoad(EventArgs e)
        {
            SiteAndWebDispose.Dispose();

            base.OnLoad(e);
        }
    }
}
