/*
 * Runs a multi-step web interview that enrolls the current Windows user in question-and-answer
 * password reset through the Enrollment service proxy. The first GET shows a greeting. A Start
 * click checks the email, opens a service-side enrollment, may ask for connector credentials, and
 * then walks the required and optional questions one at a time. Between postbacks the proxy, with
 * its cookie container, and an EnrollmentProgress object live in session state, and Page_Load
 * restores them before any click handler runs. Completion is always read from the service's
 * session status, and Finish closes the enrollment and shows a thank-you message.
 */
namespace EnrollmentClient
{
	using System;

	using Dorvinor.vgoSSR.SSPRResources;

	using EnrollSvc;

	using System.Web;
	using System.Web.Security;

	using System.Web.UI;
	using System.Web.SessionState;
	using System.Web.UI.HtmlControls;
	using System.Web.UI.WebControls;
	using System.Web.UI.WebControls.WebParts;
	using System.Security.Principal;
	using System.Text.RegularExpressions;
	using System.Globalization;
	using System.Net;

	/// <summary>
	/// Code-behind for the enrollment page. It implements IRequiresSessionState so it gets
	/// read/write session access, which it needs because the proxy and the progress are stored
	/// there across requests.
	/// </summary>
	public class EnrollUser : Page, IRequiresSessionState
	{
		protected System.Web.Profile.DefaultProfile Profile
		{
			get { return (System.Web.Profile.DefaultProfile)this.Context.Profile; }
		}

		protected ASP.global_asax ApplicationInstance
		{
			get { return (ASP.global_asax)this.Context.ApplicationInstance; }
		}
		
		/// <summary>
		/// Session key for the Enrollment proxy. The proxy keeps its cookie container, and later
		/// calls on it reuse that container.
		/// </summary>
		private const string ENROLLMENT_SESSION_KEY = "ENROLLMENT_SESSION";
		private const string ENROLLMENT_PROGRESS_KEY = "ENROLLMENT_PROGRESS";
		/// <summary>
		/// Name of the hidden form field that carries the GUID of the question on screen. On
		/// postback it is compared with the current question to spot stale submissions.
		/// </summary>
		private const string QUESTION_GUID_KEY = "QUESTION_GUID";
		/// <summary>
		/// Serves as both the session key and the query-string name for the chosen UI culture.
		/// </summary>
		private const string LANGUAGE = "lang";
		private const string ENGLISH = "en-us";

		/// <summary>
		/// This value and USER_NOT_FOUND are searched for inside the service's ResultInfo text to
		/// tell bad credentials apart from other failures.
		/// </summary>
		private const string INVALID_PASSWORD = "INVALID_PASSWORD";
		private const string USER_NOT_FOUND = "USER_NOT_FOUND";

		/// <summary>
		/// Word length passed to FormatQuestionText when the question text is rendered.
		/// </summary>
		private const int MAX_WORD_LENGTH = 30;

		/// <summary>
		/// {0} is either empty (English, unset or an unrecognized culture) or a culture name plus a
		/// slash. For example, "fr-fr/" gives /vgoselfservicereset/help/web/fr-fr/enroll.htm.
		/// </summary>
		private const string HELP_URL = "/vgoselfservicereset/help/web/{0}enroll.htm";

		private const string PRE_FINISH_ENROLL_MSG
			= "<center>$MSG</center>";

		/// <summary>
		/// $MSG receives the thank-you text. The script notifies a hosting window through
		/// window.external and ignores the error when there is no such host.
		/// </summary>
		private const string ENROLL_FINISH_MSG
			= "<center>$MSG</center>" +
			  "<script>try { window.external.OnClick(theBody,'EnrollFinished'); } catch (err) { }</script>";

		/// <summary>
		/// The three placeholders are filled in ShowInvalidSessionError. The link reloads the
		/// current URL.
		/// </summary>
		private const string INVALID_SESSION_MSG
			= "<center><font style='font-weight:bold; color: red'>" +
			  "$INVALID_SESSION" +
			  "<p>" +
			  "<a style='color: red' href='$URL'>$RESET_SESSION</a>" +
			  "</font></center>";

		private const string ERROR_MSG
			= "<font style=\"color:red;font-weight:bold\">$ERROR</font>";
		protected System.Web.UI.WebControls.Label labelCurrentStep;
		protected System.Web.UI.HtmlControls.HtmlAnchor btHelp;
		protected System.Web.UI.WebControls.Localize strStepsHeader;
		protected System.Web.UI.WebControls.Label labelSteps;
		protected System.Web.UI.WebControls.Label labelMessage;
		protected System.Web.UI.WebControls.Button btFinish;
		protected System.Web.UI.WebControls.Panel panelMessage;
		protected System.Web.UI.WebControls.Label labelGreeting;
		protected System.Web.UI.WebControls.Label labelUserEmailOptional;
		protected System.Web.UI.WebControls.TextBox txtEmail;
		protected System.Web.UI.WebControls.Localize Literal_Language;
		protected System.Web.UI.WebControls.DropDownList lbLanguages;
		protected System.Web.UI.WebControls.Button btStart;
		protected System.Web.UI.WebControls.Label labelStartError;
		protected System.Web.UI.WebControls.Panel panelEmail;
		protected System.Web.UI.WebControls.Panel panelStart;
		protected System.Web.UI.HtmlControls.HtmlImage imgInlineError;
		protected System.Web.UI.WebControls.Label labelCredentialsError;
		protected System.Web.UI.HtmlControls.HtmlTable inlineError;
		protected System.Web.UI.WebControls.Label labelConnector;
		protected System.Web.UI.WebControls.Literal literalUsername;
		protected System.Web.UI.WebControls.TextBox txtUsername;
		protected System.Web.UI.WebControls.Literal literalPassword;
		protected System.Web.UI.WebControls.TextBox txtPassword;
		protected System.Web.UI.WebControls.Button btAuthenticate;
		protected System.Web.UI.WebControls.Panel panelCredentials;
		protected System.Web.UI.WebControls.Label labelInstruction;
		protected System.Web.UI.WebControls.Label labelQuestion;
		protected System.Web.UI.WebControls.Label labelMinAnswerLength;
		protected System.Web.UI.WebControls.TextBox txtAnswer;
		protected System.Web.UI.WebControls.TextBox txtConfirm;
		protected System.Web.UI.WebControls.Button btNext;
		protected System.Web.UI.WebControls.Button btSkip;
		protected System.Web.UI.WebControls.Button btSkipAll;
		protected System.Web.UI.WebControls.Button btCancel;
		protected System.Web.UI.WebControls.Panel panelMain;
		protected System.Web.UI.WebControls.Button btOptionalNext;
		protected System.Web.UI.WebControls.Button btOptionalFinish;
		protected System.Web.UI.WebControls.Panel panelOptionalQuestionsPrelude;
		protected System.Web.UI.WebControls.Panel panelClose;
		protected System.Web.UI.WebControls.Label labelStatus;
		protected System.Web.UI.HtmlControls.HtmlForm formEnrollUser;

