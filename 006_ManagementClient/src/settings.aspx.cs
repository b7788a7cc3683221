/*
 * Loads the reset-service parameters from the admin web service into the page's inputs and writes
 * edited values back. On a first request Page_Load fetches the parameters with a
 * ParametersInfoRequest and copies them into text boxes, check boxes, a list box of excluded users
 * and a hidden field holding the comma-separated list. On submit the page is validated, the
 * numeric fields are parsed and the list is taken from the posted hidden field. These go out in a
 * ModifyServiceParametersRequest, and on success the parameters are fetched again so the form
 * shows what the service stored.
 */
using System;
using System.Data;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using System.Web.SessionState;
using System.Web.Security;
using System.Web.Profile;
using SSPRHelper;
using AdminFrame = ManagementClient.AdminFrame;
using ManagementClient.AdminSvc;

namespace ManagementClient
{
	/// <summary>
	/// IRequiresSessionState gives the handler read and write access to session state.
	/// </summary>
	public class settings : System.Web.UI.Page, IRequiresSessionState
	{
		protected System.Web.UI.WebControls.Label labelMessage;
		protected System.Web.UI.WebControls.TextBox    txtSuccess;
		protected System.Web.UI.WebControls.TextBox txtFailure;
		protected System.Web.UI.WebControls.TextBox txtLockoutThreshold;
		protected System.Web.UI.WebControls.TextBox txtLockoutDuration;
		protected System.Web.UI.WebControls.TextBox txtDeferCount;
		protected System.Web.UI.WebControls.ListBox lbExcludedUsers;
		protected System.Web.UI.HtmlControls.HtmlInputButton btAdd;
		protected System.Web.UI.HtmlControls.HtmlInputButton btDelete;
		protected System.Web.UI.WebControls.CheckBox ckRequireUserEmail;
		protected System.Web.UI.WebControls.TextBox txtUserEmailFormat;
		protected System.Web.UI.WebControls.CheckBox ckShowUnlockOption;
		protected System.Web.UI.WebControls.CheckBox ckEnableTempPasswordMode;
		protected System.Web.UI.WebControls.Button btSubmit;
		protected System.Web.UI.WebControls.RequiredFieldValidator requireSuccessScore;
		protected System.Web.UI.WebControls.RequiredFieldValidator requireFailureScore;
		protected System.Web.UI.WebControls.RequiredFieldValidator requireLockoutThreshold;
		protected System.Web.UI.WebControls.RequiredFieldValidator requireLockoutDuration;
		protected System.Web.UI.WebControls.RequiredFieldValidator requireDeferCount;
		protected System.Web.UI.WebControls.CompareValidator validateSuccessWeight;
		protected System.Web.UI.WebControls.CompareValidator validateFailureWeight;
		protected System.Web.UI.WebControls.CompareValidator validateLockoutThreshold;
		protected System.Web.UI.WebControls.CompareValidator validateLockoutDuration;
		protected System.Web.UI.WebControls.CompareValidator validateDeferCount;
		protected System.Web.UI.HtmlControls.HtmlForm formSettings;
		protected System.Web.UI.WebControls.Panel panelSettings;
		/// <summary>
		/// Set only by DisplaySystemParameters and read by AssignValuesToTextBoxes. A new page
		/// object serves each request, so the field is null on a postback until
		/// DisplaySystemParameters runs.
		/// </summary>
		private ResetServiceParameters m_oParams;
		protected System.Web.UI.WebControls.TextBox txtUQCorrectWeight;
		protected System.Web.UI.WebControls.TextBox txtUQWrongWeight;
		protected System.Web.UI.WebControls.TextBox txtMinUQ;
		protected System.Web.UI.WebControls.TextBox txtMaxUQ;
		protected System.Web.UI.WebControls.TextBox txtUsersDN;
		protected System.Web.UI.WebControls.TextBox txtServiceConfigDN;
		protected HtmlTable Table2;

		new protected DefaultProfile Profile
		{
			// The cast throws InvalidCastException if the context profile is of another type.
			get { return (DefaultProfile)Context.Profile; }
		}

		new protected ASP.global_asax ApplicationInstance
		{
			get { return (ASP.global_asax)Context.ApplicationInstance; }
		}

		protected void Page_Load(object sender, System.EventArgs e)
		{
			// Runs ahead of the postback branch, so the message label is cleared and the button
			// texts and handlers are set on every request.
			Initialize();

			if (! IsPostBack)
				DisplaySystemParameters();
			else
				// A registered hidden field lasts one response: the posted list is carried on, so a
				// postback refused by the validators does not lose it.
				this.Page.RegisterHiddenField("ExcludedUsers_value", Request.Form["ExcludedUsers_value"]);
		}

