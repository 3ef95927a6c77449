/*
 * Serves the new, edit and display form for one item of a scheduled-workflow task list in
 * SharePoint, as a user control inside a web part. Page_Load picks the dialog mode from the
 * request and fills a chain of dropdowns: site, workflow association, list, view, field and list
 * item. For an existing item, LoadFromSpListItem then loads the item's columns back into the
 * controls. Most form state lives in Int_ fields of the object that mStaticVariables returns for
 * this control's ViewState, and the wrapper properties read and write that object rather than the
 * current one. The selection properties are chained: assigning one to itself refills the next
 * dropdown and reassigns the next property the same way. Saving checks the inputs in a fixed
 * order, turns the controls into column values with LoadToSpListItem, adds or updates the item and
 * redirects to the task list.
 */
namespace NorraNo.ControlTemplates.NorraNo
{
    using System.Linq;
    using Microsoft.SharePoint;
    using Microsoft.SharePoint.Utilities;
    using My;
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Web.UI;
    using System.Web.UI.WebControls;

    public class UserControlNewItem : My.UserControlWithCheckRightsAndAdditionalProperties
    {
        /// <summary>
        /// Static, so one manager serves every instance of this control in the process.
        /// GetVariables(ViewState) hands back the UserControlNewItem that Page_Load registered with
        /// SetVariables on the form's first request. The wrapper properties below read and write
        /// its Int_ fields, and btnCancel_Click lets the set go with RemoveVariables.
        /// </summary>
        public static AspStaticVariablesManager<UserControlNewItem> mStaticVariables = new AspStaticVariablesManager<UserControlNewItem>();
        /// <summary>
        /// Marker text that GetListItemTextFromScheduleString puts into Month and Year entries for
        /// a last-day-of-month time. PeriodicityDescription replaces it with the lower-case "last".
        /// </summary>
        private const string mLastDayName = "Last";

        /// <summary>
        /// Backing fields for the wrapper properties. They are read and written only through
        /// GetVariables(this.ViewState), never directly on this.
        /// </summary>
        private UserControlNewItem Int_Current;
        private My.ListDialogType Int_ListDialogType;
        private string Int_TaskNameOpened;
        private CheckBox[] Int_ControlsDaysOfWeek;
        private int? Int_SelectedListItemId;
        private WorkflowAssociationPropertiesInfo Int_WorkflowAssociationPropertiesInfo;

        protected HiddenField hidBtnFieldInsertTemplate;
        protected HiddenField hidWebRelativeUrl;
        protected HiddenField hidStaticVariablesGuid;
        protected Table tblMain;
        protected TableRow tblRowDisp1;
        protected UserControl InputFormSection4;
        protected UserControl InputFormControl1;
        protected Label lblDispTaskName;
        protected TableRow tblRowDisp2;
        protected UserControl InputFormSection5;
        protected UserControl crlDispSites;
        protected Label lblDispSites;
        protected UserControl InputFormControl2;
        protected Label lblDispWorkFlows;
        protected UserControl InputFormControl30;
        protected Label Label2;
        protected Label lblAlwaysRunLastVersion;
        protected Panel pnlDispRunParallel;
        protected Label Label3;
        protected Label lblRunParallel;
        protected UserControl crlDispWorkflowType;
        protected Label lblDispWorkflowType;
        protected UserControl crlDispContentType;
        protected Label lblDispContentType;
        protected UserControl crlDispLists;
        protected Label lblDispList;
        protected UserControl crlDispListView;
        protected Label lblDispListViews;
        protected UserControl crlDispListItems;
        protected Label lblDispListItemsType;
        protected Label lblDispListItemOne;
        protected Label lblDispListItemsQuery;
        protected TableRow tblRowDisp3EventData;
        protected UserControl InputFormSection6;
        protected UserControl InputFormControl3;
        protected Label lblDispWorkflowEventData;
        protected TableRow tblRowDisp4;
        protected UserControl InputFormSection7;
        protected UserControl crlDispTriggers;
        protected Label lblDispTriggers;
        protected TableRow tblRowDisp5;
        protected UserControl InputFormSection8;
        protected UserControl crlDispAccount;
        protected Label lblDispUserAccount;
        protected TableRow tblRowEdit1;
        protected UserControl InputFormSection1;
        protected Panel pnlDescriptionTask;
        protected UserControl crlTaskName;
        protected TextBox txtTaskName;
        protected Label lblTxtTaskNameError;
        protected TableRow tblRowEdit2;
        protected UserControl InputFormSection10;
        protected Panel pnlDescriptionWorkflowListListItem;
        protected UserControl crlEditSites;
        protected DropDownList cmbSites;
        protected UserControl InputFormControl4;
        protected DropDownList cmbWorkFlowAssociations;
        protected CheckBox chkAlwaysRunLastVersion;
        protected Panel pnlEditRunParallel;
        protected CheckBox chkRunParallel;
        protected Label lblCmbWorkFlowsError;
        protected UserControl crlEditWorkflowType;
        protected Label lblEditWorkflowType;
        protected UserControl crlEditContentType;
        protected Label lblEditContentType;
        protected UserControl crlEditLists;
        protected Label lblEditList2;
        protected Label lblEditList1;
        protected DropDownList cmbLists;
        protected Label lblCmbListsError;
        protected UserControl crlEditListView;
        protected DropDownList cmbListViews;
        protected Label lblCmbListViewsError;
        protected UserControl crlEditListItems;
        protected RadioButton rbnListItemsAll;
        protected RadioButton rbnListItemsOne;
        protected Label lblListItemOne;
        protected Label lblTxtListItemOneError;
        protected Button btnListItemOneSelect;
        protected Table Table1;
        protected RadioButton rbnListItemsQuery;
        protected Label Label15;
        protected Panel pnlListItemsByQuery;
        protected TextBox txtListItemsByQuery;
        protected Label lblTxtListItemsByQueryError;
        protected Label Label12;
        protected DropDownList cmbFields;
        protected Button btnFieldInsert;
        protected TableRow tblRowEdit3EventData;
        protected UserControl InputFormSection3;
        protected Panel pnlDescriptionEventParameters;
        protected UserControl InputFormControl5;
        protected Button btnSetWorkflowParameters;
        protected TextBox txtEventData;
        protected TableRow tblRowEdit4;
        protected UserControl InputFormSection2;
        protected Panel pnlDescriptionTriggers;
        protected UserControl crlTriggers1;
        protected CheckBox chkTaskEnabled;
        protected DropDownList cmbPeriodicity;
        protected Panel pnlRecurTimes;
        protected Label lblRecurTitle;
        protected TextBox txtRecurTimes;
        protected Label lblRecurType;
        protected Label lblTxtRecurTimesError;
        protected UserControl crlTriggers2;
        protected Label lblSelectDateTimesTitle;
        protected Panel pnlDaysOfWeek;
        protected ControlDateTime crlDateTime;
        protected Panel pnlTimes;
        protected Table Table6;
        protected Button btnAddTime;
        protected Button btnDeleteTime;
        protected ListBox lstTimes;
        protected Label lblLstTimesError;
        protected TableRow tblRowEdit5;
        protected UserControl crlUserAccount;
        protected Panel pnlDescriptionAccount;
        protected UserControl crlAccount;
        protected Microsoft.SharePoint.WebControls.PeopleEditor crlPeopleEditor;
        protected TableRow tblRowButtons;
        protected Table tblUserInfo;
        protected Table tblUserInfoCreated;
        protected Label Label7;
        protected Label lblCreatedAt;
        protected Label Label10;
        protected Label Label5;
        protected Panel pnlUserCreated;
        protected Table tblUserInfoModified;
        protected Label Label1;
        protected Label lblModifiedAt;
        protected Label Label13;
        protected Label Label4;
        protected Panel pnlUserModified;
        protected Label lblColumn1Width;
        protected Table Table3;
        protected Button btnSave;
        protected Button btnCancel;

        /// <summary>
        /// Page_Load assigns this on every request, so the registered state object always points at
        /// the control built for the current request.
        /// </summary>
        public UserControlNewItem Current
        {
            get
            {
                return UserControlNewItem.mStaticVariables.GetVariables(this.ViewState).Int_Current;
            }

            private set
            {
                UserControlNewItem.mStaticVariables.GetVariables(this.ViewState).Int_Current = value;
            }
        }

        /// <summary>
        /// Title for the date and time picker, per periodicity. Minute has no entry, so the
        /// mSelectedPeriodicity setter leaves the title empty for it.
        /// </summary>
        private readonly Dictionary<My.Periodicity, string> mTitleSelectDateTimes = new Dictionary<My.Periodicity, string>
        {
            { My.Periodicity.One_time, "Select date and time" },
            { My.Periodicity.Hour, "Select minute" },
            { My.Periodicity.Day, "Select time" },
            { My.Periodicity.Week, "Select days of week and time" },
            { My.Periodicity.Month, "Select day and time" },
            { My.Periodicity.Year, "Select date and time" }
        };

        /// <summary>
        /// Set on the first request from the request itself by GetListDialogType. Postbacks read
        /// the stored value.
        /// </summary>
        private My.ListDialogType mListDialogType
        {
            get
            {
                return UserControlNewItem.mStaticVariables.GetVariables(this.ViewState).Int_ListDialogType;
            }

            set
            {
                UserControlNewItem.mStaticVariables.GetVariables(this.ViewState).Int_ListDialogType = value;
            }
        }

        /// <summary>
        /// Task name of the item the dialog opened with, or empty for a new task. btnSave_Click
        /// finds the item again by this name, so a new name typed into txtTaskName does not change
        /// which item gets updated.
        /// </summary>
        private string mTaskNameOpened
        {
            get
            {
                return UserControlNewItem.mStaticVariables.GetVariables(this.ViewState).Int_TaskNameOpened;
            }

            set
            {
                UserControlNewItem.mStaticVariables.GetVariables(this.ViewState).Int_TaskNameOpened = value;
            }
        }

        /// <summary>
        /// The seven day checkboxes built in the mSelectedDaysOfWeek getter. Page_Load sets this to
        /// null on the first request, so each opened form gets new ones, and the same objects are
        /// re-added to pnlDaysOfWeek on later requests.
        /// </summary>
        private CheckBox[] mControlsDaysOfWeek
        {
            get
            {
                return UserControlNewItem.mStaticVariables.GetVariables(this.ViewState).Int_ControlsDaysOfWeek;
            }

            set
            {
                UserControlNewItem.mStaticVariables.GetVariables(this.ViewState).Int_ControlsDaysOfWeek = value;
            }
        }

