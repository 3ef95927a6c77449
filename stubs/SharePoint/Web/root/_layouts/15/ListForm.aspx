<%-- Stand-in for a page SharePoint 2013 serves itself, which can't be had here. --%>
<%@ Page Language="C#" Inherits="Microsoft.SharePoint.WebHost.ListFormPage, Microsoft.SharePoint" MasterPageFile="~/_layouts/15/application.master" %>
<%@ Register TagPrefix="WebPartPages" Namespace="Microsoft.SharePoint.WebPartPages" Assembly="Microsoft.SharePoint" %>
<asp:Content ContentPlaceHolderID="PlaceHolderMain" runat="server"><WebPartPages:SPWebPartManager ID="Parts" runat="server" /></asp:Content>
