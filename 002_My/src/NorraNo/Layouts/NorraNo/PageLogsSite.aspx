<%@ Page Language="C#" AutoEventWireup="true" CodeBehind="PageLogsSite.aspx.cs" Inherits="NorraNo.Layouts.NorraNo.PageLogsSite, NorraNo" MasterPageFile="~/_layouts/15/application.master" %>
<%@ Register TagPrefix="NorraNo" TagName="UserControlLogs" Src="~/_controltemplates/15/NorraNo/UserControlLogs.ascx" %>
<asp:Content ContentPlaceHolderID="PlaceHolderPageTitle" runat="server">Scheduler logs</asp:Content>
<asp:Content ContentPlaceHolderID="PlaceHolderPageTitleInTitleArea" runat="server">Scheduler logs</asp:Content>
<asp:Content ContentPlaceHolderID="PlaceHolderMain" runat="server">
    <NorraNo:UserControlLogs ID="UserControlLogs1" runat="server" />
</asp:Content>
