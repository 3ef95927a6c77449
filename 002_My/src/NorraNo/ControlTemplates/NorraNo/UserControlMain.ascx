<%@ Control Language="C#" AutoEventWireup="true" CodeBehind="UserControlMain.cs" Inherits="NorraNo.ControlTemplates.NorraNo.UserControlMain, NorraNo" %>
<%@ Register TagPrefix="wssuc" TagName="InputFormSection" Src="~/_controltemplates/InputFormSection.ascx" %>
<%@ Register TagPrefix="wssuc" TagName="InputFormControl" Src="~/_controltemplates/InputFormControl.ascx" %>
<%@ Register TagPrefix="wssuc" TagName="ButtonSection" Src="~/_controltemplates/ButtonSection.ascx" %>
<asp:HiddenField ID="hidWebRelativeUrl" runat="server" />
<asp:Table ID="tblWarning" runat="server">
    <asp:TableRow><asp:TableCell><asp:Label ID="lblWarning" runat="server" ForeColor="Red" /></asp:TableCell></asp:TableRow>
</asp:Table>
<asp:Table ID="tblMain" runat="server">
    <asp:TableRow><asp:TableCell>
        <wssuc:InputFormSection ID="InputFormSection1" runat="server">
            <Template_Title>Tasks</Template_Title>
            <Template_InputFormControls>
                <wssuc:InputFormControl ID="InputFormControl1" runat="server">
                    <Template_Control>
                        <asp:Label ID="Label1" runat="server" Text="Total:" /> <asp:Label ID="lblTasksInfoTotal" runat="server" /><br />
                        <asp:Label ID="Label3" runat="server" Text="Started:" /> <asp:Label ID="lblTasksInfoStarted" runat="server" /><br />
                        <asp:Label ID="Label5" runat="server" Text="Restarted:" /> <asp:Label ID="lblTasksInfoRestarted" runat="server" /><br />
                        <asp:Label ID="Label6" runat="server" Text="Completed:" /> <asp:Label ID="lblTasksInfoCompleted" runat="server" /><br />
                        <asp:Label ID="Label9" runat="server" Text="Error:" /> <asp:Label ID="lblTasksInfoError" runat="server" /><br />
                        <asp:Button ID="btnViewAllTasks" runat="server" Text="View all tasks" OnClick="btnViewAllTasks_Click" />
                    </Template_Control>
                </wssuc:InputFormControl>
            </Template_InputFormControls>
        </wssuc:InputFormSection>
        <wssuc:InputFormSection ID="InputFormSection2" runat="server">
            <Template_Title>Logs</Template_Title>
            <Template_InputFormControls>
                <wssuc:InputFormControl ID="InputFormControl2" runat="server">
                    <Template_Control>
                        <asp:Label ID="Label11" runat="server" Text="Log lines today:" /> <asp:Label ID="lblLogInfoLinesToday" runat="server" />
                    </Template_Control>
                </wssuc:InputFormControl>
            </Template_InputFormControls>
        </wssuc:InputFormSection>
        <wssuc:InputFormSection ID="InputFormSection3" runat="server">
            <Template_Title>Log settings</Template_Title>
            <Template_InputFormControls>
                <wssuc:InputFormControl ID="InputFormControl5" runat="server">
                    <Template_Control>Log level: <asp:DropDownList ID="cmbLogLevel" runat="server" /></Template_Control>
                </wssuc:InputFormControl>
                <wssuc:InputFormControl ID="InputFormControl3" runat="server">
                    <Template_Control>Maximum days: <asp:TextBox ID="txtMaximumDays" runat="server" /> <asp:Label ID="lblTxtMaximumDaysError" runat="server" ForeColor="Red" /></Template_Control>
                </wssuc:InputFormControl>
                <wssuc:InputFormControl ID="InputFormControl4" runat="server">
                    <Template_Control>Maximum lines: <asp:TextBox ID="txtMaximumLines" runat="server" /> <asp:Label ID="lblTxtMaximumLinesError" runat="server" ForeColor="Red" /></Template_Control>
                </wssuc:InputFormControl>
            </Template_InputFormControls>
        </wssuc:InputFormSection>
        <wssuc:InputFormSection ID="InputFormSection4" runat="server">
            <Template_Title>Parallel runs</Template_Title>
            <Template_InputFormControls>
                <wssuc:InputFormControl ID="InputFormControl6" runat="server">
                    <Template_Control>Workflows in parallel: <asp:TextBox ID="txtWorkflowsCountInParallel" runat="server" /> <asp:Label ID="lblWorkflowsCountInParallelError" runat="server" ForeColor="Red" /></Template_Control>
                </wssuc:InputFormControl>
                <wssuc:InputFormControl ID="InputFormControl7" runat="server">
                    <Template_Control>Delay between workflows (ms): <asp:TextBox ID="txtDelayBetweenRunningWorkflows" runat="server" /> <asp:Label ID="lblDelayBetweenRunningWorkflowsError" runat="server" ForeColor="Red" /></Template_Control>
                </wssuc:InputFormControl>
            </Template_InputFormControls>
        </wssuc:InputFormSection>
        <wssuc:ButtonSection ID="ButtonSection1" runat="server">
            <Template_Buttons>
                <asp:Button ID="btnSave" runat="server" Text="Save" OnClick="btnSave_Click" />
                <asp:Button ID="btnCancel" runat="server" Text="Cancel" OnClick="btnCancel_Click" />
            </Template_Buttons>
        </wssuc:ButtonSection>
    </asp:TableCell></asp:TableRow>
</asp:Table>
