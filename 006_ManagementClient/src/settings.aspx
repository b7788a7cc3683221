<%@ Page Language="C#" MasterPageFile="~/AdminFrame.master" Inherits="ManagementClient.settings" %>
<asp:Content ContentPlaceHolderID="contentMain" runat="server">
<form id="formSettings" runat="server">
<p class="message"><asp:Label ID="labelMessage" runat="server" CssClass="br_forecolor" /></p>
<asp:Panel ID="panelSettings" runat="server" CssClass="frame">
<table id="Table2" runat="server" class="main" cellspacing="0">
    <tr><td class="cell_header" colspan="2">Authentication</td></tr>
    <tr><td class="cell">Authentication success level</td>
        <td class="cell_end"><asp:TextBox ID="txtSuccess" runat="server" CssClass="textbox" />
            <asp:RequiredFieldValidator ID="requireSuccessScore" runat="server" ControlToValidate="txtSuccess" Display="None" EnableClientScript="false" />
            <asp:CompareValidator ID="validateSuccessWeight" runat="server" ControlToValidate="txtSuccess" Operator="DataTypeCheck" Type="Integer" Display="None" EnableClientScript="false" /></td></tr>
    <tr><td class="cell">Authentication failure level</td>
        <td class="cell_end"><asp:TextBox ID="txtFailure" runat="server" CssClass="textbox" />
            <asp:RequiredFieldValidator ID="requireFailureScore" runat="server" ControlToValidate="txtFailure" Display="None" EnableClientScript="false" />
            <asp:CompareValidator ID="validateFailureWeight" runat="server" ControlToValidate="txtFailure" Operator="DataTypeCheck" Type="Integer" Display="None" EnableClientScript="false" /></td></tr>
    <tr><td class="cell">Lockout threshold</td>
        <td class="cell_end"><asp:TextBox ID="txtLockoutThreshold" runat="server" CssClass="textbox" />
            <asp:RequiredFieldValidator ID="requireLockoutThreshold" runat="server" ControlToValidate="txtLockoutThreshold" Display="None" EnableClientScript="false" />
            <asp:CompareValidator ID="validateLockoutThreshold" runat="server" ControlToValidate="txtLockoutThreshold" Operator="DataTypeCheck" Type="Integer" Display="None" EnableClientScript="false" /></td></tr>
    <tr><td class="cell">Lockout duration (hours)</td>
        <td class="cell_end"><asp:TextBox ID="txtLockoutDuration" runat="server" CssClass="textbox" />
            <asp:RequiredFieldValidator ID="requireLockoutDuration" runat="server" ControlToValidate="txtLockoutDuration" Display="None" EnableClientScript="false" />
            <asp:CompareValidator ID="validateLockoutDuration" runat="server" ControlToValidate="txtLockoutDuration" Operator="DataTypeCheck" Type="Integer" Display="None" EnableClientScript="false" /></td></tr>
    <tr><td class="cell_bot">Allowed enrolment deferrals</td>
        <td class="cell_bot_end"><asp:TextBox ID="txtDeferCount" runat="server" CssClass="textbox" />
            <asp:RequiredFieldValidator ID="requireDeferCount" runat="server" ControlToValidate="txtDeferCount" Display="None" EnableClientScript="false" />
            <asp:CompareValidator ID="validateDeferCount" runat="server" ControlToValidate="txtDeferCount" Operator="DataTypeCheck" Type="Integer" Display="None" EnableClientScript="false" /></td></tr>
    <tr><td class="cell_header" colspan="2">Users</td></tr>
    <tr><td class="cell">Require the user's e-mail address</td>
        <td class="cell_end"><asp:CheckBox ID="ckRequireUserEmail" runat="server" /></td></tr>
    <tr><td class="cell">E-mail address format (regular expression)</td>
        <td class="cell_end"><asp:TextBox ID="txtUserEmailFormat" runat="server" CssClass="textbox" Width="250px" /></td></tr>
    <tr><td class="cell">Offer to unlock the account</td>
        <td class="cell_end"><asp:CheckBox ID="ckShowUnlockOption" runat="server" /></td></tr>
    <tr><td class="cell">Temporary password mode</td>
        <td class="cell_end"><asp:CheckBox ID="ckEnableTempPasswordMode" runat="server" /></td></tr>
    <tr><td class="cell_bot">Excluded users and groups</td>
        <td class="cell_bot_end"><asp:ListBox ID="lbExcludedUsers" runat="server" Rows="6" Width="250px" SelectionMode="Multiple" /><br />
            <input type="button" id="btAdd" runat="server" class="button" />
            <input type="button" id="btDelete" runat="server" class="button" /></td></tr>
</table>
<div class="submit"><asp:Button ID="btSubmit" runat="server" CssClass="button" /></div>
</asp:Panel>
</form>
</asp:Content>