        public SPWeb mSelectedWeb
        {
            get
            {
                // At Site level the user may pick any web of the site collection; otherwise the
                // current web is used and the sites rows are hidden by the setter. cmbSites is
                // filled only while it is empty, with each web's title as text and its ID string
                // as value, and the using block disposes every web opened for that. Each call
                // enumerates AllWebs again, and mWorkflowAssociationInfos calls this getter on
                // every read.
                if (this.mListsLevel == My.ListsLevel.Site)
                {
                    if (this.cmbSites.Items.Count == 0)
                    {
                        this.cmbSites.Items.AddRange(
                            this.mSPSiteCurrent.AllWebs.Cast<SPWeb>()
                                .Select(it => { using (it) return new ListItem { Text = it.Title, Value = My.Shared.ToString(it.ID) }; })
                                .ToArray());
                    }

                    // Returns null when the selected value no longer matches any web. SelectedItem
                    // must not be null here, which holds once the list has at least one item,
                    // because a DropDownList then selects the first one. Every web opened here
                    // but the one returned is closed.
                    var spWebs = this.mSPSiteCurrent.AllWebs.Cast<SPWeb>().ToArray();
                    var spWebSelected =
                        spWebs.Where(it => it.ID == My.Shared.TryParse<Guid>(My.Shared.ToString(this.cmbSites.SelectedItem.Value))).FirstOrDefault();
                    My.Shared.DisposeObjects(spWebs.Where(it => it != spWebSelected).ToArray());
                    return spWebSelected;
                }

                return this.mSPWebCurrent;
            }

            set
            {
                // The sites rows show only at Site level. The index lookup walks AllWebs in the
                // same order the getter used to fill cmbSites, so the position of value.ID there
                // is its position in the dropdown. A web that is not found gives -1.
                this.crlDispSites.Visible = this.crlEditSites.Visible = this.mListsLevel == My.ListsLevel.Site;
                if (this.mListsLevel == My.ListsLevel.Site)
                {
                    this.cmbSites.SelectedIndex = value == null ? -1 : this.mSPSiteCurrent.AllWebs.Cast<SPWeb>().Select(it => { using (it) return it.ID; }).ToList().IndexOf(value.ID);
                }

                // Clearing the workflow dropdown makes the self-assignment below refill it from
                // the newly selected web. The setter then cascades into the list, view and field
                // dropdowns.
                this.cmbWorkFlowAssociations.Items.Clear();
                this.mSelectedWorkflowAssociationName = this.mSelectedWorkflowAssociationName;
            }
        }

        public WorkflowAssociationInfo[] mWorkflowAssociationInfos
        {
            // Not cached: each read asks GetWorkFlowInfos for the web selected at that moment, so
            // it follows cmbSites at once.
            get { return My.Shared.GetWorkFlowInfos(this.mSelectedWeb); }
        }

        public WorkflowAssociationInfo mSelectedWorkflowInfo
        {
            get
            {
                // Association names can repeat across lists, so the selected list title narrows
                // the match. With no list selected, the first association of that name wins.
                // Reading the two name properties also fills their dropdowns when they are empty.
                return this.mWorkflowAssociationInfos.Where(it => it.mSPWorkflowAssociation.Name == this.mSelectedWorkflowAssociationName && (string.IsNullOrEmpty(this.mSelectedListName) || (it.mSPList != null && it.mSPList.Title == this.mSelectedListName))).FirstOrDefault();
            }
        }

        private string mSelectedWorkflowAssociationName
        {
            get
            {
                if (this.cmbWorkFlowAssociations.Items.Count == 0)
                {
                    // One entry per distinct association name. The text adds the workflow type of
                    // the first association in the group, and the value is the bare name. Example:
                    // "Approve" attached to two lists becomes a single entry, and cmbLists then
                    // offers both list titles.
                    this.cmbWorkFlowAssociations.Items.AddRange(this.mWorkflowAssociationInfos.GroupBy(it => it.mSPWorkflowAssociation.Name).Select(it => new { workflowInfo = it.First(), workflowsInfosWithSameName = it }).Select(e => new ListItem { Text = e.workflowInfo.mSPWorkflowAssociation.Name + " (" + e.workflowInfo.mWorkflowType + ")", Value = e.workflowInfo.mSPWorkflowAssociation.Name }).ToArray());
                }

                if (this.cmbWorkFlowAssociations.SelectedItem != null)
                {
                    return this.cmbWorkFlowAssociations.SelectedItem.Value;
                }

                return null;
            }

            set
            {
                // Selects by value; an unknown name or an empty dropdown gives -1. Clearing
                // cmbLists and reassigning mSelectedListName rebuilds the list choices for the new
                // association and recomputes everything that depends on the workflow.
                this.cmbWorkFlowAssociations.SelectedIndex = value == null || this.cmbWorkFlowAssociations.Items.Count == 0 ? -1 : this.cmbWorkFlowAssociations.Items.Cast<ListItem>().Select(it => it.Value).ToList().IndexOf(value);
                this.cmbLists.Items.Clear();
                this.mSelectedListName = this.mSelectedListName;
            }
        }

        private bool mAlwaysRunLastVersion
        {
            get
            {
                return this.chkAlwaysRunLastVersion.Checked;
            }

            set
            {
                // Writes both the edit checkbox and the display label, so display mode shows the
                // same value as "yes" or "no".
                this.chkAlwaysRunLastVersion.Checked = value;
                this.lblAlwaysRunLastVersion.Text = value ? "yes" : "no";
            }
        }

        private bool mRunParallel
        {
            get
            {
                // The mSelectedListName setter shows this option only for List and ContentType
                // workflows. While the option is hidden it counts as off, whatever the checkbox
                // holds.
                if (!this.mRunParallelVisible)
                {
                    return false;
                }

                return this.chkRunParallel.Checked;
            }

            set
            {
                this.chkRunParallel.Checked = value;
                this.lblRunParallel.Text = value ? "yes" : "no";
            }
        }

        private bool mRunParallelVisible
        {
            get
            {
                return this.pnlEditRunParallel.Visible;
            }

            set
            {
                // The edit and display panels share one visibility; the getter reads the edit
                // panel.
                this.pnlDispRunParallel.Visible = this.pnlEditRunParallel.Visible = value;
            }
        }

        private string mSelectedListName
        {
            get
            {
                if (this.cmbLists.Items.Count == 0)
                {
                    // Filled only while empty, with the distinct titles of lists that carry an
                    // association of the selected name; associations without a list add nothing.
                    // The title is both text and value, so two lists with the same title collapse
                    // to one entry.
                    this.cmbLists.Items.AddRange(this.mWorkflowAssociationInfos.Where(it => it.mSPWorkflowAssociation.Name == this.mSelectedWorkflowAssociationName && it.mSPList != null).GroupBy(it => it.mSPList.Title).Select(it => new { workflowInfo = it.First(), workflowsInfosWithSameName = it }).Select(e => new ListItem { Text = e.workflowInfo.mSPList.Title, Value = e.workflowInfo.mSPList.Title }).ToArray());
                }

                if (this.cmbLists.SelectedItem != null)
                {
                    return this.cmbLists.SelectedItem.Value;
                }

                return null;
            }

            set
            {
                // Clearing cmbFields makes the mSelectedField getter rebuild the field choices
                // from the new list when the view is reapplied further down.
                this.cmbLists.SelectedIndex = value == null || this.cmbLists.Items.Count == 0 ? -1 : this.cmbLists.Items.Cast<ListItem>().Select(it => it.Value).ToList().IndexOf(value);
                this.cmbFields.Items.Clear();

                My.WorkflowAssociationInfo mSelectedWorkflowInfo = this.mSelectedWorkflowInfo;
                // The run-parallel option applies only to List and ContentType workflows. The
                // workflow-type row shows whenever a workflow is found.
                this.mRunParallelVisible = mSelectedWorkflowInfo != null && (mSelectedWorkflowInfo.mWorkflowType == My.WorkflowType.List || mSelectedWorkflowInfo.mWorkflowType == My.WorkflowType.ContentType);
                this.CrlWorkflowTypeVisible = mSelectedWorkflowInfo != null;

                // List workflows show their one list as a fixed label, and ContentType workflows
                // get the list dropdown. Other workflow types show neither.
                this.lblEditList1.Visible = this.lblEditList2.Visible = mSelectedWorkflowInfo != null && mSelectedWorkflowInfo.mWorkflowType == My.WorkflowType.List;
                this.cmbLists.Visible = mSelectedWorkflowInfo != null && mSelectedWorkflowInfo.mWorkflowType == My.WorkflowType.ContentType;
                // Every list change replaces the CAML text with the resource example.
                // LoadFromSpListItem must therefore set a stored query only after it has set the
                // list name.
                this.txtListItemsByQuery.Text = global::NorraNo.Properties.Resources.CamlQueryExample;

                SPList mSPList = mSelectedWorkflowInfo == null ? null : mSelectedWorkflowInfo.mSPList;
                // The label text becomes the source of the selected list, because mSelectedList
                // looks the list up by LblListText, not by cmbLists. The assignment inside the
                // condition also shows or hides all list, view and item rows at once.
                this.LblListText = (this.CrlsListVisible = mSPList != null) ? mSPList.Title : "";

                // A new list starts with All items. The setter also updates the enabled state of
                // the item controls.
                this.mListItemsType = My.ListItemsType.All;
                this.cmbListViews.Items.Clear();
                // Only visible views are offered. Their values are view ID strings, which
                // mSelectedListView matches again.
                this.cmbListViews.Items.AddRange(
                    (mSPList == null ? Enumerable.Empty<SPView>() : mSPList.Views.Cast<SPView>())
                        .Where(it => !it.Hidden)
                        .Select(it => new ListItem { Text = it.Title, Value = it.ID.ToString() })
                        .ToArray());
                // Selecting the default view runs the mSelectedListView setter, which drops any
                // chosen item and reselects the field. A hidden default view is not in the
                // dropdown, so its index comes out as -1.
                this.mSelectedListView = mSPList == null ? null : mSPList.DefaultView;

                SPContentType mSPContentType = mSelectedWorkflowInfo == null ? null : mSelectedWorkflowInfo.mSPContentType;
                this.LblContentTypeText = (this.CrlContentTypeVisible = mSPContentType != null) ? mSPContentType.Name : "";

                // The parameter info comes from the association. Without a workflow, or when none
                // is returned, an empty info with no parameters is used, so the code below needs
                // no null checks.
                WorkflowAssociationPropertiesInfo mInfo = mSelectedWorkflowInfo == null ? null : My.Shared.GetWorkflowAssociationPropertiesInfo(this.mSelectedWeb, mSelectedWorkflowInfo.mSPWorkflowAssociation);
                if (mInfo == null)
                {
                    mInfo = new WorkflowAssociationPropertiesInfo() { mContentTypeId = "", mWorkflowAssociationParameterInfos = new WorkflowAssociationParameterInfo[0] };
                }

                this.mWorkflowAssociationPropertiesInfo = mInfo;

                WorkflowAssociationParameterInfo[] parameters = mInfo.mWorkflowAssociationParameterInfos;
                // Resets each parameter to its default value, keyed by parameter name.
                // ToDictionary throws when two parameters share a name. The outer pair only
                // carries the name and the default into ToDictionary.
                this.mWorkflowParamValues = parameters.Select(it => new ValuesGroup<string, ValuesGroup<string, string>> { mVal1 = it.mName, mVal2 = it.mDefaultValue }).ToDictionary(p => p.mVal1, el => el.mVal2);

                // Declarative workflows with parameters get the set-parameters button, and custom
                // workflows get the free text box instead. The event data row shows when either
                // applies. For declarative workflows the event data XML is generated from the
                // default values just stored; custom workflows start with empty text.
                bool mSelectedWorkflowInfoIsDeclarative = mSelectedWorkflowInfo != null && mSelectedWorkflowInfo.mSPWorkflowAssociation.IsDeclarative;
                bool visibleTblRowEventData = mSelectedWorkflowInfoIsDeclarative && parameters.Length > 0;
                bool visibleTxtEventData = mSelectedWorkflowInfo != null && !mSelectedWorkflowInfoIsDeclarative;

                // Reads EditControlsVisible, so the dialog mode must be applied before this setter
                // runs; Page_Load does that before the first cascade.
                this.TblRowEventDataVisible = visibleTblRowEventData || visibleTxtEventData;
                this.btnSetWorkflowParameters.Visible = visibleTblRowEventData;
                this.txtEventData.Visible = visibleTxtEventData;
                this.LblWorkflowTypeText = mSelectedWorkflowInfoIsDeclarative ? "declarative" : "custom";
                this.mTxtEventDataText = mSelectedWorkflowInfo != null && mSelectedWorkflowInfoIsDeclarative ? My.Shared.GetWorkflowAssociationPropertiesEventDataXmlFromValues(this.mSPWebCurrent, this.mListsLevel, parameters, this.mWorkflowParamValues) : "";
            }
        }

