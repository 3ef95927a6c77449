// Stand-in for System.ServiceProcess (the Windows service control manager can't be had here):
// the services of this machine live in an in-process table; every service starts Running.
using System;
using System.Collections.Generic;
using WindowsServices;

namespace System.ServiceProcess
{
    public enum ServiceControllerStatus { Stopped = 1, StopPending = 3, Running = 4 }

    public class ServiceController : IDisposable
    {
        static readonly Dictionary<string, ServiceControllerStatus> table = new Dictionary<string, ServiceControllerStatus>(StringComparer.OrdinalIgnoreCase);
        readonly string name, machineName;
        ServiceControllerStatus? status;   // read once and kept until WaitForStatus refreshes it, as in .NET

        public ServiceController(string name, string machineName)
        {
            this.name = name;
            this.machineName = machineName;
        }

        public ServiceControllerStatus Status => status ?? (status = Current).Value;

        public void Stop() => Set(ServiceControllerStatus.Stopped);

        public void Start() => Set(ServiceControllerStatus.Running);

        /// <summary>No handle is held here.</summary>
        public void Dispose() { }

        public void WaitForStatus(ServiceControllerStatus desiredStatus)
        {
            while ((status = Current) != desiredStatus)
                System.Threading.Thread.Sleep(250);
        }

        ServiceControllerStatus Current
        {
            get
            {
                Open();
                lock (table)
                    return table.TryGetValue(name, out ServiceControllerStatus s) ? s : ServiceControllerStatus.Running;
            }
        }

        void Set(ServiceControllerStatus s)
        {
            Open();
            lock (table)
                table[name] = s;
        }

        void Open()
        {
            if (!LocalMachine.Is(machineName))
                throw new InvalidOperationException($"Cannot open Service Control Manager on computer '{machineName}'. This operation might require other privileges.");
        }
    }
}
