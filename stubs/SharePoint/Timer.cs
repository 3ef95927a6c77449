// Stand-in for the SharePoint timer service, which can't be had here: runs the job definitions
// registered with SPJobDefinition.Update() on their SPSchedule in a background thread of this
// process. Stand-in-only API (SharePoint has no such class).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;

namespace Microsoft.SharePoint.Administration
{
    public static class SPTimerServiceHost
    {
        static readonly ConditionalWeakTable<SPJobDefinition, object> lastRuns = new ConditionalWeakTable<SPJobDefinition, object>();
        static readonly object sync = new object();
        static Thread thread;

        /// <summary>Starts (once) the background thread that every few seconds runs the due jobs.</summary>
        public static void Start()
        {
            lock (sync)
            {
                if (thread != null) return;
                thread = new Thread(() => { while (true) { try { RunDueJobs(DateTime.Now); } catch { } Thread.Sleep(5000); } })
                { IsBackground = true, Name = "SPTimerServiceHost" };
                thread.Start();
            }
        }

        /// <summary>Runs every enabled job of the farm's web applications and timer service whose schedule is due at now.</summary>
        public static void RunDueJobs(DateTime now)
        {
            var farm = SPFarm.Local;
            if (farm == null) return;
            foreach (var job in farm.WebApps.SelectMany(w => w.JobDefinitions.Cast<SPJobDefinition>()).Concat(farm.TimerService.JobDefinitions.Cast<SPJobDefinition>()).ToArray())
            {
                if (job.IsDisabled || job.Schedule == null) continue;
                lock (sync)
                {
                    DateTime? last = lastRuns.TryGetValue(job, out var o) ? (DateTime?)o : null;
                    if (!job.Schedule.IsDue(last, now)) continue;
                    lastRuns.Remove(job);
                    lastRuns.Add(job, now);
                }
                RunNow(job);
            }
        }

        /// <summary>Calls job.Execute(Guid.Empty); an exception it throws is returned (null when it ran through).</summary>
        public static Exception RunNow(SPJobDefinition job)
        {
            try { job.Execute(Guid.Empty); return null; }
            catch (Exception ex) { return ex; }
        }
    }
}