        private SPList mSelectedList
        {
            get
            {
                // Looks the title in LblListText up among the lists that carry associations in the
                // selected web. With duplicate titles the first match wins.
                return this.mWorkflowAssociationInfos.Where(it => it.mSPList != null && it.mSPList.Title == this.LblListText).Select(it => it.mSPList).FirstOrDefault();
            }
        }

        public Guid? mSelectedListId
        {
            // Reads mSelectedList twice, so the lookup runs twice per call.
            get { return this.mSelectedList == null ? (Guid?)null : this.mSelectedList.ID; }
        }

        public My.ListItemsType mListItemsType
        {
            get
            {
                // Checks the buttons in the order All, One, CamlQuery. With none checked the
                // result is Undefined.
                if (this.rbnListItemsAll.Checked)
                {
                    return My.ListItemsType.All;
                }

                if (this.rbnListItemsOne.Checked)
                {
                    return My.ListItemsType.One;
                }

                if (this.rbnListItemsQuery.Checked)
                {
                    return My.ListItemsType.CamlQuery;
                }

                return My.ListItemsType.Undefined;
            }

            set
            {
                // Checks exactly the button that matches value, and Undefined unchecks all three.
                // Setting Checked from code raises no CheckedChanged event, so the handler is
                // called directly to update the select button and the query panel.
                var controlsWithListItemsType = new[]
                    {
                        new { listItemsType = My.ListItemsType.All, control = this.rbnListItemsAll }, 
                        new { listItemsType = My.ListItemsType.One, control = this.rbnListItemsOne }, 
                        new { listItemsType = My.ListItemsType.CamlQuery, control = this.rbnListItemsQuery }
                    };

                foreach (var e in controlsWithListItemsType)
                {
                    e.control.Checked = e.listItemsType == value;
                }

                this.rbnListItemsCheckedChanged(null, null);
            }
        }

        public SPView mSelectedListView
        {
            get
            {
                // Null when no view is selected or no list is found. Otherwise the view is matched
                // by the ID string stored as the dropdown value.
                if (this.cmbListViews.SelectedItem == null || this.mSelectedList == null)
                {
                    return null;
                }

                SPList mSelectedList = this.mSelectedList;
                return
                    mSelectedList.Views.Cast<SPView>()
                        .Where(it => it.ID.ToString() == this.cmbListViews.SelectedItem.Value)
                        .FirstOrDefault();
            }

            set
            {
                // Selects by view ID; a null or unknown view gives -1. A new view drops the chosen
                // item and reapplies the field, which refills cmbFields if the list setter cleared
                // it.
                this.cmbListViews.SelectedIndex = value == null ? -1 : this.cmbListViews.Items.IndexOf(this.cmbListViews.Items.Cast<ListItem>().Where(it => it.Value == value.ID.ToString()).FirstOrDefault());
                this.mSelectedListItemId = null;
                this.mSelectedField = this.mSelectedField;
            }
        }

        public int? mSelectedListItemId
        {
            get
            {
                SPList mSelectedList = this.mSelectedList;
                int? storedListItemId = UserControlNewItem.mStaticVariables.GetVariables(this.ViewState).Int_SelectedListItemId;
                int? mSelectedListItemId;

                // Checks the stored ID again against the items GetListItems returns for the
                // selected list and view. An item that was deleted or is no longer in the view is
                // therefore not kept.
                if (this.mSelectedList != null && this.mSelectedListView != null && storedListItemId != null)
                {
                    mSelectedListItemId = (My.Shared.GetListItems(mSelectedList, this.mSelectedListView, null).Where(it => it.ID == storedListItemId).Select(it => it.ID)).FirstOrDefault();
                }
                else
                {
                    mSelectedListItemId = null;
                }

                // Writes the result back through the setter, so each read refreshes lblListItemOne
                // and clears the stored ID when no item matches. Page_Load relies on this on every
                // request.
                return this.mSelectedListItemId = mSelectedListItemId;
            }

            set
            {
                // Stores the ID first and clears it below when the item is not in the selected
                // view, so an ID that cannot be shown is not kept.
                UserControlNewItem.mStaticVariables.GetVariables(this.ViewState).Int_SelectedListItemId = value;
                SPList mSelectedList = this.mSelectedList;
                SPListItem listItem = mSelectedList == null || this.mSelectedListView == null ? null : My.Shared.GetListItems(mSelectedList, this.mSelectedListView, null).Where(it => it.ID == value).FirstOrDefault();
                if (listItem == null)
                {
                    UserControlNewItem.mStaticVariables.GetVariables(this.ViewState).Int_SelectedListItemId = null;
                }

                var shownFieldIds = (mSelectedList == null ? new Guid[0] : My.Shared.GetShowedListFieldIds(mSelectedList));
                // Shows the value of the first displayed field of the list, HTML-encoded. It falls
                // back to the numeric ID when the list has no such field.
                this.lblListItemOne.Text = listItem == null ? "" : (shownFieldIds.Length == 0 ? listItem.ID.ToString() : System.Web.HttpUtility.HtmlEncode(My.Shared.ToString(listItem[shownFieldIds[0]])));
            }
        }

        public SPField mSelectedField
        {
            get
            {
                SPList mSelectedList = this.mSelectedList;
                if (this.cmbFields.Items.Count == 0 && mSelectedList != null)
                {
                    // Fields are grouped by title. A title used once stays bare, and a shared
                    // title gets the internal name appended. Example: two fields titled Status
                    // with internal names Status and Status0 show as "Status (Status)" and "Status
                    // (Status0)". The entries are sorted by text, carry the field ID as value, and
                    // the first one is selected.
                    var listFieldItems = (from it in mSelectedList.Fields.Cast<SPField>()
                     group it by it.Title into grp
                     select (grp.Count() <= 1 ? grp.Select(it2 => new { text = it2.Title, field = it2 }) : grp.Select(it2 => new { text = it2.Title + " (" + it2.InternalName + ")", field = it2 })) into it3
                     select it3).SelectMany(it => it).ToArray();
                    this.cmbFields.Items.AddRange(listFieldItems.OrderBy(it => it.text).Select(it => new ListItem { Text = it.text, Value = it.field.Id.ToString() }).ToArray());

                    this.cmbFields.SelectedIndex = 0;
                }

                string selectedId = this.cmbFields.SelectedItem == null ? "" : this.cmbFields.SelectedItem.Value;
                // Null when there is no list, when the list has no fields, or when no field has
                // the selected ID.
                if (mSelectedList != null && mSelectedList.Fields.Count != 0)
                {
                    return
                        mSelectedList.Fields.Cast<SPField>()
                            .Where(it => it.Id.ToString() == selectedId)
                            .FirstOrDefault();
                }

                return null;
            }

            set
            {
                // A field ID that is not in the dropdown yields no index, and FirstOrDefault then
                // gives 0, so the first field is selected rather than none. A null value or an
                // empty dropdown gives -1.
                this.cmbFields.SelectedIndex = value == null || this.cmbFields.Items.Count == 0 ? -1 : new List<int>(this.cmbFields.Items.Cast<ListItem>().Select((it2, ind2) => new { it2, ind2 }).Where(pair => pair.it2.Value == value.Id.ToString()).Select(pair => pair.ind2)).FirstOrDefault();
            }
        }

        public WorkflowAssociationPropertiesInfo mWorkflowAssociationPropertiesInfo
        {
            get
            {
                // Set by the mSelectedListName setter to the parameter info of the selected
                // association.
                return UserControlNewItem.mStaticVariables.GetVariables(this.ViewState).Int_WorkflowAssociationPropertiesInfo;
            }

            set
            {
                UserControlNewItem.mStaticVariables.GetVariables(this.ViewState).Int_WorkflowAssociationPropertiesInfo = value;
            }
        }

        public Dictionary<string, ValuesGroup<string, string>> mWorkflowParamValues
        {
            get
            {
                // A missing dictionary reads as a new empty one that is not stored. Changes to it
                // are lost unless the property is assigned back.
                return UserControlNewItem.mStaticVariables.GetVariables(this.ViewState).Int_WorkflowParamValues
                       ?? new Dictionary<string, ValuesGroup<string, string>>();
            }

            set
            {
                UserControlNewItem.mStaticVariables.GetVariables(this.ViewState).Int_WorkflowParamValues = value;
            }
        }

        private Dictionary<string, ValuesGroup<string, string>> Int_WorkflowParamValues = new Dictionary<string, ValuesGroup<string, string>>();

