<%@ Control Language="C#" AutoEventWireup="true" CodeBehind="UserControlNewItem.ascx.cs" Inherits="NorraNo.ControlTemplates.NorraNo.UserControlNewItem, NorraNo" %>
<%@ Register TagPrefix="SharePoint" Namespace="Microsoft.SharePoint.WebControls" Assembly="Microsoft.SharePoint" %>
<%@ Register TagPrefix="wssuc" TagName="InputFormSection" Src="~/_controltemplates/InputFormSection.ascx" %>
<%@ Register TagPrefix="wssuc" TagName="InputFormControl" Src="~/_controltemplates/InputFormControl.ascx" %>
<%@ Register TagPrefix="NorraNo" TagName="ControlDateTime" Src="~/_controltemplates/15/NorraNo/ControlDateTime.ascx" %>
<script type="text/javascript">
<%= My.JavaScriptBuilder.FunctionGetCaretPosition() %>
// Insert: posts the field-insert event with the caret position in the query box (the template's {0}).
function NorraNoFieldInsert() {
    eval(document.getElementById("<%= hidBtnFieldInsertTemplate.ClientID %>").value.replace("{0}", FunctionGetCaretPosition("<%= txtListItemsByQuery.ClientID %>")));
    return false;
}
// The dialogs (workflow parameters, the one list item) open with the form's state, StaticVariablesGuid; closed with OK, the form posts back.
function NorraNoShowDialog(page, onOk) {
    SP.UI.ModalDialog.showModalDialog({
        url: document.getElementById("<%= hidWebRelativeUrl.ClientID %>").value + "/<%= My.Shared.GetLayoutsFolderRealtivePath() %>/NorraNo/" + page + "?<%= My.Consts.PageParametersNames.mStaticVariablesGuid %>=" + document.getElementById("<%= hidStaticVariablesGuid.ClientID %>").value,
        dialogReturnValueCallback: function (result, value) { if (result == SP.UI.DialogResult.OK) onOk(value); }
    });
    return false;
}
function NorraNoSetWorkflowParameters() {
    return NorraNoShowDialog("<%= My.Consts.mPageWorkflowParameters(mListsLevel) %>", function () { <%= My.JavaScriptBuilder.CodeDoPostBack() %> });
}
// The chosen item's ID goes back as the field-insert event's argument goes.
function NorraNoListItemOneSelect() {
    return NorraNoShowDialog("<%= My.Consts.mPageListItems(mListsLevel) %>", function (id) { eval('<%= My.JavaScriptBuilder.CodeDoPostBack(My.Shared.ConvertToClientControlEventArg("__Page", btnListItemOneSelect.ID, "{0}")) %>'.replace("{0}", id)); });
}
</script>
<asp:HiddenField ID="hidBtnFieldInsertTemplate" runat="server" />
<asp:HiddenField ID="hidWebRelativeUrl" runat="server" />
<asp:HiddenField ID="hidStaticVariablesGuid" runat="server" />
<asp:Table ID="tblMain" runat="server">
    <asp:TableRow ID="tblRowDisp1" runat="server">
        <asp:TableCell />
        <asp:TableCell>
            <wssuc:InputFormSection ID="InputFormSection4" runat="server">
                <Template_Title>Task</Template_Title>
                <Template_InputFormControls>
                    <wssuc:InputFormControl ID="InputFormControl1" runat="server">
                        <Template_Control>Name: <asp:Label ID="lblDispTaskName" runat="server" /></Template_Control>
                    </wssuc:InputFormControl>
                </Template_InputFormControls>
            </wssuc:InputFormSection>
        </asp:TableCell>
    </asp:TableRow>
    <asp:TableRow ID="tblRowDisp2" runat="server">
        <asp:TableCell />
        <asp:TableCell>
            <wssuc:InputFormSection ID="InputFormSection5" runat="server">
                <Template_Title>Workflow</Template_Title>
                <Template_InputFormControls>
                    <wssuc:InputFormControl ID="crlDispSites" runat="server">
                        <Template_Control>Web: <asp:Label ID="lblDispSites" runat="server" /></Template_Control>
                    </wssuc:InputFormControl>
                    <wssuc:InputFormControl ID="InputFormControl2" runat="server">
                        <Template_Control>Workflow: <asp:Label ID="lblDispWorkFlows" runat="server" /></Template_Control>
                    </wssuc:InputFormControl>
                    <wssuc:InputFormControl ID="InputFormControl30" runat="server">
                        <Template_Control>
                            <asp:Label ID="Label2" runat="server" Text="Always run the latest version:" /> <asp:Label ID="lblAlwaysRunLastVersion" runat="server" />
                            <asp:Panel ID="pnlDispRunParallel" runat="server"><asp:Label ID="Label3" runat="server" Text="Run in parallel:" /> <asp:Label ID="lblRunParallel" runat="server" /></asp:Panel>
                        </Template_Control>
                    </wssuc:InputFormControl>
                    <wssuc:InputFormControl ID="crlDispWorkflowType" runat="server">
                        <Template_Control>Workflow type: <asp:Label ID="lblDispWorkflowType" runat="server" /></Template_Control>
                    </wssuc:InputFormControl>
                    <wssuc:InputFormControl ID="crlDispContentType" runat="server">
                        <Template_Control>Content type: <asp:Label ID="lblDispContentType" runat="server" /></Template_Control>
                    </wssuc:InputFormControl>
                    <wssuc:InputFormControl ID="crlDispLists" runat="server">
                        <Template_Control>List: <asp:Label ID="lblDispList" runat="server" /></Template_Control>
                    </wssuc:InputFormControl>
                    <wssuc:InputFormControl ID="crlDispListView" runat="server">
                        <Template_Control>View: <asp:Label ID="lblDispListViews" runat="server" /></Template_Control>
                    </wssuc:InputFormControl>
                    <wssuc:InputFormControl ID="crlDispListItems" runat="server">
                        <Template_Control><asp:Label ID="lblDispListItemsType" runat="server" /> <asp:Label ID="lblDispListItemOne" runat="server" /><br /><asp:Label ID="lblDispListItemsQuery" runat="server" /></Template_Control>
                    </wssuc:InputFormControl>
                </Template_InputFormControls>
            </wssuc:InputFormSection>
        </asp:TableCell>
    </asp:TableRow>
    <asp:TableRow ID="tblRowDisp3EventData" runat="server">
        <asp:TableCell />
        <asp:TableCell>
            <wssuc:InputFormSection ID="InputFormSection6" runat="server">
                <Template_Title>Initiation data</Template_Title>
                <Template_InputFormControls>
                    <wssuc:InputFormControl ID="InputFormControl3" runat="server">
                        <Template_Control><asp:Label ID="lblDispWorkflowEventData" runat="server" /></Template_Control>
                    </wssuc:InputFormControl>
                </Template_InputFormControls>
            </wssuc:InputFormSection>
        </asp:TableCell>
    </asp:TableRow>
    <asp:TableRow ID="tblRowDisp4" runat="server">
        <asp:TableCell />
        <asp:TableCell>
            <wssuc:InputFormSection ID="InputFormSection7" runat="server">
                <Template_Title>Schedule</Template_Title>
                <Template_InputFormControls>
                    <wssuc:InputFormControl ID="crlDispTriggers" runat="server">
                        <Template_Control><asp:Label ID="lblDispTriggers" runat="server" /></Template_Control>
                    </wssuc:InputFormControl>
                </Template_InputFormControls>
            </wssuc:InputFormSection>
        </asp:TableCell>
    </asp:TableRow>
    <asp:TableRow ID="tblRowDisp5" runat="server">
        <asp:TableCell />
        <asp:TableCell>
            <wssuc:InputFormSection ID="InputFormSection8" runat="server">
                <Template_Title>Run as</Template_Title>
                <Template_InputFormControls>
                    <wssuc:InputFormControl ID="crlDispAccount" runat="server">
                        <Template_Control><asp:Label ID="lblDispUserAccount" runat="server" /></Template_Control>
                    </wssuc:InputFormControl>
                </Template_InputFormControls>
            </wssuc:InputFormSection>
        </asp:TableCell>
    </asp:TableRow>
    <asp:TableRow ID="tblRowEdit1" runat="server">
        <asp:TableCell><asp:Panel ID="pnlDescriptionTask" runat="server">The name the scheduler finds the task by.</asp:Panel></asp:TableCell>
        <asp:TableCell>
            <wssuc:InputFormSection ID="InputFormSection1" runat="server">
                <Template_Title>Task</Template_Title>
                <Template_InputFormControls>
                    <wssuc:InputFormControl ID="crlTaskName" runat="server">
                        <Template_Control>Name: <asp:TextBox ID="txtTaskName" runat="server" /> <asp:Label ID="lblTxtTaskNameError" runat="server" ForeColor="Red" /></Template_Control>
                    </wssuc:InputFormControl>
                </Template_InputFormControls>
            </wssuc:InputFormSection>
        </asp:TableCell>
    </asp:TableRow>
    <asp:TableRow ID="tblRowEdit2" runat="server">
        <asp:TableCell><asp:Panel ID="pnlDescriptionWorkflowListListItem" runat="server">The workflow to start, and the list items it runs on.</asp:Panel></asp:TableCell>
        <asp:TableCell>
            <wssuc:InputFormSection ID="InputFormSection10" runat="server">
                <Template_Title>Workflow</Template_Title>
                <Template_InputFormControls>
                    <wssuc:InputFormControl ID="crlEditSites" runat="server">
                        <Template_Control>Web: <asp:DropDownList ID="cmbSites" runat="server" AutoPostBack="true" OnSelectedIndexChanged="cmbSites_SelectedIndexChanged" /></Template_Control>
                    </wssuc:InputFormControl>
                    <wssuc:InputFormControl ID="InputFormControl4" runat="server">
                        <Template_Control>
                            Workflow: <asp:DropDownList ID="cmbWorkFlowAssociations" runat="server" AutoPostBack="true" OnSelectedIndexChanged="cmbWorkFlowAssociations_SelectedIndexChanged" />
                            <asp:Label ID="lblCmbWorkFlowsError" runat="server" ForeColor="Red" /><br />
                            <asp:CheckBox ID="chkAlwaysRunLastVersion" runat="server" Text="Always run the latest version" />
                            <asp:Panel ID="pnlEditRunParallel" runat="server"><asp:CheckBox ID="chkRunParallel" runat="server" Text="Run in parallel" /></asp:Panel>
                        </Template_Control>
                    </wssuc:InputFormControl>
                    <wssuc:InputFormControl ID="crlEditWorkflowType" runat="server">
                        <Template_Control>Workflow type: <asp:Label ID="lblEditWorkflowType" runat="server" /></Template_Control>
                    </wssuc:InputFormControl>
                    <wssuc:InputFormControl ID="crlEditContentType" runat="server">
                        <Template_Control>Content type: <asp:Label ID="lblEditContentType" runat="server" /></Template_Control>
                    </wssuc:InputFormControl>
                    <wssuc:InputFormControl ID="crlEditLists" runat="server">
                        <Template_Control>
                            <asp:Label ID="lblEditList2" runat="server" Text="List:" /> <asp:Label ID="lblEditList1" runat="server" />
                            <asp:DropDownList ID="cmbLists" runat="server" AutoPostBack="true" OnSelectedIndexChanged="cmbLists_SelectedIndexChanged" />
                            <asp:Label ID="lblCmbListsError" runat="server" ForeColor="Red" />
                        </Template_Control>
                    </wssuc:InputFormControl>
                    <wssuc:InputFormControl ID="crlEditListView" runat="server">
                        <Template_Control>View: <asp:DropDownList ID="cmbListViews" runat="server" AutoPostBack="true" OnSelectedIndexChanged="cmbListViews_SelectedIndexChanged" /> <asp:Label ID="lblCmbListViewsError" runat="server" ForeColor="Red" /></Template_Control>
                    </wssuc:InputFormControl>
                    <wssuc:InputFormControl ID="crlEditListItems" runat="server">
                        <Template_Control>
                            <asp:RadioButton ID="rbnListItemsAll" runat="server" GroupName="ListItems" Text="All items" AutoPostBack="true" OnCheckedChanged="rbnListItemsCheckedChanged" />
                            <asp:Table ID="Table1" runat="server">
                                <asp:TableRow>
                                    <asp:TableCell><asp:RadioButton ID="rbnListItemsOne" runat="server" GroupName="ListItems" Text="One item:" AutoPostBack="true" OnCheckedChanged="rbnListItemsCheckedChanged" /></asp:TableCell>
                                    <asp:TableCell><asp:Label ID="lblListItemOne" runat="server" /> <asp:Button ID="btnListItemOneSelect" runat="server" Text="Select..." OnClientClick="return NorraNoListItemOneSelect();" /> <asp:Label ID="lblTxtListItemOneError" runat="server" ForeColor="Red" /></asp:TableCell>
                                </asp:TableRow>
                            </asp:Table>
                            <asp:RadioButton ID="rbnListItemsQuery" runat="server" GroupName="ListItems" Text="Items by CAML query" AutoPostBack="true" OnCheckedChanged="rbnListItemsCheckedChanged" />
                            <asp:Panel ID="pnlListItemsByQuery" runat="server">
                                <asp:Label ID="Label15" runat="server" Text="Query:" /> <asp:Label ID="lblTxtListItemsByQueryError" runat="server" ForeColor="Red" /><br />
                                <asp:TextBox ID="txtListItemsByQuery" runat="server" TextMode="MultiLine" Rows="12" Columns="70" /><br />
                                <asp:Label ID="Label12" runat="server" Text="Field:" /> <asp:DropDownList ID="cmbFields" runat="server" />
                                <asp:Button ID="btnFieldInsert" runat="server" Text="Insert" OnClientClick="return NorraNoFieldInsert();" />
                            </asp:Panel>
                        </Template_Control>
                    </wssuc:InputFormControl>
                </Template_InputFormControls>
            </wssuc:InputFormSection>
        </asp:TableCell>
    </asp:TableRow>
    <asp:TableRow ID="tblRowEdit3EventData" runat="server">
        <asp:TableCell><asp:Panel ID="pnlDescriptionEventParameters" runat="server">The data the workflow starts with.</asp:Panel></asp:TableCell>
        <asp:TableCell>
            <wssuc:InputFormSection ID="InputFormSection3" runat="server">
                <Template_Title>Initiation data</Template_Title>
                <Template_InputFormControls>
                    <wssuc:InputFormControl ID="InputFormControl5" runat="server">
                        <Template_Control>
                            <asp:Button ID="btnSetWorkflowParameters" runat="server" Text="Parameters..." OnClientClick="return NorraNoSetWorkflowParameters();" />
                            <asp:TextBox ID="txtEventData" runat="server" TextMode="MultiLine" Rows="6" Columns="70" OnTextChanged="txtEventData_TextChanged" />
                        </Template_Control>
                    </wssuc:InputFormControl>
                </Template_InputFormControls>
            </wssuc:InputFormSection>
        </asp:TableCell>
    </asp:TableRow>
    <asp:TableRow ID="tblRowEdit4" runat="server">
        <asp:TableCell><asp:Panel ID="pnlDescriptionTriggers" runat="server">When the workflow starts.</asp:Panel></asp:TableCell>
        <asp:TableCell>
            <wssuc:InputFormSection ID="InputFormSection2" runat="server">
                <Template_Title>Schedule</Template_Title>
                <Template_InputFormControls>
                    <wssuc:InputFormControl ID="crlTriggers1" runat="server">
                        <Template_Control>
                            <asp:CheckBox ID="chkTaskEnabled" runat="server" Text="Enabled" Checked="true" /><br />
                            Periodicity: <asp:DropDownList ID="cmbPeriodicity" runat="server" AutoPostBack="true" OnSelectedIndexChanged="cmbPeriodicity_SelectedIndexChanged" />
                            <asp:Panel ID="pnlRecurTimes" runat="server">
                                <asp:Label ID="lblRecurTitle" runat="server" Text="Recurs every" /> <asp:TextBox ID="txtRecurTimes" runat="server" Text="1" Columns="4" /> <asp:Label ID="lblRecurType" runat="server" />
                                <asp:Label ID="lblTxtRecurTimesError" runat="server" ForeColor="Red" />
                            </asp:Panel>
                        </Template_Control>
                    </wssuc:InputFormControl>
                    <wssuc:InputFormControl ID="crlTriggers2" runat="server">
                        <Template_Control>
                            <asp:Label ID="lblSelectDateTimesTitle" runat="server" />
                            <asp:Panel ID="pnlDaysOfWeek" runat="server" />
                            <NorraNo:ControlDateTime ID="crlDateTime" runat="server" />
                            <asp:Panel ID="pnlTimes" runat="server">
                                <asp:Table ID="Table6" runat="server">
                                    <asp:TableRow>
                                        <asp:TableCell><asp:Button ID="btnAddTime" runat="server" Text="Add" OnClick="btnAddTime_Click" /><br /><asp:Button ID="btnDeleteTime" runat="server" Text="Delete" OnClick="btnDeleteTime_Click" /></asp:TableCell>
                                        <asp:TableCell><asp:ListBox ID="lstTimes" runat="server" Rows="5" /></asp:TableCell>
                                    </asp:TableRow>
                                </asp:Table>
                            </asp:Panel>
                            <asp:Label ID="lblLstTimesError" runat="server" ForeColor="Red" />
                        </Template_Control>
                    </wssuc:InputFormControl>
                </Template_InputFormControls>
            </wssuc:InputFormSection>
        </asp:TableCell>
    </asp:TableRow>
    <asp:TableRow ID="tblRowEdit5" runat="server">
        <asp:TableCell><asp:Panel ID="pnlDescriptionAccount" runat="server">The user the workflow runs as.</asp:Panel></asp:TableCell>
        <asp:TableCell>
            <wssuc:InputFormSection ID="crlUserAccount" runat="server">
                <Template_Title>Run as</Template_Title>
                <Template_InputFormControls>
                    <wssuc:InputFormControl ID="crlAccount" runat="server">
                        <Template_Control><SharePoint:PeopleEditor ID="crlPeopleEditor" runat="server" Rows="1" /></Template_Control>
                    </wssuc:InputFormControl>
                </Template_InputFormControls>
            </wssuc:InputFormSection>
        </asp:TableCell>
    </asp:TableRow>
    <asp:TableRow ID="tblRowButtons" runat="server">
        <asp:TableCell><asp:Label ID="lblColumn1Width" runat="server" Width="200px" /></asp:TableCell>
        <asp:TableCell>
            <asp:Table ID="tblUserInfo" runat="server">
                <asp:TableRow><asp:TableCell>
                    <asp:Table ID="tblUserInfoCreated" runat="server">
                        <asp:TableRow>
                            <asp:TableCell><asp:Label ID="Label5" runat="server" Text="Created" /><asp:Label ID="Label7" runat="server" Text=" at " /><asp:Label ID="lblCreatedAt" runat="server" /></asp:TableCell>
                            <asp:TableCell><asp:Label ID="Label10" runat="server" Text="by" /></asp:TableCell>
                            <asp:TableCell><asp:Panel ID="pnlUserCreated" runat="server" /></asp:TableCell>
                        </asp:TableRow>
                    </asp:Table>
                    <asp:Table ID="tblUserInfoModified" runat="server">
                        <asp:TableRow>
                            <asp:TableCell><asp:Label ID="Label4" runat="server" Text="Last modified" /><asp:Label ID="Label1" runat="server" Text=" at " /><asp:Label ID="lblModifiedAt" runat="server" /></asp:TableCell>
                            <asp:TableCell><asp:Label ID="Label13" runat="server" Text="by" /></asp:TableCell>
                            <asp:TableCell><asp:Panel ID="pnlUserModified" runat="server" /></asp:TableCell>
                        </asp:TableRow>
                    </asp:Table>
                </asp:TableCell></asp:TableRow>
            </asp:Table>
            <asp:Table ID="Table3" runat="server">
                <asp:TableRow><asp:TableCell>
                    <asp:Button ID="btnSave" runat="server" Text="Save" OnClick="btnSave_Click" />
                    <asp:Button ID="btnCancel" runat="server" Text="Cancel" OnClick="btnCancel_Click" />
                </asp:TableCell></asp:TableRow>
            </asp:Table>
        </asp:TableCell>
    </asp:TableRow>
</asp:Table>
