<%@ Page Language="C#" Inherits="ManagementClient.excludedUsersEditor" %>
<!DOCTYPE html PUBLIC "-//W3C//DTD XHTML 1.0 Transitional//EN" "http://www.w3.org/TR/xhtml1/DTD/xhtml1-transitional.dtd">
<html xmlns="http://www.w3.org/1999/xhtml">
<head id="Head1" runat="server">
    <meta http-equiv="Content-Type" content="text/html; charset=utf-8" />
    <title>Excluded users and groups</title>
    <link rel="stylesheet" type="text/css" href="admin.css" />
    <script type="text/javascript" src="admin.js"></script>
</head>
<body>
<form id="form1" runat="server">
<div class="frame">
<table class="main" cellspacing="0">
    <tr><td class="cell_end">
        <%= ManagementClient.GuiHelper.GetString("Admin.Common~SearchFilter") %>
        <asp:TextBox ID="txtSearchFilter" runat="server" CssClass="textbox" Width="120px" />
        <%= ManagementClient.GuiHelper.GetString("Admin.Common~Domains") %>
        <asp:DropDownList ID="lbTrustDomains" runat="server" />
        <asp:Button ID="btSearch" runat="server" CssClass="button" OnClick="btSearch_Click" />
    </td></tr>
    <tr><td class="cell_bot_end">
        <asp:ListBox ID="lbACL" runat="server" Rows="14" Width="360px" SelectionMode="Multiple" /><br />
        <asp:CheckBox ID="ckShowUsers" runat="server" AutoPostBack="true" OnCheckedChanged="ckShowUsers_OnCheckedChanged" /><br />
        <asp:Label ID="labelMessage" runat="server" />
    </td></tr>
</table>
<div class="submit">
    <button id="btOK" runat="server" type="button" class="button" onclick="onEditorOK()">OK</button>
    <button id="btCancel" runat="server" type="button" class="button" onclick="window.close()"><%= ManagementClient.GuiHelper.GetString("Admin.Common~ButtonCancel") %></button>
</div>
</div>
</form>
</body>
</html>