        private My.Periodicity mSelectedPeriodicity
        {
            get
            {
                if (this.cmbPeriodicity.Items.Count == 0)
                {
                    // Filled on first use with every enum value, shown with underscores as spaces.
                    // The One_time assignment runs the setter, which may read this getter again
                    // because the dropdown is no longer empty.
                    this.cmbPeriodicity.Items.AddRange(
                        Enum.GetValues(typeof(My.Periodicity))
                            .Cast<My.Periodicity>()
                            .Select(it => new ListItem { Text = GetCmbPeriodicityText(it), Value = it.ToString() })
                            .ToArray());
                    this.mSelectedPeriodicity = My.Periodicity.One_time;
                }

                // TryParse(...).Value throws if the selected value is not a Periodicity name. The
                // values come from Enum.GetValues, so they parse.
                return My.Shared.TryParse<My.Periodicity>(this.cmbPeriodicity.SelectedItem.Value).Value;
            }

            set
            {
                // Selects by enum name; a value not in the dropdown gives -1.
                this.cmbPeriodicity.SelectedIndex = new List<string>(this.cmbPeriodicity.Items.Cast<ListItem>().Select(it => it.Value)).IndexOf(value.ToString());

                My.Periodicity periodicity = this.mSelectedPeriodicity;
                // The repeat count shows for Minute, Hour, Day, Week, Month and Year, but not
                // One_time, and the days of week show only for Week. The picker shows the date for
                // One_time, minutes for One_time, Hour, Day, Week, Month and Year, and hours for
                // the same list without Hour. It shows the day for Month and Year and the month
                // for Year. The editable time list shows for Hour, Day, Month and Year;
                // btnSave_Click builds the times for One_time, Minute and Week instead.
                this.pnlRecurTimes.Visible = periodicity == My.Periodicity.Minute || periodicity == My.Periodicity.Hour || periodicity == My.Periodicity.Day || periodicity == My.Periodicity.Week || periodicity == My.Periodicity.Month || periodicity == My.Periodicity.Year;
                this.pnlDaysOfWeek.Visible = periodicity == My.Periodicity.Week;

                this.crlDateTime.DateVisible = periodicity == My.Periodicity.One_time;
                this.crlDateTime.MinutesVisible = periodicity == My.Periodicity.One_time || periodicity == My.Periodicity.Hour || periodicity == My.Periodicity.Day || periodicity == My.Periodicity.Week || periodicity == My.Periodicity.Month || periodicity == My.Periodicity.Year;
                this.crlDateTime.HoursVisible = periodicity == My.Periodicity.One_time || periodicity == My.Periodicity.Day || periodicity == My.Periodicity.Week || periodicity == My.Periodicity.Month || periodicity == My.Periodicity.Year;
                this.crlDateTime.DaysVisible = periodicity == My.Periodicity.Month || periodicity == My.Periodicity.Year;
                this.crlDateTime.MonthVisible = periodicity == My.Periodicity.Year;
                this.pnlTimes.Visible = periodicity == My.Periodicity.Hour || periodicity == My.Periodicity.Day || periodicity == My.Periodicity.Month || periodicity == My.Periodicity.Year;
                this.lblSelectDateTimesTitle.Text = this.mTitleSelectDateTimes.Keys.Contains(periodicity) ? this.mTitleSelectDateTimes[periodicity] : "";

                // The raw enum name in lower case, such as "week" or "one_time".
                this.lblRecurType.Text = this.cmbPeriodicity.SelectedItem.Value.ToLower();

                // Any change of periodicity drops the collected times, because their list texts
                // depend on it. LoadFromSpListItem therefore sets the periodicity before it fills
                // lstTimes.
                this.DeleteTimes();
            }
        }

        private DateTime[] mSelectedDaysOfWeek
        {
            get
            {
                if (this.mControlsDaysOfWeek == null)
                {
                    // One checkbox per abbreviated day name of the current culture, in
                    // DateTimeFormatInfo order, which starts with Sunday.
                    this.mControlsDaysOfWeek = DateTimeFormatInfo.CurrentInfo.AbbreviatedDayNames.Select(it => new CheckBox { Text = it }).ToArray();
                }

                // Re-adds the same checkboxes whenever the panel is empty; Page_Load triggers this
                // on each request.
                if (this.pnlDaysOfWeek.Controls.Count == 0)
                {
                    Array.ForEach(this.mControlsDaysOfWeek, it => this.pnlDaysOfWeek.Controls.Add(it));
                }

                string[] daysNamesAbbreviatedSelected = this.mControlsDaysOfWeek.Where(it => it.Checked).Select(it => it.Text).ToArray();
                DateTime dateTimeNow = DateTime.Now;
                // Maps the checked names to dates within the seven days starting today, comparing
                // through My.Shared.GetDayOfWeekAbbreviature. Example: on a Wednesday with only
                // the Monday box checked, the result is one date five days ahead, keeping today's
                // time of day.
                return new object[7].Select((it2, ind2) => ind2).Select(it => new { it, dateTime = dateTimeNow.AddDays(it) }).Where(e => daysNamesAbbreviatedSelected.Contains(My.Shared.GetDayOfWeekAbbreviature(e.dateTime))).Select(e => e.dateTime).ToArray();
            }

            set
            {
                // Checks each box whose text equals the abbreviation of any given date; null or an
                // empty array clears all boxes. The checkboxes must exist first, and the getter
                // creates them.
                string[] daysOfWeekAbbreviaturesSelected = (value == null ? new DateTime[0] : value).Select(it => My.Shared.GetDayOfWeekAbbreviature(it)).ToArray();
                for (int i = 0; i < this.mControlsDaysOfWeek.Length; i++)
                {
                    this.mControlsDaysOfWeek[i].Checked = daysOfWeekAbbreviaturesSelected.Contains(this.mControlsDaysOfWeek[i].Text);
                }
            }
        }

        public string mTxtEventDataText
        {
            get
            {
                return UserControlNewItem.mStaticVariables.GetVariables(this.ViewState).Int_TxtEventDataText;
            }

            set
            {
                // Keeps the text box and the stored copy equal; txtEventData_TextChanged copies
                // user edits back the other way.
                this.txtEventData.Text = UserControlNewItem.mStaticVariables.GetVariables(this.ViewState).Int_TxtEventDataText = value;
            }
        }

        private string Int_TxtEventDataText;

        private int RecurTimes
        {
            get
            {
                // Falls back to 1 for unparsable text, so a description can still be built.
                // btnSave_Click rejects such text with its own check.
                return My.Shared.TryParse<int>(this.txtRecurTimes.Text) ?? 1;
            }
        }

        private My.ValuesGroup<string, DateTime, bool>[] SelectedDateTimes
        {
            get
            {
                // Parses each list value back into a date and a last-day flag and drops values
                // that fail to parse. Sorts by date and returns the value string, date and flag
                // together.
                return
                    this.lstTimes.Items.Cast<ListItem>()
                        .Select(
                            it => new
                                {
                                    it,
                                    tryParse = new Func<KeyValuePair<DateTime, bool>?>(
                                    () =>
                                        {
                                            DateTime? dateTime;
                                            bool? lastDayNameSelected;
                                            My.Shared.ConvertFromDateScheduleString(it.Value, out dateTime, out lastDayNameSelected);
                                            if (dateTime == null || lastDayNameSelected == null)
                                            {
                                                return null;
                                            }

                                            return new KeyValuePair<DateTime, bool>(dateTime.Value, lastDayNameSelected.Value);
                                        }).Invoke()
                                })
                        .Where(e => e.tryParse != null)
                        .Select(e => new { e.it, dateTimePair = e.tryParse.Value })
                        .OrderBy(e => e.dateTimePair.Key)
                        .Select(e => new ValuesGroup<string, DateTime, bool> { mVal1 = e.it.Value, mVal2 = e.dateTimePair.Key, mVal3 = e.dateTimePair.Value })
                        .ToArray();
            }
        }

        private string PeriodicityDescription
        {
            get
            {
                int recurTimes = this.RecurTimes;
                ValuesGroup<string, DateTime, bool>[] periodsSelectedLocal = this.SelectedDateTimes;
                My.Periodicity periodicityVar = this.mSelectedPeriodicity;

                string result = "";

                // Example: Day with two recurrences gives "every 2 days", and Week with one gives
                // "every week".
                string everyPeriodText = "every" + (recurTimes > 1 ? " " + recurTimes : "") + " " + GetCmbPeriodicityText(periodicityVar).ToLower() + (recurTimes > 1 ? "s" : "");
                switch (periodicityVar)
                {
                    case My.Periodicity.One_time:
                        {
                            // The latest time, since SelectedDateTimes sorts by date. Last()
                            // throws on an empty list; btnSave_Click adds the picked time before
                            // this is read.
                            ValuesGroup<string, DateTime, bool> it = periodsSelectedLocal.Last();
                            result = "At " + My.TimeDicts.GetDateString(it.mVal2) + " " + My.TimeDicts.GetTimeString(it.mVal2.Hour, it.mVal2.Minute);
                            break;
                        }

                    case My.Periodicity.Minute:
                        // Capitalises the shared text, for example "Every 3 minutes".
                        result = everyPeriodText.Substring(0, 1).ToUpper() + everyPeriodText.Substring(1, everyPeriodText.Length - 1);
                        break;

                    default:
                        // Lists at most five times and appends " etc." when there are more. Week
                        // shows day abbreviations and appends the time of the latest entry, Hour
                        // appends " minute" or " minutes", and the other periods use the list item
                        // text with Last lowered. Example: Hour with minutes 0 and 30 and one
                        // recurrence gives "At 0, 30 minutes every hour".
                        result = "At "
                                 +
                                 Shared.ArrayToString(
                                     periodsSelectedLocal.Take(5).Select(
                                         it => periodicityVar == My.Periodicity.Week ? My.Shared.GetDayOfWeekAbbreviature(it.mVal2) : GetListItemTextFromScheduleString(periodicityVar, it.mVal1).Replace(mLastDayName, "last")).ToArray(),
                                     ", ") + (periodsSelectedLocal.Length > 5 ? " etc." : "")
                                 +
                                 (periodicityVar == My.Periodicity.Hour ? " minute" + (periodsSelectedLocal.Length > 1 ? "s" : "") : periodicityVar == My.Periodicity.Week ? " in " + My.TimeDicts.GetTimeString(periodsSelectedLocal.Last().mVal2.Hour, periodsSelectedLocal.Last().mVal2.Minute) : "")
                                 + " " + everyPeriodText;
                        break;
                }

                return result;
            }
        }

        private bool EditControlsVisible
        {
            get
            {
                return this.tblRowEdit1.Visible;
            }

            set
            {
                // Edit rows and display rows exclude each other. The getter reads the first edit
                // row.
                this.tblRowEdit1.Visible = this.tblRowEdit2.Visible = this.tblRowEdit3EventData.Visible = this.tblRowEdit4.Visible = this.tblRowEdit5.Visible = value;
                this.tblRowDisp1.Visible = this.tblRowDisp2.Visible = this.tblRowDisp3EventData.Visible = this.tblRowDisp4.Visible = this.tblRowDisp5.Visible = !value;
            }
        }

        private bool CrlsListVisible
        {
            set
            {
                this.crlEditLists.Visible = this.crlEditListView.Visible = this.crlEditListItems.Visible = this.crlDispLists.Visible = this.crlDispListView.Visible = this.crlDispListItems.Visible = value;
            }
        }

        private bool TblRowEventDataVisible
        {
            set
            {
                // Shows the event data row in whichever set, edit or display, is active.
                this.tblRowEdit3EventData.Visible = value && this.EditControlsVisible;
                this.tblRowDisp3EventData.Visible = value && !this.EditControlsVisible;
            }
        }

