/*
 * A multi-step web form for self-service password reset. The user gives a user name and domain,
 * the page opens a reset interview on the PasswordReset web service, and it asks security
 * questions one at a time. When the questions are passed, it resets the password, unlocks the
 * account or shows a temporary password. The proxy that drives the interview is kept in session
 * under RESET_SESSION_KEY, with a cookie container attached. Each postback restores that proxy in
 * Page_Load and re-reads the interview state through resetUserStatus before deciding which panel
 * to show. Exactly one panel is visible at a time: every Show and Display helper goes through
 * HideAllPanels first. A question GUID, sent in a hidden field and compared with the question
 * stored in session, stops answers to stale questions. The UI culture comes from the query string
 * on the first request and from session afterwards.
 */
namespace ResetClient
{
    #region using
    using System;
    using System.ComponentModel;
    using System.Data;
    using System.Text;
    using System.IO;
    using System.Globalization;
    using System.Web;
    using System.Web.Services;
    using System.Web.UI;
    using System.Web.UI.WebControls;
    using System.Web.UI.HtmlControls;

    using Registry = Microsoft.Win32.Registry;
    using System.Net;
    using SSPRHelper;
    using Dorvinor.vgoSSR.SSPRResources;
    #endregion

    
    /// <summary>
    /// The implementation of the reset UI.
    /// </summary>
    public class _default : System.Web.UI.Page, System.Web.SessionState.IRequiresSessionState
    {
        #region private constants
        /// <summary>
        /// Session key for the PasswordReset proxy whose cookies tie later calls to the
        /// service-side interview; null means no reset is in progress, and the fatal display
        /// helpers set it back to null.
        /// </summary>
        private const string RESET_SESSION_KEY = "RESET_SESSION";
        /// <summary>
        /// Name of the hidden form field that carries the GUID of the question on screen;
        /// IsRespondingToCurrentQuestion compares it with the question stored under
        /// QUESTION_OBJECT.
        /// </summary>
        private const string QUESTION_GUID = "QUESTION_GUID";
        /// <summary>
        /// Session key for the SystemQuestion last shown; ProcessSessionComplete clears it when the
        /// interview ends.
        /// </summary>
        private const string QUESTION_OBJECT = "QUESTION_OBJECT";
        private const string BUTTON_ROLLOVER_COLOR = "#df3a0e";
        /// <summary>
        /// The placeholder receives a culture folder with a trailing slash, or nothing for English,
        /// unknown or absent cultures; for example "fr-fr" gives
        /// /vgoselfservicereset/help/web/fr-fr/reset.htm.
        /// </summary>
        private const string HELP_URL = "/vgoselfservicereset/help/web/{0}reset.htm";
        /// <summary>
        /// Used both as the query string parameter and as the session key that holds the chosen UI
        /// culture name.
        /// </summary>
        private const string LANGUAGE = "lang";
        private const string ENGLISH = "en-us";
        /// <summary>
        /// Marker searched for in the ResultInfo of a failed start; when the text splits on ':'
        /// into exactly two parts, the second part is shown as the name that was not found.
        /// </summary>
        private const string USER_NOT_FOUND = "USER_NOT_FOUND";
        private const string USER_NOT_ENROLLED = "UserNotEnrolledException";
        private const int MAX_WORD_LENGTH = 30;
        /// <summary>
        /// Registry key read for the Reset_ShowIntroduction and Default_ResetDomain values.
        /// </summary>
        private const string keyName = "HKEY_LOCAL_MACHINE\\SOFTWARE\\Dorvinor\\SSPR\\SSPRService";
        #endregion

        #region public constants
        /// <summary>
        /// Numeric codes the service returns in ErrorCode and in ServiceResult.Status;
        /// FormatErrorMessage maps them to resource strings, and IsErrorFatal decides which of them
        /// end the interview.
        /// </summary>
        private enum ServiceReturnCode
        {
            Success = 0,
            NoUser = 1,
            AccessDenied = 2,
            InvalidComputer = 3,
            UnknownError = 4,
            NoPassword = 5,
            InvalidParameter = 6,
            NotPrimary = 7,
            SpecialGroup = 8,
            LastAdmin = 9,
            BadPassword = 10,
            UserCannotChange = 11,
            InvalidPasswordPolicy = 12
        };
        #endregion

        #region Controls
        protected System.Web.UI.HtmlControls.HtmlAnchor btHelp;
        protected System.Web.UI.HtmlControls.HtmlImage imgInlineError;
        protected System.Web.UI.WebControls.Label labelError;
        protected System.Web.UI.HtmlControls.HtmlTable inlineError;
        protected System.Web.UI.HtmlControls.HtmlTableRow rowInlineError;
        protected System.Web.UI.WebControls.RequiredFieldValidator requireUsername;
        protected System.Web.UI.WebControls.Label labelIntro;
        protected System.Web.UI.WebControls.TextBox txtUsername;
        protected System.Web.UI.WebControls.DropDownList lbDomains;
        protected System.Web.UI.WebControls.Button btOK;
        protected System.Web.UI.WebControls.Panel panelUsername;
        protected System.Web.UI.WebControls.RequiredFieldValidator requireAnswer;
        protected System.Web.UI.WebControls.Label labelQuestion;
        protected System.Web.UI.WebControls.TextBox txtAnswer;
        protected System.Web.UI.WebControls.Button btAnswer;
        protected System.Web.UI.WebControls.Button btSkip;
        protected System.Web.UI.WebControls.Button btCancel01;
        protected System.Web.UI.WebControls.Panel panelQuestionAnswer;
        protected System.Web.UI.WebControls.RadioButton rbResetPassword;
        protected System.Web.UI.WebControls.RadioButton rbUnlockAccount;
        protected System.Web.UI.WebControls.Button btNext;
        protected System.Web.UI.WebControls.Button btCancel02;
        protected System.Web.UI.WebControls.Panel panelResetOrUnlock;
        protected System.Web.UI.WebControls.TextBox txtNewPassword;
        protected System.Web.UI.WebControls.TextBox txtConfirmPassword;
        protected System.Web.UI.WebControls.Button btResetPassword;
        protected System.Web.UI.WebControls.Button btCancel03;
        protected System.Web.UI.WebControls.RequiredFieldValidator requireNewPassword;
        protected System.Web.UI.WebControls.RequiredFieldValidator requireConfirmPassword;
        protected System.Web.UI.WebControls.CompareValidator compareNewPasswords;
        protected System.Web.UI.WebControls.Panel panelNewPassword;
        protected System.Web.UI.HtmlControls.HtmlImage imgError;
        protected System.Web.UI.HtmlControls.HtmlImage imgWarning;
        protected System.Web.UI.HtmlControls.HtmlImage imgSuccess;
        protected System.Web.UI.WebControls.Label labelMessage;
        protected System.Web.UI.HtmlControls.HtmlButton btClose;
        protected System.Web.UI.WebControls.Button btTryAgain;
        protected System.Web.UI.WebControls.Panel panelMessage;
        protected System.Web.UI.WebControls.Panel panelClose;
        protected System.Web.UI.WebControls.Label labelVersion;
        protected System.Web.UI.HtmlControls.HtmlForm formMain;
        #endregion