		/// <summary>
		/// Initializes the page
		/// </summary>
		private void Initialize()
		{
			// localize the page
			btSubmit.Text = GuiHelper.GetString("Admin.Common~ButtonSubmit");

			requireFailureScore.ErrorMessage = GuiHelper.GetString("Admin.Settings~EnterAuthFail");
			requireLockoutDuration.ErrorMessage = GuiHelper.GetString("Admin.Settings~EnterLockoutDuration");
			requireLockoutThreshold.ErrorMessage = GuiHelper.GetString("Admin.Settings~EnterLockoutThreshold");
			requireSuccessScore.ErrorMessage = GuiHelper.GetString("Admin.Settings~EnterAuthSuccess");
			requireDeferCount.ErrorMessage = GuiHelper.GetString("Admin.Settings~EnterForceEnrollDeferrals");

			validateFailureWeight.ErrorMessage = GuiHelper.GetString("Admin.Settings~EnterAuthFail");
			validateLockoutDuration.ErrorMessage = GuiHelper.GetString("Admin.Settings~EnterLockoutDuration");
			validateLockoutThreshold.ErrorMessage = GuiHelper.GetString("Admin.Settings~EnterLockoutThreshold");
			validateSuccessWeight.ErrorMessage = GuiHelper.GetString("Admin.Settings~EnterAuthSuccess");
			validateDeferCount.ErrorMessage = GuiHelper.GetString("Admin.Settings~EnterForceEnrollDeferrals");
			
			// reset label
			this.labelMessage.Text = "";

			// localize the button
			btAdd.Value = GuiHelper.GetString("Admin.Settings~ButtonAdd");
			// Add and Delete are client-side buttons with no server handler. The server sees the
			// list's contents only through the ExcludedUsers_value field posted on submit.
			btAdd.Attributes.Add("onclick", "openWindow('" + lbExcludedUsers.ID + "')");
			
			btDelete.Value = GuiHelper.GetString("Admin.Settings~ButtonDelete");
			btDelete.Attributes.Add("onclick", "onDelete()");
		}

		/// <summary>
		/// Display system settings
		/// </summary>
		private void DisplaySystemParameters()
		{
			AdminSvc.RequestResult result = AdminFrame.WebService.ExecuteRequest(new AdminSvc.ParametersInfoRequest());
			if (result.Succeeded)
			{
				// On success Item carries the parameters, cast here to ResetServiceParameters.
				m_oParams = (ResetServiceParameters)result.Item;

				// save parameter settings to GUI
				this.AssignValuesToTextBoxes();
			}
			else
			{
				// Hiding the panel keeps the fields from showing blank values after a failed load.
				this.panelSettings.Visible = false;
				GuiHelper.ShowErrorMessage(result.ErrorMessage, this.labelMessage);
			}
		}	
	
		/// <summary>
		/// This method is used to assign values to Web form input boxes.
		/// </summary>
		private void AssignValuesToTextBoxes()
		{
			this.txtFailure.Text = m_oParams.AuthenticationFailureLevel.ToString();
			this.txtSuccess.Text = m_oParams.AuthenticationSuccessLevel.ToString();
			this.txtLockoutThreshold.Text = m_oParams.UserLockoutCount.ToString();
			this.txtLockoutDuration.Text = m_oParams.UserLockoutHours.ToString();
			this.txtDeferCount.Text = m_oParams.ByPassForceEnrollmentCount.ToString();
			this.ckRequireUserEmail.Checked = m_oParams.UserEmailRequired;
			this.txtUserEmailFormat.Text = m_oParams.UserEmailFormat;
			this.ckShowUnlockOption.Checked = m_oParams.ShowUnlockOption;
			this.ckEnableTempPasswordMode.Checked = m_oParams.EnableTempPasswordMode;
			
			// fill the listbox for the excluded users
			lbExcludedUsers.Items.Clear();
			int pos;
			string machineDomain;
			string str;

			// A null or empty list leaves the list box empty after the Clear above.
			if ((m_oParams.ExcludedUsersList != null) && (m_oParams.ExcludedUsersList != ""))
			{
				foreach (string item in m_oParams.ExcludedUsersList.Split(','))
				{
					// Split yields empty strings for input such as "a,,b" or a trailing comma;
					// they are skipped.
					if (item != "")
					{
						pos = item.IndexOf('\\');
						// Each entry carries a two-character prefix ahead of the account name, and
						// the prefix is kept in the item value but dropped from the shown text.
						// Substring(0, 2) throws on a nonempty entry shorter than two characters.
						if (pos == -1)
						{
							// for legacy isBound users we don't have the machine domain
							machineDomain = BaseDomainObjectEnumerator.GetMachineDomain();
							// The machine domain is inserted after the prefix. For example,
							// "abjdoe" with domain "DOM" becomes "abDOM\jdoe", shown as
							// "DOM\jdoe".
							str = item.Substring(0, 2) + machineDomain + "\\" + item.Substring(2);
							lbExcludedUsers.Items.Add(new ListItem(str.Substring(2), str));
						}
						else
						{
							lbExcludedUsers.Items.Add(new ListItem(item.Substring(2), item));
						}						
					}
				}
			}

			// The hidden field gets the list exactly as the service returned it, not the
			// domain-completed values placed in the list box.
			this.Page.RegisterHiddenField("ExcludedUsers_value", m_oParams.ExcludedUsersList);
            
		}