		/// <summary>
		/// Restored from session on each postback. It is null before Start, and ShowGreetingPage
		/// also sets it to null.
		/// </summary>
		private Enrollment enrollment;
		/// <summary>
		/// Local step and question counter for the interview. It is null when no interview is under
		/// way, after a failed service call, or after a successful finish.
		/// </summary>
		private EnrollmentProgress progress;

		#region General Page Events

		/// <summary>
		/// Runs on every request before the click handlers. Client hooks are attached first, then a
		/// GET shows the greeting and a postback restores the enrollment state from session.
		/// </summary>
		protected void Page_Load(object sender, System.EventArgs e)
		{
			Initialize();

			Response.CacheControl = "no-cache";
			if (!IsPostBack)
			{
				ShowGreetingPage();
			}
			else
			{
				// Restores the proxy stored by StartEnrollmentForUser. Credentials are assigned
				// again, so the service calls in this request use the process's default
				// credentials.
				this.enrollment = Session[ENROLLMENT_SESSION_KEY] as EnrollSvc.Enrollment;
				if (this.enrollment != null)
				{
					this.enrollment.Credentials = System.Net.CredentialCache.DefaultCredentials;
				}

				// The main question panel is shown up front only when progress exists. A click
				// handler that runs afterwards may still switch to a different panel.
				progress = Session[ENROLLMENT_PROGRESS_KEY] as EnrollmentProgress;
				if (progress != null)
				{
					ShowMainPanel();
					UpdateLabelsAndControls();
				}
			}

			// Makes Enter submit Start whenever the start panel is showing.
			if (panelStart.Visible)
			{
				formEnrollUser.DefaultButton = "btStart";
			}
		}

		/// <summary>
		/// Checks the email against the service parameters, discards any earlier enrollment, then
		/// starts a new one. It shows the first question unless the start failed or connector
		/// credentials are needed first.
		/// </summary>
		protected void btStart_Click(object sender, System.EventArgs e)
		{
			RequestResult requestResult = GetWebService().GetServiceParameters(new ParametersInfoRequest());
			if (!requestResult.Succeeded)
			{
				ShowMessagePanel(requestResult.ErrorMessage);
				return;
			}
			ResetServiceParameters parameters = requestResult.Item as ResetServiceParameters;
			if (parameters.UserEmailRequired && txtEmail.Text.Trim().Length == 0)
			{
				labelStartError.Text = GetString("Error_InvalidEmail");
				return;
			}
			if (txtEmail.Text.Trim().Length > 0)
			{
				Regex r = new Regex("^" + parameters.UserEmailFormat  + "$" );
				if (!r.IsMatch(txtEmail.Text))
				{
					labelStartError.Text = GetString("Error_InvalidEmail");
					return;
				}
			}

			// An enrollment restored from session is cancelled on the service before a new proxy
			// replaces it.
			if (enrollment != null)
			{
				CancelEnrollment();
			}

			// StartEnrollmentForUser returns false both on failure and when it shows the
			// credentials panel. In the credentials case the first question waits for
			// btAuthenticate_Click.
			if (StartEnrollmentForUser())
			{
				DisplayFirstQuestion();
			}
		}

		/// <summary>
		/// Sends connector credentials over the existing proxy. On success it continues to the
		/// first question. On failure it shows the credentials panel again with an inline message.
		/// </summary>
		protected void btAuthenticate_Click(object sender, System.EventArgs e)
		{
			EnrollSvc.EnrollmentOperation eo;

			eo = enrollment.AuthenticateToConnector(txtUsername.Text, txtPassword.Text);
			if (eo.Succeeded)
			{
				DisplayFirstQuestion();
			}
			else
			{
				// ShowCredentialsPanel hides the inline error, so the error is made visible only
				// after that call.
				ShowCredentialsPanel();
				inlineError.Visible = true;
				// Either marker found anywhere in ResultInfo counts as a credential error. Any
				// other failure text goes to the page trace and is shown as a communication error.
				if (eo.Result.ResultInfo.IndexOf(INVALID_PASSWORD) >= 0 || eo.Result.ResultInfo.IndexOf(USER_NOT_FOUND) >= 0)
				{
					labelCredentialsError.Text = GetString("Error_InvalidCredentials");
				}
				else
				{
					labelCredentialsError.Text = GetString("Error_ServerCommunication");
					Trace.Warn("Error authenticating to connector: " + eo.Result.ResultInfo);
				}
			}
		}

		/// <summary>
		/// Handles Next. It checks the posted question GUID, validates and submits the answer, and
		/// advances progress. It then shows the finish page, the optional-questions prelude, or the
		/// next question.
		/// </summary>
		protected void btNext_Click(object sender, System.EventArgs e)
		{
			// A failed server operation drops the progress but keeps the enrollment.
			if (enrollment == null || progress == null)
			{
				ShowGreetingPage();
				return;
			}

			// A missing or stale GUID means this post is not an answer to the question on screen.
			// Nothing is submitted; the page only redisplays where the interview stands.
			if (!IsAnsweringCurrentQuestion())
			{
				if (IsComplete())
				{
					ShowFinishPage();
					return;
				}
				if (progress.IsOptionalQuestionsPrelude)
				{
					ShowOptionalQuestionsPreludePanel();
					return;
				}
				else
				{
					// DisplayQuestion registers the hidden GUID again, so the next post will
					// match.
					DisplayQuestion(progress.CurrentQuestion, true);
					return;
				}
			}

			// IsValidAnswer has already written the error. The GUID is registered again so that
			// the corrected answer still matches the current question.
			if (!IsValidAnswer())
			{
				this.Page.RegisterHiddenField(QUESTION_GUID_KEY, progress.CurrentQuestionGUID.ToString());
				return;
			}
				
			// The answer is sent only while the interview is still open. NextQuestion then moves
			// the local counter.
			if (!IsComplete())
			{
				AnswerLastQuestion(false);
				progress.NextQuestion();				
			}
			
			// Completion is checked after submitting because that answer may close the interview.
			// NextStep moves the local step forward before the finish page is shown.
			if (IsComplete())
			{
				progress.NextStep();
				ShowFinishPage();
				return;
			}
			
			// The step advances only when progress reports that it both can and must. The new step
			// may be the optional prelude, which is shown instead of fetching a question.
			if (progress.CanGotoNextStep() && progress.MustGotoNextStep())
			{
				progress.NextStep();
			}

			if (progress.IsOptionalQuestionsPrelude)
			{
				ShowOptionalQuestionsPreludePanel();
				return;
			}

			// Fetches the next user-supplied question and answers automatic ones along the way.
			// Completion is checked again because that loop can end the interview.
			NextEnrollQuestion(true);

			if (IsComplete())
			{
				progress.NextStep();
				ShowFinishPage();
				return;
			}

			UpdateLabelsAndControls();
		}

