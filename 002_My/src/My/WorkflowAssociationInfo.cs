/*
 * Describes a workflow association together with its list, content type and workflow kind, and
 * compares two such descriptions. == compares kind and association id. It also compares list and
 * content type ids, but only when the left side has them. != negates ==, and a null on either side
 * falls back to object.Equals. EqualsWithoutAssociation ignores the association and content type.
 */
using System;
using Microsoft.SharePoint.Workflow;
using Microsoft.SharePoint;

namespace My
{
    public class WorkflowAssociationInfo
    {
        public SPWorkflowAssociation mSPWorkflowAssociation;
        public SPList mSPList;
        public SPContentType mSPContentType;
        public WorkflowType mWorkflowType;

        public static bool EqualsWithoutAssociation(WorkflowAssociationInfo first, WorkflowAssociationInfo second)
        {
            // Other kinds match on kind alone. List and ContentType kinds also need equal list
            // ids, so both mSPList fields must be set for them.
            return first.mWorkflowType == second.mWorkflowType &&
                (first.mWorkflowType != WorkflowType.List && first.mWorkflowType != WorkflowType.ContentType ? 
                    true : 
                    first.mSPList.ID == second.mSPList.ID);
        }

        public static bool operator !=(WorkflowAssociationInfo workflowAssociationInfo1, WorkflowAssociationInfo workflowAssociationInfo2)
        {
            return !(workflowAssociationInfo1 == workflowAssociationInfo2);
        }

        public static bool operator ==(WorkflowAssociationInfo workflowAssociationInfo1, WorkflowAssociationInfo workflowAssociationInfo2)
        {
            // object.Equals is used instead of == so the check does not call this operator again
            // and recurse.
            if (!object.Equals(workflowAssociationInfo1, null) && !object.Equals(workflowAssociationInfo2, null))
            {
                // Only the left side decides whether list and content type are compared; e.g. a
                // left side with null mSPList matches any list on the right.
                return
                    workflowAssociationInfo1.mWorkflowType == workflowAssociationInfo2.mWorkflowType && 
                    workflowAssociationInfo1.mSPWorkflowAssociation.Id == workflowAssociationInfo2.mSPWorkflowAssociation.Id && 
                    (workflowAssociationInfo1.mSPList != null ? 
                        workflowAssociationInfo1.mSPList.ID == workflowAssociationInfo2.mSPList.ID : 
                        true) && 
                    (workflowAssociationInfo1.mSPContentType == null ?
                        true
                        :
                        workflowAssociationInfo1.mSPContentType.Id == workflowAssociationInfo2.mSPContentType.Id);
            }
            // Reached when either side is null: true only when both are null.
            return object.Equals(workflowAssociationInfo1, workflowAssociationInfo2);
        }
    }
}
