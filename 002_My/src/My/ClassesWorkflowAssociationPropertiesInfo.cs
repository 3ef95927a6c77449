/*
 * Plain data holders describing workflow association parameters for a content type: name, types, a
 * default and choices as string pairs, and an optional people-group id.
 */
using Microsoft.SharePoint.Workflow;
using Microsoft.SharePoint;

namespace My
{
    public class WorkflowAssociationPropertiesInfo
    {
        public string mContentTypeId;
        public WorkflowAssociationParameterInfo[] mWorkflowAssociationParameterInfos;
    }

    public class WorkflowAssociationParameterInfo
    {
        public string mName;
        public string mType;
        public string mValueType;
        public ValuesGroup<string, string> mDefaultValue;
        public ValuesGroup<string, string>[] mChoices;
        public int? mSharepointPeopleGroupId;
        public string mSelectionSet;
    }
}