        /// <summary>
        /// Proxy for the current reset. Page_Load and GetResetState fill it from session; it stays
        /// null when the session holds none, which the click handlers test for before calling the
        /// service.
        /// </summary>
        private ResetSvc.PasswordReset m_oReset;

        #region public getters

        /// <summary>
        /// Gets the help page url transformed depending on the localization keys
        /// </summary>
        protected string LocalizedHelpFolder
        {
            get
            {
                string lang = Session[LANGUAGE] as string;
                if (lang != null && lang.Length > 0)
                {
                    try
                    {
                        // English is thrown into the same catch as unknown culture names, so both
                        // fall back to the unlocalized root help folder.
                        if (lang.Equals(ENGLISH, StringComparison.InvariantCultureIgnoreCase))
                        {
                            throw new ArgumentException();
                        }
                        // The call acts as a check: an unknown culture name throws an
                        // ArgumentException, which the catch below turns into an empty folder.
                        CultureInfo ci = CultureInfo.GetCultureInfo(lang);
                        lang += "/";
                    }
                    catch (ArgumentException)
                    {
                        lang = string.Empty;
                    }
                }
                // With no language in session, lang is null and string.Format inserts nothing,
                // which gives the root help page.
                return string.Format(HELP_URL, lang);
            }
        }
        #endregion

        #region Page initialization
        protected override void OnInit(System.EventArgs e)
        {
            InitializeComponent();
            base.OnInit(e);
        }

        private void InitializeComponent()
        {
        }

        /// <summary>
        /// Called from Page_Load on every request, first visit and postback alike, so the client
        /// script hooks, button rollovers, validator messages and the introduction setting are
        /// applied each time.
        /// </summary>
        private void Initialize()
        {
            // Stops the browser from caching the page, so going back does not show an earlier
            // wizard step from cache.
            Response.CacheControl = "no-cache";

            // Form submission is gated by client-side checkIfEnabled; when it returns false, the
            // submit is cancelled.
            formMain.Attributes.Add("onsubmit", "return checkIfEnabled();");
            txtUsername.Attributes.Add("onkeyup", "OnUsernameTextChanged();");
            lbDomains.Attributes.Add("onchange", "onSelectedIndexChanged()");
            txtAnswer.Attributes.Add("onkeyup", "updateAnswerButton();");
            txtNewPassword.Attributes.Add("onkeyup", "updateResetPasswordButton();");
            txtConfirmPassword.Attributes.Add("onkeyup", "updateResetPasswordButton();");
            btCancel01.Attributes.Add("onclick", "return ConfirmCancel();");
            btCancel02.Attributes.Add("onclick", "return ConfirmCancel();");
            btCancel03.Attributes.Add("onclick", "return ConfirmCancel();");
            // Clearing the form's onsubmit lets Skip post back even when checkIfEnabled would
            // block the submit, for example with an empty answer box.
            btSkip.Attributes.Add("onclick", "formMain.onsubmit='';");
            btNext.Attributes.Add("onclick", "updateNextButton();");

            // When the GINA query parameter is present, help opens through window.external with an
            // absolute URL; otherwise the page's own goHelp script is used.
            if (Request.QueryString.Get("GINA") == null)
            {
                btHelp.Attributes.Add("href", "javascript:goHelp();");
            }
            else
            {
                btHelp.Attributes.Add("href", "javascript: try { window.external.OnClick(theBody,'/help " + this.GetAbsoluteHelpURL() + "'); } catch (err) { }");
            }

            // Starts each request with no error text; ValidateForm may fill it in later in the
            // same request.
            labelError.Text = "";

            AnimateButton(btOK);
            AnimateButton(btCancel01);
            AnimateButton(btCancel02);
            AnimateButton(btCancel03);
            AnimateButton(btAnswer);
            AnimateButton(btClose);
            AnimateButton(btSkip);
            AnimateButton(btResetPassword);
            AnimateButton(btTryAgain);

            // Hidden by default; only DisplayInlineError makes it visible again.
            inlineError.Visible = false;

            labelIntro.Text = GetString("Text_Introduction");
            labelIntro.Visible = false;
            // Registry.GetValue returns null when the key is missing and the given default 0 when
            // only the value is missing; the ?? covers the missing key, and any nonzero value
            // shows the introduction.
            int showIntroduction = (int)(Registry.GetValue(keyName, "Reset_ShowIntroduction", 0) ?? 0);
            if (showIntroduction != 0)
            {
                labelIntro.Visible = true;
            }

            compareNewPasswords.ErrorMessage = GetString("Error_PasswordsDidNotMatch");
            rbResetPassword.Text = GetString("Choice_ResetPassword");
            rbUnlockAccount.Text = GetString("Choice_UnlockAccount");
            requireAnswer.ErrorMessage = GetString("Error_EnterAnswer");
            requireConfirmPassword.ErrorMessage = GetString("Error_EnterConfirmPassword");
            requireNewPassword.ErrorMessage = GetString("Error_EnterNewPassword");
            requireUsername.ErrorMessage = GetString("Error_EnterUserName");
        }
        #endregion

