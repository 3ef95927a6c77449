<%@ Control Language="C#" AutoEventWireup="true" CodeBehind="ControlUrlPicker.ascx.cs" Inherits="NorraNo.ControlTemplates.NorraNo.ControlUrlPicker, NorraNo" %>
Description: <asp:TextBox ID="txtDescription" runat="server" CssClass="ms-input" />
URL: <asp:TextBox ID="txtUrl" runat="server" CssClass="ms-input" />
