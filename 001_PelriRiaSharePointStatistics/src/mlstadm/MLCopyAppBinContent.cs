using System;
using System.Collections.Specialized;
using System.ComponentModel.Design;
using System.Reflection;

using Microsoft.SharePoint.Administration;
using System.Management;
using Microsoft.SharePoint.Utilities;


namespace PelriRia.SharePoint.Statistics.mlstadm
{
    /// <summary>
    /// Stsadm command that starts stsadm on every web server in the farm through WMI, so each
    /// server runs the copyappbincontent operation locally.
    /// </summary>
    public class MLCopyAppBinContent : Microsoft.SharePoint.StsAdmin.ISPStsadmCommand
    {
        public string GetHelpMessage(string command)
        {
            return ("");
        }


        /// <summary>
        /// Returns 0 when every server accepted the remote start and -1 when any server threw;
        /// output carries the matching summary text.
        /// </summary>
        public int Run(string command, StringDictionary keyValues, out string output)
        {
            output = "Operation completed successfully";
            int returnCode = 0;

            SPFarm farm = SPFarm.Local;
            if (farm == null)
            {
                output = "Can not access to SharePoint object model";
                return -1;
            }

            SPWebService contentService = SPWebService.ContentService;
           
            bool someserversconfigurationfailed = false;

            // The remote command line names stsadm by its local path in the SharePoint installation,
            // so the same file must exist at the same path on every target server; the path is
            // quoted, as it holds spaces.
            string commandtorun = String.Format("\"{0}\" -o copyappbincontent", SPUtility.GetVersionedGenericSetupPath(@"BIN\stsadm.exe", 15));

            // One failing server does not stop the loop; the failure is recorded and the remaining
            // servers are still tried.
            foreach (SPWebServiceInstance instance in contentService.Instances)
            {
                try
                {
                    string instanceServerName = instance.Server.DisplayName;
                    
                    Console.WriteLine("Executing \"{0}\" on server {1}...", commandtorun, instanceServerName);

                    CreateRemoteProcess(instanceServerName, commandtorun);
                }
                catch (Exception exc)
                {
                    someserversconfigurationfailed = true;

                    // The debug key prints the full exception with stack trace; otherwise only the
                    // message is printed.
                    if (keyValues.ContainsKey("debug"))
                        Console.WriteLine(exc.ToString());
                    else
                        Console.WriteLine(exc.Message);
                }
                finally
                {
                    Console.WriteLine();
                }
            }

            if (someserversconfigurationfailed)
            {
                returnCode = -1;
                output = "Operation completed with errors";
            }

            return returnCode;
        }

        /// <summary>
        /// Starts the process asynchronously; it does not wait for the remote command to finish. A
        /// nonzero or missing WMI return value is thrown, so the caller counts a failed server.
        /// </summary>
        private void CreateRemoteProcess(string computerName, string remoteCommand)
        {
            string wmiPath = string.Format(@"\\{0}\root\cimv2:Win32_Process", computerName);

            ManagementPath path = new ManagementPath(wmiPath);
            ManagementScope scope = new ManagementScope(path);
            // Connecting first makes an unreachable server or denied access surface as an
            // exception here, which the caller counts as a failed server.
            scope.Connect();

            ManagementClass processClass = new ManagementClass(path);

            ManagementBaseObject parameters = processClass.GetMethodParameters("Create");
            parameters["CommandLine"] = remoteCommand;

            ManagementBaseObject outParams = processClass.InvokeMethod("Create", parameters, null);

            object returnValueobj = outParams["returnValue"];

            // The return value is checked by type because a missing or unexpected value would make
            // an unboxing cast throw.
            if (returnValueobj is uint)
            {
                uint returnValue = (uint)returnValueobj;

                if (returnValue == 0)
                {
                    Console.WriteLine("Command started successfully...");
                }
                else
                {
                    throw new Exception(String.Format("Command started with errors (Error code: {0})...", returnValue));
                }
            }
            else
            {
                throw new Exception("Command started with errors (Error code not available)...");
            }

        }
    }

}
