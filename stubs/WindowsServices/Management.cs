// Stand-in for System.Management (WMI can't be had here): only this machine can be reached, and
// Win32_Process.Create starts the command line as a local process (a .exe through mono).
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using WindowsServices;

namespace System.Management
{
    /// <summary>
    /// Imitates just enough of WMI to start a process: connecting reaches only this machine, and
    /// InvokeMethod supports only Win32_Process.Create, throwing NotSupportedException for any
    /// other class or method where real WMI raises a ManagementException.
    /// </summary>
    public class InvokeMethodOptions { }

    public class ManagementPath
    {
        internal readonly string path;

        public ManagementPath(string path) { this.path = path; }

        // "\\machine\root\cimv2:Class" => machine
        internal string Server => path.StartsWith(@"\\") ? path.Substring(2).Split('\\')[0] : ".";
    }

    public class ManagementScope
    {
        readonly ManagementPath path;

        public ManagementScope(ManagementPath path) { this.path = path; }

        public void Connect()
        {
            if (!LocalMachine.Is(path.Server))
                throw new COMException("The RPC server is unavailable. (Exception from HRESULT: 0x800706BA)", unchecked((int)0x800706BA));
        }
    }

    public class ManagementBaseObject
    {
        readonly Dictionary<string, object> properties = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        public object this[string propertyName]
        {
            get => properties[propertyName];
            set => properties[propertyName] = value;
        }
    }

    public class ManagementObject : ManagementBaseObject
    {
        internal ManagementPath path;

        /// <summary>
        /// Returns an empty parameter object whatever the method, unlike WMI, which fills in the
        /// method's declared input parameters.
        /// </summary>
        public ManagementBaseObject GetMethodParameters(string methodName) => new ManagementBaseObject();

        public ManagementBaseObject InvokeMethod(string methodName, ManagementBaseObject inParameters, InvokeMethodOptions options)
        {
            new ManagementScope(path).Connect();
            if (methodName != "Create" || !path.path.EndsWith(":Win32_Process", StringComparison.OrdinalIgnoreCase))
                throw new NotSupportedException(path.path + "." + methodName);
            ManagementBaseObject outParameters = new ManagementBaseObject();
            outParameters["returnValue"] = Create(((string)inParameters["CommandLine"]).Trim());
            return outParameters;
        }

        // Win32_Process.Create: 0 = started, 9 = path not found.
        static uint Create(string commandLine)
        {
            int end = commandLine.StartsWith("\"") ? commandLine.IndexOf('"', 1) + 1 : commandLine.IndexOf(' ');
            if (end <= 0)
                end = commandLine.Length;
            string file = commandLine.Substring(0, end).Trim('"'), arguments = commandLine.Substring(end).Trim();
            if (file.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
            {
                if (!File.Exists(file))
                    return 9;
                arguments = "\"" + file + "\" " + arguments;
                file = "mono";
            }
            try
            {
                // Not waited for, as WMI does not wait; it shares this console.
                Process.Start(new ProcessStartInfo(file, arguments) { UseShellExecute = false }).Dispose();
                return 0;
            }
            catch (Win32Exception) { return 9; }
        }
    }

    public class ManagementClass : ManagementObject
    {
        public ManagementClass(ManagementPath path) { this.path = path; }
    }
}
