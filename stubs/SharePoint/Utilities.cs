// Stand-in for the SharePoint 2013 server object model, which can't be had here: SPUtility,
// the stsadm command interface, and the namespaces the project only names in using directives.
using System;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Web;

namespace Microsoft.SharePoint.Utilities
{
    [Flags]
    public enum SPRedirectFlags { Default = 0, CheckUrl = 1, Trusted = 2, RelativeToLayoutsPage = 4, UseSource = 8, DoNotEndResponse = 16, Static = 32 }

    public static class SPUtility
    {
        const string Iso = "yyyy-MM-dd'T'HH:mm:ss'Z'";

        public static bool Redirect(string url, SPRedirectFlags flags, HttpContext context)
        {
            context.Response.Redirect(url, (flags & SPRedirectFlags.DoNotEndResponse) == 0);
            return true;
        }

        /// <summary>Reads "yyyy-MM-ddTHH:mm:ssZ" (also without the Z or with fractions) as written, with no time zone shift.</summary>
        public static DateTime CreateDateTimeFromISO8601DateTimeString(string strDateTime) =>
            DateTime.ParseExact(strDateTime, new[] { Iso, "yyyy-MM-dd'T'HH:mm:ss", "yyyy-MM-dd'T'HH:mm:ss.FFFFFFF'Z'", "yyyy-MM-dd'T'HH:mm:ss.FFFFFFF", "yyyy-MM-dd" },
                CultureInfo.InvariantCulture, DateTimeStyles.None);

        public static string CreateISO8601DateTimeFromSystemDateTime(DateTime dtIn) => dtIn.ToString(Iso, CultureInfo.InvariantCulture);

        /// <summary>The path under that version's folder beside this assembly, where the build puts the stsadm stand-in.</summary>
        public static string GetVersionedGenericSetupPath(string path, int desiredVersion) =>
            Path.Combine(Path.GetDirectoryName(new Uri(typeof(SPUtility).Assembly.CodeBase).LocalPath), desiredVersion.ToString(), path.Replace('\\', Path.DirectorySeparatorChar));
    }
}

namespace Microsoft.SharePoint.StsAdmin
{
    public interface ISPStsadmCommand
    {
        string GetHelpMessage(string command);
        int Run(string command, StringDictionary keyValues, out string output);
    }
}

// Namespaces the project imports without using a type of them.
namespace Microsoft.SharePoint.Security { internal static class SecurityNamespacePlaceholder { } }
namespace Microsoft.SharePoint.Navigation { internal static class NavigationNamespacePlaceholder { } }
namespace Microsoft.SharePoint.Meetings { internal static class MeetingsNamespacePlaceholder { } }
namespace Microsoft.SharePoint.UserCode { internal static class UserCodeNamespacePlaceholder { } }
namespace Microsoft.SharePoint.Client { internal static class ClientNamespacePlaceholder { } }