		/// <summary>
		/// Submits the current question as skipped and fetches the next one.
		/// </summary>
		protected void btSkip_Click(object sender, System.EventArgs e)
		{
			if (enrollment == null)
			{
				return;
			}

			if (IsComplete())
			{
				ShowFinishPage();
			}

			// A skip is sent only when the posted GUID matches the question on screen.
			if (!IsAnsweringCurrentQuestion())
			{
				if (IsComplete())
				{
					ShowFinishPage();
				}
				return;
			}

			// AnswerLastQuestion(true) marks the answer as skipped, although whatever text is in
			// the answer box is sent along with it.
			AnswerLastQuestion(true);
			NextEnrollQuestion(true);

			if (IsComplete())
			{
				ShowFinishPage();
			}
		}

		/// <summary>
		/// Skips the remaining optional questions, advances the step, and closes the enrollment on
		/// the service. On success it turns the Finish button into a Close button.
		/// </summary>
		protected void btFinish_Click(object sender, System.EventArgs e)
		{
			if (enrollment != null)
			{
				// The skips run before the step advances and the labels refresh, so the labels
				// reflect the state after skipping.
				SkipRemainingOptionalQuestions();
				progress.NextStep();
				UpdateCurrentStepLabel();
				UpdateStepsLabel();

				// On failure the message panel already shows the service's text, and returning
				// here keeps it on screen.
				if (!FinishEnrollment())
				{
					return;
				}
			}

			// Also reached with no enrollment, for example a Finish post after the session entry
			// is gone. In that case the thank-you is shown without calling the service.
			ShowMessagePanel(ENROLL_FINISH_MSG.Replace("$MSG", Branding.Brand(GetString("Text_ThankYou"))));
			btFinish.Visible = true;
			btFinish.Text = GetString("Button_Close");
			// Replaces the client handler added by Initialize. Returning false keeps the button
			// from posting back.
			btFinish.Attributes.Add("onclick", "window.close(); return false;");
		}

		/// <summary>
		/// Cancels the enrollment on the service. In a normal browser it redirects to the same URL,
		/// so a fresh GET shows the greeting. When the GINA query parameter is present, it shows
		/// the close panel instead.
		/// </summary>
		protected void btCancel_Click(object sender, System.EventArgs e)
		{
			if (enrollment == null)
			{
				return;
			}
				
			CancelEnrollment();

			if (Request.QueryString.Get("GINA") == null)
			{
				Response.Redirect(Request.Url.AbsoluteUri);
			}
			else
			{
				ShowClosePanel();
			}
		}

		protected void btOptionalNext_Click(object o, System.EventArgs e)
		{
			NextOptionalQuestion(false);
		}

		/// <summary>
		/// Leaves the optional prelude. The first time, it fetches the next question, passes
		/// bSkipAuto through for automatic questions, and clears the prelude flag. It then shows
		/// either the current question or the finish page.
		/// </summary>
		private void NextOptionalQuestion(bool bSkipAuto)
		{
			if (enrollment == null)
			{
				return;
			}
			if (progress.IsOptionalQuestionsPrelude)
			{
				NextEnrollQuestion(true, bSkipAuto);
				progress.IsOptionalQuestionsPrelude = false;
			}
			// ShowFinishPage sets CurrentQuestion to null, so a null question together with a
			// closed interview leads back to the finish page.
			if (progress.CurrentQuestion == null && IsComplete())
			{
				ShowFinishPage();
				return;
			}

			DisplayQuestion(progress.CurrentQuestion, true);
			UpdateLabelsAndControls();
		}

		/// <summary>
		/// Steps past the prelude with automatic questions skipped, then runs the Finish handler,
		/// which skips whatever is left.
		/// </summary>
		protected void btOptionalFinish_Click(object o, System.EventArgs e)
		{
			NextOptionalQuestion(true);
			btFinish_Click(null, null);
		}
		
		#endregion
		
		#region Helper Methods
		#region Page methods

		/// <summary>
		/// Builds the help path for the session's culture. English, and any name that
		/// GetCultureInfo rejects, both land in the catch and get an empty prefix. For example,
		/// "en-US" gives /vgoselfservicereset/help/web/enroll.htm, while "de-de" gives
		/// .../web/de-de/enroll.htm.
		/// </summary>
		protected string LocalizedHelpFolder
		{
			get
			{
				string locLang = Session[LANGUAGE] as string;

				if (locLang != null && locLang.Length > 0)
				{
					try
					{
						if (locLang.Equals(ENGLISH, StringComparison.InvariantCultureIgnoreCase))
						{
							throw new ArgumentException();
						}
						else
						{
							// The culture lookup serves only as validation; an unknown name throws
							// before the slash is appended.
							CultureInfo cultureInfo = CultureInfo.GetCultureInfo(locLang);
							locLang += "/";
						}
					}
					catch (ArgumentException)
					{
						locLang = string.Empty;
					}
				}

				return string.Format(HELP_URL, locLang);
			}
		}

		/// <summary>
		/// Creates a new proxy on every call, using the process's default credentials. No cookie
		/// container is set here, so these calls stay separate from the stored enrollment proxy.
		/// </summary>
		private Enrollment GetWebService()
		{
			Enrollment enroll = new Enrollment();
			enroll.Credentials = System.Net.CredentialCache.DefaultCredentials;
			return enroll;
		}

