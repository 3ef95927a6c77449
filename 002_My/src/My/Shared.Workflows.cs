/*
 * Lists the workflow associations reachable from a SharePoint web, finds the running workflows of
 * one association, reads that association's configuration XML and turns it into parameter
 * descriptions, and builds initiation data XML from parameter values. GetWorkFlowInfos produces
 * WorkflowAssociationInfo records tagged as site, list or content-type associations, and
 * GetWorkflows uses that tag to choose where to look for instances.
 * GetWorkflowAssociationPropertiesInfo chains GetWorkflowConfigXml with the string overload, so a
 * missing association or config file becomes a null result rather than an exception. The parameter
 * infos it returns are the input the event-data XML builders expect. All members are static and
 * share no state.
 */
namespace My
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Text;
    using System.Xml;
    using Microsoft.SharePoint;
    using Microsoft.SharePoint.Workflow;

    public static partial class Shared
    {
        /// <summary>
        /// Gets SharePoint web's workflows.
        /// </summary>
        /// <param name="spWeb">SharePoint web.</param>
        /// <param name="onlyForRun">Get workflows only for allow manual.</param>
        public static WorkflowAssociationInfo[] GetWorkFlowInfos(SPWeb spWeb, bool onlyForRun)
        {
            // список рабочих процессов, разделенных по типу
            if (spWeb == null)
            {
                // A null web yields an empty array rather than null, so callers can enumerate the
                // result without checking.
                return new WorkflowAssociationInfo[0];
            }


            // рабочие процессы сайта
            WorkflowAssociationInfo[] workflowInfoArraySite =
                (from spWorkflowAssociation in spWeb.WorkflowAssociations.Cast<SPWorkflowAssociation>()
                 select new WorkflowAssociationInfo() { mWorkflowType = WorkflowType.Site, mSPWorkflowAssociation = spWorkflowAssociation }).ToArray();

            // все список web-сайта
            WorkflowAssociationInfo[] workflowInfoArrayList =
                (from list in GetLists(spWeb).Select(list =>
                                              new
                                                  {
                                                      list,
                                                      workflowInfos =
                                (from spWorkflowAssociation in list.WorkflowAssociations.Cast<SPWorkflowAssociation>()
                                 select
                                     new WorkflowAssociationInfo() { mWorkflowType = WorkflowType.List, mSPWorkflowAssociation = spWorkflowAssociation, mSPList = list })
                                                          .ToArray()
                                                  })
                 from it in list.workflowInfos
                 select it).ToArray();

            // рабочие процессы типов контента всех списков сайта
            WorkflowAssociationInfo[] workflowInfoArrayContentTypeList =
                (from e in GetLists(spWeb).Where(spList => spList.ContentTypesEnabled).Select(spList => new
                     {
                         spList,
                         tryListContentTypes = new Func<SPContentType[]>(() =>
                                    {
                                        // Reading a list's content types can throw; any exception
                                        // is swallowed here and null returned, so that list is
                                        // dropped by the following Where instead of aborting the
                                        // whole scan.
                                        try
                                        {
                                            // The content types are copied into an array at once,
                                            // so a failure surfaces inside this try rather than
                                            // later, during the query over their associations.
                                            return spList.ContentTypes.Cast<SPContentType>().ToArray();
                                        }
                                        catch
                                        {
                                        }
                                        // Null marks the list as unreadable; the Where just after
                                        // this lambda filters on it.
                                        return null;
                                    })()
                     }).Where(info => info.tryListContentTypes != null)
                                            select
                                                    new
                                                        {
                                                            // Each list is carried along with its content types,
                                                            // so every content-type association can record both
                                                            // the list and the content type it came from.
                                                            e.spList,
                                                            workflowInfos =
                                                    from spContentType in e.tryListContentTypes.Cast<SPContentType>()
                                                     from spWorkflowAssociation in
                                                             spContentType.WorkflowAssociations.Cast<SPWorkflowAssociation>()
                                                     select
                                                             new WorkflowAssociationInfo()
                                                                 {
                                                                     // Content-type associations keep the list as well as
                                                                     // the content type, because GetWorkflows looks up
                                                                     // their instances through that list's items.
                                                                     mWorkflowType = WorkflowType.ContentType,
                                                                     mSPWorkflowAssociation = spWorkflowAssociation,
                                                                     mSPList = e.spList,
                                                                     mSPContentType = spContentType,
                                                                 },
                                                        }
                          ).SelectMany(e => from it in e.workflowInfos select it).ToArray();

            // соединение списков рабочих процессов
            WorkflowAssociationInfo[][] workflowInfoArrayWebLists = { workflowInfoArraySite, workflowInfoArrayList, workflowInfoArrayContentTypeList };
            // конечный результирующий список рабочих процессов - сортированный по имени
            var workflowInfoArrayOut =
                    (from it2 in workflowInfoArrayWebLists from it in it2 where onlyForRun ? it.mSPWorkflowAssociation.AllowManual : true orderby it.mSPWorkflowAssociation.Name select it).ToArray();
            // The three groups are joined in the order site, list, content type, then filtered and
            // sorted by association name. With onlyForRun true only associations whose AllowManual
            // is set remain; with false every association is kept. Duplicates are not removed, and
            // OrderBy is stable, so associations with equal names keep the group order.
            return workflowInfoArrayOut;
        }

        /// <summary>
        /// Gets SharePoint workflows.
        /// </summary>
        /// <param name="spSite">SharePoint site.</param>
        /// <param name="spWeb">SharePoint web.</param>
        /// <param name="workflowInfo">Workflow info.</param>
        public static SPWorkflow[] GetWorkflows(SPSite spSite, SPWeb spWeb, WorkflowAssociationInfo workflowInfo)
        {
            // Chooses where to search from the type GetWorkFlowInfos recorded. In each case
            // instances are matched to the association only by AssociationId.
            switch (workflowInfo.mWorkflowType)
            {
                case WorkflowType.Site:
                    {
                        // Site associations are searched among the workflows of the web itself.
                        return (from it in spWeb.Workflows.Cast<SPWorkflow>() where it.AssociationId == workflowInfo.mSPWorkflowAssociation.Id select it).ToArray();
                    }
                case WorkflowType.List:
                    {
                        // List associations are searched by enumerating every item of the stored
                        // list and each item's workflows, so the cost grows with the number of
                        // items in the list.
                        return
                                (from it2 in (from SPListItem spListItem in workflowInfo.mSPList.Items select spListItem).SelectMany(spListItem => spListItem.Workflows.Cast<SPWorkflow>())
                                 where it2.AssociationId == workflowInfo.mSPWorkflowAssociation.Id
                                 select it2).ToArray();
                    }
                case WorkflowType.ContentType:
                    {
                        // Content-type associations scan the same list items as the list case. The
                        // stored content type is not used as a filter; the association Id alone
                        // selects the instances.
                        return
                                (from it2 in (from SPListItem spListItem in workflowInfo.mSPList.Items select spListItem).SelectMany(spListItem => spListItem.Workflows.Cast<SPWorkflow>())
                                 where it2.AssociationId == workflowInfo.mSPWorkflowAssociation.Id
                                 select it2).ToArray();
                    }
                default:
                    {
                        // Any other type value yields an empty array.
                        return new SPWorkflow[0];
                    }
            }
        }

        /// <summary>
        /// Gets workflow configuration xml.
        /// </summary>
        /// <param name="spWeb">SharePoint web.</param>
        /// <param name="spWorkflowAssociation">SharePoint workflow association.</param>
        public static string GetWorkflowConfigXml(SPWeb spWeb, SPWorkflowAssociation spWorkflowAssociation)
        {
            if (spWorkflowAssociation == null)
            {
                // A null association has no config to find, so null is returned before the web is
                // touched.
                return null;
            }
            try
            {
                // The configuration files are looked for in the web's "Workflows" folder, one
                // subfolder per workflow.
                var spFolderWorkflows = spWeb.GetFolder("Workflows");
                if (spFolderWorkflows.Exists)
                {
                    // проверка всех папок web (рабочих процессов)
                    foreach (var spFolder in spFolderWorkflows.SubFolders.Cast<SPFolder>().ToArray())
                    {
                        // Only the first file in each subfolder whose name ends with
                        // ".xoml.wfconfig.xml" is examined; any further matching files in the same
                        // folder are ignored.
                        var spFile =
                                spFolder.Files.Cast<SPFile>().Where(it => it.Name.EndsWith(".xoml.wfconfig.xml")).FirstOrDefault();
                        if (spFile != null)
                        {
                            if (spFile.Exists)
                            {
                                // проверка соответство по имени
                                byte[] data;
                                // The whole file is read into memory before decoding, so the
                                // encoding can be detected from its first bytes.
                                using (var stream = spFile.OpenBinaryStream())
                                {
                                    data = new byte[stream.Length];
                                    stream.Read(data, 0, (int)stream.Length);
                                }
                                // The bytes are decoded as UTF-8, or as their byte order mark
                                // says, before parsing.
                                var workflowConfigXml = new StreamReader(new MemoryStream(data), Encoding.UTF8, true).ReadToEnd();
                                var xmlDocument = new XmlDocument();
                                // With no resolver, external resources referenced by the document
                                // are not fetched while it loads.
                                xmlDocument.XmlResolver = null;
                                xmlDocument.LoadXml(workflowConfigXml);
                                var nodes = xmlDocument.GetElementsByTagName("Template");
                                // The name is taken from the first Template element anywhere in
                                // the document. A file without one, or a Template without a Name
                                // attribute, throws here; the catch below logs that and the method
                                // returns null.
                                string templateName = nodes[0].Attributes["Name"].Value;
                                // A file matches when its template name equals the association's
                                // name or the name of its base template. Subfolders are checked in
                                // the order they are enumerated, and the first match is returned.
                                if (templateName == spWorkflowAssociation.Name ||
                                    ((spWorkflowAssociation.BaseTemplate != null) &&
                                     (templateName == spWorkflowAssociation.BaseTemplate.Name)))
                                {
                                    // The decoded text is returned, not the raw bytes, so the
                                    // string overload of GetWorkflowAssociationPropertiesInfo can
                                    // parse it directly.
                                    return workflowConfigXml;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                // Failures are logged with the association name against this web and are not
                // rethrown.
                LogOSWriteError("Can't get workflow config." + Environment.NewLine +
                                          "spWorkflowAssociationName=" + (spWorkflowAssociation == null ? "" : spWorkflowAssociation.Name) + ".", spWeb, exc);
            }
            // Null means no Workflows folder, no matching config file, or a failure while reading
            // one.
            return null;
        }

        /// <summary>
        /// Gets SharePoint's workflow association properties info.
        /// </summary>
        /// <param name="spWeb">SharePoint web.</param>
        /// <param name="spWorkflowAssociation">Sharepoint workflow association.</param>
        public static WorkflowAssociationPropertiesInfo GetWorkflowAssociationPropertiesInfo(SPWeb spWeb, SPWorkflowAssociation spWorkflowAssociation)
        {
            var xml = GetWorkflowConfigXml(spWeb, spWorkflowAssociation);
            // When no config XML is found, the string overload returns null, so callers get null
            // rather than an empty info.
            return GetWorkflowAssociationPropertiesInfo(xml);
        }

        /// <summary>
        /// Gets SharePoint's workflow association properties info.
        /// </summary>
        /// <param name="xml">XML workflow configuration.</param>
        public static WorkflowAssociationPropertiesInfo GetWorkflowAssociationPropertiesInfo(string xml)
        {
            if (xml == null)
            {
                // A null config gives a null result, which matches what GetWorkflowConfigXml
                // returns when nothing is found.
                return null;
            }

            // Параметры workflow-а
            var xmlNodeParametersArray = new XmlNode[0];
            // Both arrays start empty, so a config without Initiation/Parameters or
            // Initiation/Fields produces zero parameters instead of failing.
            var xmlNodesFields = new XmlNode[0];
            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
            doc.LoadXml(xml);
            // Only a Parameters element whose parent is named Initiation counts; if several exist,
            // the first one in document order is used.
            var xmlNodeInitiation =
                    doc.GetElementsByTagName("Parameters").Cast<XmlNode>().Where(it => (it.ParentNode != null) && (it.ParentNode.Name == "Initiation")).FirstOrDefault();
            if (xmlNodeInitiation != null)
            {
                xmlNodeParametersArray = xmlNodeInitiation.ChildNodes.Cast<XmlNode>().ToArray();
            }
            // The Fields element is taken under Initiation the same way; its children supply the
            // richer field definitions matched by name below.
            var xmlNodeFields =
                    doc.GetElementsByTagName("Fields").Cast<XmlNode>().Where(it => (it.ParentNode != null) && (it.ParentNode.Name == "Initiation")).FirstOrDefault();
            if (xmlNodeFields != null)
            {
                xmlNodesFields = xmlNodeFields.ChildNodes.Cast<XmlNode>().ToArray();
            }


            // Returns the Value of the first child of the node's first Default element. For
            // <Default>5</Default> that child is a text node and the result is "5". An element
            // child has a null Value, and a missing or empty Default also gives null.
            Func<XmlNode, string> funcGetDefaultValue = (XmlNode xmlNode) =>
                    {
                        var xmlNodeDefaultCollection = xmlNode.ChildNodes.Cast<XmlNode>().Where(it4 => it4.Name == "Default");
                        var xmlNodeDefault = xmlNodeDefaultCollection.FirstOrDefault();
                        if (xmlNodeDefault != null)
                        {
                            var defaultCollection = xmlNodeDefault.ChildNodes.Cast<XmlNode>().Select(it5 => it5.Value);
                            return defaultCollection.FirstOrDefault();
                        }
                        else
                        {
                            return null;
                        }
                    };

            // Builds the choice list from the node's first CHOICES child. Each choice pairs a
            // display text in mVal1 with InnerText in mVal2; for <CHOICE
            // DisplayName="High">1</CHOICE> that is ("High", "1"). Without a DisplayName
            // attribute, mVal1 is the choice node's own Value.
            Func<XmlNode, ValuesGroup<string,string>[]> funcGetChoices = (XmlNode xmlNode) =>
                    {
                        var xmlNodeChoicesCollection = xmlNode.ChildNodes.Cast<XmlNode>().Where(it4 => it4.Name == "CHOICES");
                        var xmlNodeChoices = xmlNodeChoicesCollection.FirstOrDefault();
                        if (xmlNodeChoices != null)
                        {
                            // Choices are returned only when the field node itself, not the
                            // CHOICES element, carries a Format attribute; otherwise the result is
                            // empty even when CHOICES exist.
                            var choicesCheck = xmlNode.Attributes.Cast<XmlAttribute>().Select(it8 => it8.Name).Contains("Format");
                            if (choicesCheck)
                            {
                                var choices = (from XmlNode xmlNodeChoice in xmlNodeChoices.ChildNodes.Cast<XmlNode>() select new ValuesGroup<string,string>() { mVal1 = (((xmlNodeChoice.Attributes == null) || !xmlNodeChoice.Attributes.Cast<XmlAttribute>().Select(it => it.Name).Contains("DisplayName")) ? xmlNodeChoice.Value : xmlNodeChoice.Attributes["DisplayName"].Value), mVal2 = xmlNodeChoice.InnerText }).ToArray();
                                return choices;
                            }
                            else
                            {
                                return new ValuesGroup<string,string>[0];
                            }
                        }
                        else
                        {
                            // Nodes with no CHOICES child get an empty array, never null, so
                            // mChoices can always be enumerated.
                            return new ValuesGroup<string,string>[0];
                        }
                    };

            // Maps a UserSelectionScope attribute to a comma-separated list of principal kinds.
            // "PeopleOnly" gives users and distribution lists, "PeopleAndGroups" adds security and
            // SharePoint groups, and any other value gives null.
            Func<string, string> funcGetSelectionSet = (string userSelectionScope) =>
                    {
                        switch (userSelectionScope)
                        {
                            case "PeopleOnly":
                                {
                                    return "User,DL";
                                }
                            case "PeopleAndGroups":
                                {
                                    return "User,DL,SecGroup,SPGroup";
                                }
                            default:
                                {
                                    return null;
                                }
                        }
                    };

            // параметры workflow-а
            var workflowParameterInfos = (from xmlNodeParameter in xmlNodeParametersArray
                                              select
                                                      new
                                                          {
                                                              // Parameters lacking a Name or Type attribute are
                                                              // dropped at the next Where. Then the matching Field
                                                              // replaces the node used for the remaining
                                                              // attributes. mType is "l" when that node has a List
                                                              // attribute, else its Type, else "s" if the name is
                                                              // in Consts.mUserNames, else null. For a Parameter
                                                              // Name="Priority" Type="System.String" with a Field
                                                              // Name="Priority" Type="Choice", mType is "Choice"
                                                              // and mValueType is "System.String". A
                                                              // SharepointPeopleGroupId that is not an integer
                                                              // makes Convert.ToInt32 throw out of this method.
                                                              // Each default is stored with an empty mVal1, so the
                                                              // XML builders write no attribute text for it.
                                                              xmlNodeParameter,
                                                              attributesNames = xmlNodeParameter.Attributes.Cast<XmlAttribute>().Select(it2 => it2.Name).ToArray(),
                                                          })
                                          .Where(e => e.attributesNames.Contains("Name") && e.attributesNames.Contains("Type"))
                                          // The Field of the same Name under Initiation/Fields, where there is one, gives the type, default,
                                          // choices and people settings; the Parameter's Type stays the value type.
                                          .Select(e => new { valueType = e.xmlNodeParameter.Attributes["Type"].Value, xmlNodeParameter = xmlNodesFields.Where(it => it.Attributes != null && it.Attributes["Name"] != null && it.Attributes["Name"].Value == e.xmlNodeParameter.Attributes["Name"].Value).FirstOrDefault() ?? e.xmlNodeParameter })
                                          .Select(e => new { e.valueType, e.xmlNodeParameter, attributesNames = e.xmlNodeParameter.Attributes.Cast<XmlAttribute>().Select(it2 => it2.Name).ToArray() })
                                          .Select(e => new
                                                           {
                                                               e.xmlNodeParameter,
                                                               e.valueType,
                                                               pair2 = new
                                                                           {
                                                                                   type = e.attributesNames.Contains("List") ? "l" : (e.attributesNames.Contains("Type") ? e.xmlNodeParameter.Attributes["Type"].Value : (e.attributesNames.Contains("Name") && Consts.mUserNames.Contains(e.xmlNodeParameter.Attributes["Name"].Value) ? "s" : null)),
                                                                                   defaultValue = funcGetDefaultValue(e.xmlNodeParameter),
                                                                                   choices = funcGetChoices(e.xmlNodeParameter),
                                                                                   sharepointPeopleGroupId =
                                                                                                           e.attributesNames.Contains("SharepointPeopleGroupId") ? Convert.ToInt32(e.xmlNodeParameter.Attributes["SharepointPeopleGroupId"].Value) : (int?)null,
                                                                                   selectionSet =
                                                                                                           e.attributesNames.Contains("UserSelectionScope") ? funcGetSelectionSet(e.xmlNodeParameter.Attributes["UserSelectionScope"].Value) : null,
                                                                                           },
                                                           })
                                          .Select((e) => new WorkflowAssociationParameterInfo()
                                                         {
                                                                 mName = e.xmlNodeParameter.Attributes["Name"].Value,
                                                                 mType = e.pair2.type,
                                                                 mValueType = e.valueType,
                                                                 mDefaultValue = new ValuesGroup<string,string>() { mVal1 = "", mVal2 = e.pair2.defaultValue },
                                                                 mChoices = e.pair2.choices,
                                                                 mSharepointPeopleGroupId = e.pair2.sharepointPeopleGroupId,
                                                                 mSelectionSet = e.pair2.selectionSet,
                                                         }).ToArray();
            // тип контента.
            var xmlElementTemplate =
                    doc.GetElementsByTagName("Template").Cast<XmlNode>().Where(it => (it.ParentNode != null) && (it.ParentNode.Name == "WorkflowConfig")).FirstOrDefault();
            // The content type id comes from the ContentTypeID attribute of a Template directly
            // under WorkflowConfig; when either is missing it is an empty string, never null.
            string contentTypeId = xmlElementTemplate == null ? "" : (xmlElementTemplate.Attributes.Cast<XmlAttribute>().Select(it => it.Name).Contains("ContentTypeID") ? xmlElementTemplate.Attributes["ContentTypeID"].Value : "");

            // The result holds the parameter infos in document order, possibly empty, together
            // with the content type id.
            return new WorkflowAssociationPropertiesInfo()
                   {
                           mContentTypeId = contentTypeId,
                           mWorkflowAssociationParameterInfos = workflowParameterInfos,
                   };
        }

        /// <summary>
        /// Gets workflow initiation data xml from parameter values.
        /// </summary>
        /// <param name="installedSharepointProductsNames">Names of installed SharePoint products.</param>
        /// <param name="workflowParameterInfos">Workflow parameters.</param>
        /// <param name="workflowParamValues">Parameter values by parameter name.</param>
        public static string GetWorkflowAssociationPropertiesEventDataXmlFromValues(string[] installedSharepointProductsNames, WorkflowAssociationParameterInfo[] workflowParameterInfos, Dictionary<string, ValuesGroup<string,string>> workflowParamValues)
        {
            // The extended format is chosen when any parameter's mType is listed in
            // Consts.mWorkflowParamTypesExtended, or when any installed product name appears in
            // Consts.mSharepointProductsNamesAdvancedWorkflowInitiationDataXml; otherwise the
            // plain format is used.
            var extendedParams = (workflowParameterInfos.Where(it => Consts.mWorkflowParamTypesExtended.Contains(it.mType)).Count() > 0) ||
                (installedSharepointProductsNames.Where(it => Consts.mSharepointProductsNamesAdvancedWorkflowInitiationDataXml.Contains(it)).Count() > 0);
            return GetWorkflowAssociationPropertiesEventDataXmlFromValues(extendedParams, workflowParameterInfos, workflowParamValues);
        }

        /// <summary>
        /// Takes the format choice directly, for callers that have already decided it.
        /// </summary>
        public static string GetWorkflowAssociationPropertiesEventDataXmlFromValues(bool extendedParams, WorkflowAssociationParameterInfo[] workflowParameterInfos, Dictionary<string, ValuesGroup<string,string>> workflowParamValues)
        {
            // Writes one element per parameter, in the order of workflowParameterInfos, inside
            // either the dfs:myFields/dfs:dataFields/d:SharePointListItem_RW wrapper with a "d:"
            // prefix, or a plain Data element. A value from workflowParamValues wins over the
            // parameter's mDefaultValue. mVal1, when not empty, is placed inside the start tag as
            // attribute text, and mVal2 becomes the element content. For parameter "Priority" with
            // value ("", "1") the plain form gives " <Priority>1</Priority>" and the extended form
            // gives " <d:Priority>1</d:Priority>". A null mVal2 leaves the element empty.
            var xmlStr =
                    (extendedParams ? "<dfs:myFields xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns:dms=\"http://schemas.microsoft.com/office/2009/documentManagement/types\" xmlns:dfs=\"http://schemas.microsoft.com/office/infopath/2003/dataFormSolution\" xmlns:q=\"http://schemas.microsoft.com/office/infopath/2009/WSSList/queryFields\" xmlns:d=\"http://schemas.microsoft.com/office/infopath/2009/WSSList/dataFields\" xmlns:ma=\"http://schemas.microsoft.com/office/2009/metadata/properties/metaAttributes\" xmlns:pc=\"http://schemas.microsoft.com/office/infopath/2007/PartnerControls\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\"><dfs:queryFields /><dfs:dataFields><d:SharePointListItem_RW>" : "<Data>") +
                    Environment.NewLine +
                    ArrayToString((from pair in workflowParameterInfos
                                     select new { pair, parameterName = pair.mName })
                    .Select(e => new { parameter = e, parameterValue = workflowParamValues.Keys.Contains(e.parameterName) ? workflowParamValues[e.parameterName] : e.pair.mDefaultValue })
                            .Select(e => " <" + (extendedParams ? "d:" : "") + e.parameter.parameterName + (string.IsNullOrEmpty(e.parameterValue.mVal1) ? "" : (" " + e.parameterValue.mVal1)) + ">" + e.parameterValue.mVal2 + "</" + (extendedParams ? "d:" : "") + e.parameter.parameterName + ">").ToArray(),
                            Environment.NewLine) +
                    Environment.NewLine +
                    (extendedParams ? "</d:SharePointListItem_RW></dfs:dataFields></dfs:myFields>" : "</Data>");
            // The text is returned as built; it is not parsed or checked for well-formedness here.
            return xmlStr;
        }
    }
}