        #region Private methods
        private string GetUsernameWithDomain()
        {
            string szUsername = txtUsername.Text;
            string szDomain = "";
            string szUsernameWithDomain = "";

            if (szUsername.IndexOf('\\') != -1)
            {
                // Only the first two parts are used, so any text after a second backslash is
                // dropped.
                string[] tokens = szUsername.Split('\\');
                szDomain = tokens[0].ToUpper();
                szUsername = tokens[1];
            }
            else if (szUsername.IndexOf('@') != -1)
            {
                string[] tokens = szUsername.Split('@');
                szDomain = tokens[1];
                szDomain = szDomain.Split('.')[0];
                szDomain = szDomain.ToUpper();
                szUsername = tokens[0];
            }
            else
            {
                // Depends on lbDomains having a selected item; Page_Load fills the list from
                // GetTrustedDomains and selects the default domain.
                szDomain = lbDomains.SelectedItem.ToString();
            }

            szUsernameWithDomain = szDomain + "\\" + szUsername;

            return szUsernameWithDomain;
        }
        #endregion

        #region Event handlers for page events
        /// <summary>
        /// On the first request it resets the session and shows the user-name panel, which also
        /// checks that the service is running. It pre-fills the user and domain and loads the
        /// trusted domain list. On a postback it restores the session proxy and the drop-down
        /// selection instead.
        /// </summary>
        protected void Page_Load(object sender, System.EventArgs e)
        {
            this.Initialize();

            if (!IsPostBack)
            {
                // A fresh GET discards any reset proxy left in the session by an earlier visit.
                Session[RESET_SESSION_KEY] = null;
                this.ShowUsernamePanel();

                // The Request indexer searches the query string, form, cookies and server
                // variables, so User and Domain may come from any of them.
                string szUser = Request["User"];
                if (!string.IsNullOrEmpty(szUser))
                {
                    txtUsername.Text = szUser;
                }

                string szDomain = Request["Domain"];
                if (string.IsNullOrEmpty(szDomain))
                {
                    // The default domain is the Domain request value if given; otherwise the
                    // Default_ResetDomain registry value; otherwise the machine's own domain. The
                    // ?? covers a missing registry key.
                    string szMachineDomain = SSPRHelper.BaseDomainObjectEnumerator.GetMachineDomain();
                    szDomain = (string)Registry.GetValue(keyName, "Default_ResetDomain", szMachineDomain) ?? szMachineDomain;
                }

                string[] domains = this.GetWebService().GetTrustedDomains();
                foreach (string domain in domains)
                {
                    lbDomains.Items.Add(domain);
                }

                // An entry matches only if its text equals the upper-cased default exactly. If
                // several match, the last one wins; if none match, the drop-down keeps its first
                // item.
                for (int i = 0; i < lbDomains.Items.Count; i++)
                {
                    if (lbDomains.Items[i].Text == szDomain.ToUpper())
                    {
                        lbDomains.SelectedIndex = i;
                    }
                }
            }
            else
            {
                m_oReset = Session[RESET_SESSION_KEY] as ResetSvc.PasswordReset;
                if (m_oReset != null)
                {
                    // Sets the process's default credentials on the restored proxy before any
                    // service call in this request.
                    m_oReset.Credentials = CredentialCache.DefaultCredentials;
                }

                // The hidden field written at the end of Page_Load carries the selected index
                // across postbacks and overrides whatever the drop-down posted itself.
                if (Request.Form["Hidden_SelectedDomain"] != null)
                {
                    lbDomains.SelectedIndex = int.Parse(Request.Form["Hidden_SelectedDomain"]);
                }
            }

            // Written on every request, so the next postback can restore the selection.
            this.Page.RegisterHiddenField("Hidden_SelectedDomain", lbDomains.SelectedIndex.ToString());
        }

