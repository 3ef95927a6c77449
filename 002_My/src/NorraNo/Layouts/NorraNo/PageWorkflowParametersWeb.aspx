<%@ Page Language="C#" AutoEventWireup="true" CodeBehind="PageWorkflowParametersWeb.aspx.cs" Inherits="NorraNo.Layouts.NorraNo.PageWorkflowParametersWeb, NorraNo" MasterPageFile="~/_layouts/15/application.master" %>
<%@ Register TagPrefix="NorraNo" TagName="UserControlWorkflowParameters" Src="~/_controltemplates/15/NorraNo/UserControlWorkflowParameters.ascx" %>
<asp:Content ContentPlaceHolderID="PlaceHolderPageTitle" runat="server">Workflow parameters</asp:Content>
<asp:Content ContentPlaceHolderID="PlaceHolderPageTitleInTitleArea" runat="server">Workflow parameters</asp:Content>
<asp:Content ContentPlaceHolderID="PlaceHolderMain" runat="server">
    <NorraNo:UserControlWorkflowParameters ID="UserControlMain1" runat="server" />
</asp:Content>