		/// <summary>
		/// Attaches client-side behaviour on every request. The script functions it names, such as
		/// ConfirmCancel, checkIfEnabled, updateAnswerButton and goHelp, must exist in the page
		/// markup.
		/// </summary>
		private void Initialize()
		{	
			//animate buttons
			AnimateButton(btNext);
			AnimateButton(btSkip);
			AnimateButton(btSkipAll);
			AnimateButton(btCancel);
			AnimateButton(btFinish);
			AnimateButton(btStart);
			AnimateButton(btOptionalFinish);
			AnimateButton(btOptionalNext);

			//client scripts
			btCancel.Attributes.Add("onclick", "return ConfirmCancel();");
			btCancel.Attributes.Add("onfocus", "bCancelFocused = true;");
			btCancel.Attributes.Add("onblur", "bCancelFocused = false;");
			btFinish.Attributes.Add("onclick", "return btFinish_Click();");
			btSkipAll.Attributes.Add("onclick", "return btFinish_Click();");
			formEnrollUser.Attributes.Add("onsubmit", "return checkIfEnabled();");
			txtAnswer.Attributes.Add("onkeyup", "updateAnswerButton();");
			txtConfirm.Attributes.Add("onkeyup", "updateAnswerButton();");
			btSkip.Attributes.Add("onclick", "btSkip_Click();");			
			btSkip.Attributes.Add("onfocus", "bSkipFocused = true;");
			btSkip.Attributes.Add("onblur", "bSkipFocused = false;");

			//help
			if (Request.QueryString.Get("GINA") == null)
			{
				btHelp.Attributes.Add("href","javascript:goHelp();");
			}
			else
			{
				btHelp.Attributes.Add("href","javascript: try { window.external.OnClick(theBody,'/help " + GetAbsoluteHelpURL() + "'); } catch (err) { }");
			}
		}

		private void UpdateLabelsAndControls()
		{
			UpdateLabels();
			UpdateControlVisibility();
		}

		/// <summary>
		/// The question label is visible only during the required and optional question steps.
		/// </summary>
		private void UpdateControlVisibility()
		{
			labelQuestion.Visible
				= (progress.CurrentStep == EnrollmentStep.RequiredSteps ||
				   progress.CurrentStep == EnrollmentStep.OptionalSteps);

			btNext.Visible = true;

			btCancel.Visible = true;
		}

		private void UpdateLabels()
		{
			UpdateQuestionPrompt();
			UpdateCurrentStepLabel();
			UpdateStatusLabel();
			UpdateStepsLabel();
		}

		/// <summary>
		/// Shows "question N of M". N is the zero-based counter plus one. M is the smaller of the
		/// configured count and the user-supplied count for the current step. For example,
		/// MinRequired 3, UserSuppliedRequired 5 and counter 1 give question 2 of 3. Outside those
		/// steps, or when M is 0, the label keeps its previous text.
		/// </summary>
		private void UpdateQuestionPrompt()
		{
			string sCurrentNumber = (progress.CurrentQuestionNumber + 1).ToString();
			int iTotal = 0;
			switch (progress.CurrentStep)
			{
				case EnrollmentStep.RequiredSteps:
					iTotal = progress.MinRequiredQuestions < progress.UserSuppliedRequiredQuestions ? progress.MinRequiredQuestions : progress.UserSuppliedRequiredQuestions;
					break;
				case EnrollmentStep.OptionalSteps:
					iTotal = progress.TotalOptionalQuestions < progress.UserSuppliedOptionalQuestions ? progress.TotalOptionalQuestions : progress.UserSuppliedOptionalQuestions;
					break;
				default:
					break;
			}

			if (iTotal > 0)
			{
				labelInstruction.Text
					= GetString("Header_Question").Replace("$CURRENT", sCurrentNumber)
												  .Replace("$TOTAL" , iTotal.ToString());
			}
		}

		/// <summary>
		/// Each IsComplete call is a status request to the service. After completion the step
		/// number is replaced by the finished header.
		/// </summary>
		private void UpdateCurrentStepLabel()
		{
			if (!IsComplete())
			{
				labelCurrentStep.Text
					= GetString("Header_CurrentStep").Replace(
						"$NUMBER",
						progress.CurrentStepNumber.ToString()).Replace(
						"$STEP",
						GetEnrollmentStepString(progress.CurrentStep));
			}
			else
			{
				labelCurrentStep.Text = GetString("Header_EnrollmentFinished");
			}
		}

		private void UpdateStatusLabel()
		{
			// Cleared first so that a finished interview shows no status. Otherwise, zero
			// remaining questions prompts the user to click Next, and any other count prompts for
			// an answer.
			labelStatus.Text = "";

			if (IsComplete())
				return;

			if (progress.QuestionsRemaining == 0)
			{
				labelStatus.Text = GetString("Status_ClickNext");
			}
			else
			{
				labelStatus.Text = GetString("Status_AnswerQuestion");
			}
		}

		/// <summary>
		/// Rebuilds the step list as HTML, with the current step wrapped in the highlight class.
		/// </summary>
		private void UpdateStepsLabel()
		{
			string sAllSteps = "";
			foreach (EnrollmentStep eStep in progress.Steps)
			{
				if (eStep == progress.CurrentStep)
				{
					sAllSteps += "<font class=\"stepsHighlightForeColor\">"
						+ GetEnrollmentStepString(eStep) + "</font>" + "<br><br>";
				}
				else
				{
					sAllSteps += GetEnrollmentStepString(eStep) + "<br><br>";
				}
			}

			labelSteps.Text = sAllSteps;
		}
		#endregion

		/// <summary>
		/// Creates the proxy that carries the enrollment for the rest of the session. The cookie
		/// container is set before the first call so that every later call on this proxy shares it.
		/// The proxy is stored in session right away, so later postbacks find it even if the start
		/// fails.
		/// </summary>
		private bool StartEnrollmentForUser()
		{
			enrollment = GetWebService();
			//enable cookies
			enrollment.CookieContainer = new CookieContainer();
			Session[ENROLLMENT_SESSION_KEY] = enrollment;
				
			//start enrollment
			EnrollmentActivity enrollActivity = EnrollmentActivity.EnrollUser;
			// A user the service already knows is re-enrolled rather than enrolled.
			if (enrollment.IsUserEnrolled(GetCurrentUser()))
			{
				enrollActivity = EnrollmentActivity.ReenrollUser;
			}
			else
			{
				enrollActivity = EnrollmentActivity.EnrollUser;
			}
			
			EnrollSvc.EnrollmentOperation eo
				= enrollment.StartEnrollment(GetCurrentUser(), enrollActivity, txtEmail.Text.Trim(), Session[LANGUAGE] as string);
			if (!eo.Result.Succeeded)
			{
				HandleOperationFailure(eo);
				ShowMessagePanel(eo.Result.ResultInfo);
				return false;
			}

			// At the credentials stage the connector login is shown, and false keeps the caller
			// from fetching questions. If the status call fails, the stage reads as LowLevelAccess
			// and the method returns true.
			if (GetEnrollmentStage() == EnrollmentStage.CheckCredentials)
			{
				ShowCredentialsPanel();
				return false;
			}

			return true;
		}