        /// <summary>
        /// Starts the interview. It validates, checks lock-out and enrollment, calls
        /// resetPasswordStart, stores the proxy in session, switches the culture to the one the
        /// service returns, and shows the first question. If a session already exists, the press is
        /// routed to the answer handler instead.
        /// </summary>
        protected void btOK_Click(object sender, System.EventArgs e)
        {
            if (!this.ValidateForm())
            {
                this.ShowUsernamePanel();
                return;
            }

            if (Session[RESET_SESSION_KEY] != null)
            {
                // GetResetState also reloads m_oReset from session; a waiting or completed
                // interview treats this press as an answer, and any other state means the session
                // cannot continue.
                if (this.GetResetState() == ResetSvc.ResetState.WaitForAnswer || IsInCompletedState())
                {
                    this.btAnswer_Click(null, null);
                    return;
                }
                else
                {
                    this.ShowInvalidSessionError();
                    return;
                }
            }

            // A new proxy is created here rather than reusing one from session; it starts with no
            // cookie container.
            m_oReset = this.GetWebService();

            // First, check to see ifthe  user is locked out
            if (m_oReset.IsLockedOut(this.GetUsernameWithDomain()))
            {
                this.ShowUsernamePanel();
                this.DisplayInlineError(this.GetString("Error_LockedOut"));
                return;
            }

            // The Reset UI must start using sessions, as the instance is used to complete the reset.
            m_oReset.CookieContainer = new CookieContainer();

            // Create a web service request that the wizard will use to figure out how to issue new questions and parse answers.
            ResetSvc.ResetStartRequest start = new ResetSvc.ResetStartRequest();
            start.Label = this.GetUsernameWithDomain();
            start.IPAddress = Request.UserHostAddress;
            // The language comes from the query string only, not from the session value.
            start.Language = Request.QueryString[LANGUAGE];

            // Checked before resetPasswordStart, so an unenrolled user gets the same unknown-user
            // message as a missing one and no session is created.
            if (!m_oReset.IsEnrolled(this.GetUsernameWithDomain()))
            {
                this.ShowUsernamePanel();
                this.DisplayInlineError((string)this.GetLocalResourceObject("Error_UnknownUser"));
                return;
            }

            ResetSvc.ResetOperationResult result = m_oReset.resetPasswordStart(start);
            if (result.Succeeded)
            {
                // The web service has the state we need.
                Session[RESET_SESSION_KEY] = m_oReset;

                // Change the UI culture if the user has changed data used to base      culture selection
                string lang = result.Item.ToString();
                // The service returns the user's language in Item. If it is not a valid culture,
                // the UICulture setter throws, the catch keeps the current culture, and the
                // session value stays unchanged.
                try
                {
                    this.UICulture = lang;
                    Session[LANGUAGE] = lang;
                }
                catch
                { 
                    }
                // Button texts are reloaded because they were resolved under the culture in effect
                // before the switch above.
                btAnswer.Text = this.GetLocalResourceObject("Button_Answer.Text") as string;
                btCancel01.Text = this.GetLocalResourceObject("Button_Cancel.Text") as string;
                btCancel02.Text = this.GetLocalResourceObject("Button_Cancel.Text") as string;
                btCancel03.Text = this.GetLocalResourceObject("Button_Cancel.Text") as string;

                this.ShowQuestionAnswerPanel();

                this.DisplayNextQuestion();
            }
            else
            {
                #region parse xresult and set error string
                // The default message is the raw ResultInfo, HTML-encoded because it goes into a
                // label. For example, "USER_NOT_FOUND:bob" yields the unknown-user text followed
                // by " ('bob')"; other part counts keep the raw text.
                string szStrng = Server.HtmlEncode(result.ResultInfo);
                if (result.ResultInfo.Contains(USER_NOT_FOUND))
                {
                    string resultString = result.ResultInfo;
                    string[] resultTokens = resultString.Split(':');
                    if (resultTokens.Length == 2)
                    {
                        szStrng = (string)GetLocalResourceObject("Error_UnknownUser");
                        szStrng += string.Format(" ('{0}')", Server.HtmlEncode(resultTokens[1]));
                    }
                }
                else if (result.ResultInfo.Contains(USER_NOT_ENROLLED))
                {
                    szStrng = (string)GetLocalResourceObject("Error_UnknownUser");
                }
                #endregion

                this.ShowUsernamePanel();
                this.DisplayInlineError(szStrng);
            }
        }

        /// <summary>
        /// Also called directly by btOK_Click with null arguments, when the interview is already
        /// waiting for an answer or is complete.
        /// </summary>
        protected void btAnswer_Click(object sender, System.EventArgs e)
        {
            this.ShowQuestionAnswerPanel();

            // Rejects a post for a question other than the one stored in session;
            // IsRespondingToCurrentQuestion has already redrawn the right screen.
            if (!this.IsRespondingToCurrentQuestion())
            {
                return;
            }

            if (!this.ValidateForm())
            {
                // Make sure hidden controls get proper values
                this.Page.RegisterHiddenField(QUESTION_GUID, Request[QUESTION_GUID]);
                return;
            }

            this.AnswerQuestion(false /* skip */);
        }

        /// <summary>
        /// Skip does not run ValidateForm, so an empty answer is allowed; the service is told it is
        /// a skip. The button is only shown for questions that are not required.
        /// </summary>
        protected void btSkip_Click(object sender, System.EventArgs e)
        {
            this.ShowQuestionAnswerPanel();

            if (!this.IsRespondingToCurrentQuestion())
            {
                return;
            }

            this.AnswerQuestion(true /* skip */);
        }

        protected void btNext_Click(object sender, System.EventArgs e)
        {
            // Page_Load fills m_oReset from session, so null here means the stored reset has
            // expired or been cleared.
            if (m_oReset == null)
            {
                // As in btResetPassword_Click: the session holding the reset has expired or was cleared
                txtUsername.Text = "";
                this.ShowUsernamePanel();
                return;
            }

            // The reset path goes through ShowNewPasswordPanel, which in temporary-password mode
            // finishes at once. The unlock path finishes straight away with an empty password and
            // UnlockAccountOnly set.
            if (this.rbResetPassword.Checked)
            {
                this.ShowNewPasswordPanel();
            }
            else
            {
                ResetSvc.ResetFinishRequest end = new ResetSvc.ResetFinishRequest();
                end.NewPassword = string.Empty;
                end.UnlockAccountOnly = true;
                this.PerformResetOrUnlock(end);
            }
        }

        protected void btResetPassword_Click(object sender, System.EventArgs e)
        {
            if (m_oReset == null)
            {
                // This can happen when the user is on the change password there a long time and tries to hit enter
                txtUsername.Text = "";
                this.ShowUsernamePanel();
                return;
            }

            // The panel is shown before validating, so a failed validation redisplays the password
            // form with the validator's message.
            this.ShowNewPasswordPanel();

            if (!this.ValidateForm())
            {
                return;
            }
            
            ResetSvc.ResetFinishRequest end = new ResetSvc.ResetFinishRequest();
            end.NewPassword = txtNewPassword.Text;
            end.UnlockAccountOnly = false;

            this.PerformResetOrUnlock(end);
        }

