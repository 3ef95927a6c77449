<%@ Control Language="C#" AutoEventWireup="true" CodeBehind="ControlAssignmentStages.ascx.cs" Inherits="NorraNo.ControlTemplates.NorraNo.ControlAssignmentStages, NorraNo" %>
<%@ Register TagPrefix="SharePoint" Namespace="Microsoft.SharePoint.WebControls" Assembly="Microsoft.SharePoint" %>
<SharePoint:PeopleEditor ID="crlPeopleEditor" runat="server" Rows="1" />
<asp:DropDownList ID="cmbAssignmentType" runat="server" />
<asp:Button ID="btnAdd" runat="server" Text="Add" OnClick="btnAdd_Click" />
<asp:Button ID="btnDelete" runat="server" Text="Delete" OnClick="btnDelete_Click" /><br />
<asp:ListBox ID="lstAssignments" runat="server" Rows="4" />
