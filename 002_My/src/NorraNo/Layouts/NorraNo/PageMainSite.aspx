<%@ Page Language="C#" AutoEventWireup="true" CodeBehind="PageMainSite.aspx.cs" Inherits="NorraNo.Layouts.NorraNo.PageMainSite, NorraNo" MasterPageFile="~/_layouts/15/application.master" %>
<%@ Register TagPrefix="NorraNo" TagName="UserControlMain" Src="~/_controltemplates/15/NorraNo/UserControlMain.ascx" %>
<asp:Content ContentPlaceHolderID="PlaceHolderPageTitle" runat="server">Scheduler</asp:Content>
<asp:Content ContentPlaceHolderID="PlaceHolderPageTitleInTitleArea" runat="server">Scheduler settings and statistics</asp:Content>
<asp:Content ContentPlaceHolderID="PlaceHolderMain" runat="server">
    <NorraNo:UserControlMain ID="UserControlMain1" runat="server" />
</asp:Content>
