/*
 * Collects SPSite and SPWeb objects per managed thread so they can be disposed together later. Add
 * puts objects into the calling thread's bucket, which is created on first use. Dispose takes that
 * bucket's objects, empties it, and passes them to Shared.DisposeSiteAndWebs. Any exception it
 * raises is logged, not rethrown. Because the dictionary is static, all code running on one thread
 * shares one bucket.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Threading;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;

namespace My
{
    public static class SiteAndWebDispose
    {
        private static System.Collections.Concurrent.ConcurrentDictionary<int, SiteAndWebDisposeThread> mSitesAndWebsInThreads = new System.Collections.Concurrent.ConcurrentDictionary<int, SiteAndWebDisposeThread>();

        private static SiteAndWebDisposeThread SiteAndWebDisposeThreadCurrentThread
        {
            get
            {
                // The bucket is created on first access, keyed by managed thread id, and nothing
                // here removes the entry, so a later request on the same thread id gets the same
                // bucket.
                if (!mSitesAndWebsInThreads.Keys.Contains(Thread.CurrentThread.ManagedThreadId))
                {
                    mSitesAndWebsInThreads[Thread.CurrentThread.ManagedThreadId] = new SiteAndWebDisposeThread();
                }

                return mSitesAndWebsInThreads[Thread.CurrentThread.ManagedThreadId];
            }
        }
        
        public static void Add(params SPSite[] spSites)
        {
            // Appends to the current thread's site list; a call with no arguments adds an empty
            // array and changes nothing.
            Add(spSites, (it1, it2) => it1.mSPSites.AddRange(spSites));
        }

        public static void Add(params SPWeb[] spWebs)
        {
            Add(spWebs, (it1, it2) => it1.mSPWebs.AddRange(spWebs));
        }

        private static void Add<T>(T[] objects, Action<SiteAndWebDisposeThread, T[]> funcAdd)
        {
            funcAdd(SiteAndWebDisposeThreadCurrentThread, objects);
        }

        public static void Dispose()
        {
            try
            {
                SiteAndWebDisposeThreadCurrentThread.Dispose();
            }
            catch (Exception ex)
            {
                Shared.LogOSWriteError("Dispose in thread '" + Thread.CurrentThread.ManagedThreadId + "'", ex);
            }
        }
    }

    internal class SiteAndWebDisposeThread
    {
        public List<SPSite> mSPSites = new List<SPSite>();
        public List<SPWeb> mSPWebs = new List<SPWeb>();

        public void Dispose()
        {
            // The copies are taken and the lists cleared before disposing, so the bucket is
            // already empty if DisposeSiteAndWebs throws, and the next Add on this thread starts
            // fresh.
            var spSites = mSPSites.ToArray();
            var spWebs = mSPWebs.ToArray();
            mSPSites.Clear();
            mSPWebs.Clear();

            Shared.DisposeSiteAndWebs(spSites, spWebs);
        }
    }
}