        private string LblWorkflowTypeText
        {
            set
            {
                this.lblEditWorkflowType.Text = this.lblDispWorkflowType.Text = value;
            }
        }

        private string LblListText
        {
            get
            {
                // mSelectedList reads this label, so it must hold the selected list's title.
                return this.lblEditList1.Text;
            }

            set
            {
                this.lblEditList1.Text = this.lblDispList.Text = value;
            }
        }

        private bool CrlWorkflowTypeVisible
        {
            set
            {
                this.crlEditWorkflowType.Visible = this.crlDispWorkflowType.Visible = value;
            }
        }

        private string LblContentTypeText
        {
            set
            {
                this.lblEditContentType.Text = this.lblDispContentType.Text = value;
            }
        }

        private bool CrlContentTypeVisible
        {
            set
            {
                this.crlEditContentType.Visible = this.crlDispContentType.Visible = value;
            }
        }

        private string CrlPeopleEditorCommaSeparatedAccounts
        {
            get
            {
                return this.crlPeopleEditor.CommaSeparatedAccounts;
            }

            set
            {
                // Writes the display label too, so display mode shows the stored accounts.
                this.crlPeopleEditor.CommaSeparatedAccounts = this.lblDispUserAccount.Text = value;
            }
        }

        protected void Page_Load(object sender, System.EventArgs e)
        {
            if (this.DesignMode)
            {
                return;
            }

            if (!this.IsPostBack)
            {
                // On the first request this control is registered as the form's state object, the
                // set's GUID goes into a hidden field, and FixAspForm runs.
                UserControlNewItem.mStaticVariables.SetVariables(this.ViewState, this);
                this.hidStaticVariablesGuid.Value = UserControlNewItem.mStaticVariables.GetVariablesGuid(this.ViewState);

                My.Shared.FixAspForm(this);
            }

            Dictionary<string, string> pageParams = My.Shared.GetPageParams(this.Request);
            // Runs on every request after registration, so the stored state points at this
            // request's control.
            this.Current = this;

            if (!this.IsPostBack)
            {
                // Each opened form starts with new checkboxes, no event data and no parameter
                // values.
                this.mControlsDaysOfWeek = null;
                this.mTxtEventDataText = null;
                this.mWorkflowParamValues = new Dictionary<string, ValuesGroup<string, string>>();

                this.hidWebRelativeUrl.Value = My.Shared.GetWebRelativeUrl(this.mSPWebCurrent);
            }

            // The task list and item are looked up on every request from the item ID in the
            // request. The item's name is kept for btnSave_Click.
            SPList tasksList = My.Shared.GetTasksList(this.mSPWebCurrent, this.mListsLevel);
            SPListItem taskListItem = My.Shared.GetTaskListItem(this.mSPWebCurrent, this.mListsLevel, My.Shared.GetListDialogItemId(this.Request));
            this.mTaskNameOpened = taskListItem == null ? "" : My.Shared.ToString(taskListItem[My.Consts.ListTasks.mColumnTaskName]);

            bool formLoadFailed = false;
            if (!this.IsPostBack)
            {
                bool needRedirect;
                this.mListDialogType = My.Shared.GetListDialogType(this.Request, out needRedirect);
                if (needRedirect)
                {
                    // The redirect goes to the task list's EditForm.aspx. It carries over the item
                    // ID, content type ID and dialog mode parameters, but only those present in
                    // the request.
                    string uRLRelative = My.Shared.GetWebRelativeUrl(this.mSPWebCurrent) + My.Consts.ListTasks.mPath(this.mListsLevel) + "/EditForm.aspx?" + My.Shared.ArrayToString(new[] { My.Consts.PageParametersNames.mListItemPopUpListItemId, My.Consts.mListItemColumnContentTypeId, My.Consts.PageParametersNames.mListItemPopUpIsDialogMode }.Where(it => pageParams.Keys.Contains(it)).Select(it => it + "=" + pageParams[it]).ToArray(), "&");
                    SPUtility.Redirect(uRLRelative, SPRedirectFlags.Default, this.Context);
                    return;
                }

                // Only Disp shows the read-only rows; Edit, Error and New show the edit rows.
                this.EditControlsVisible = this.mListDialogType == My.ListDialogType.Edit || this.mListDialogType == My.ListDialogType.Error || this.mListDialogType == My.ListDialogType.New;

                // A missing task list fails the load in any mode. A missing item fails it only for
                // Disp and Edit, since New needs no item.
                if (tasksList == null)
                {
                    this.SetViewState(My.ListDialogType.Error);
                    this.lblCmbWorkFlowsError.Text = "Can't find list. Reinstall the application.";
                    formLoadFailed = true;
                }
                else if (taskListItem == null)
                {
                    if (this.mListDialogType == My.ListDialogType.Disp || this.mListDialogType == My.ListDialogType.Edit)
                    {
                        this.SetViewState(My.ListDialogType.Error);
                        this.lblCmbWorkFlowsError.Text = "Can't find list item. Reinstall the application.";
                        formLoadFailed = true;
                    }
                }

                if (!formLoadFailed)
                {
                    this.SetViewState(this.mListDialogType);
                    if (this.mListDialogType == My.ListDialogType.New)
                    {
                        // Picks the first free name of the form taskN, starting at 1. Example:
                        // with task1 and task3 present, the loop tries task1, then task2, and
                        // stops there.
                        string[] taskItems = My.Shared.GetListItems(tasksList).Select(it => My.Shared.ToString(it[My.Consts.ListTasks.mColumnTaskName])).ToArray();
                        int incrementalTaskName = 1;
                        string newTaskName;
                        do
                        {
                            newTaskName = "task" + incrementalTaskName;
                            incrementalTaskName++;
                        }
                        while (taskItems.Contains(newTaskName));
                        this.txtTaskName.Text = newTaskName;
                        // New tasks default to always running the latest workflow version.
                        this.mAlwaysRunLastVersion = true;
                    }
                }
            }

            if (!formLoadFailed)
            {
                // Runs on every request, postbacks included, so the day checkboxes are created and
                // placed in their panel each time.
                this.mSelectedDaysOfWeek = this.mSelectedDaysOfWeek;
                if (!this.IsPostBack)
                {
                    // These self-assignments start the cascades on the first request. The web
                    // chain fills the workflow, list, view and field dropdowns with default
                    // selections, and the periodicity defaults to One_time. The current user
                    // becomes the run-as account; LoadFromSpListItem overwrites all of these for
                    // an existing item.
                    this.mSelectedWeb = this.mSelectedWeb;
                    this.mSelectedPeriodicity = this.mSelectedPeriodicity;
                    this.crlPeopleEditor.CommaSeparatedAccounts = this.mSPWebCurrent.CurrentUser.LoginName;

                    if (this.mListDialogType != My.ListDialogType.New)
                    {
                        if (taskListItem != null) this.LoadFromSpListItem(taskListItem);
                        else
                        {
                            this.lblTxtTaskNameError.Text = "Can't find list item. Reopen site.";
                            this.SetViewState(My.ListDialogType.Error);
                            formLoadFailed = true;
                        }
                    }
                }
            }

            if (!formLoadFailed)
            {
                // Checks the chosen item again against the current list and view on every request
                // and refreshes its label.
                this.mSelectedListItemId = this.mSelectedListItemId;
                if (this.mListDialogType == My.ListDialogType.Disp)
                {
                    // Display mode copies the edit controls' values into the read-only labels.
                    this.FillViewControlsInfo();
                }

                // The assignment inside the condition shows the creator and editor info only for
                // Disp and Edit. The casts expect the Created and Modified columns to hold dates.
                if (this.tblUserInfo.Visible = this.mListDialogType == My.ListDialogType.Disp || this.mListDialogType == My.ListDialogType.Edit)
                {
                    this.lblCreatedAt.Text = ((DateTime)taskListItem[My.Consts.mListColumnItemCreated]).ToString();
                    this.pnlUserCreated.Controls.Add(new Microsoft.SharePoint.WebControls.UserField { ControlMode = Microsoft.SharePoint.WebControls.SPControlMode.Display, ListId = tasksList.ID, ItemId = taskListItem.ID, FieldName = My.Consts.mListColumnItemCreatedBy });

                    this.lblModifiedAt.Text = ((DateTime)taskListItem[My.Consts.mListColumnItemModified]).ToString();
                    this.pnlUserModified.Controls.Add(new Microsoft.SharePoint.WebControls.UserField { ControlMode = Microsoft.SharePoint.WebControls.SPControlMode.Display, ListId = tasksList.ID, ItemId = taskListItem.ID, FieldName = My.Consts.mListColumnItemModifiedBy });
                }
            }

            // Hides every other web part in the same web part manager, so only this form shows.
            // The casts expect the control's parent to be a SharePoint WebPart inside an
            // SPWebPartManager, and throw otherwise.
            Microsoft.SharePoint.WebPartPages.WebPart webPart = this.Parent as Microsoft.SharePoint.WebPartPages.WebPart;
            var wpm = (Microsoft.SharePoint.WebPartPages.SPWebPartManager)(webPart.Parent);
            System.Web.UI.WebControls.WebParts.WebPart[] webParts = wpm.WebParts.Cast<System.Web.UI.WebControls.WebParts.WebPart>().ToArray();
            for (int ind = 0; ind < webParts.Length; ind++)
            {
                webParts[ind].Hidden = !(webParts[ind] == webPart);
            }

            My.Shared.WebPartFixStyles(this, this.mSPWebCurrent);

            // A postback call aimed at btnFieldInsert with a {0} placeholder. The matching branch
            // at the end of Page_Load reads its single parameter as the caret position.
            this.hidBtnFieldInsertTemplate.Value = JavaScriptBuilder.CodeDoPostBack(My.Shared.ConvertToClientControlEventArg(My.Consts.mSenderPage, this.btnFieldInsert.ID, new[] { "{0}" }));

            string dialogTitle = "";
            switch (this.mListDialogType)
            {
                case My.ListDialogType.New:
                    dialogTitle = "Create New Task";
                    break;

                case My.ListDialogType.Edit:
                    dialogTitle = "Edit Task: " + this.txtTaskName.Text;
                    break;

                case My.ListDialogType.Disp:
                    dialogTitle = "View Task: " + this.txtTaskName.Text;
                    break;
            }

            // Error mode leaves the title empty.
            JavaScriptBuilder.SetStartupScript(this, this.Page, JavaScriptBuilder.CodeSetTitleSharepointListDialog(dialogTitle));

            // Only the Publish command is registered; the branch below maps it to btnSave_Click.
            JavaScriptBuilder.SetStartupScript(this, this.Page, JavaScriptBuilder.CodeSetRibbonEvents(new[] { "Ribbon.ListForm.Edit.Commit.Publish" }));

            if (pageParams.Keys.Contains(My.Consts.mPostBackEventArgument))
            {
                string[] eventParameters;
                string eventTarget, eventArgument;
                if (My.Shared.ConvertFromClientControlEventArg(pageParams[My.Consts.mPostBackEventArgument], out eventTarget, out eventArgument, out eventParameters))
                {
                    if (eventTarget == My.Consts.mSenderRibbon && eventParameters.Length == 1)
                    {
                        // A ribbon postback whose single parameter is "False" is sent again with
                        // "True", and this request stops. Only the repeated postback reaches the
                        // switch and runs btnSave_Click.
                        if (eventParameters[0] == false.ToString())
                        {
                            JavaScriptBuilder.SetStartupScript(this, this.Page, JavaScriptBuilder.CodeDoPostBack(My.Shared.ConvertToClientControlEventArg(eventTarget, eventArgument, new[] { true.ToString() })));
                            return;
                        }

                        switch (eventArgument)
                        {
                            case "Ribbon.ListForm.Edit.Commit.Publish":
                                this.btnSave_Click(null, null);
                                break;
                        }
                    }
                    else if (eventTarget == My.Consts.mSenderPage && eventParameters.Length == 1 && eventArgument == this.btnFieldInsert.ID)
                    {
                        // An unparsable caret position gives null, which appends the snippet at
                        // the end.
                        this.btnFieldInsert_Click(My.Shared.TryParse<int>(eventParameters[0]));
                    }
                    else if (eventTarget == My.Consts.mSenderPage && eventParameters.Length == 1 && eventArgument == this.btnListItemOneSelect.ID)
                    {
                        // The item chosen in the PageListItems dialog.
                        this.mSelectedListItemId = My.Shared.TryParse<int>(eventParameters[0]);
                    }
                }
            }
        }

