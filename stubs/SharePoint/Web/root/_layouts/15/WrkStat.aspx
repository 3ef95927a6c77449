<%-- Stand-in for a page SharePoint 2013 serves itself, which can't be had here. --%>
<%@ Page Language="C#" Inherits="Microsoft.SharePoint.WebHost.WorkflowStatusPage, Microsoft.SharePoint" MasterPageFile="~/_layouts/15/application.master" %>
<asp:Content ContentPlaceHolderID="PlaceHolderMain" runat="server"><asp:Literal ID="Body" runat="server" /></asp:Content>
<asp:Content ContentPlaceHolderID="PlaceHolderPageTitleInTitleArea" runat="server">Workflow status</asp:Content>