        /// <summary>
        /// Sends the finish request, then re-reads the interview state, because a successful call
        /// alone does not tell which outcome happened. Success states show a message chosen by the
        /// radio button and offer Close; cleanup failures end the session; other states are judged
        /// by the error code.
        /// </summary>
        private void PerformResetOrUnlock(ResetSvc.ResetFinishRequest end)
        {
            ResetSvc.ResetOperationResult result = m_oReset.resetUserFinish(end);
            if (result.Succeeded)
            {
                // Check the reset state
                ResetSvc.ResetState state = this.GetResetState();
                switch (state)
                {
                    case ResetSvc.ResetState.ResetSuccess:
                    case ResetSvc.ResetState.AccountUnlocked:
                        if (rbResetPassword.Checked) this.DisplaySuccessMessage(GetString("Text_ResetSuccess") + Branding.Brand(GetString("Text_Success")));
                        else if (rbUnlockAccount.Checked) this.DisplaySuccessMessage(GetString("Text_UnlockSuccess")
                            + Branding.Brand(GetString("Text_Success")));
                        
                        this.btClose.Visible = true;
                        
                        // Clear the reset session now that it has finished
                        Session[RESET_SESSION_KEY] = null;
                        break;

                    // Both cleanup failures drop the reset from session; the soft failure also
                    // offers Try Again unless the account is now locked out.
                    case ResetSvc.ResetState.CleanupFail:
                        this.DisplayFatalWarning(GetString("Error_ResetFail"));
                        Session[RESET_SESSION_KEY] = null;
                        break;

                    case ResetSvc.ResetState.CleanupSoftFail:
                        this.InformUserOfResetFailure();
                        Session[RESET_SESSION_KEY] = null;
                        break;

                    // For any other state, only NoPassword and BadPassword keep the password form
                    // with an inline error; every other code replaces the page with the error
                    // panel.
                    default:
                        if (this.IsErrorFatal(result.ErrorCode))
                        {
                            this.DisplayFatalError(FormatErrorMessage(result.ErrorCode));
                            return;
                        }
                        else
                        {
                            DisplayInlineError(FormatErrorMessage(result.ErrorCode));
                        }
                        break;
                }
            }
            else
            {
                // A nonzero code is mapped as in the branch above; zero means the service gave no
                // code, so its ResultInfo text is shown as it is.
                if (result.ErrorCode != 0)
                {
                    if (this.IsErrorFatal(result.ErrorCode))
                    {
                        this.DisplayFatalError(FormatErrorMessage(result.ErrorCode));
                    }
                    else
                    {
                        DisplayInlineError(FormatErrorMessage(result.ErrorCode));
                    }
                }
                else
                {
                    // If the error code is 0, display the raw result
                    this.DisplayInlineError(result.ResultInfo);
                }
            }
        }

        /// <summary>
        /// Ends the reset at the service and in session; see CancelReset.
        /// </summary>
        protected void btCancel_Click(object sender, System.EventArgs e)
        {
            this.CancelReset();
        }

        /// <summary>
        /// Clears the session keys and redirects to the same URL with its query string, so the next
        /// request is a fresh GET that Page_Load treats as a first visit.
        /// </summary>
        protected void btTryAgain_Click(Object o, EventArgs e)
        {
            this.ClearSession();
            Response.Redirect(Request.Url.AbsoluteUri);
        }
        #endregion

        #region Private helper methods
        /// <summary>
        /// Asks the service for the next question of the interview in this session's proxy. The
        /// question is stored in session so the GUID posted with its answer can be checked; failure
        /// ends the session through DisplayFatalError.
        /// </summary>
        private void DisplayNextQuestion()
        {
            ResetSvc.ResetNextQuestionRequest request = new ResetSvc.ResetNextQuestionRequest();
            ResetSvc.ResetOperationResult result = m_oReset.resetUserQuestion(request);
            if (result.Succeeded)
            {
                ResetSvc.SystemQuestion question = (ResetSvc.SystemQuestion)result.Item;
                this.DisplayQuestion(question);

                // Save the object so we can check it later
                Session[QUESTION_OBJECT] = question;
            }
            else
            {
                this.DisplayFatalError(result.ResultInfo);
            }
        }
        private void DisplayQuestion(ResetSvc.SystemQuestion question)
        {
            // The GUID travels in a hidden field and comes back with the answer post.
            this.Page.RegisterHiddenField(QUESTION_GUID, question.GUID.ToString());
            labelQuestion.Text = SSPRHelper.Helper.FormatQuestionText(question.QuestionText, 25);
            txtAnswer.Text = "";
            // Skip is offered only for optional questions.
            btSkip.Visible = !question.Required;
            
        }

        /// <summary>
        /// After a successful answer the state is read again: an unfinished interview gets another
        /// question, and a completed one goes to ProcessSessionComplete. A failed call ends the
        /// session with the service's text.
        /// </summary>
        private void AnswerQuestion(bool skip)
        {
            ResetSvc.ResetAnswerQuestionRequest answer = new ResetSvc.ResetAnswerQuestionRequest();
            answer.Answer = this.txtAnswer.Text;
            answer.Skip = skip;

            if (m_oReset == null)
            {
                this.ShowInvalidSessionError();
                return;
            }

            ResetSvc.ResetOperationResult result = m_oReset.resetUserAnswer(answer);
            if (result.Succeeded)
            {
                ResetSvc.ResetState state = this.GetResetState();
                if (!this.IsInCompletedState(state))
                {
                    this.DisplayNextQuestion();
                }
                else
                {
                    ProcessSessionComplete(state);
                }                    
            }
            else
            {
                this.DisplayFatalError(result.ResultInfo);
            }

        }

        /// <summary>
        /// Notifies the service only when a proxy exists, then clears the session. Outside the GINA
        /// host it reloads the page; inside it, it shows the close panel.
        /// </summary>
        private void CancelReset()
        {
            if (m_oReset != null)
            {
                m_oReset.resetUserCancel();
            }

            this.ClearSession();

            if (Request.QueryString.Get("GINA") == null)
            {
                Response.Redirect(Request.Url.AbsoluteUri);
            }
            else
            {
                this.ShowClosePanel();
            }
        }