		private bool NextEnrollQuestion(bool bRegisterQuestionGUID)
		{
			return NextEnrollQuestion(bRegisterQuestionGUID, false);
		}

		/// <summary>
		/// Loops until the service returns a question the user must answer. Questions answered by
		/// the system are made current, answered (skipped when bSkipAuto is set) and counted
		/// locally without being shown. Returns false only when a service call fails, after showing
		/// its message. Otherwise it returns true, whether a question, the prelude or completion
		/// was reached.
		/// </summary>
		private bool NextEnrollQuestion(bool bRegisterQuestionGUID, bool bSkipAuto)
		{
			EnrollSvc.EnrollmentOperation eo = null;

			while (true)
			{				
				// Checked on every pass because automatic answers can finish the interview.
				if(IsComplete())
				{
					progress.NextStep();

					return true;
				}

				if (progress.CanGotoNextStep() && progress.MustGotoNextStep())
				{
					progress.NextStep();
					if (progress.IsOptionalQuestionsPrelude)
					{
						ShowOptionalQuestionsPreludePanel();
						return true;
					}
				}
		
				eo = enrollment.GetNextQuestion();
				if (!eo.Result.Succeeded)
				{
					HandleOperationFailure(eo);
					ShowMessagePanel(eo.Result.ResultInfo);
					return false;
				}
						
				SystemQuestion oQuestion = (SystemQuestion)eo.Item;
				if(oQuestion.AnswerSource == AnswerSource.UserSupplied)
				{
					break;
				}
				progress.CurrentQuestion = oQuestion;
				AnswerLastQuestion(bSkipAuto);
				progress.NextQuestion();				
			}

			System.Diagnostics.Debug.Assert(eo != null);
		
			DisplayQuestion(eo.Item, bRegisterQuestionGUID);
		
			// Both boxes are cleared so a new question starts empty.
			txtAnswer.Text = string.Empty;
			txtConfirm.Text = string.Empty;

			return true;
		}

		/// <summary>
		/// Removes disallowed questions from this enrollment, builds EnrollmentProgress from the
		/// interview parameters, stores it in session, and only then asks for the first question.
		/// </summary>
		private void DisplayFirstQuestion()
		{
			this.UpdateQuestionListForSecurity();

			EnrollSvc.EnrollmentOperation eo = enrollment.GetInterviewParameters();
			if (!eo.Result.Succeeded)
			{
				HandleOperationFailure(eo);
				return;
			}

			EnrollmentInterviewParameters parameters = (EnrollmentInterviewParameters)eo.Item;

			progress = new EnrollmentProgress(parameters.TotalRequiredQuestions, parameters.MinRequiredQuestions, parameters.TotalOptionalQuestions, parameters.UserSuppliedRequiredQuestions, parameters.UserSuppliedOptionalQuestions);
			Session[ENROLLMENT_PROGRESS_KEY] = progress;

			if (!NextEnrollQuestion(true))
			{
				return;
			}
			// NextEnrollQuestion has already shown the prelude panel, and returning here keeps the
			// main panel from replacing it.
			if (progress.IsOptionalQuestionsPrelude)
			{
				return;
			}
			if (IsComplete())
			{
				ShowFinishPage();
				return;
			}

			ShowMainPanel();
			UpdateLabelsAndControls();
		}

		/// <summary>
		/// Dispatches on the runtime type. Only SystemQuestion is handled; anything else throws.
		/// </summary>
		private void DisplayQuestion(object oQuestion, bool bRegisterQuestionGUID)
		{
			if (oQuestion is EnrollSvc.SystemQuestion)
			{
				DisplayQuestion((SystemQuestion)oQuestion, bRegisterQuestionGUID);
				return;
			}
			throw new InvalidProgramException("DisplayQuestion: Unknown question type.");
		}

		/// <summary>
		/// Renders a question and makes it current. Skip follows progress.CanSkip, and SkipAll
		/// appears only in the optional step.
		/// </summary>
		private void DisplayQuestion(SystemQuestion oQuestion, bool bRegisterQuestionGUID)
		{
			// update the question prompt
			UpdateQuestionPrompt();

			//Update Question Text
			labelQuestion.Text = SSPRHelper.Helper.FormatQuestionText(oQuestion.QuestionText, MAX_WORD_LENGTH);

			btSkip.Visible = progress.CanSkip;
			btSkipAll.Visible = (progress.CurrentStep == EnrollmentStep.OptionalSteps);
			
			//Update Question Min Length
			if(oQuestion.MinLength > 1)
			{
				labelMinAnswerLength.Text = GetString("Text_MinChars").Replace("$COUNT", oQuestion.MinLength.ToString());
			}
			else
			{
				labelMinAnswerLength.Text = "";
			}

			//set curent question
			progress.CurrentQuestion = oQuestion;
			
			if (bRegisterQuestionGUID)
			{
				this.Page.RegisterHiddenField(QUESTION_GUID_KEY, oQuestion.GUID.ToString());
			}
		}

		/// <summary>
		/// Sends the answer-box text for the current question in progress. IsSystemQuestion is true
		/// whenever a current question is set. A failed call clears the progress and cookies but
		/// shows no message.
		/// </summary>
		private void AnswerLastQuestion(bool skip)
		{
			EnrollSvc.EnrollmentAnswer answer = new EnrollSvc.EnrollmentAnswer();
			answer.GUID = progress.CurrentQuestionGUID;
			answer.Skip = skip;
			answer.Answer = txtAnswer.Text;
			answer.IsSystemQuestion = (progress.CurrentQuestion != null);
			EnrollSvc.EnrollmentOperation eo
				= enrollment.AnswerQuestion(answer);

			if (eo != null && !eo.Result.Succeeded)
			{
				HandleOperationFailure(eo);
			}
		}

