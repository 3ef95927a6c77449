// Stand-in for the SharePoint 2013 workflow object model, which can't be had here: associations
// from the farm file and workflow instances that StartWorkflow records (no workflow engine runs:
// an instance ends Completed, or stays Running|Faulting where the association is marked faulting).
using System;
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.SharePoint.Workflow
{
    [Flags]
    public enum SPWorkflowState
    {
        None = 0, Locked = 1, Running = 2, Completed = 4, Cancelled = 8, Expiring = 16, Expired = 32, Faulting = 64, Terminated = 128,
        Suspended = 256, Orphaned = 512, HasNewEvents = 1024, NotStarted = 2048, All = 4095
    }

    public enum SPWorkflowRunOptions { Synchronous = 0, Asynchronous = 1, SynchronousAllowPostpone = 2 }

    public class SPWorkflowTemplate
    {
        internal SPWorkflowTemplate() { }
        public string Name { get; internal set; }
    }

    public class SPWorkflowAssociation
    {
        internal bool Faulting;
        internal SPWorkflowAssociation() { }
        public Guid Id { get; internal set; }
        public string Name { get; internal set; }
        public Guid BaseId { get; internal set; }
        public bool AllowManual { get; internal set; }
        public bool IsDeclarative { get; internal set; }
        public SPWorkflowTemplate BaseTemplate { get; internal set; }
    }

    public class SPWorkflowAssociationCollection : StandInCollection<SPWorkflowAssociation>
    {
        internal SPWorkflowAssociationCollection(List<SPWorkflowAssociation> items) : base(items) { }
    }

    public class SPWorkflow
    {
        internal WebData Web; internal ListData List;
        internal SPWorkflow() { }

        public Guid AssociationId { get; internal set; }
        public SPWeb ParentWeb => Store.OpenWeb(Web);
        public SPList ParentList { get { var w = ParentWeb; return List == null ? null : new SPList(w, List); } }
        public Guid InstanceId { get; internal set; }
        public DateTime Created { get; internal set; }
        public Guid ListId => List?.Id ?? Guid.Empty;
        public int ItemId { get; internal set; }
        public SPWorkflowState InternalState { get; internal set; }
        /// <summary>Stand-in: the initiation data the workflow was started with.</summary>
        public string EventData { get; internal set; }
    }

    public class SPWorkflowCollection : StandInCollection<SPWorkflow>
    {
        internal SPWorkflowCollection(List<SPWorkflow> items) : base(items) { }
    }

    public class SPWorkflowManager : IDisposable
    {
        static DateTime lastCreated;
        internal SPWorkflowManager() { }

        public static void CancelWorkflow(SPWorkflow workflow)
        {
            lock (Store.Sync) workflow.InternalState = SPWorkflowState.Cancelled;
        }

        /// <summary>Starts a list workflow (context an SPListItem) or a site workflow (context an SPWeb).</summary>
        public SPWorkflow StartWorkflow(object context, SPWorkflowAssociation association, string eventData, SPWorkflowRunOptions runOptions)
        {
            // runOptions is ignored in this stub: every start records its instance at once. In
            // SharePoint it chooses whether the workflow starts synchronously, asynchronously, or
            // synchronously with leave to postpone.
            if (context is SPListItem item) return StartWorkflow(item, association, eventData);
            // A site workflow runs on a web; given the SPSite, on its web that holds the association.
            var web = (context as SPWeb)?.Data ?? (context as SPSite)?.Data.Webs.Where(w => w.Assocs.Any(a => a.Id == association?.Id)).DefaultIfEmpty((context as SPSite).Data.Webs[0]).First()
                ?? throw new ArgumentException("The context must be a list item or a web.");
            return Start(web, null, null, association, eventData);
        }

        public SPWorkflow StartWorkflow(SPListItem item, SPWorkflowAssociation association, string eventData)
        {
            if (item.Data == null) throw new ArgumentException("The item has not been added to its list.");
            return Start(item.ParentList.ParentWeb.Data, item.ParentList.Data, item.Data, association, eventData);
        }

        static SPWorkflow Start(WebData web, ListData list, ItemData item, SPWorkflowAssociation association, string eventData)
        {
            if (association == null) throw new ArgumentNullException(nameof(association));
            lock (Store.Sync)
            {
                var now = DateTime.Now;
                lastCreated = now > lastCreated ? now : lastCreated.AddTicks(1);
                var wf = new SPWorkflow
                {
                    Web = web, List = list, ItemId = item?.Id ?? 0, AssociationId = association.Id, InstanceId = Guid.NewGuid(), Created = lastCreated, EventData = eventData,
                    InternalState = association.Faulting ? SPWorkflowState.Running | SPWorkflowState.Faulting : SPWorkflowState.Completed,
                };
                (item != null ? item.Workflows : web.Workflows).Add(wf);
                return wf;
            }
        }

        public void Dispose() { }
    }
}