        /// <summary>
        /// Reports only the first failing validator, in Validators collection order, by copying its
        /// message into labelError; it returns true whenever the page is valid.
        /// </summary>
        private bool ValidateForm()
        {
            if (!this.Page.IsValid)
            {
                foreach (System.Web.UI.WebControls.BaseValidator validator in this.Page.Validators)
                {
                    if (!validator.IsValid)
                    {
                        this.labelError.Text = validator.ErrorMessage;
                        return false;
                    }
                }
            }
            return true;
        }
        /// <summary>
        /// Returns true only when the posted GUID equals the stored question's GUID. For example, a
        /// posted GUID from an older page does not match. On a mismatch it shows the completion
        /// step, the stored question again, or the invalid-session error, and the callers then
        /// stop.
        /// </summary>
        private bool IsRespondingToCurrentQuestion()
        {
            ResetSvc.SystemQuestion question = Session[QUESTION_OBJECT] as ResetSvc.SystemQuestion;

            bool bResult = false;

            if (Request.Form[QUESTION_GUID] != null && question != null)
            {
                bResult = Request.Form[QUESTION_GUID] == question.GUID.ToString();
            }

            if (!bResult)
            {
                if (this.IsInCompletedState())
                {
                    ProcessSessionComplete(GetResetState());
                }
                else if (question != null)
                {
                    DisplayQuestion(question);
                }
                else
                {
                    this.ShowInvalidSessionError();
                }
            }

            return bResult;
        }

        /// <summary>
        /// Formats an error message
        /// </summary>
        /// <param name="nServiceReturnCode">error code</param>
        /// <returns>message corresponding to error code</returns>
        private string FormatErrorMessage(int nServiceReturnCode)
        {
            // Values outside the listed cases, including Success (0), fall to the default
            // unknown-error text.
            switch ((ServiceReturnCode)nServiceReturnCode)
            {
                case ServiceReturnCode.AccessDenied:
                    return GetString("Error_AccessDenied");

                case ServiceReturnCode.BadPassword:
                    return GetString("Error_BadPassword");

                case ServiceReturnCode.InvalidComputer:
                    return GetString("Error_InvalidComputer");

                case ServiceReturnCode.InvalidParameter:
                    return GetString("Error_InvalidParameter");

                case ServiceReturnCode.LastAdmin:
                    return GetString("Error_LastAdmin");

                case ServiceReturnCode.NoPassword:
                    return GetString("Error_NoPassword");

                case ServiceReturnCode.NotPrimary:
                    return GetString("Error_NotPrimary");

                case ServiceReturnCode.NoUser:
                    return GetString("Error_UserNotFound");

                case ServiceReturnCode.SpecialGroup:
                    return GetString("Error_SpecialGroup");

                case ServiceReturnCode.UnknownError:
                    return GetString("Error_UnknownError");

                case ServiceReturnCode.UserCannotChange:
                    return GetString("Error_UserCannotChange");

                case ServiceReturnCode.InvalidPasswordPolicy:
                    return GetString("Error_InvalidPasswordPolicy");

                default:
                    return GetString("Error_UnknownError");
            }
        }

        /// <summary>
        /// Only NoPassword (5) and BadPassword (10) are non-fatal. For example, code 12,
        /// InvalidPasswordPolicy, counts as fatal and replaces the form with the message panel.
        /// </summary>
        private bool IsErrorFatal(int nServiceReturnCode)
        {
            ServiceReturnCode srcCode = (ServiceReturnCode)nServiceReturnCode;

            if ((srcCode != ServiceReturnCode.NoPassword) && (srcCode != ServiceReturnCode.BadPassword))
            {
                return true;
            }    

            return false;
        }

        /// <summary>
        /// Shows the username panel
        /// </summary>
        private void ShowUsernamePanel()
        {
            // Also acts as a health check: the user-name panel is shown only when the service
            // reports its NT service running.
            bool bIsServiceRunning = false;
            string serviceError = string.Empty;

            // First, make sure we have the ability to issue calls to the web service
            try
            {
                bIsServiceRunning = this.GetWebService().IsNTServiceRunning();
            }
            catch (Exception ex)
            {
                // Shortens the exception message in three steps: it keeps the text ending one
                // character before " at ", then the text after the first '>', then the text after
                // the first ':'. Each cut happens only when its marker appears after position 0.
                serviceError = ex.Message;

                int h = serviceError.IndexOf(" at ");
                if (h > 0)
                {
                    serviceError = serviceError.Substring(0, h - 1);
                }

                int i = serviceError.IndexOf(">");
                if (i > 0)
                {
                    serviceError = serviceError.Substring(i + 1);
                }

                int j = serviceError.IndexOf(":");
                if (j > 0)
                {
                    serviceError = serviceError.Substring(j + 1);
                }
            }

            // When the call succeeded but reported not running, serviceError stays empty and a
            // warning is shown; when it threw, the shortened message is shown as an error.
            if (bIsServiceRunning)
            {
                this.HideAllPanels();

                this.panelUsername.Visible = true;
                this.labelVersion.Visible = true;
            }
            else
            {
                if (serviceError == string.Empty)
                {
                    DisplayFatalWarning(GetString("Error_ServiceNotRunning"));
                }
                else
                {
                    DisplayFatalError(Server.HtmlEncode(serviceError));
                }
            }
        }

        private void ShowQuestionAnswerPanel()
        {
            this.HideAllPanels();
            this.panelQuestionAnswer.Visible = true;
        }

