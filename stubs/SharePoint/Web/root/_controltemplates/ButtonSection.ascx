<%-- Stand-in for SharePoint 2013's ButtonSection.ascx, which can't be had here: the form's buttons, from the Template_Buttons template. --%>
<%@ Control Language="C#" %>
<script runat="server">
    [TemplateInstance(TemplateInstance.Single)] public ITemplate Template_Buttons { get; set; }
    protected override void OnInit(EventArgs e) { base.OnInit(e); if (Template_Buttons != null) Template_Buttons.InstantiateIn(Buttons); }
</script>
<div class="ms-buttonsection"><asp:PlaceHolder ID="Buttons" runat="server" /></div>