		/// <summary>
		/// On success the progress leaves session and the cookie container is dropped. A later
		/// CancelEnrollment then finds no cookies and makes no service call.
		/// </summary>
		private bool FinishEnrollment()
		{
			EnrollSvc.EnrollmentOperation eo = enrollment.FinishEnrollment();
			if (eo.Result.Succeeded)
			{
				Session[ENROLLMENT_PROGRESS_KEY] = null;
				enrollment.CookieContainer = null;
			}
			else
			{
				HandleOperationFailure(eo);
				ShowMessagePanel(eo.Result.ResultInfo);
				return false;
			}
			return true;
		}

		private void CancelEnrollment()
		{
			// The service is called only when the proxy holds cookies. Without them, for example
			// after a finish or a failed operation, the method returns and the session entries
			// stay.
			if (enrollment == null || enrollment.CookieContainer == null || enrollment.CookieContainer.Count == 0)
				return;

			enrollment.CancelEnrollment();
			Session[ENROLLMENT_SESSION_KEY] = null;
			Session[ENROLLMENT_PROGRESS_KEY] = null;
		}

		/// <summary>
		/// Skips questions until the service reports completion or its status cannot be read.
		/// oStart records the first question reached, and meeting its GUID again ends the loop,
		/// which bounds it when questions repeat.
		/// </summary>
		private void SkipRemainingOptionalQuestions()
		{
			EnrollSvc.SystemQuestion oStart = null;

			while (true)
			{
				EnrollSvc.EnrollmentState eState = GetEnrollmentState();

				if (eState == EnrollSvc.EnrollmentState.InterviewComplete)
				{
					return;
				}

				if (eState == EnrollSvc.EnrollmentState.Invalid)
				{
					return;
				}

				AnswerLastQuestion(true);
				NextEnrollQuestion(false, true);

				if (oStart == null)
				{
					oStart = progress.CurrentQuestion;
				}
				else if (progress.CurrentQuestion.GUID == oStart.GUID)
				{
					break;
				}
			}
		}

		/// <summary>
		/// A failed status call is reported as Invalid, which SkipRemainingOptionalQuestions treats
		/// as a reason to stop.
		/// </summary>
		private EnrollSvc.EnrollmentState GetEnrollmentState()
		{
			EnrollSvc.EnrollmentOperation eo = enrollment.GetEnrollmentSessionStatus();
			if (!eo.Result.Succeeded)
			{
				return EnrollSvc.EnrollmentState.Invalid;
			}
			else
			{
				EnrollSvc.EnrollmentSessionData data = (EnrollSvc.EnrollmentSessionData)eo.Item;
				return data.SessionState;
			}
		}

		/// <summary>
		/// A failed status call is mapped to LowLevelAccess, so StartEnrollmentForUser goes on to
		/// the questions.
		/// </summary>
		private EnrollSvc.EnrollmentStage GetEnrollmentStage()
		{
			EnrollSvc.EnrollmentOperation eo = enrollment.GetEnrollmentSessionStatus();
			if (!eo.Result.Succeeded)
			{
				return EnrollSvc.EnrollmentStage.LowLevelAccess;
			}
			else
			{
				EnrollSvc.EnrollmentSessionData data = (EnrollSvc.EnrollmentSessionData)eo.Item;
				return data.SessionStage;
			}
		}

		/// <summary>
		/// Makes one service round trip each time it is called.
		/// </summary>
		private bool IsComplete()
		{
			return (GetEnrollmentState() == EnrollSvc.EnrollmentState.InterviewComplete);
		}

		/// <summary>
		/// Returns true only when the posted hidden GUID equals the current question's GUID. A
		/// missing field, or no current question (Guid.Empty), gives false. A different GUID, for
		/// example from a resubmitted older page, redisplays the current question with empty boxes
		/// and also gives false, so the outdated answer is never sent.
		/// </summary>
		private bool IsAnsweringCurrentQuestion()
		{
			if (Request.Form[QUESTION_GUID_KEY] == null || progress.CurrentQuestionGUID == Guid.Empty)
			{
				return false;
			}

			if (Request.Form[QUESTION_GUID_KEY] != progress.CurrentQuestionGUID.ToString())
			{
				DisplayQuestion(progress.CurrentQuestion, true);
				this.txtAnswer.Text = string.Empty;
				this.txtConfirm.Text = string.Empty;
				return false;
			}

			return true;
		}

		/// <summary>
		/// The checks run only when the answer box is visible. The trimmed length must be non-zero
		/// and at least MinLength. A non-empty RegExp must match the whole trimmed answer. The
		/// confirmation must equal the raw answer exactly. For example, with MinLength 4, "  abc "
		/// trims to 3 characters and fails.
		/// </summary>
		private bool IsValidAnswer()
		{
			if (this.txtAnswer.Visible)
			{
				if (this.txtAnswer.Text.Trim().Length == 0)
				{
					ShowError(GetString("Error_EnterAnswer"));
					return false;
				}
				if (this.txtAnswer.Text.Trim().Length < progress.CurrentQuestion.MinLength)
				{
					ShowError(GetString("Error_MinAnswerLength").Replace("$COUNT", progress.CurrentQuestion.MinLength.ToString()));
					return false;
				}				
				if (progress.CurrentQuestion.RegExp != "")
				{
					Regex r = new Regex("^" + progress.CurrentQuestion.RegExp + "$");
					if (!r.IsMatch(txtAnswer.Text.Trim()))
					{
						ShowError(GetString("Error_WrongFormat"));
						return false;
					}
				}
				
				if(this.txtAnswer.Text != this.txtConfirm.Text)
				{
					ShowError(GetString("Error_AnswerDidNotMatch"));
					return false;
				}
			}


			return true;
		}
		
		/// <summary>
		/// Cancels the enrollment and then shows a red notice whose link reloads the current URL.
		/// </summary>
		private void ShowInvalidSessionError()
		{
			CancelEnrollment();

			string sInvalidSession = INVALID_SESSION_MSG;
			sInvalidSession
				= sInvalidSession.Replace("$INVALID_SESSION", GetString("Error_InvalidSession"));
			sInvalidSession
				= sInvalidSession.Replace("$URL", Request.Url.AbsoluteUri);
			sInvalidSession
				= sInvalidSession.Replace("$RESET_SESSION", GetString("Text_RestartSession"));

			ShowMessagePanel(sInvalidSession);
		}

		private void ShowError(string szError)
		{
			labelStatus.Text = ERROR_MSG.Replace("$ERROR", szError);
		}
		#endregion
		