        /// <summary>
        /// In temporary-password mode no password form appears: the reset is finished with an empty
        /// password, and the service's generated password is displayed. When GetSystemParams
        /// returns null, it has already shown an error and ended the response.
        /// </summary>
        private void ShowNewPasswordPanel()
        {
            AdminSvc.ResetServiceParameters systemParams = this.GetSystemParams();
            if (systemParams == null)
            {
                return;
            }

            // show password for temporary password mode
            if (systemParams.EnableTempPasswordMode)
            {
                ResetSvc.ResetFinishRequest request = new ResetSvc.ResetFinishRequest();
                request.UnlockAccountOnly = false;
                request.NewPassword = string.Empty;

                ResetSvc.ResetOperationResult result = m_oReset.resetUserFinish(request);
                if (!result.Succeeded)
                {
                    DisplayFatalError(result.ResultInfo);
                    return;
                }

                // In this mode Item is a ServiceResult, and Status 0 corresponds to
                // ServiceReturnCode.Success.
                ResetSvc.ServiceResult serviceResult = (ResetSvc.ServiceResult)result.Item;
                if (serviceResult.Status == 0)
                {
                    string msg = string.Format(GetString("Text_TempPassword"), serviceResult.TempPassword)
                        + Branding.Brand(GetString("Text_Success"));
                    DisplaySuccessMessage(msg);
                    btClose.Visible = true;
                }
                else
                {
                    // should never get in this path because exception should be generated
                    DisplayFatalError(FormatErrorMessage(serviceResult.Status));
                }
            }
            else
            {
                this.HideAllPanels();
                this.panelNewPassword.Visible = true;
            }
        }

        /// <summary>
        /// Resets the inline-error row and the Close and Try Again buttons; callers then set the
        /// image and text and may turn those buttons back on.
        /// </summary>
        private void ShowMessagePanel()
        {
            this.HideAllPanels();

            this.panelMessage.Visible = true;

            this.rowInlineError.Visible = false;
            this.btClose.Visible = false;
            this.btTryAgain.Visible = false;
        }

        private void ShowClosePanel()
        {
            this.HideAllPanels();

            this.panelClose.Visible = true;
        }

        private void ShowResetOrUnlockPanel()
        {
            this.HideAllPanels();

            this.panelResetOrUnlock.Visible = true;
        }

        /// <summary>
        /// Also hides the version label, the inline error and the three status images, so each Show
        /// method starts from a blank page.
        /// </summary>
        private void HideAllPanels()
        {
            this.panelClose.Visible = false;

            this.panelMessage.Visible = false;
            this.panelNewPassword.Visible = false;
            this.panelQuestionAnswer.Visible = false;
            this.panelUsername.Visible = false;
            this.panelResetOrUnlock.Visible = false;

            this.labelVersion.Visible = false;

            this.inlineError.Visible = false;

            this.imgSuccess.Visible = false;
            this.imgWarning.Visible = false;
            this.imgError.Visible = false;
        }

        /// <summary>
        /// Does not change panels. Callers show their panel first, because a later HideAllPanels
        /// would hide the error again.
        /// </summary>
        private void DisplayInlineError(string szError)
        {
            this.inlineError.Visible = true;
            this.labelError.Text = szError;
        }

        /// <summary>
        /// Leaves the reset session in place; callers clear RESET_SESSION_KEY themselves where
        /// needed.
        /// </summary>
        private void DisplaySuccessMessage(string szMessage)
        {
            this.ShowMessagePanel();
            this.imgSuccess.Visible = true;
            this.labelMessage.Text = szMessage;
        }

        /// <summary>
        /// Drops the reset proxy from session so later postbacks cannot continue the interview;
        /// shows the warning image.
        /// </summary>
        private void DisplayFatalWarning(string szError)
        {
            Session[RESET_SESSION_KEY] = null;
            this.ShowMessagePanel();
            this.imgWarning.Visible = true;
            this.labelMessage.Text = szError;
        }

        /// <summary>
        /// Same as DisplayFatalWarning but with the error image.
        /// </summary>
        private void DisplayFatalError(string szError)
        {
            Session[RESET_SESSION_KEY] = null;
            this.ShowMessagePanel();
            this.imgError.Visible = true;
            this.labelMessage.Text = szError;
        }

        /// <summary>
        /// Builds HTML with a link back to the current URL, which is HTML-encoded for use in the
        /// attribute.
        /// </summary>
        private void ShowInvalidSessionError()
        {
            DisplayFatalError(
                GetString("Error_SessionInvalid")
                + "<p><a href=\"" + Server.HtmlEncode(Request.Url.AbsoluteUri) + "\">" + GetString("Text_ResetSession") + "</a></p>");
        }

        /// <summary>
        /// Reloads m_oReset from session as a side effect. It returns NotStarted when there is no
        /// session proxy or the status call fails; otherwise it returns the state reported in
        /// ResetSessionData.
        /// </summary>
        private ResetSvc.ResetState GetResetState()
        {
            m_oReset = (ResetSvc.PasswordReset)Session[RESET_SESSION_KEY];
            if (m_oReset == null)
            {
                return ResetSvc.ResetState.NotStarted;
            }
            m_oReset.Credentials = System.Net.CredentialCache.DefaultCredentials;

            ResetSvc.ResetOperationResult result = m_oReset.resetUserStatus();
            if (!result.Succeeded)
            {
                return ResetSvc.ResetState.NotStarted;
            }

            ResetSvc.ResetSessionData data = (ResetSvc.ResetSessionData)result.Item;
            return data.ResetInterviewState;
        }

        private bool IsInCompletedState()
        {
            return this.IsInCompletedState(this.GetResetState());
        }

        /// <summary>
        /// Only the three Cleanup states count as complete; ResetSuccess and AccountUnlocked are
        /// not part of this set.
        /// </summary>
        private bool IsInCompletedState(ResetSvc.ResetState nState)
        {
            return (nState == ResetSvc.ResetState.CleanupSuccess)
                || (nState == ResetSvc.ResetState.CleanupFail)
                || (nState == ResetSvc.ResetState.CleanupSoftFail);
        }

