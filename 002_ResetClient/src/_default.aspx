<%@ Page Language="C#" Inherits="ResetClient._default" %>
<%-- The reset wizard: one panel a step; the class ResetClient._default shows and hides them. --%>
<!DOCTYPE html>
<html>
<head>
    <title><%= Dorvinor.vgoSSR.SSPRResources.Branding.ProductName %></title>
    <link rel="stylesheet" type="text/css" href="reset.css" />
    <script type="text/javascript">
        function byId(id) { return document.getElementById(id); }
        function setEnabled(id, enabled) { var b = byId(id); if (b) b.disabled = !enabled; }
        function checkIfEnabled() {
            var ids = ['btOK', 'btAnswer', 'btResetPassword'];
            for (var i = 0; i < ids.length; i++) {
                var b = byId(ids[i]);
                if (b && b.disabled) return false;
            }
            return true;
        }
        function OnUsernameTextChanged() { setEnabled('btOK', byId('txtUsername').value != ''); }
        function onSelectedIndexChanged() { byId('formMain').Hidden_SelectedDomain.value = byId('lbDomains').selectedIndex; }
        function updateAnswerButton() { setEnabled('btAnswer', byId('txtAnswer').value != ''); }
        function updateResetPasswordButton() {
            setEnabled('btResetPassword', byId('txtNewPassword').value != '' && byId('txtConfirmPassword').value != '');
        }
        function updateNextButton() { if (!byId('rbUnlockAccount').checked) byId('rbResetPassword').checked = true; }
        function ConfirmCancel() {
            if (!confirm('Cancel the password reset?')) return false;
            byId('formMain').onsubmit = null;
            return true;
        }
        function goHelp() { window.open('<%= LocalizedHelpFolder %>', 'help'); }
    </script>
</head>
<body id="theBody">
<form id="formMain" runat="server">
<h1><%= Dorvinor.vgoSSR.SSPRResources.Branding.ProductName %></h1>
<p class="help"><a id="btHelp" runat="server">Help</a></p>

<table id="inlineError" runat="server" class="error">
    <tr id="rowInlineError" runat="server">
        <td><img id="imgInlineError" runat="server" src="images/error.svg" alt="Error" /></td>
        <td><asp:Label id="labelError" runat="server" /></td>
    </tr>
</table>

<asp:Panel id="panelUsername" runat="server">
    <p><asp:Label id="labelIntro" runat="server" /></p>
    <p>User name:<br />
        <asp:TextBox id="txtUsername" runat="server" />
        <asp:RequiredFieldValidator id="requireUsername" runat="server" ControlToValidate="txtUsername" Display="Dynamic" EnableClientScript="false" CssClass="error" />
    </p>
    <p>Domain:<br /><asp:DropDownList id="lbDomains" runat="server" /></p>
    <p><asp:Button id="btOK" runat="server" CssClass="button" meta:resourcekey="Button_OK" OnClick="btOK_Click" /></p>
</asp:Panel>

<asp:Panel id="panelQuestionAnswer" runat="server">
    <p><asp:Label id="labelQuestion" runat="server" /></p>
    <p><asp:TextBox id="txtAnswer" runat="server" autocomplete="off" />
        <asp:RequiredFieldValidator id="requireAnswer" runat="server" ControlToValidate="txtAnswer" Display="Dynamic" EnableClientScript="false" CssClass="error" />
    </p>
    <p><asp:Button id="btAnswer" runat="server" CssClass="button" meta:resourcekey="Button_Answer" OnClick="btAnswer_Click" />
        <asp:Button id="btSkip" runat="server" CssClass="button" meta:resourcekey="Button_Skip" CausesValidation="false" OnClick="btSkip_Click" />
        <asp:Button id="btCancel01" runat="server" CssClass="button" meta:resourcekey="Button_Cancel" CausesValidation="false" OnClick="btCancel_Click" />
    </p>
</asp:Panel>

<asp:Panel id="panelResetOrUnlock" runat="server">
    <p><asp:RadioButton id="rbResetPassword" runat="server" GroupName="ResetOrUnlock" Checked="true" /><br />
        <asp:RadioButton id="rbUnlockAccount" runat="server" GroupName="ResetOrUnlock" /></p>
    <p><asp:Button id="btNext" runat="server" CssClass="button" meta:resourcekey="Button_Next" OnClick="btNext_Click" />
        <asp:Button id="btCancel02" runat="server" CssClass="button" meta:resourcekey="Button_Cancel" CausesValidation="false" OnClick="btCancel_Click" />
    </p>
</asp:Panel>

<asp:Panel id="panelNewPassword" runat="server">
    <p>New password:<br />
        <asp:TextBox id="txtNewPassword" runat="server" TextMode="Password" />
        <asp:RequiredFieldValidator id="requireNewPassword" runat="server" ControlToValidate="txtNewPassword" Display="Dynamic" EnableClientScript="false" CssClass="error" />
    </p>
    <p>Confirm new password:<br />
        <asp:TextBox id="txtConfirmPassword" runat="server" TextMode="Password" />
        <asp:RequiredFieldValidator id="requireConfirmPassword" runat="server" ControlToValidate="txtConfirmPassword" Display="Dynamic" EnableClientScript="false" CssClass="error" />
        <asp:CompareValidator id="compareNewPasswords" runat="server" ControlToValidate="txtConfirmPassword" ControlToCompare="txtNewPassword" Display="Dynamic" EnableClientScript="false" CssClass="error" />
    </p>
    <p><asp:Button id="btResetPassword" runat="server" CssClass="button" meta:resourcekey="Button_ResetPassword" OnClick="btResetPassword_Click" />
        <asp:Button id="btCancel03" runat="server" CssClass="button" meta:resourcekey="Button_Cancel" CausesValidation="false" OnClick="btCancel_Click" />
    </p>
</asp:Panel>

<asp:Panel id="panelMessage" runat="server">
    <p><img id="imgError" runat="server" src="images/error.svg" alt="Error" />
        <img id="imgWarning" runat="server" src="images/warning.svg" alt="Warning" />
        <img id="imgSuccess" runat="server" src="images/success.svg" alt="Success" />
        <asp:Label id="labelMessage" runat="server" /></p>
    <p><button id="btClose" runat="server" type="button" class="button" onclick="window.close();">Close</button>
        <asp:Button id="btTryAgain" runat="server" CssClass="button" meta:resourcekey="Button_TryAgain" CausesValidation="false" OnClick="btTryAgain_Click" />
    </p>
</asp:Panel>

<asp:Panel id="panelClose" runat="server">
    <p>You may close this window.</p>
</asp:Panel>

<p class="version"><asp:Label id="labelVersion" runat="server"><%= Dorvinor.vgoSSR.SSPRResources.Branding.ProductName %>, version <%= Dorvinor.vgoSSR.SSPRResources.Branding.Version %></asp:Label></p>
</form>
</body>
</html>