		#region Visibility Methods

		private void ShowStartPanel()
		{
			HideAllPanels();
			panelStart.Visible = true;
			panelEmail.Visible = true;
			labelStatus.Text = "";
		}

		/// <summary>
		/// Reads the connector name for the login text. If that call fails, the message panel is
		/// shown and the credentials panel stays hidden.
		/// </summary>
		private void ShowCredentialsPanel()
		{
			EnrollSvc.EnrollmentOperation eo = enrollment.GetInterviewParameters();
			if (eo.Result.Succeeded)
			{
				EnrollmentInterviewParameters parameters
					= (EnrollmentInterviewParameters)eo.Item;
				labelConnector.Text = string.Format(GetString("Text_Connector"), parameters.ConnectorName);
			}
			else
			{
				ShowMessagePanel(eo.Result.ResultInfo);
				return;
			}
			HideAllPanels();
			panelCredentials.Visible = true;
			inlineError.Visible = false;
		}

		private void ShowMainPanel()
		{
			HideAllPanels();
			panelMain.Visible = true;
		}

		/// <summary>
		/// Shows the prelude with Finish hidden and refreshes the step labels.
		/// </summary>
		private void ShowOptionalQuestionsPreludePanel()
		{
			HideAllPanels();
			panelOptionalQuestionsPrelude.Visible = true;

			btFinish.Visible = false;
			labelStatus.Text = "";
			UpdateCurrentStepLabel();
			UpdateStepsLabel();
		}

		/// <summary>
		/// Hides Finish; callers that need the button make it visible again afterwards.
		/// </summary>
		private void ShowMessagePanel()
		{
			HideAllPanels();
			panelMessage.Visible = true;

			btFinish.Visible = false;
			labelStatus.Text = "";
		}

		private void ShowMessagePanel(string szMessage)
		{
			ShowMessagePanel();
			labelMessage.Text = szMessage;
		}

		/// <summary>
		/// Every Show method starts here, so panels left over from an earlier step never stay
		/// visible.
		/// </summary>
		private void HideAllPanels()
		{
			panelEmail.Visible = false;
			panelCredentials.Visible = false;
			panelMain.Visible = false;
			panelMessage.Visible = false;
			panelOptionalQuestionsPrelude.Visible = false;
			panelStart.Visible = false;
			panelClose.Visible = false;
		}

		private void ShowClosePanel()
		{
			HideAllPanels();
			panelClose.Visible = true;

			btCancel.Visible = false;
		}

		/// <summary>
		/// Resets the local state and builds the greeting. If the service parameters cannot be
		/// read, only the message panel is shown. If the server is not ready, an error message
		/// replaces the start panel, but the labels are still filled.
		/// </summary>
		private void ShowGreetingPage()
		{
			RequestResult requestResult = GetWebService().GetServiceParameters(new ParametersInfoRequest());
			if (!requestResult.Succeeded)
			{
				ShowMessagePanel(requestResult.ErrorMessage);
				return;
			}

			ResetServiceParameters parameters = requestResult.Item as ResetServiceParameters;
			ShowStartPanel();
			// The local fields are cleared, but the enrollment entry in session stays, so a later
			// Start finds it and cancels it.
			Session[ENROLLMENT_PROGRESS_KEY] = null;
			enrollment = null;
			progress = null;
			UserText oUserText = Utility.GetUserTextObject(Session[LANGUAGE] as string);
			if (oUserText != null)
			{
				labelCurrentStep.Text = Branding.Brand(oUserText.Enrollment.GreetingTitle);
			}
			labelStatus.Text = string.Format("v{0}", Branding.Version);
			labelSteps.Text = "";

			string greetingText = "";

			if (IsServerReady())
			{
				string sGreeting = "";
				string sGreetingType = "";
				
				if (oUserText != null)
				{
					sGreeting = Branding.Brand(oUserText.Enrollment.Greeting);
				}
				// $USER is replaced with the Windows account name.
				sGreeting = sGreeting.Replace("$USER", GetCurrentUser());

				if (IsUserEnrolled())
				{
					sGreetingType = GetString("Greeting_Enrolled");
					btStart.Text = GetString("Button_ReEnroll.Text");
				}
				else
				{
					sGreetingType = GetString("Greeting_NotEnrolled");
					btStart.Text = GetString("Button_Start.Text");
				}	

				greetingText = sGreeting + sGreetingType;

				lbLanguages.Items.Clear();
				EnrollSvc.EnrollmentOperation eo
					= GetWebService().GetAvailableLanguages();
				if (eo.Result.Succeeded)
				{
					foreach (Language lang in (Language[])eo.Item)
					{
						lbLanguages.Items.Add(new ListItem(lang.LocalizedText, lang.LanguageCode));
						// The language stored in session is preselected, compared
						// case-insensitively.
						if (Session[LANGUAGE] != null && lang.LanguageCode.Equals(Session[LANGUAGE].ToString(), StringComparison.InvariantCultureIgnoreCase))
						{
							lbLanguages.SelectedValue = lang.LanguageCode;
						}
					}
				}
			}
			else
			{
				ShowMessagePanel(GetString("Error_ServiceUnavailable"));
			}

			labelGreeting.Text = greetingText;
			labelUserEmailOptional.Text = GetString("Text_EmailOptional");
			// The "optional" hint appears only when the service does not require an email.
			labelUserEmailOptional.Visible = !parameters.UserEmailRequired;
		}

		private void ShowFinishPage()
		{
			UpdateCurrentStepLabel();
			UpdateStepsLabel();
			// CurrentQuestion is cleared so that NextOptionalQuestion's null test can route to the
			// finish page.
			progress.CurrentQuestion = null;
			ShowMessagePanel(PRE_FINISH_ENROLL_MSG.Replace("$MSG", GetString("Text_ClickFinish")));
			btFinish.Visible = true;
		}

		#endregion
		
		#region Misc Methods

		private bool IsUserEnrolled()
		{
			// Uses the current proxy when there is one, otherwise a new one.
			Enrollment anEnrollment = this.enrollment;
			if (anEnrollment == null)
			{
				anEnrollment = GetWebService();
			}
			return anEnrollment.IsUserEnrolled(GetCurrentUser());
		}
		
		private string GetCurrentUser()
		{
			//if the user authenticates, we consider them a NT domain user
			string sPrincipal = WindowsIdentity.GetCurrent().Name;;

			return sPrincipal;
		}
		
