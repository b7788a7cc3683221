<%@ Page Language="C#" AutoEventWireup="true" Inherits="EnrollmentClient.EnrollUser" %>
<!DOCTYPE html>
<html>
<head>
	<title><%= GetString("Title") %></title>
	<style type="text/css">
		body { font-family: Arial, sans-serif; font-size: 10pt; margin: 0; }
		.header { background: #2b4f7e; color: white; padding: 10px; font-size: 14pt; }
		.header a { color: white; float: right; font-size: 10pt; }
		.steps { float: left; width: 180px; padding: 10px; background: #e8eef6; min-height: 300px; }
		.stepsHighlightForeColor { color: #2b4f7e; font-weight: bold; }
		.content { margin-left: 210px; padding: 10px; }
		.status { clear: both; border-top: 1px solid #ccc; padding: 6px 10px; }
		.button { min-width: 80px; margin: 4px; }
		.button_rollover { background: #dde6f2; }
	</style>
	<script type="text/javascript">
		var bCancelFocused = false;
		var bSkipFocused = false;
		var bSubmitted = false;

		function ConfirmCancel() {
			return confirm('<%= GetString("Text_ConfirmCancel") %>');
		}

		// Finish and Skip all post back as they are.
		function btFinish_Click() {
			return true;
		}

		// A skip posts no answer, so the answer fields are emptied first.
		function btSkip_Click() {
			document.getElementById('txtAnswer').value = '';
			document.getElementById('txtConfirm').value = '';
		}

		// The form is posted once; a second submit while the first is on its way is dropped.
		function checkIfEnabled() {
			if (bSubmitted) {
				return false;
			}
			bSubmitted = true;
			return true;
		}

		// Next is offered once both answer fields hold text.
		function updateAnswerButton() {
			var next = document.getElementById('btNext');
			if (next != null) {
				next.disabled = document.getElementById('txtAnswer').value.length == 0 ||
					document.getElementById('txtConfirm').value.length == 0;
			}
		}

		function goHelp() {
			window.open('<%= LocalizedHelpFolder %>', 'help');
		}
	</script>
</head>
<body id="theBody">
	<form id="formEnrollUser" runat="server">
		<div class="header">
			<a id="btHelp" runat="server"><%= GetString("Link_Help") %></a>
			<asp:Label ID="labelCurrentStep" runat="server" />
		</div>
		<div class="steps">
			<b><asp:Localize ID="strStepsHeader" runat="server" Text="<%$ Resources:Header_Steps %>" /></b><br /><br />
			<asp:Label ID="labelSteps" runat="server" />
		</div>
		<div class="content">
			<asp:Panel ID="panelStart" runat="server">
				<p><asp:Label ID="labelGreeting" runat="server" /></p>
				<asp:Panel ID="panelEmail" runat="server">
					<p>
						<%= GetString("Text_Email") %>
						<asp:Label ID="labelUserEmailOptional" runat="server" /><br />
						<asp:TextBox ID="txtEmail" runat="server" Columns="40" />
					</p>
					<p>
						<asp:Localize ID="Literal_Language" runat="server" Text="<%$ Resources:Text_Language %>" /><br />
						<asp:DropDownList ID="lbLanguages" runat="server" />
					</p>
				</asp:Panel>
				<asp:Button ID="btStart" runat="server" CssClass="button" Text="<%$ Resources:Button_Start.Text %>" OnClick="btStart_Click" />
				<p><asp:Label ID="labelStartError" runat="server" ForeColor="Red" /></p>
			</asp:Panel>

			<asp:Panel ID="panelCredentials" runat="server" Visible="false">
				<p><asp:Label ID="labelConnector" runat="server" /></p>
				<table id="inlineError" runat="server">
					<tr>
						<td><img id="imgInlineError" runat="server" alt="!" /></td>
						<td><asp:Label ID="labelCredentialsError" runat="server" ForeColor="Red" /></td>
					</tr>
				</table>
				<p>
					<asp:Literal ID="literalUsername" runat="server" Text="<%$ Resources:Text_Username %>" /><br />
					<asp:TextBox ID="txtUsername" runat="server" />
				</p>
				<p>
					<asp:Literal ID="literalPassword" runat="server" Text="<%$ Resources:Text_Password %>" /><br />
					<asp:TextBox ID="txtPassword" runat="server" TextMode="Password" />
				</p>
				<asp:Button ID="btAuthenticate" runat="server" CssClass="button" Text="<%$ Resources:Button_Authenticate %>" OnClick="btAuthenticate_Click" />
			</asp:Panel>

			<asp:Panel ID="panelMain" runat="server" Visible="false">
				<p><b><asp:Label ID="labelInstruction" runat="server" /></b></p>
				<p><asp:Label ID="labelQuestion" runat="server" /></p>
				<p><asp:Label ID="labelMinAnswerLength" runat="server" /></p>
				<p>
					<%= GetString("Text_Answer") %><br />
					<asp:TextBox ID="txtAnswer" runat="server" TextMode="Password" Columns="40" />
				</p>
				<p>
					<%= GetString("Text_Confirm") %><br />
					<asp:TextBox ID="txtConfirm" runat="server" TextMode="Password" Columns="40" />
				</p>
				<asp:Button ID="btNext" runat="server" CssClass="button" Text="<%$ Resources:Button_Next %>" OnClick="btNext_Click" />
				<asp:Button ID="btSkip" runat="server" CssClass="button" Text="<%$ Resources:Button_Skip %>" OnClick="btSkip_Click" />
				<asp:Button ID="btSkipAll" runat="server" CssClass="button" Text="<%$ Resources:Button_SkipAll %>" OnClick="btFinish_Click" />
			</asp:Panel>

			<asp:Panel ID="panelOptionalQuestionsPrelude" runat="server" Visible="false">
				<p><%= GetString("Text_OptionalPrelude") %></p>
				<asp:Button ID="btOptionalNext" runat="server" CssClass="button" Text="<%$ Resources:Button_Next %>" OnClick="btOptionalNext_Click" />
				<asp:Button ID="btOptionalFinish" runat="server" CssClass="button" Text="<%$ Resources:Button_Finish %>" OnClick="btOptionalFinish_Click" />
			</asp:Panel>

			<asp:Panel ID="panelMessage" runat="server" Visible="false">
				<p><asp:Label ID="labelMessage" runat="server" /></p>
			</asp:Panel>

			<asp:Panel ID="panelClose" runat="server" Visible="false">
				<p><%= GetString("Text_Close") %></p>
			</asp:Panel>

			<p>
				<asp:Button ID="btFinish" runat="server" CssClass="button" Visible="false" Text="<%$ Resources:Button_Finish %>" OnClick="btFinish_Click" />
				<asp:Button ID="btCancel" runat="server" CssClass="button" Visible="false" Text="<%$ Resources:Button_Cancel %>" OnClick="btCancel_Click" />
			</p>
		</div>
		<div class="status"><asp:Label ID="labelStatus" runat="server" /></div>
	</form>
</body>
</html>