        private bool ValidatePage()
        {
            // Runs the page validators first, so the regex check below is reached only when the
            // required and compare validators pass.
            if (!GuiHelper.ValidatePage(this.Page, this.labelMessage))
            {
                return false;
            }

			if (this.txtUserEmailFormat.Text.Trim().Length >0)
			{
				try
				{
					// The pattern is built only to test that it compiles: an invalid pattern such
					// as "[a-z" makes the constructor throw, and the exception text is shown. The
					// check uses the trimmed text, but the untrimmed text is what gets saved.
					Regex rx = new Regex("^" + this.txtUserEmailFormat.Text.Trim() + "$");
				}
				catch (Exception ex)
				{
					GuiHelper.ShowErrorMessage(GuiHelper.GetString("Admin.Common~ErrorRegEx") + ex.Message, this.labelMessage);
					return false;
				}
			}

            return true;
        }

		private void btSubmit_Click(object sender, System.EventArgs e)
		{
            if (!this.ValidatePage())
            {
                return;
            }

			// The request carries a new ResetServiceParameters object, so any property not set
			// below keeps its default value.
			ModifyServiceParametersRequest request = new ModifyServiceParametersRequest();
			request.Parameters = new ResetServiceParameters();
			request.ParametersFilter = ModifyServiceParametersFilter.BasicParameters;

			// Int32.Parse throws FormatException or OverflowException on text that is not a valid
			// Int32, so these calls depend on ValidatePage having rejected such input.
			request.Parameters.AuthenticationSuccessLevel = Int32.Parse(txtSuccess.Text);
			request.Parameters.AuthenticationFailureLevel = Int32.Parse(txtFailure.Text);

			request.Parameters.UserLockoutCount = Int32.Parse(txtLockoutThreshold.Text);
			request.Parameters.UserLockoutHours = Int32.Parse(txtLockoutDuration.Text);
			request.Parameters.ByPassForceEnrollmentCount = Int32.Parse(this.txtDeferCount.Text);
			request.Parameters.UserEmailRequired = this.ckRequireUserEmail.Checked;
			request.Parameters.UserEmailFormat = this.txtUserEmailFormat.Text;
			request.Parameters.ShowUnlockOption = this.ckShowUnlockOption.Checked;
			request.Parameters.EnableTempPasswordMode = this.ckEnableTempPasswordMode.Checked;

			// The value is null if the form posted no field of that name.
			request.Parameters.ExcludedUsersList = Request.Form["ExcludedUsers_value"];

			AdminSvc.RequestResult result = AdminFrame.WebService.ExecuteRequest(request);

			if (result.Succeeded)
			{
				GuiHelper.ShowMessage(GuiHelper.GetString("Admin.Common~SaveSuccess"), this.labelMessage);
				// Reloading resets the inputs and the hidden field to what the service now holds,
				// after the success message has been set.
				this.DisplaySystemParameters();
			}
			else
			{
				// On failure the user's entries stay in the form for correction.
				GuiHelper.ShowErrorMessage(result.ErrorMessage, this.labelMessage);
			}
		}

		#region Web Form Designer generated code
		/// <summary>
		/// The Click handler is attached before base.OnInit, so it is in place before any postback
		/// events are raised.
		/// </summary>
		override protected void OnInit(EventArgs e)
		{
			//
			// CODEGEN: This call is required by the ASP.NET Web Form Designer.
			//
			InitializeComponent();
			
			base.OnInit(e);

			// Allow page animation
			GuiHelper.AnimateButton(btSubmit);
		}
		
		/// <summary>
		///		Required method for Designer support - do not modify
		///		the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{    
			this.btSubmit.Click += new System.EventHandler(this.btSubmit_Click);

		}
		#endregion




	}
}
