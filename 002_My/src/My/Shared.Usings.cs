using System.Web.Script.Serialization;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Net.Sockets;
using System.Web;
using System.Management;
using System.Security.Permissions;
using Microsoft.Win32;
using System.Security.Principal;
using System.Management.Automation.Runspaces;
using System.Management.Automation;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.UserCode;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.Client;

namespace My
{
    public static partial class Shared
    {
    }
}
