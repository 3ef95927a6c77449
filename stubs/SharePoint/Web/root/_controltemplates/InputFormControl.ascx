<%-- Stand-in for SharePoint 2013's InputFormControl.ascx, which can't be had here: Microsoft.SharePoint.WebControls.InputFormControl renders it. --%>
<%@ Control Language="C#" Inherits="Microsoft.SharePoint.WebControls.InputFormControl, Microsoft.SharePoint" %>
