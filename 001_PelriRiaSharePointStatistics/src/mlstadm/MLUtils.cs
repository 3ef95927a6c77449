/*
 * Reports whether the Windows identity the process runs under belongs to the built-in local
 * Administrators role.
 */
using System.Security.Principal;
using System.Security.AccessControl;

namespace PelriRia.SharePoint.Statistics.mlstadm
{
    class MLUtils
    {
        public static bool IsCurrentUserMachineAdmin()
        {
            WindowsPrincipal principal = new WindowsPrincipal(WindowsIdentity.GetCurrent());
            return principal.IsInRole(WindowsBuiltInRole.Administrator);
        }
    }
}
