/*
 * Builds an edit form for the workflow association parameters of the item being created and saves
 * the edited values back into that item's shared state. Page_Load reads the parameter definitions
 * and current values from the current UserControlNewItem state and picks an editor for each
 * parameter from its value type and parameter type. For every editor it stores a closure, at the
 * same index, that later reads the edited value. btnSave_Click runs those closures to rebuild the
 * value dictionary and the event data XML, then closes the dialog the way btnCancel_Click does.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Xml;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.Workflow;
using Microsoft.SharePoint.WebPartPages;
using Microsoft.SharePoint.Security;



namespace NorraNo.ControlTemplates.NorraNo
{
    /// <summary>
    /// Dialog control whose parameter definitions, current values and saved results all live in the
    /// shared UserControlNewItem state rather than in fields of its own.
    /// </summary>
    public class UserControlWorkflowParameters : global::My.UserControlWithCheckRightsAndAdditionalProperties
    {
        protected Table Table1;
        protected Table tblPageItems;
        protected Button btnSave;
        protected Label Label1;
        protected Button btnCancel;

        /// <summary>
        /// Looked up again on every access: the page parameter holding the static-variables GUID
        /// selects the stored variables, and their Current instance is the new-item control this
        /// dialog edits.
        /// </summary>
        UserControlNewItem UserControlNewItemCurrent
        {
            get
            {
                return UserControlNewItem.mStaticVariables.GetVariables(My.Shared.GetPageParams(Request)[My.Consts.PageParametersNames.mStaticVariablesGuid]).Current;
            }
        }

        /// <summary>
        /// Parameter definitions; an index into this array is the same index used in
        /// mWorkflowParametersGetValues and in the order of the rendered rows.
        /// </summary>
        My.WorkflowAssociationParameterInfo[] mWorkflowParameterInfos
        {
            get
            {
                return UserControlNewItemCurrent.mWorkflowAssociationPropertiesInfo.mWorkflowAssociationParameterInfos;
            }
        }

        /// <summary>
        /// One reader per parameter, filled in Page_Load and called in btnSave_Click; each returns
        /// a pair whose mVal2 is the stored value and whose mVal1 holds extra attribute text, which
        /// only URL parameters fill.
        /// </summary>
        Func<global::My.ValuesGroup<string, string>>[] mWorkflowParametersGetValues;

        /// <summary>
        /// Creates the editors on every request, postbacks included, so the dynamic controls exist
        /// again and get their posted values back before the Save click handler reads them.
        /// </summary>
        protected void Page_Load(object sender, EventArgs e)
        {
            var mSelectedWorkflowInfo = UserControlNewItemCurrent.mSelectedWorkflowInfo;

            mWorkflowParametersGetValues = new Func<global::My.ValuesGroup<string, string>>[mWorkflowParameterInfos.Length];

            // Separating controls to panels by input form sections
            var lstTableRows = new List<TableRow>();

            for (int ind = 0; ind < mWorkflowParameterInfos.Length; ind++)
            {
                var workflowParameterName = mWorkflowParameterInfos[ind].mName;
                var workflowParameterValueType = mWorkflowParameterInfos[ind].mValueType;
                var workflowParameterType = mWorkflowParameterInfos[ind].mType;
                // Stored pair for this parameter; mVal2 carries the value in a format that depends
                // on the type (choice value, accounts XML, URL, assignment XML, "1"/"0", date
                // string).
                var workflowParameterValue = this.UserControlNewItemCurrent.mWorkflowParamValues[workflowParameterName];
                var workflowParameterSharePointPeopleGroupId = mWorkflowParameterInfos[ind].mSharepointPeopleGroupId;
                var workflowParameterChoices = mWorkflowParameterInfos[ind].mChoices;
                var workflowParameterSelectionSet = mWorkflowParameterInfos[ind].mSelectionSet;

                // Controls
                Control[] lstControls = { new Label { Text = "NULL"} };

                // Value types are compared as full type name strings such as "System.String";
                // string parameters are then split further by their SharePoint field type.
                if (workflowParameterValueType == typeof(String).FullName)
                {
                    switch (workflowParameterType)
                    {
                        case "Choice":

                            var tmp4 = new DropDownList();
                            // Leading empty entry lets the user pick no value, which saves as "".
                            tmp4.Items.Add(new ListItem { Text = "", Value = "" });
                            tmp4.Items.AddRange(workflowParameterChoices.Select(it => new ListItem { Text = it.mVal1, Value = it.mVal2 }).ToArray());
                            // Selects the item whose Value equals the stored value; with choices
                            // (Alpha,A),(Beta,B) and stored "B" the list is "",A,B and the index
                            // is 2, while no match yields IndexOf(null) = -1.
                            tmp4.SelectedIndex = tmp4.Items.Cast<ListItem>().ToList().IndexOf(tmp4.Items.Cast<ListItem>().Where(it => it.Value == workflowParameterValue.mVal2).FirstOrDefault());
              
                            lstControls = new[] { tmp4 };
                            mWorkflowParametersGetValues[ind] = () => new global::My.ValuesGroup<string, string> { mVal1 = "", mVal2 = tmp4.SelectedItem == null ? "" : tmp4.SelectedItem.Value };
                            
                            break;

                        case "UserMulti":

                            // People picker limited by the selection set and, when a group id
                            // exists, by that SharePoint group; -1 is passed when there is none.
                            var tmp = new PeopleEditor
                            {
                                SelectionSet = workflowParameterSelectionSet,
                                SharePointGroupID = workflowParameterSharePointPeopleGroupId == null ? -1 : workflowParameterSharePointPeopleGroupId.Value
                            };
                            tmp.Rows = 1;
                            tmp.PlaceButtonsUnderEntityEditor = false;

                            // Stored accounts XML is turned into account ids, resolved and loaded
                            // as entities; Save converts the resolved entities back into the same
                            // XML format.
                            tmp.UpdateEntities(tmp.ResolveAccountsByArrKeys(My.Shared.ConvertXmlAccountsInfoToAccountIds(workflowParameterValue.mVal2)));

                            lstControls = new PeopleEditor[] { tmp };
                            mWorkflowParametersGetValues[ind] = () => new global::My.ValuesGroup<string, string>
                            {
                                mVal1 = "",
                                mVal2 = My.Shared.ConvertAccountEntitiesToXmlAccountsInfo(tmp.ResolvedEntities.Cast<PickerEntity>().ToArray())
                            };
                            break;

                        case "URL":

                            // For URLs, mVal1 is raw attribute text, e.g. Description="Home", so
                            // it is parsed by wrapping it in a dummy element: <tmp
                            // Description="Home"></tmp> gives "Home", and empty text gives "".
                            var tmp2 = (ControlUrlPicker) this.LoadControl("~/" + My.Shared.GetControlsFolderRealtivePath() + "/NorraNo/ControlUrlPicker.ascx");

                            var doc = new XmlDocument { XmlResolver = null };
                            doc.LoadXml("<tmp " + workflowParameterValue.mVal1 + "></tmp>");
                            var valueDescription = doc.ChildNodes[0].Attributes.Cast<XmlAttribute>().Select(it => it.Name).Contains("Description") ? doc.ChildNodes[0].Attributes["Description"].Value : "";

                            tmp2.UrlValue = new global::My.ValuesGroup<string, string>
                            {
                                mVal1 = valueDescription,
                                mVal2 = workflowParameterValue.mVal2
                            };
                            lstControls = new[] { tmp2 };
                            mWorkflowParametersGetValues[ind] = () => new global::My.ValuesGroup<string, string>
                            {
                                // Written back as attribute text, escaped so quotes or ampersands
                                // in the description still parse when the form is opened again.
                                mVal1 = "Description=\"" + System.Security.SecurityElement.Escape(tmp2.UrlValue.mVal1) + "\"",
                                mVal2 = tmp2.UrlValue.mVal2
                            };
                            break;

                        case "HybridUser":

                            // mVal2 holds a sequence of d:Assignment elements without a root, so
                            // it is wrapped in a root declaring the d and pc prefixes before
                            // parsing.
                            var tmp3 = (ControlAssignmentStages) this.LoadControl("~/" + My.Shared.GetControlsFolderRealtivePath() + "/NorraNo/ControlAssignmentStages.ascx");

                            tmp3.ChoicesAssigments = workflowParameterChoices;
                            if (!String.IsNullOrEmpty(workflowParameterValue.mVal2))
                            {
                                var doc2 = new XmlDocument { XmlResolver = null };
                                doc2.LoadXml("<tmp xmlns:d=\"http://schemas.microsoft.com/office/infopath/2009/WSSList/dataFields\" xmlns:pc=\"http://schemas.microsoft.com/office/infopath/2007/PartnerControls\" >" + workflowParameterValue.mVal2 + "</tmp>");
                                // For each child element takes the inner XML of its first
                                // d:Assignee and the text of its first d:AssignmentType, each null
                                // when absent, as one assignee/type pair.
                                tmp3.AssigmentStageValues = doc2.ChildNodes[0].ChildNodes.Cast<XmlNode>().Select(it => new { it, assigneeValue = it.ChildNodes.Cast<XmlNode>().Where(it2 => it2.Name == "d:Assignee").Select(it2 => it2.InnerXml).FirstOrDefault() }).Select(it => new { it, assigmentTypeValue = it.it.ChildNodes.Cast<XmlNode>().Where(it2 => it2.Name == "d:AssignmentType").Select(it2 => it2.InnerText).FirstOrDefault() }).Select(it => new global::My.ValuesGroup<string, string>
                                {
                                    mVal1 = it.it.assigneeValue,
                                    mVal2 = it.assigmentTypeValue
                                }).ToArray();
                            }
                            lstControls = new[] { tmp3 };
                            mWorkflowParametersGetValues[ind] = () => new global::My.ValuesGroup<string, string>
                            {
                                // Rebuilds each pair as a d:Assignment with Stage fixed at 0 and
                                // joins them with no separator; the assignee goes in as raw XML,
                                // matching how it was read, while the type text is escaped.
                                mVal1 = "",
                                mVal2 = My.Shared.ArrayToString(tmp3.AssigmentStageValues.Select(it => "<d:Assignment><d:Assignee>" + it.mVal1 + "</d:Assignee><d:Stage>0</d:Stage><d:AssignmentType>" + System.Security.SecurityElement.Escape(it.mVal2) + "</d:AssignmentType></d:Assignment>").ToArray(), "")
                            };
                            break;

                        default:
                            // Any other string field type is edited as plain multi-line text.
                            var tmp5 = new TextBox
                            {
                                CssClass = "ms-input",
                                Rows = 3,
                                TextMode = TextBoxMode.MultiLine,
                                Text = workflowParameterValue.mVal2
                            };
                            lstControls = new[] { tmp5 };
                            mWorkflowParametersGetValues[ind] = () => new global::My.ValuesGroup<string, string>
                            {
                                mVal1 = "",
                                mVal2 = tmp5.Text
                            };
                            break;
                    }
                }
                else if (workflowParameterValueType == typeof(Double).FullName)
                {
                    var tmp = new TextBox
                    {
                        CssClass = "ms-input",
                        Text = workflowParameterValue.mVal2
                    };
                    lstControls = new[] { tmp };
                    // Text is parsed as a double on save and converted back to a string by the
                    // shared helpers.
                    mWorkflowParametersGetValues[ind] = () => new global::My.ValuesGroup<string, string>
                    {
                        mVal1 = "",
                        mVal2 = My.Shared.ToString(My.Shared.TryParse<Double>(tmp.Text))
                    };
                }
                else if (workflowParameterValueType == typeof(Boolean).FullName)
                {
                    // Only a stored "1" shows as checked; save writes "1" or "0".
                    var tmp = new CheckBox
                    {
                        CssClass = "ms-input",
                        Checked = workflowParameterValue.mVal2 == "1"
                    };
                    lstControls = new[] { tmp };
                    mWorkflowParametersGetValues[ind] = () => new global::My.ValuesGroup<string, string>
                    {
                        mVal1 = "",
                        mVal2 = tmp.Checked ? "1" : "0"
                    };
                }
                else if (workflowParameterValueType == typeof(DateTime).FullName)
                {
                    // The group name includes the index so the two radio buttons of different date
                    // parameters don't form one group.
                    var tmp1 = new RadioButton
                    {
                        ID = "rbnToday",
                        CssClass = "ms-input",
                        GroupName = "grp" + ind,
                        Text = "Today"
                    };
                    var tmp2 = new RadioButton
                    {
                        ID = "rbnSelectedDate",
                        CssClass = "ms-input",
                        GroupName = "grp" + ind,
                        Text = "Selected date and time"
                    };
                    var tmp3 = (ControlDateTime)this.LoadControl("~/" + My.Shared.GetControlsFolderRealtivePath() + "/NorraNo/ControlDateTime.ascx");

                    tmp3.MonthVisible = false;
                    tmp3.DaysVisible = false;

                    // The stored value is either the special "today" constant or an ISO 8601 date
                    // string.
                    if (workflowParameterValue.mVal2 == My.Consts.mWorkflowParametersCstToday)
                    {
                        tmp1.Checked = true;
                    }
                    else
                    {
                        tmp2.Checked = true;
                        // An unparsable date is ignored, leaving the picker at its default while
                        // "Selected date and time" stays checked.
                        try
                        {
                            tmp3.SelectedDate = SPUtility.CreateDateTimeFromISO8601DateTimeString(workflowParameterValue.mVal2);
                        }
                        catch { }
                    }

                    lstControls = new Control[] { tmp1, tmp2, tmp3 };
                    // Save writes the "today" constant when that option is checked, otherwise the
                    // picker's date as ISO 8601.
                    mWorkflowParametersGetValues[ind] = () => new global::My.ValuesGroup<string, string>
                    {
                        mVal1 = "",
                        mVal2 = tmp1.Checked ? My.Consts.mWorkflowParametersCstToday : SPUtility.CreateISO8601DateTimeFromSystemDateTime(tmp3.SelectedDate)
                    };
                }

                // Panels
                {
                    // Each parameter gets a standard SharePoint input section titled "Name:", with
                    // an input control hosting its editor controls, placed in its own table row.
                    var inputFormSection = (InputFormSection)this.LoadControl("~/_controltemplates/InputFormSection.ascx");
                    inputFormSection.Template_Title = new My.TemplateControl(new Label { Text = workflowParameterName + ":" });

                    {
                        var tmp = (InputFormControl)this.LoadControl("~/_controltemplates/InputFormControl.ascx");
                        inputFormSection.Template_InputFormControls = new My.TemplateControl(tmp);
                        tmp.Template_Control = new My.TemplateControl(lstControls);
                        lstTableRows.Add(new TableRow { Cells = { new TableCell { Controls = { inputFormSection } } } });
                    }
                }
            }

            // Rows are added after the loop, in the order of the parameter definitions.
            this.tblPageItems.Rows.AddRange(lstTableRows.ToArray());
        }

        protected void btnSave_Click(object sender, EventArgs e)
        {
            // Replaces the whole value dictionary: each parameter name maps to what its reader
            // returns now, from the posted control state; duplicate names would make ToDictionary
            // throw.
            this.UserControlNewItemCurrent.mWorkflowParamValues = mWorkflowParameterInfos.Select((p, ind2) => ind2)
                .Select(ind => new { ind, workflowParameter = mWorkflowParameterInfos[ind] })
                .Select(it => new { it, selectedValue = mWorkflowParametersGetValues[it.ind]() })
                .Select(it2 => new global::My.ValuesGroup<string, global::My.ValuesGroup<string, string>> { mVal1 = it2.it.workflowParameter.mName, mVal2 = it2.selectedValue })
                .ToDictionary(p => p.mVal1, el => el.mVal2);
            // Event data XML is regenerated from the definitions and the new values so both parts
            // of the shared state agree.
            this.UserControlNewItemCurrent.mTxtEventDataText = My.Shared.GetWorkflowAssociationPropertiesEventDataXmlFromValues(mSPWebCurrent, mListsLevel, this.mWorkflowParameterInfos, this.UserControlNewItemCurrent.mWorkflowParamValues);

            // Values are already stored in the shared state, so saving ends by closing the dialog
            // the same way Cancel does.
            this.btnCancel_Click(null, null);
        }

        protected void btnCancel_Click(object sender, EventArgs e)
        {
            // Only registers a startup script that closes the dialog; nothing is written back, so
            // the earlier values stay.
            My.JavaScriptBuilder.SetStartupScript(this, this.Page, My.JavaScriptBuilder.CodeDoCloseDialog());
        }
    }
}
