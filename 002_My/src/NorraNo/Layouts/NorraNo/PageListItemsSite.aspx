<%@ Page Language="C#" AutoEventWireup="true" CodeBehind="PageListItemsSite.aspx.cs" Inherits="NorraNo.Layouts.NorraNo.PageListItemsSite, NorraNo" MasterPageFile="~/_layouts/15/application.master" %>
<asp:Content ContentPlaceHolderID="PlaceHolderPageTitle" runat="server">Select list item</asp:Content>
<asp:Content ContentPlaceHolderID="PlaceHolderPageTitleInTitleArea" runat="server">Select list item</asp:Content>
<asp:Content ContentPlaceHolderID="PlaceHolderMain" runat="server">
    <asp:Table ID="tblItems" runat="server" />
    <input type="button" value="OK" onclick="var checkedItem = document.querySelector('input[name=<%= My.Consts.PageParametersNames.mPageListItemsRadioButtonId %>]:checked'); if (checkedItem) window.frameElement.commitPopup(checkedItem.value);" />
    <input type="button" value="Cancel" onclick="window.frameElement.cancelPopup();" />
</asp:Content>
