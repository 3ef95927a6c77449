<%@ Control Language="C#" AutoEventWireup="true" CodeBehind="ControlDateTime.ascx.cs" Inherits="NorraNo.ControlTemplates.NorraNo.ControlDateTime, NorraNo" %>
<%@ Register TagPrefix="SharePoint" Namespace="Microsoft.SharePoint.WebControls" Assembly="Microsoft.SharePoint" %>
<SharePoint:DateTimeControl ID="crlDate" runat="server" DateOnly="true" />
<asp:DropDownList ID="cmbMonth" runat="server" />
<asp:DropDownList ID="cmbDay" runat="server" />
<asp:DropDownList ID="cmbHour" runat="server" />
<asp:DropDownList ID="cmbMinute" runat="server" />
<asp:Label ID="lblError" runat="server" ForeColor="Red" />
