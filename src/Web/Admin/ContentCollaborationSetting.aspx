<%@ Page Language="C#" AutoEventWireup="false" Inherits="EPiServer.ContentCollaboration.Web.Admin.ContentCollaborationSetting" %>
<!DOCTYPE html>
<html>
<head runat="server">
    <title><%= Translate("/episerver/components/contentcollaboration/admin/heading") %></title>
</head>
<body>
    <form id="SettingsForm" runat="server">
        <h1><%= Translate("/episerver/components/contentcollaboration/admin/heading") %></h1>
        <asp:Panel ID="MessagePanel" runat="server" Visible="false" />
        <p><asp:CheckBox ID="AllowEditDeleteCheckBox" runat="server" /> <%= Translate("/episerver/components/contentcollaboration/admin/allowtoeditanddelete") %></p>
        <p><asp:CheckBox ID="ClearFeedWhenDeleteVersions" runat="server" /> <%= Translate("/episerver/components/contentcollaboration/admin/clearfeedwhendeleteversions") %></p>
        <asp:Button ID="Save" runat="server" OnClick="Save_Click" Text="Save" />
        <a href="<%= ModuleHelpUrl %>"><%= Translate("/episerver/components/contentcollaboration/admin/help") %></a>
    </form>
</body>
</html>