        protected void cmbPeriodicity_SelectedIndexChanged(object sender, System.EventArgs e)
        {
            // Reapplies the new selection so that the panels, picker parts and title follow it;
            // the time list is cleared as well.
            this.mSelectedPeriodicity = this.mSelectedPeriodicity;
        }

        protected void btnFieldInsert_Click(int? cursorPosition)
        {
            // A missing caret position, or one past the last character, means append. Example:
            // with 10 characters, position 12 gives -1 and the snippet goes after the tenth
            // character. Any other position is converted from the client's caret position to a
            // string index.
            int? cp = !cursorPosition.HasValue || cursorPosition.Value > this.txtListItemsByQuery.Text.Length - 1 ? -1 : cursorPosition.Value;
            int cpJava = cp == -1 ? this.txtListItemsByQuery.Text.Length : My.Shared.ConvertFromCaretPositionJava(this.txtListItemsByQuery.Text, cp.Value);
            SPField selectedListField = mSelectedField;
            // The snippet holds the field's internal name and type with a FIELD VALUE placeholder
            // for the user to replace. Without a field it is empty.
            string appendString = selectedListField == null ? "" : string.Format("<FieldRef Name=\"{0}\"/><Value Type=\"{1}\">FIELD VALUE</Value>", selectedListField.InternalName, selectedListField.TypeAsString);
            this.txtListItemsByQuery.Text = this.txtListItemsByQuery.Text.Insert(cpJava, appendString);

            // Puts the caret just after the inserted snippet, converting the string index back to
            // the client's caret position.
            JavaScriptBuilder.SetStartupScript(this, this.Page, "FunctionSetCaretPosition(\"" + this.txtListItemsByQuery.ClientID + "\"," + My.Shared.ConvertToCaretPositionJava(this.txtListItemsByQuery.Text, cpJava + appendString.Length) + ");" + Environment.NewLine + JavaScriptBuilder.FunctionSetCaretPosition());
        }

        protected void cmbSites_SelectedIndexChanged(object sender, System.EventArgs e)
        {
            // The self-assignment reruns the setter, which rebuilds everything that depends on the
            // web.
            this.mSelectedWeb = this.mSelectedWeb;
        }

        protected void cmbWorkFlowAssociations_SelectedIndexChanged(object sender, System.EventArgs e)
        {
            // The self-assignment rebuilds the list, view, field and parameter state for the
            // chosen association.
            this.mSelectedWorkflowAssociationName = this.mSelectedWorkflowAssociationName;
        }

        protected void cmbLists_SelectedIndexChanged(object sender, System.EventArgs e)
        {
            // The self-assignment reapplies everything that depends on the list, including the
            // view and the event data.
            this.mSelectedListName = this.mSelectedListName;
        }

        protected void cmbListViews_SelectedIndexChanged(object sender, System.EventArgs e)
        {
            // The self-assignment drops the chosen item and reselects the field for the new view.
            this.mSelectedListView = this.mSelectedListView;
        }

        protected void rbnListItemsCheckedChanged(object sender, System.EventArgs e)
        {
            // Only the chosen mode's input is usable: the item picker for One and the query panel
            // for CamlQuery.
            this.btnListItemOneSelect.Enabled = this.rbnListItemsOne.Checked;
            this.pnlListItemsByQuery.Enabled = this.rbnListItemsQuery.Checked;
        }

        protected void txtEventData_TextChanged(object sender, System.EventArgs e)
        {
            // Keeps the stored copy in step with user edits, since LoadToSpListItem saves the
            // stored copy, not the text box.
            this.mTxtEventDataText = this.txtEventData.Text;
        }

        protected void btnAddTime_Click(object sender, System.EventArgs e)
        {
            // Adds the picked time; an entry with the same schedule string is replaced rather than
            // duplicated.
            this.AddTime(this.crlDateTime.SelectedDate, this.crlDateTime.IsLastDaySelected);
        }

        protected void btnSave_Click(object sender, System.EventArgs e)
        {
            // Clears all messages, since each check below sets its own and returns at the first
            // failure.
            this.lblTxtTaskNameError.Text = this.lblCmbWorkFlowsError.Text = this.lblCmbListViewsError.Text = this.lblTxtListItemOneError.Text = this.lblTxtRecurTimesError.Text = this.lblLstTimesError.Text = this.lblTxtListItemsByQueryError.Text = "";

            SPList spListTasks = My.Shared.GetTasksList(this.mSPWebCurrent, this.mListsLevel);
            if (spListTasks == null)
            {
                this.lblCmbWorkFlowsError.Text = "Can't find list. Reinstall the application.";
                return;
            }

            // Finds the existing item by the name the dialog opened with, not the name typed now.
            SPListItem spListItemExist = My.Shared.GetTaskListItem(this.mSPWebCurrent, this.mListsLevel, this.mTaskNameOpened);

            // A failed picker check stops the save without setting a message here.
            if (!this.crlDateTime.CheckValues())
            {
                return;
            }

            // One_time, Minute and Week rebuild the time list from the picker on each save, and
            // Minute stores the current time. Hour, Day, Month and Year keep the entries added
            // with btnAddTime.
            switch (this.mSelectedPeriodicity)
            {
                case My.Periodicity.One_time:
                    this.DeleteTimes();
                    this.AddTime(this.crlDateTime.SelectedDate, this.crlDateTime.IsLastDaySelected);
                    break;

                case My.Periodicity.Minute:
                    this.DeleteTimes();
                    this.AddTime(DateTime.Now, false);
                    break;

                case My.Periodicity.Week:
                    this.DeleteTimes();

                    // One entry per checked day, each on its date in the coming week with the
                    // picker's hour and minute. With no day checked the list stays empty, and the
                    // start-times check below reports it.
                    DateTime[] selectedDaysOfWeek = this.mSelectedDaysOfWeek;
                    Array.ForEach(selectedDaysOfWeek, daySelected => this.AddTime(new DateTime(daySelected.Year, daySelected.Month, daySelected.Day, this.crlDateTime.SelectedDate.Hour, this.crlDateTime.SelectedDate.Minute, 0), this.crlDateTime.IsLastDaySelected));
                    break;
            }

            if (string.IsNullOrEmpty(this.txtTaskName.Text))
            {
                this.lblTxtTaskNameError.Text = "Task name can't be empty.";
                return;
            }

            // New mode checks the typed name for a duplicate. In edit mode a rename to an
            // existing name is not checked here.
            if (this.mListDialogType == My.ListDialogType.New)
            {
                if (My.Shared.GetTaskListItem(this.mSPWebCurrent, this.mListsLevel, this.txtTaskName.Text) != null)
                {
                    this.lblTxtTaskNameError.Text = "Task with that name already exists.";
                    return;
                }
            }
            else if (spListItemExist == null)
            {
                this.lblTxtTaskNameError.Text = "Can't find task item in database.";
                return;
            }

            if (this.cmbWorkFlowAssociations.SelectedItem == null)
            {
                this.lblCmbWorkFlowsError.Text = "Workflow not selected.";
                return;
            }

            if (this.mSelectedWorkflowInfo == null)
            {
                this.lblCmbWorkFlowsError.Text = "Can't find selected workflow.";
                return;
            }

            // Only List workflows need a view.
            if (this.mSelectedWorkflowInfo.mWorkflowType == My.WorkflowType.List && this.mSelectedListView == null)
            {
                this.lblCmbListViewsError.Text = "View not selected.";
                return;
            }

            // Applies only when single-item mode is both shown and chosen.
            if (this.rbnListItemsOne.Visible && this.rbnListItemsOne.Checked)
            {
                if (this.mSelectedListItemId == null)
                {
                    this.lblTxtListItemOneError.Text = "List item not selected.";
                    return;
                }
            }

            // The saved value is the raw text, so it is checked here; RecurTimes would read bad
            // text as 1.
            int? recurTimes = My.Shared.TryParse<int>(this.txtRecurTimes.Text);
            if (recurTimes == null)
            {
                this.lblTxtRecurTimesError.Text = "Enter number of recur times.";
                return;
            }
            else if (recurTimes < 1)
            {
                this.lblTxtRecurTimesError.Text = "Number recur times must be whole number greater than 0.";
                return;
            }

            if (this.lstTimes.Items.Count == 0)
            {
                this.lblLstTimesError.Text = "Number of start times should be at least one.";
                return;
            }

            // Runs the CAML query once against the workflow's list, only to see that it works. The
            // items are discarded, and any exception becomes the query error.
            if (this.mSelectedWorkflowInfo.mSPList != null && this.rbnListItemsQuery.Checked)
            {
                try
                {
                    var newItems =
                        Enumerable.ToArray(
                            from SPListItem item in
                                this.mSelectedWorkflowInfo.mSPList.GetItems(new SPQuery { Query = this.txtListItemsByQuery.Text })
                            select item);
                }
                catch
                {
                    this.lblTxtListItemsByQueryError.Text = "Wrong CAML query. Check fields name, type, value.";
                    return;
                }
            }

            // A people editor error stops the save, with no message set here.
            if (!string.IsNullOrEmpty(this.crlPeopleEditor.ErrorMessage))
            {
                return;
            }

            // All checks have passed at this point, so LoadToSpListItem can rely on a selected
            // workflow.
            ValuesGroup<string, object>[] arrayValuesTagToLoad = this.LoadToSpListItem();

            // New adds an item and keeps it for the menu step, and Edit updates the found item. In
            // Disp mode neither runs.
            if (this.mListDialogType == My.ListDialogType.New)
            {
                spListItemExist = My.Threading.List.ItemAdd(ref spListTasks, arrayValuesTagToLoad);
            }
            else if (this.mListDialogType == My.ListDialogType.Edit)
            {
                My.Threading.List.ItemUpdate(ref spListItemExist, arrayValuesTagToLoad);
            }

            if (spListItemExist != null)
            {
                // Rebuilds the item's menu entries after each add or update that yields an item.
                My.Shared.ListTasksItemMenuItemsRecreate(this.mSPSiteCurrent, this.mSPWebCurrent, this.mListsLevel, spListItemExist);
            }

            // Leaves the form the same way Cancel does.
            this.btnCancel_Click(sender, e);
        }