        /// <summary>
        /// CleanupSuccess means the questions were passed: it offers the reset-or-unlock choice
        /// when ShowUnlockOption is set, and otherwise goes straight to the password step. Any
        /// other completed state is reported as a failed quiz.
        /// </summary>
        private void ProcessSessionComplete(ResetSvc.ResetState nState)
        {
            Session[QUESTION_OBJECT] = null;

            if (nState == ResetSvc.ResetState.CleanupSuccess)
            {
                AdminSvc.ResetServiceParameters systemParams = this.GetSystemParams();
                if (systemParams == null)
                {
                    return;
                }

                // show unlock option
                if (systemParams.ShowUnlockOption)
                {
                    this.ShowResetOrUnlockPanel();
                }
                else
                {
                    this.ShowNewPasswordPanel();
                }
            }
            else
            {
                this.InformUserOfResetFailure();
            }

        }

        /// <summary>
        /// Uses a new Administration proxy on each call. On failure it puts the error on the
        /// message panel and calls Response.End, which stops further processing of the request;
        /// callers still check for null.
        /// </summary>
        private AdminSvc.ResetServiceParameters GetSystemParams()
        {
            AdminSvc.Administration admin = new AdminSvc.Administration();
            admin.Credentials = System.Net.CredentialCache.DefaultCredentials;
            AdminSvc.ParametersInfoRequest request = new AdminSvc.ParametersInfoRequest();
            AdminSvc.RequestResult result = admin.ExecuteRequest(request);
            if (result.Succeeded)
            {
                return (AdminSvc.ResetServiceParameters)result.Item;
            }

            DisplayFatalError(result.ErrorMessage);
            Response.End();
            return null;
        }

        /// <summary>
        /// Try Again is offered only when the account is not locked out after the failed quiz.
        /// </summary>
        private void InformUserOfResetFailure()
        {
            this.DisplayFatalWarning(GetString("Error_FailQuiz"));

            if (GetWebService().IsLockedOut(this.GetUsernameWithDomain()))
            {
                this.btTryAgain.Visible = false;
            }
            else
            {
                this.btTryAgain.Visible = true;
            }
        }

        /// <summary>
        /// Removing the cookie container cuts the proxy's link to the service session; both keys
        /// are cleared, so the next load takes its language from the query string.
        /// </summary>
        private void ClearSession()
        {
            if (m_oReset != null)
            {
                m_oReset.CookieContainer = null;
            }

            Session[RESET_SESSION_KEY] = null;
            Session[LANGUAGE] = null;
        }

        #region Public static methods for external access
        /// <summary>
        /// The static overloads let both server buttons and HTML buttons get the same rollover
        /// handlers; the focused flag keeps the rollover look while the button has keyboard focus.
        /// </summary>
        public static void AnimateButton(System.Web.UI.WebControls.Button oButton)
        {
            AnimateButton(oButton.Attributes);
        }

        public static void AnimateButton(System.Web.UI.HtmlControls.HtmlControl oButton)
        {
            AnimateButton(oButton.Attributes);
        }

        public static void AnimateButton(System.Web.UI.AttributeCollection oAttribs)
        {
            oAttribs.Add("onmouseover", "this.className='button button_rollover'");
            oAttribs.Add("onmouseout", "if ( this.focused!=true) this.className='button'");
            oAttribs.Add("onfocus", "this.focused=true; this.className='button button_rollover'");
            oAttribs.Add("onblur", "this.focused=false; this.className='button'");
        }
        #endregion
        #endregion

        private string GetAbsoluteHelpURL()
        {
            string host = Request.IsSecureConnection ? "https://" : "http://";
            host = host + Request.Url.Host + ":" + Request.Url.Port + this.LocalizedHelpFolder;
            return host;
        }

        /// <summary>
        /// Every key used must exist in the page's local resources; a missing one returns null, and
        /// the ToString call then throws.
        /// </summary>
        protected string GetString(string szKey)
        {
            return (this.GetLocalResourceObject(szKey)).ToString();
        }

        #region Web service retrieval
        /// <summary>
        /// Returns a fresh proxy with default credentials and no cookie container. Lock-out,
        /// enrollment, domain and service-status calls go through it; btOK_Click attaches a cookie
        /// container to the instance it keeps in session.
        /// </summary>
        protected ResetSvc.PasswordReset GetWebService()
        {
            ResetSvc.PasswordReset oWebService = new ResetSvc.PasswordReset();
            oWebService.Credentials = CredentialCache.DefaultCredentials;
            return oWebService;
        }
        #endregion
        #region UI helper methods
        /// <summary>
        /// Renders the whole page into a buffer, replaces every "--&gt;" with "-&gt;", then writes
        /// the result to the real writer. The replacement applies to the entire output, including
        /// any HTML comment closers.
        /// </summary>
        protected override void Render(HtmlTextWriter writer)
        {
            //Rollover buttons on windows gina login get messed up because the html contains "-->" in many places. Removing these double hyphens from all the HTML will fix the display problems (the rollovers stop working no matter how much I finagled the javascript without success, but eliminating these characters instead was a surprisingly simple solution).

            StringBuilder sb = new StringBuilder();
            StringWriter localWriter = new StringWriter(sb);
            HtmlTextWriter writer2 = new HtmlTextWriter(localWriter);

            base.Render(writer2);

            string s = sb.ToString();
            s = s.Replace("-->", "->");
            writer.Write(s);
        }
        #endregion

        /// <summary>
        /// Runs before controls load. A request with no form fields takes the language from the
        /// query string; a postback uses the session value, which btOK_Click may have changed to
        /// the user's language. A name the setter rejects is ignored, and the stored session value
        /// is left unchanged.
        /// </summary>
        protected override void InitializeCulture()
        {
            string lang = null;

            if (Request.Form.Count == 0)
            {
                lang = Request.QueryString[LANGUAGE];
            }
            else
            {
                lang = Session[LANGUAGE] as string;
            }

            if (lang != null)
            {
                try
                {
                    this.UICulture = lang;
                    Session[LANGUAGE] = lang;
                }
                catch (ArgumentException) { }
            }
}
    }
}