		/// <summary>
		/// Rollover styling. The focused flag keeps the highlight while the button has focus, even
		/// after the mouse leaves.
		/// </summary>
		private void AnimateButton(Button oButton)
		{
			oButton.Attributes.Add("onmouseover","this.className='button button_rollover'");
			oButton.Attributes.Add("onmouseout","if ( this.focused!=true) this.className='button'");
			oButton.Attributes.Add("onfocus","this.focused=true; this.className='button button_rollover'");
			oButton.Attributes.Add("onblur","this.focused=false; this.className='button'");
		}

		private string GetAbsoluteHelpURL()
		{
			// protocol://hostname:port/path
			string curPath = Request.IsSecureConnection ? "https://" : "http://";
			curPath += Request.Url.Host;
			curPath += ":" + Request.Url.Port.ToString();		
			curPath += LocalizedHelpFolder;

			return curPath;
		}

		/// <summary>
		/// Drops the progress from session and the proxy's cookies. The next Next click then finds
		/// no progress and shows the greeting, and CancelEnrollment makes no service call.
		/// </summary>
		private void HandleOperationFailure(EnrollSvc.EnrollmentOperation eo)
		{
			Session[ENROLLMENT_PROGRESS_KEY] = null;
            enrollment.CookieContainer = null;
		}

		/// <summary>
		/// The server counts as ready when the summed CorrectResponseWeight of enabled, permitted
		/// required questions reaches AuthenticationSuccessLevel. For example, weights 40, 30 and
		/// 30 against a level of 100 are ready, while dropping one question leaves 70 and is not.
		/// Failed calls or a SystemException give false.
		/// </summary>
		private bool IsServerReady()
		{
			try
			{
				QuestionSearchByRequired searchForRequired = new QuestionSearchByRequired();

				searchForRequired.Required = true;
				QuestionsInfoRequest infoRequest = new QuestionsInfoRequest();
				infoRequest.Item = searchForRequired;
				RequestResult result = GetWebService().SearchForQuestions(infoRequest);
				if (!result.Succeeded)
				{
					return false;
				}

				int maxWeight = 0;
				SystemQuestion[] questions = (SystemQuestion[])result.Item;
				if (questions != null)
				{
					foreach (SystemQuestion q in questions)
					{
						if (q.Status == QuestionStatus.Enabled &&
							Utility.SecurityAllowsQuestion(q))
						{
							maxWeight += q.CorrectResponseWeight;
						}
					}
				}

				System.Diagnostics.Debug.WriteLine("MAX WEIGHT " + maxWeight.ToString());

				result = GetWebService().GetServiceParameters(new ParametersInfoRequest());
				if (!result.Succeeded)
				{
					return false;
				}

				ResetServiceParameters parameters = result.Item as ResetServiceParameters;
				return maxWeight >= parameters.AuthenticationSuccessLevel;
			}
			catch (SystemException)
			{
				return false;
			}
		}

		/// <summary>
		/// Maps each step to its localized name; an unknown value throws.
		/// </summary>
		private string GetEnrollmentStepString(EnrollmentStep nStep)
		{
			switch (nStep)
			{
				case EnrollmentStep.RequiredSteps:
					return GetString("Step_RequiredQuestions");
				case EnrollmentStep.OptionalSteps:
					return GetString("Step_OptionalQuestions");
				case EnrollmentStep.Complete:
					return GetString("Step_Complete");
				default:
					throw new Exception("GetEnrollmentStepString: Unknown step.");
			}
		}

		/// <summary>
		/// The key must exist in the page's local resources.
		/// </summary>
		protected string GetString(string szKey)
		{
			return GetLocalResourceObject(szKey).ToString();
		}
		
		/// <summary>
		/// Runs two searches, one for required questions and one for optional ones, by flipping
		/// Required on the same request object. Each enabled question that
		/// Utility.SecurityAllowsQuestion rejects is removed from this enrollment. A failed search
		/// ends the method.
		/// </summary>
		private void UpdateQuestionListForSecurity()
		{
			QuestionSearchByRequired searchForRequired = new QuestionSearchByRequired();

			searchForRequired.Required = true;
			QuestionsInfoRequest infoRequest = new QuestionsInfoRequest();
			infoRequest.Item = searchForRequired;
			RequestResult result = enrollment.SearchForQuestions(infoRequest);
			if (!result.Succeeded)
			{
				return;
			}

			SystemQuestion[] questions = result.Item as SystemQuestion[];
			if (questions != null)
			{
				foreach (SystemQuestion q in questions)
				{
					if (q.Status == QuestionStatus.Enabled &&
						!Utility.SecurityAllowsQuestion(q))
					{
						enrollment.RemoveQuestionForSecurity(q);
					}
				}
			}

			searchForRequired.Required = false;
			result = enrollment.SearchForQuestions(infoRequest);
			if (!result.Succeeded)
			{
				return;
			}

			questions = result.Item as SystemQuestion[];
			if (questions != null)
			{
				foreach (SystemQuestion q in questions)
				{
					if (q.Status == QuestionStatus.Enabled &&
						!Utility.SecurityAllowsQuestion(q))
					{
						enrollment.RemoveQuestionForSecurity(q);
					}
				}
			}
		}
		#endregion

		/// <summary>
		/// Runs before the controls load. The culture comes from the posted dropdown value first,
		/// then from the lang query string on requests without form fields, and otherwise from
		/// session. An accepted value is saved in session; a value UICulture rejects with
		/// ArgumentException is ignored and session is left unchanged.
		/// </summary>
		protected override void InitializeCulture()
		{
			string szUICulture = null;
			if (Request.Form["lbLanguages"] != null)
			{
				szUICulture = Request.Form["lbLanguages"];
			}
			else if (Request.Form.Count == 0)
			{
				szUICulture = Request.QueryString[LANGUAGE];
			}
			else
			{
				szUICulture = Session[LANGUAGE] as string;
			}

			if (szUICulture != null)
			{
				try
				{
					UICulture = szUICulture;
					Session[LANGUAGE] = szUICulture;
				}
				catch (ArgumentException) { }
			}
		}

		#region Web Form Designer generated code

		override protected void OnInit(EventArgs e)
		{
			//
			// CODEGEN: This call is required by the ASP.NET Web Form Designer.
			//
			InitializeComponent();
			base.OnInit(e);
		}

		/// <summary>
		///		Required method for Designer support - do not modify
		///		the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
		}
		#endregion
	}
}