        protected void btnCancel_Click(object sender, System.EventArgs e)
        {
            // The form is done, so its variable set is let go.
            UserControlNewItem.mStaticVariables.RemoveVariables(this.ViewState);
            My.Shared.RedirectToListTasks(this.mSPWebCurrent, this.mListsLevel, this.Context);
        }

        private void SetViewState(My.ListDialogType listDialogType)
        {
            switch (listDialogType)
            {
                // Disp and Error look the same: no Save button, a Close button and read-only
                // parameter cells. New and Edit also enable tblMain, which these cases never
                // disable.
                case My.ListDialogType.Disp:
                    this.btnSave.Visible = false;
                    this.btnCancel.Text = "Close";
                    this.SetParamsCellsEnabledState(false);
                    break;

                case My.ListDialogType.New:
                case My.ListDialogType.Edit:
                    this.btnSave.Visible = this.tblMain.Enabled = true;
                    this.btnCancel.Text = "Cancel";
                    this.SetParamsCellsEnabledState(true);
                    break;

                case My.ListDialogType.Error:
                    this.btnSave.Visible = false;
                    this.btnCancel.Text = "Close";
                    this.SetParamsCellsEnabledState(false);
                    break;
            }
        }

        private void SetParamsCellsEnabledState(bool enabled)
        {
            // Only rows with two cells count, and the buttons row is skipped. The second cell is
            // the one that gets enabled or disabled.
            foreach (TableCell tableCell in this.tblMain.Rows.Cast<TableRow>().Where(it => it != this.tblRowButtons && it.Cells.Count == 2).Select(it => it.Cells[1]).ToArray())
            {
                tableCell.Enabled = enabled;
            }
        }

        /// <summary>
        /// Restores the form from a stored task item. The order matters because each selection
        /// setter resets what depends on it: web, then workflow, then list with view and items,
        /// then event data, then periodicity with its times. Returns true on every path; problems
        /// show in the error labels.
        /// </summary>
        private bool LoadFromSpListItem(SPListItem spListItem)
        {
            // The direct casts expect the name column to hold a string and the enabled column a
            // bool.
            this.txtTaskName.Text = (string)spListItem[My.Consts.ListTasks.mColumnTaskName];
            this.chkTaskEnabled.Checked = (bool)spListItem[My.Consts.ListTasks.mColumnEnabled];

            Guid? webGuid = My.Shared.TryParse<Guid>(My.Shared.ToString(spListItem[My.Consts.ListTasks.mColumnWebGuid]));
            // An unreadable web GUID is passed to GetWeb as Guid.Empty.
            this.mSelectedWeb = My.Shared.GetWeb(this.mSPSiteCurrent, webGuid ?? System.Guid.Empty);

            Guid? workflowGuid = My.Shared.TryParse<Guid>(My.Shared.ToString(spListItem[My.Consts.ListTasks.mColumnWfGuid]));
            // The workflow is stored by association ID but selected by name, so the ID is mapped
            // to a name within the selected web.
            string workflowAssociationName = workflowGuid == null
                                                 ? null
                                                 : this.mWorkflowAssociationInfos.Where(
                                                     it => it.mSPWorkflowAssociation.Id == workflowGuid).Select(
                                                         it => it.mSPWorkflowAssociation.Name).FirstOrDefault();

            if (string.IsNullOrEmpty(workflowAssociationName))
            {
                this.lblCmbWorkFlowsError.Text = "Can't find workflow.";
            }
            else
            {
                this.mSelectedWorkflowAssociationName = workflowAssociationName;
            }

            // Missing values default to running the latest version and not running in parallel.
            bool? alwaysRunLatest = (bool?)spListItem[My.Consts.ListTasks.mColumnAlwaysRunLastVersion];
            this.mAlwaysRunLastVersion = alwaysRunLatest ?? true;
            bool? runParallel = (bool?)spListItem[My.Consts.ListTasks.mColumnRunParallel];
            this.mRunParallel = runParallel ?? false;

            Guid? listGuid = My.Shared.TryParse<Guid>(My.Shared.ToString(spListItem[My.Consts.ListTasks.mColumnListGuid]));
            string mListName =
                this.mWorkflowAssociationInfos.Where(it => it.mSPList != null && it.mSPList.ID == listGuid).Select(
                    it => it.mSPList.Title).FirstOrDefault();

            // A list GUID that matches no association list shows an error and leaves the default
            // list selection. A task without a list GUID skips the whole list part.
            if (listGuid != null && string.IsNullOrEmpty(mListName))
            {
                this.lblCmbListsError.Text = "Can't find list.";
            }
            else if (listGuid != null && !string.IsNullOrEmpty(mListName))
            {
                this.mSelectedListName = mListName;

                Guid? listViewGuid = My.Shared.TryParse<Guid>(My.Shared.ToString(spListItem[My.Consts.ListTasks.mColumnListViewGuid]));
                // A view GUID that is not among the list's views, including a missing one, shows
                // an error and keeps the default view the list setter chose.
                if (this.mSelectedList != null && !this.mSelectedList.Views.Cast<SPView>().Select(it => (Guid?)it.ID).Contains(listViewGuid))
                {
                    this.lblCmbListViewsError.Text = "Can't find view.";
                }
                else
                {
                    this.mSelectedListView = this.mSelectedList == null || listViewGuid == null ? null : this.mSelectedList.Views[listViewGuid.Value];
                }

                ListItemsType? listItemsTypeRead;
                string listItemsDataRead, listItemsDataByQuery;
                My.Shared.ConvertToSelectedItems(My.Shared.ToString(spListItem[My.Consts.ListTasks.mColumnListItems]), out listItemsTypeRead, out listItemsDataRead, out listItemsDataByQuery);
                // An unreadable value falls back to the enum's default value.
                ListItemsType listItemsType = listItemsTypeRead ?? default(My.ListItemsType);
                this.mListItemsType = listItemsType;

                switch (listItemsType)
                {
                    case My.ListItemsType.One:
                        {
                            int? listItemIdCurr = My.Shared.TryParse<int>(listItemsDataRead);
                            if (this.mSelectedList == null || listItemIdCurr == null)
                            {
                                this.lblTxtListItemOneError.Text = "Can't find list item.";
                            }
                            else
                            {
                                this.mSelectedListItemId = listItemIdCurr;
                            }

                            break;
                        }

                    case My.ListItemsType.CamlQuery:
                        // The stored query overwrites the example text the list setter put in.
                        this.txtListItemsByQuery.Text = listItemsDataByQuery ?? "";
                        break;
                }
            }

            // Event data and parameter values are restored only when the workflow was found. The
            // workflow setter's cascade has already reset both to defaults.
            if (!string.IsNullOrEmpty(workflowAssociationName))
            {
                this.mTxtEventDataText = My.Shared.ToString(spListItem[My.Consts.ListTasks.mColumnEventData]);
                // Parameters are split by mDelimiterL1, name from value by mDelimiterL2, and the
                // value by mDelimiterL3. Two value parts fill mVal1 and mVal2; any other count
                // keeps the first part as mVal2 with mVal1 empty. Entries without exactly one name
                // and one value, or with an empty name, are skipped, and a repeated name throws.
                // This reverses the format LoadToSpListItem writes.
                this.mWorkflowParamValues = My.Shared.ToString(spListItem[My.Consts.ListTasks.mColumnEventDataParamValues]).Split(new[] { My.Consts.mDelimiterL1 }, StringSplitOptions.None)
                    .Select(it => it.Split(new[] { My.Consts.mDelimiterL2 }, StringSplitOptions.None))
                    .Where(pair => pair.Length == 2 && !string.IsNullOrEmpty(pair[0]))
                    .Select(pair => new { paramName = pair[0], valueParts = pair[1].Split(new[] { My.Consts.mDelimiterL3 }, StringSplitOptions.None) })
                    .ToDictionary(p => p.paramName, el => new ValuesGroup<string, string> { mVal1 = el.valueParts.Length == 2 ? el.valueParts[0] : "", mVal2 = el.valueParts.Length == 2 ? el.valueParts[1] : el.valueParts[0] });
            }

            // Value throws if the stored trigger type is not a Periodicity name.
            My.Periodicity mPeriodicity = My.Shared.TryParse<My.Periodicity>(My.Shared.ToString(spListItem[My.Consts.ListTasks.mColumnTriggersType])).Value;
            this.mSelectedPeriodicity = mPeriodicity;
            this.txtRecurTimes.Text = My.Shared.ToString(spListItem[My.Consts.ListTasks.mColumnRecurs]);

            this.DeleteTimes();

            // The times are listed after the periodicity is set, because their texts depend on it.
            string[] startTimesStr = My.Shared.ConvertFromScheduleDateTimes(My.Shared.ToString(spListItem[My.Consts.ListTasks.mColumnTriggersList]));
            this.lstTimes.Items.AddRange(startTimesStr.Select(it => GetListItem(mPeriodicity, it)).ToArray());

            // Each stored time checks its weekday's box; for periods other than Week the boxes
            // simply follow the stored dates.
            this.mSelectedDaysOfWeek =
                startTimesStr.Select(it => new { it, tmp = new Func<DateTime?>(() => { DateTime? dt; bool? b; My.Shared.ConvertFromDateScheduleString(it, out dt, out b); return dt; }).Invoke() }).
                    Where(e => e.tmp != null).Select(e => e.tmp.Value).
                    ToArray();

            // The picker shows the first stored time when it parses.
            DateTime? sdt = null;
            bool? lastSel = null;
            if (startTimesStr.Length > 0)
            {
                My.Shared.ConvertFromDateScheduleString(startTimesStr[0], out sdt, out lastSel);
            }

            if (sdt != null && lastSel != null)
            {
                this.crlDateTime.SelectedDate = sdt.Value;
            }

            this.CrlPeopleEditorCommaSeparatedAccounts = My.Shared.ToString(spListItem[My.Consts.ListTasks.mColumnUserToRun]);

            return true;
        }

