<%-- Stand-in for SharePoint 2013's InputFormSection.ascx, which can't be had here: Microsoft.SharePoint.WebControls.InputFormSection renders it. --%>
<%@ Control Language="C#" Inherits="Microsoft.SharePoint.WebControls.InputFormSection, Microsoft.SharePoint" %>
