<%@ Control Language="C#" AutoEventWireup="true" CodeBehind="UserControlWorkflowParameters.ascx.cs" Inherits="NorraNo.ControlTemplates.NorraNo.UserControlWorkflowParameters, NorraNo" %>
<asp:Table ID="Table1" runat="server">
    <asp:TableRow><asp:TableCell><asp:Label ID="Label1" runat="server" Text="Initiation parameters of the workflow" /></asp:TableCell></asp:TableRow>
    <asp:TableRow><asp:TableCell><asp:Table ID="tblPageItems" runat="server" /></asp:TableCell></asp:TableRow>
    <asp:TableRow><asp:TableCell>
        <asp:Button ID="btnSave" runat="server" Text="Save" OnClick="btnSave_Click" />
        <asp:Button ID="btnCancel" runat="server" Text="Cancel" OnClick="btnCancel_Click" />
    </asp:TableCell></asp:TableRow>
</asp:Table>