        private ValuesGroup<string, object>[] LoadToSpListItem()
        {
            // Builds the column values for ItemAdd or ItemUpdate. It dereferences the selected
            // workflow, which btnSave_Click checks first, and mSelectedWeb.
            Dictionary<string, object> loadParamValues = new Dictionary<string, object>();
            My.WorkflowAssociationInfo selectedWorkflowInfo = this.mSelectedWorkflowInfo;
            loadParamValues[My.Consts.ListTasks.mColumnTaskName] = this.txtTaskName.Text;
            loadParamValues[My.Consts.ListTasks.mColumnEnabled] = this.chkTaskEnabled.Checked;
            loadParamValues[My.Consts.ListTasks.mColumnWebGuid] = this.mSelectedWeb.ID;
            loadParamValues[My.Consts.ListTasks.mColumnWebName] = this.mSelectedWeb.Title;
            loadParamValues[My.Consts.ListTasks.mColumnWfGuid] = selectedWorkflowInfo.mSPWorkflowAssociation.Id;
            loadParamValues[My.Consts.ListTasks.mColumnListGuid] = selectedWorkflowInfo.mSPList == null ? "" : My.Shared.ToString(selectedWorkflowInfo.mSPList.ID);
            loadParamValues[My.Consts.ListTasks.mColumnWfName] = selectedWorkflowInfo.mSPWorkflowAssociation.Name;
            loadParamValues[My.Consts.ListTasks.mColumnAlwaysRunLastVersion] = this.mAlwaysRunLastVersion;
            loadParamValues[My.Consts.ListTasks.mColumnRunParallel] = this.mRunParallel;
            loadParamValues[My.Consts.ListTasks.mColumnListName] = selectedWorkflowInfo.mSPList == null ? "" : selectedWorkflowInfo.mSPList.Title;
            // With no radio button checked, the items are saved as CamlQuery. The item ID is
            // written as text, and the query text is saved in every mode.
            loadParamValues[My.Consts.ListTasks.mColumnListItems] = Shared.ConvertFromSelectedItems(this.rbnListItemsAll.Checked ? My.ListItemsType.All : this.rbnListItemsOne.Checked ? My.ListItemsType.One : My.ListItemsType.CamlQuery, My.Shared.ToString(this.mSelectedListItemId), this.txtListItemsByQuery.Text);
            loadParamValues[My.Consts.ListTasks.mColumnListViewGuid] = this.mSelectedListView == null ? "" : this.mSelectedListView.ID.ToString();
            var selectedDateTimes = this.SelectedDateTimes;
            loadParamValues[My.Consts.ListTasks.mColumnTriggersType] = this.mSelectedPeriodicity.ToString();

            // The description is computed from RecurTimes, SelectedDateTimes and the periodicity
            // at save time.
            loadParamValues[My.Consts.ListTasks.mColumnTriggersDescription] = this.PeriodicityDescription;
            loadParamValues[My.Consts.ListTasks.mColumnRecurs] = this.txtRecurTimes.Text;
            // Schedule strings are stored in date order, as SelectedDateTimes sorts them.
            loadParamValues[My.Consts.ListTasks.mColumnTriggersList] = My.Shared.ConvertToScheduleDateTimes(selectedDateTimes.Select(it => it.mVal1).ToArray());
            loadParamValues[My.Consts.ListTasks.mColumnEventData] = this.mTxtEventDataText;
            // Each parameter becomes its name, mDelimiterL2 and its value, and parameters are
            // joined by mDelimiterL1. The value is mVal2 alone when mVal1 is empty, otherwise
            // mVal1 and mVal2 joined by mDelimiterL3. Example: p1 with ("", "x") gives p1, L2, x,
            // while p2 with ("a", "b") gives p2, L2, a, L3, b.
            loadParamValues[My.Consts.ListTasks.mColumnEventDataParamValues] = My.Shared.ArrayToString(this.mWorkflowParamValues.Select(it => My.Shared.ArrayToString(new[] { it.Key, My.Shared.ArrayToString(string.IsNullOrEmpty(it.Value.mVal1) ? new[] { it.Value.mVal2 } : new[] { it.Value.mVal1, it.Value.mVal2 }, My.Consts.mDelimiterL3) }, My.Consts.mDelimiterL2)).ToArray(), My.Consts.mDelimiterL1);
            loadParamValues[My.Consts.ListTasks.mColumnUserToRun] = this.CrlPeopleEditorCommaSeparatedAccounts;
            // Every save, edits included, stamps the current time as the created time and clears
            // the last-run and run-status columns.
            loadParamValues[My.Consts.ListTasks.mColumnCreatedTime] = DateTime.Now;
            loadParamValues[My.Consts.ListTasks.mColumnLastRuns] = null;
            loadParamValues[My.Consts.ListTasks.mColumnRunStatusLinkToLog] = null;

            return loadParamValues.Select(it => new ValuesGroup<string, object> { mVal1 = it.Key, mVal2 = it.Value }).ToArray();
        }

        private void DeleteTimes()
        {
            this.lstTimes.Items.Clear();
        }

        private void AddTime(DateTime dateTime, bool isLastDaySelected)
        {
            string dateSchedString = My.Shared.ConvertToDateScheduleString(dateTime, isLastDaySelected);
            // Any entry with the same schedule string is removed first, so the list holds no
            // duplicates and a re-added time moves to the end. The display order is insertion
            // order, while SelectedDateTimes sorts.
            ListItem[] removedListItems = this.lstTimes.Items.Cast<ListItem>().Where(it => it.Value == dateSchedString).ToArray();
            for (int ind = 0; ind < removedListItems.Length; ind++)
            {
                this.lstTimes.Items.Remove(removedListItems[ind]);
            }

            // The text is built for the periodicity selected now.
            this.lstTimes.Items.Add(GetListItem(this.mSelectedPeriodicity, dateSchedString));
        }

        protected void btnDeleteTime_Click(object sender, System.EventArgs e)
        {
            // Does nothing when no time is selected.
            if (this.lstTimes.SelectedItem != null)
            {
                this.lstTimes.Items.Remove(this.lstTimes.SelectedItem);
            }
        }

        private void FillViewControlsInfo()
        {
            // The task name is HTML-encoded here. The other labels take the dropdown texts as they
            // are, and the query and event data go through GetTextForHtmlElement.
            this.lblDispTaskName.Text = System.Web.HttpUtility.HtmlEncode(this.txtTaskName.Text);
            this.lblDispSites.Text = this.cmbSites.SelectedItem == null ? "" : this.cmbSites.SelectedItem.Text;
            this.lblDispWorkFlows.Text = this.cmbWorkFlowAssociations.SelectedItem == null ? "" : this.cmbWorkFlowAssociations.SelectedItem.Text;
            this.lblDispListViews.Text = this.cmbListViews.SelectedItem == null ? "" : this.cmbListViews.SelectedItem.Text;

            this.lblDispListItemOne.Text = this.lblDispListItemsQuery.Text = "";
            if (this.rbnListItemsOne.Checked)
            {
                this.lblDispListItemsType.Text = "List item: ";
                // Reuses lblListItemOne, which the mSelectedListItemId setter has already filled.
                this.lblDispListItemOne.Text = this.lblListItemOne.Text;
            }
            else if (this.rbnListItemsQuery.Checked)
            {
                this.lblDispListItemsType.Text = "List items, selected by CAML query:";
                this.lblDispListItemsQuery.Text = My.Shared.GetTextForHtmlElement(this.txtListItemsByQuery.Text);
            }
            else
            {
                this.lblDispListItemsType.Text = "List items: all";
            }

            this.lblDispWorkflowEventData.Text = My.Shared.GetTextForHtmlElement(this.mTxtEventDataText);

            // Needs at least one time for One_time and Week.
            this.lblDispTriggers.Text = this.PeriodicityDescription;
        }

        private static string GetListItemTextFromScheduleString(My.Periodicity periodicity, string dateScheduleString)
        {
            // The literal "null" is returned for an unparsable string and for One_time, Minute and
            // Week, which have no case below. PeriodicityDescription does not use this text for
            // those three.
            string text = "null";
            DateTime? dateTime;
            bool? isLastDaySelected;
            My.Shared.ConvertFromDateScheduleString(dateScheduleString, out dateTime, out isLastDaySelected);
            if (dateTime == null || isLastDaySelected == null)
            {
                return text;
            }

            DateTime d = dateTime.Value;
            bool b = isLastDaySelected.Value;
            CultureInfo ci = CultureInfo.CurrentCulture;
            string monthDayPattern;
            int indexD0, indexD1;
            string patternAfterDay;
            switch (periodicity)
            {
                case My.Periodicity.Hour:
                    text = d.Minute.ToString();
                    break;

                case My.Periodicity.Day:
                    text = My.TimeDicts.GetTimeString(d.Hour, d.Minute);
                    break;

                case My.Periodicity.Month:
                    // Month text is "Last" for a last-day entry, otherwise the day number with
                    // GetCountWordEnd's suffix, followed by " day " and the time.
                    text = ((b ? mLastDayName : d.Day.ToString() + My.Shared.GetCountWordEnd(d.Day))) + " day " + My.TimeDicts.GetTimeString(d.Hour, d.Minute);
                    break;

                case My.Periodicity.Year:
                    monthDayPattern = ci.DateTimeFormat.MonthDayPattern;
                    // Builds "last day" text within the culture's month-day pattern. The text
                    // before the first "d" stays as is, and so does the text after the last "d".
                    indexD0 = monthDayPattern.IndexOf("d");
                    indexD1 = monthDayPattern.LastIndexOf("d");
                    patternAfterDay = monthDayPattern.Substring(indexD1 + 1, monthDayPattern.Length - indexD1 - 1);
                    // Example: with the pattern "MMMM d", the first and last d are both at index
                    // 5, so a last-day entry in March reads "March last day" plus the time. With
                    // "d MMMM" the pattern starts with d and gives "Last day March". Entries that
                    // are not last-day use the full pattern.
                    text = ((b ? (indexD0 == 0 ? "" : d.ToString(monthDayPattern.Substring(0, indexD0))) + (indexD0 == 0 ? mLastDayName : mLastDayName.ToLower()) + " day" + (patternAfterDay == "" ? "" : d.ToString(patternAfterDay)) : d.ToString(monthDayPattern)) + " " + My.TimeDicts.GetTimeString(d.Hour, d.Minute));
                    break;
            }

            return text;
        }

        private static ListItem GetListItem(My.Periodicity periodicity, string dateScheduleString)
        {
            // Value keeps the raw schedule string, which AddTime and SelectedDateTimes match on;
            // Text is only for display.
            return new ListItem
            {
                Text = GetListItemTextFromScheduleString(periodicity, dateScheduleString),
                Value = dateScheduleString
            };
        }

        private static string GetCmbPeriodicityText(My.Periodicity periodicity)
        {
            // Example: One_time shows as "One time".
            return periodicity.ToString().Replace('_', ' ');
        }
    }
}
