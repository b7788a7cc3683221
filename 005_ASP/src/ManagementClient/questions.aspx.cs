/*
 * Shows a sortable table of questions with their weights and a points total, plus a details form
 * that creates or modifies one question, its localized text and its allow and deny access list.
 * Every read and write goes through AdminFrame.WebService.ExecuteRequest. A first GET runs
 * Initialize and ShowQuestionList. Page_Load routes each later postback to a button's click
 * handler, to ShowQuestionDetails for a clicked question link, or to a re-sort of the list. The
 * edited question's identity travels between requests only in hidden form fields, which must be
 * registered again on every postback that stays on the form, while the access list being edited
 * lives in session state under "acl", "allow:", "deny:" and "all:" keys.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Web;
using System.Web.Profile;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Xml.Linq;
using System.Text.RegularExpressions;
using Dorvinor.vgoSSR.SSPRResources;
using SSPRHelper;
using WebRef = ManagementClient.AdminSvc;
using Microsoft.Win32;

namespace ManagementClient
{
    public class questions : System.Web.UI.Page
    {
        /// <summary>
        /// Names of the hidden form fields that carry the edited question's identity and original
        /// values back to the server. Each is written by Page.RegisterHiddenField and read from
        /// Request.Form on the next postback.
        /// </summary>
        private const string HIDDEN_GUID = "Guid";
        /// <summary>
        /// Holds the question's status as its integer enum value, so BuildQuestionFromControls can
        /// tell a question that was Disabled from one in any other state.
        /// </summary>
        private const string HIDDEN_STATUS = "QuestionStatus";
        /// <summary>
        /// Carries "True" or "False". ShowQuestionDetails writes False, and ModifyExistingQuestion
        /// compares the posted value case-insensitively with true.ToString().
        /// </summary>
        private const string HIDDEN_CLONE = "CloneQuestion";
        /// <summary>
        /// Registered with the question's stored weights in ShowQuestionDetails and carried through
        /// later postbacks by ReRegisterHiddenFields.
        /// </summary>
        private const string HIDDEN_OLD_CORRECT_WEIGHT = "OldCorrectWeight";
        private const string HIDDEN_OLD_WRONG_WEIGHT = "OldWrongWeight";
        /// <summary>
        /// Registry path whose DisplayDomain value remembers the trust domain last shown in the ACL
        /// editor. Initialize reads it, and both domain-change handlers overwrite it.
        /// </summary>
        private const string KeyName = @"HKEY_LOCAL_MACHINE\SOFTWARE\Dorvinor\SSPR\SSPRService";
        /// <summary>
        /// Kept in the administrator's session, so another administrator's requests do not change
        /// it. It holds the ACL of the question PopulateAvailableGroupsAndUsers opened last, empty
        /// for a new question, and BuildAclFromControls later reads it back.
        /// </summary>
        private WebRef.SSPRAcl[] m_systemQuestionAcl
        {
            // A missing session entry yields an empty array, so callers can enumerate the result
            // without a null check.
            get { return (WebRef.SSPRAcl[])Session["acl"] ?? new WebRef.SSPRAcl[0]; }
            set { Session["acl"] = value; }
        }

        /// <summary>
        /// Name of the cookie that keeps the language picked in cbLanguages. It is set without an
        /// expiry, so the browser drops it when its own session ends.
        /// </summary>
        private const string COOKIE_LANG = "QUESTION_LANG";
        /// <summary>
        /// Limit passed to Helper.FormatQuestionText when each question link in the list is
        /// rendered.
        /// </summary>
        private const int MAX_WORD_LENGTH = 40;

        #region WebFormDesigner generated code
        /// <summary>
        /// Controls declared in the page markup and bound to these fields by matching IDs.
        /// </summary>
        protected Label labelMessage;
        protected DropDownList cbLanguages;
        protected Table tblQuestions;
        protected Button btNewQuestion;
        protected HtmlForm formQuestionList;
        protected Panel panelQuestionList;
        protected Label labelDefaultLanguage;
        protected TextBox txtQuestionText;
        protected Label labelLanguage;
        protected TextBox txtLocalizedText;
        protected System.Web.UI.HtmlControls.HtmlTableRow htmlLocalizedLanguageRow;
        protected TextBox txtCorrectWeight;
        protected TextBox txtWrongWeight;
        protected CheckBox ckRequired;
        protected CheckBox ckEnabled;
        protected DropDownList cbAnswerSource;
        protected TextBox txtAnswerAttribute;
        protected Panel panelAnswerAttribute;
        protected TextBox txtAnswerText;
        protected Panel panelAnswerText;
        protected TextBox txtMinLength;
        protected TextBox txtRegExp;
        protected CheckBox ckCaseSensitive;
        protected TextBox txtSearchFilter;
        protected DropDownList lbTrustDomains;
        protected Button btSearch;
        protected ListBox lbACL;
        protected CheckBox ckShowUsers;
        protected Button btAddAllowEntry;
        protected Button btRemoveAllowEntry;
        protected Button btAddDenyEntry;
        protected Button btRemoveDenyEntry;
        protected ListBox lbAllowACL;
        protected ListBox lbDenyACL;
        protected Button btSubmit;
        protected Button btCancel;
        protected RequiredFieldValidator requireQuestionText;
        protected RequiredFieldValidator requireLocalizedText;
        protected RequiredFieldValidator requireAnswerAttribute;
        protected RequiredFieldValidator requireAnswerText;
        protected RequiredFieldValidator requireCorrectWeight;
        protected RequiredFieldValidator requireWrongWeight;
        protected RequiredFieldValidator requireMinLength;
        protected CompareValidator validateNoZeroWeights;
        protected CompareValidator validateCorrectWeight;
        protected CompareValidator validateWrongWeight;
        protected CompareValidator validateMinLengthGreaterThan;
        protected CompareValidator validateMinLengthLessThan;
        protected System.Web.UI.HtmlControls.HtmlForm formDetails;
        protected Panel panelQuestionDetails;
        protected System.Web.Profile.DefaultProfile Profile { get {return (System.Web.Profile.DefaultProfile)Context.Profile; } }
        new protected ASP.global_asax ApplicationInstance { get { return (ASP.global_asax)Context.ApplicationInstance; } }
        #endregion
        /// <summary>
        /// Rebuilt on every request from the HTTP context. ShowQuestionList sorts through it, and
        /// Page_Load sets its SortBy when a column header is clicked.
        /// </summary>
        private SystemQuestionSorter m_oSorter;

        /// <summary>
        /// On the first GET the page sets up its controls and shows the question list. A postback
        /// is sorted by what caused it: a clicked Button is handled by its click handler later in
        /// the page life cycle, while a script-driven postback is decoded here from its event
        /// target.
        /// </summary>
        protected void Page_Load(object sender, System.EventArgs e)
        {
            m_oSorter = new SystemQuestionSorter(Context);
            if(!IsPostBack)
            {
                Initialize();
                ShowQuestionList();
            }
            else
            {
                Control ctrl;
                // Only a clicked submit button posts its own name/value pair, so a form key that
                // resolves to a Button marks a button postback. The hidden fields are kept alive
                // and the click handler does the rest.
                foreach (string sKey in Request.Form)
                {
                    ctrl = FindControl(sKey);
                    if (ctrl is Button)
                    {
                        ReRegisterHiddenFields();
                        return;
                    }
                }

                // postEventSourceID is the __EVENTTARGET form field that __doPostBack fills in for
                // LinkButtons and other script-driven postbacks.
                if(Request.Form.Get(postEventSourceID) != null)
                {
                    // Question links carry their GUID in braces in their ID, so a non-empty result
                    // means a question was clicked. Any other target gives an empty string.
                    string sGuid = GetClickedQuestion(Request.Form.Get(postEventSourceID));

                    if(sGuid.Length > 0)
                        ShowQuestionDetails(sGuid);
                    else
                    {
                        // Otherwise the target may be a header made by
                        // GuiHelper.CreateClickableHeader. OrderBy.NOT_BY means it was neither
                        // kind of link, and only the hidden fields are kept.
                        int nClickedColumn = GuiHelper.GetClickedColumn(Request.Form.Get(postEventSourceID));
                        if(nClickedColumn != (int)SystemQuestionSorter.OrderBy.NOT_BY)
                        {
                            m_oSorter.SortBy = (SystemQuestionSorter.OrderBy)nClickedColumn;
                            ShowQuestionList();
                        }
                        // Re-registered here as well, so a sort or other script postback made
                        // while the details form is open does not lose the question's GUID.
                        ReRegisterHiddenFields();
                    }
                }
            }			
        }

        /// <summary>
        /// Redirecting to the page's own URL turns the next request into a GET, so all unsaved form
        /// input is dropped and the list is shown afresh.
        /// </summary>
        protected void btCancel_Click(object sender, System.EventArgs e)
        {
            Response.Redirect(Request.Url.AbsoluteUri);
        }

        /// <summary>
        /// Opens an empty details form. No hidden GUID is registered here, so the later submit is
        /// treated as creating a question.
        /// </summary>
        protected void btNewQuestion_Click(object sender, System.EventArgs e)
        {
            panelQuestionList.Visible = false;
            panelQuestionDetails.Visible = true;
            btSubmit.Text = GuiHelper.GetString("Admin.Questions~ButtonCreate");			
            ResetDetailsForm();
        }

        /// <summary>
        /// The posted hidden GUID decides the path: none means create, otherwise the question with
        /// that GUID is modified.
        /// </summary>
        protected void btSubmit_Click(object sender, System.EventArgs e)
        {
            if(IsCreatingNewQuestion())
                CreateNewQuestion();
            else
                ModifyExistingQuestion(Request.Form.Get(HIDDEN_GUID));
        }

        /// <summary>
        /// Runs the directory search with the filter box and refills the three ACL list boxes for
        /// the selected domain.
        /// </summary>
        protected void btSearch_Click(object sender, System.EventArgs e)
        {
            PopulateAvailableGroupsAndUsersEx();
        }

        /// <summary>
        /// Also called directly with null arguments by ShowQuestionDetails and ResetDetailsForm. It
        /// hides both answer panels and switches off their required-field validators, so fields
        /// that are not shown cannot block page validation.
        /// </summary>
        private void cbAnswerSource_SelectedIndexChanged(object sender, System.EventArgs e)
        {
            ReRegisterHiddenFields();
            panelAnswerAttribute.Visible = false;
            panelAnswerText.Visible = false;
            requireAnswerAttribute.Enabled = false;
            requireAnswerText.Enabled = false;
        }

        /// <summary>
        /// Stores the choice in a cookie so Initialize can reselect it on the next fresh page load,
        /// then redraws the list in the new language.
        /// </summary>
        protected void cbLanguages_SelectedIndexChanged(object sender, System.EventArgs e)
        {
            Response.Cookies.Add(new HttpCookie(COOKIE_LANG, cbLanguages.SelectedValue));
            ShowQuestionList();
        }

        /// <summary>
        /// Toggling the checkbox reruns the search, so user entries are added to or left out of the
        /// available list.
        /// </summary>
        public void ckShowUsers_OnCheckedChanged(object o, EventArgs e)
        {
            PopulateAvailableGroupsAndUsersEx();
        }

        #region Initializer Methods
        ////////////////////////////////////////////
        // Initializer methods
        ////////////////////////////////////////////
        private void Initialize()
        {
            // Runs only on the first GET and sets button and validator texts from resource
            // strings. It also attaches client script: the submit button raises bDoWeightCheck
            // before posting, and the cancel button clears the form's onsubmit handler so the
            // client checks cannot stop it.
            btNewQuestion.Text = GuiHelper.GetString("Admin.Questions~ButtonNewQuestion");
            btSubmit.Text = GuiHelper.GetString("Admin.Common~ButtonSubmit");
            btSubmit.Attributes.Add("onclick", "bDoWeightCheck = true;");
            btCancel.Text = GuiHelper.GetString("Admin.Common~ButtonCancel");
            btCancel.Attributes.Add("onclick", "document.forms[0].onsubmit=''");
            btSearch.Text = GuiHelper.GetString("Admin.Questions~Search");

            // Each list box change calls the page script OnListBoxChange with the list's ID and
            // the IDs of the buttons that act on its selection.
            lbACL.Attributes.Add("onChange", "OnListBoxChange('lbACL','btAddAllowEntry,btAddDenyEntry')");
            lbAllowACL.Attributes.Add("onChange", "OnListBoxChange('lbAllowACL','btRemoveAllowEntry')");
            lbDenyACL.Attributes.Add("onChange", "OnListBoxChange('lbDenyACL','btRemoveDenyEntry')");

            requireQuestionText.ErrorMessage = GuiHelper.GetString("Admin.Questions~EnterQuestionText");
            requireLocalizedText.ErrorMessage = GuiHelper.GetString("Admin.Questions~EnterLocalizedText");

            requireAnswerAttribute.ErrorMessage = GuiHelper.GetString("Admin.Questions~EnterDirectoryAttr");
            requireAnswerText.ErrorMessage = GuiHelper.GetString("Admin.Questions~EnterAnswerText");

            requireCorrectWeight.ErrorMessage = GuiHelper.GetString("Admin.Questions~EnterCorrectWeight");
            validateCorrectWeight.ErrorMessage = GuiHelper.GetString("Admin.Questions~EnterCorrectWeight");
            requireCorrectWeight.ErrorMessage = GuiHelper.GetString("Admin.Questions~EnterCorrectWeight");
            validateCorrectWeight.ErrorMessage = GuiHelper.GetString("Admin.Questions~EnterCorrectWeight");

            requireWrongWeight.ErrorMessage = GuiHelper.GetString("Admin.Questions~EnterWrongWeight");
            validateWrongWeight.ErrorMessage = GuiHelper.GetString("Admin.Questions~EnterWrongWeight");
            validateNoZeroWeights.ErrorMessage = GuiHelper.GetString("Admin.Questions~ErrorBothWeightZero");

            requireMinLength.ErrorMessage = GuiHelper.GetString("Admin.Questions~EnterMinAnswerLength");
            validateMinLengthGreaterThan.ErrorMessage = GuiHelper.GetString("Admin.Questions~EnterMinAnswerLength");
            validateMinLengthLessThan.ErrorMessage = GuiHelper.GetString("Admin.Questions~EnterMinAnswerLength");

            
            // Language items take the display text as text and the language code as value.
            // MarkLanguages then prefixes some of them with an asterisk.
            Settings oSettings = AdminFrame.Settings;
            if (oSettings != null)
            {
                cbLanguages.Items.Clear();

                foreach (Language oCultureInfo in oSettings.Languages)
                {
                    cbLanguages.Items.Add(new ListItem(oCultureInfo.DisplayText, oCultureInfo.LanguageCode));
                }
                MarkLanguages();
            }

            // Reselects the language stored earlier by cbLanguages_SelectedIndexChanged.
            HttpCookie oLangCookie = Request.Cookies[COOKIE_LANG];
            if (oLangCookie != null)
            {
                cbLanguages.SelectedValue = oLangCookie.Value;
            }

            // Fills the domain list and clears every per-domain session list, so ACL edits from an
            // earlier visit are not shown again.
            foreach (string sDomain in AdminFrame.TrustDomains)
            {
                lbTrustDomains.Items.Add(sDomain);
                Session["allow:" + sDomain] = null;
                Session["deny:" + sDomain] = null;
                Session["all:" + sDomain] = null;

            }

            // Registry.GetValue returns the supplied default, AdminFrame.SSPRDomain, when the
            // value is absent, and null when the key itself is missing. When no domain matches,
            // the list keeps its default selection.
            string sDomainToDisplay = (string)Registry.GetValue(KeyName, "DisplayDomain", AdminFrame.SSPRDomain);

            for (int i = 0; i < lbTrustDomains.Items.Count; i++)
            {
                if (lbTrustDomains.Items[i].Text == sDomainToDisplay)
                    lbTrustDomains.SelectedIndex = i;
            }
        }

        /// <summary>
        /// Index 0 is always the user-supplied entry, a position that BuildQuestionFromControls and
        /// ShowQuestionDetails rely on. The other entries come from the service's validator list.
        /// </summary>
        private void PopulateAnswerSource()
        {
            cbAnswerSource.Items.Clear();
            cbAnswerSource.Items.Add(new ListItem(GuiHelper.GetString("Admin.Questions~SourceUserSupplied")));
            
            WebRef.ValidatorInfoRequest msgGetValidatorInfo = new WebRef.ValidatorInfoRequest();
            WebRef.RequestResult result = AdminFrame.WebService.ExecuteRequest(msgGetValidatorInfo);

            if(result.Succeeded)
            {		
                string[] sValidators = (string[])result.Item;
                string sFriendlyName;
                string sPluginDLL;
                int nSepPosition;

                foreach(string sValidator in sValidators)
                {
                    // Each entry is split at its first '|'. For example, "a.dll|Name" gives value
                    // "a.dll" and text "Name", while an entry without '|' uses the whole string
                    // for both.
                    nSepPosition = sValidator.IndexOf('|');
                    if(nSepPosition > -1)
                    {
                        sFriendlyName = sValidator.Substring(nSepPosition + 1);
                        sPluginDLL = sValidator.Substring(0, nSepPosition);
                    }
                    else
                    {
                        sFriendlyName = sPluginDLL = sValidator;
                    }

                    cbAnswerSource.Items.Add(new ListItem(sFriendlyName, sPluginDLL));
                }
            }

            // Also reached when the request fails, which leaves only the user-supplied choice.
            cbAnswerSource.SelectedIndex = 0;
        }
        #endregion

        /// <summary>
        /// Fetches every question, then draws a clickable header row, one row per question in the
        /// selected language and sort order, and a footer with the points total.
        /// </summary>
        private void ShowQuestionList()
        {
            panelQuestionList.Visible = true;
            panelQuestionDetails.Visible = false;

            WebRef.QuestionsInfoRequest msgGetQuestionInfo = new WebRef.QuestionsInfoRequest();
            msgGetQuestionInfo.Item = new WebRef.QuestionSearchForAll();
            WebRef.RequestResult result = AdminFrame.WebService.ExecuteRequest(msgGetQuestionInfo);

            // All or nothing for now...
            if (!result.Succeeded)
            {
                panelQuestionList.Visible = false;
                GuiHelper.ShowErrorMessage(result.ErrorMessage, labelMessage);
                return;
            }

            TableRow tr = new TableRow();
            // Each header carries its OrderBy value, so Page_Load can read the clicked column back
            // through GuiHelper.GetClickedColumn.
            GuiHelper.AddCellToRow(GuiHelper.CreateClickableHeader(GuiHelper.GetString("Admin.Questions~QuestionText"), (int)SystemQuestionSorter.OrderBy.QUESTION_TEXT), tr, Color.FromArgb(200, 200, 200), 280, true);
            GuiHelper.AddCellToRow(GuiHelper.CreateClickableHeader(GuiHelper.GetString("Admin.Questions~Enabled"), (int)SystemQuestionSorter.OrderBy.ENABLED), tr, Color.FromArgb(200, 200, 200), 60, true);
            GuiHelper.AddCellToRow(GuiHelper.CreateClickableHeader(GuiHelper.GetString("Admin.Questions~Required"), (int)SystemQuestionSorter.OrderBy.REQUIRED), tr, Color.FromArgb(200, 200, 200), 60, true);
            GuiHelper.AddCellToRow(GuiHelper.CreateClickableHeader(GuiHelper.GetString("Admin.Questions~Weight"), (int)SystemQuestionSorter.OrderBy.WEIGHT), tr, Color.FromArgb(200, 200, 200), 120, true);
            tblQuestions.Rows.Add(tr);

            // A result item that is not a question array leaves only the header row, without a
            // footer.
            WebRef.SystemQuestion[] sysQuestions = result.Item as WebRef.SystemQuestion[];
            if(sysQuestions == null)
                return;

            bool bBgColor = true;
            long nTotalCorrectPoints = 0;

            SystemQuestionHelper sqh = new SystemQuestionHelper(sysQuestions);
            // Sorting runs on the localized view for the selected language. An empty value selects
            // the default language.
            WebRef.SystemQuestion[] sysSortedQuestions = m_oSorter.Sort(sqh.GetLocalizedQuestions(cbLanguages.SelectedValue));
            foreach (WebRef.SystemQuestion q in sysSortedQuestions)
            {
                tr = new TableRow();
                Color color = ((q.Status == WebRef.QuestionStatus.Enabled) ? Color.Black : Color.Gray);
                LinkButton lb = new LinkButton();

                // The braces around the GUID are what GetClickedQuestion looks for when this link
                // posts back.
                lb.ID = "{" + q.GUID.ToString() + "}";
                lb.Text = Helper.FormatQuestionText(q.QuestionText, MAX_WORD_LENGTH);
                lb.ForeColor = color;

                // A question returned with an empty Language while a specific language is selected
                // gets a warning icon before its text.
                if (cbLanguages.SelectedValue != String.Empty && q.Language == String.Empty)
                {
                    lb.Text = "<img style='vertical-align=bottom; margin-right: 4px' src='warning.gif' border=0>" + lb.Text;
                }

                GuiHelper.AddCellToRow(lb, tr, bBgColor, color);
                GuiHelper.AddCellToRow(GuiHelper.ConvertToYesNo(q.Status == WebRef.QuestionStatus.Enabled), tr, bBgColor, color);
                GuiHelper.AddCellToRow(GuiHelper.ConvertToYesNo(q.Required), tr, bBgColor, color);
                int nWeight = q.CorrectResponseWeight;
                // Shows the correct weight with the wrong weight in brackets, for example "5 (2)".
                GuiHelper.AddCellToRow(nWeight.ToString() + " <nobr>(" + q.WrongResponseWeight.ToString() + ")</nobr>", tr, bBgColor, color);

                tblQuestions.Rows.Add(tr);
                bBgColor = !bBgColor;

                // Only questions that are both enabled and required count toward the total. With
                // two such questions weighted 3 and 5, the footer receives 8.
                if(q.Status == WebRef.QuestionStatus.Enabled && q.Required)
                    nTotalCorrectPoints += q.CorrectResponseWeight;
            }

            AddFooterRow(nTotalCorrectPoints);
        }

        /// <summary>
        /// Compares the total with the service's AuthenticationSuccessLevel, and draws no footer if
        /// the parameters cannot be read. Example: a total of 8 and a level of 10 fill $TOTAL and
        /// $SUCCESS and add the red insufficient-points warning, while a total of 10 shows no
        /// warning.
        /// </summary>
        private void AddFooterRow(long nTotalCorrectPoints)
        {
            WebRef.RequestResult result = AdminFrame.WebService.ExecuteRequest(new WebRef.ParametersInfoRequest());

            if(!result.Succeeded)
            {
                return;
            }

            WebRef.ResetServiceParameters oParameters = (WebRef.ResetServiceParameters)result.Item;
            int nSuccessLevel = oParameters.AuthenticationSuccessLevel;

            TableCell tc = new TableCell();
            tc.ColumnSpan = 4;
            tc.CssClass = "cell_header2";
            tc.HorizontalAlign = HorizontalAlign.Center;
            tc.Text = GuiHelper.GetString("Admin.Questions~TotalPoints").Replace("$TOTAL", nTotalCorrectPoints.ToString()).Replace("$SUCCESS", nSuccessLevel.ToString());

            if(nTotalCorrectPoints < nSuccessLevel)
            {
                tc.Text += GuiHelper.GetString("Admin.Questions~InsufficientPoints").Replace("$IMG", "<img style='vertical-align=bottom' src='warning.gif'>");
                tc.ForeColor = Color.Red;
            }

            TableRow tr = new TableRow();
            tr.Cells.Add(tc);
            tblQuestions.Rows.Add(tr);
        }

        /// <summary>
        /// Returns the text between the first '{' and the first '}', so "x{ab}" gives "ab". Without
        /// either brace it returns an empty string, which Page_Load reads as no question click.
        /// </summary>
        private string GetClickedQuestion(string szName)
        {
            int nGuid_start = szName.IndexOf("{");
            int nGUID_end = szName.IndexOf("}");

            if(nGuid_start <0 || nGUID_end < 0)
                return "";

            return szName.Substring(nGuid_start + 1, nGUID_end - (nGuid_start+1));
        }

        private void ShowQuestionDetails(string guid)
        {
            // Resets first, so the answer source list, checkboxes and ACL lists start clean before
            // the stored values are filled in.
            ResetDetailsForm();

            // These fields are written for this render only. Later postbacks keep them through
            // ReRegisterHiddenFields.
            this.Page.RegisterHiddenField(HIDDEN_CLONE, false.ToString());
            this.Page.RegisterHiddenField(HIDDEN_GUID, guid);

            panelQuestionList.Visible = false;
            panelQuestionDetails.Visible = true;
            btSubmit.Text = GuiHelper.GetString("Admin.Questions~ButtonModify");
            ckShowUsers.Text = GuiHelper.GetString("Admin.Questions~ShowUsers");

            WebRef.QuestionsInfoRequest msgGetQuestionInfo = new WebRef.QuestionsInfoRequest();
            WebRef.QuestionSearchByGuid questionSearch = new WebRef.QuestionSearchByGuid();
            // new Guid throws FormatException for text that is not a GUID.
            questionSearch.GUID = new Guid(guid);
            msgGetQuestionInfo.Item = questionSearch;
            WebRef.RequestResult result = AdminFrame.WebService.ExecuteRequest(msgGetQuestionInfo);

            WebRef.SystemQuestion sysQuestion = null;

            if(result.Succeeded)
            {
                WebRef.SystemQuestion[] sysQuestions = (WebRef.SystemQuestion[])result.Item;

                if(sysQuestions.Length > 0)
                {
                    SystemQuestionHelper sqh = new SystemQuestionHelper(sysQuestions);
                    // The first entry of NeutralQuestions supplies the shared settings. Localized
                    // text is looked up separately below.
                    sysQuestion = sqh.NeutralQuestions[0];

                    // BuildQuestionFromControls saves question text HTML-encoded, so it is decoded
                    // for editing: "a &amp; b" shows as "a & b".
                    txtQuestionText.Text = Server.HtmlDecode(sysQuestion.QuestionText);
                    // With a specific language selected, the localized box is filled only when the
                    // helper returns a question in exactly that language. A fallback question
                    // leaves it empty.
                    if (cbLanguages.SelectedValue.Length > 0)
                    {
                        WebRef.SystemQuestion q = sqh.GetLocalizedQuestion(sysQuestion.GUID, cbLanguages.SelectedValue);
                        if (q.Language == cbLanguages.SelectedValue)
                        {
                            txtLocalizedText.Text = q.QuestionText;                            
                        }
                        else
                        {
                            txtLocalizedText.Text = String.Empty;
                        }
                    }

                    if (sysQuestion.AnswerSource == ManagementClient.AdminSvc.AnswerSource.UserSupplied)
                    {
                        cbAnswerSource.SelectedIndex = 0;
                    }
                    else if (sysQuestion.AnswerSource == ManagementClient.AdminSvc.AnswerSource.ExternalValidator)
                    {
                        // Validators are matched by the plugin value stored in the question. A
                        // validator the service no longer offers falls back to user-supplied, and
                        // a message names it.
                        ListItem validatorItem = cbAnswerSource.Items.FindByValue(sysQuestion.ExternalValidator);

                        if (validatorItem != null)
                        {
                            cbAnswerSource.SelectedValue = validatorItem.Value;
                        }
                        else
                        {
                            cbAnswerSource.SelectedIndex = 0;
                            labelMessage.ForeColor = Color.Red;
                            labelMessage.Text = String.Format(
                                GuiHelper.GetString("Admin.Questions~ErrorMissingValidator"),
                                sysQuestion.ExternalValidator,
                                GuiHelper.GetString("Admin.Questions~SourceUserSupplied"));
                        }
                    }

                    // Hides the answer panels and their validators whatever the answer source is.
                    cbAnswerSource_SelectedIndexChanged(null, null);

                    txtMinLength.Text = sysQuestion.MinLength.ToString();
                    txtRegExp.Text = sysQuestion.RegExp;
                    txtCorrectWeight.Text = sysQuestion.CorrectResponseWeight.ToString();
                    txtWrongWeight.Text = sysQuestion.WrongResponseWeight.ToString();

                    ckRequired.Checked = sysQuestion.Required;
                    // Options is a flag set. The checkbox is ticked when the CaseSensitive bit is
                    // present.
                    ckCaseSensitive.Checked = ((int)sysQuestion.Options & ((int)WebRef.QuestionOptions.CaseSensitive)) > 0;
                    ckEnabled.Checked = (sysQuestion.Status == WebRef.QuestionStatus.Enabled);

                    // Loads the question's ACL into session, and fills the allow and deny lists
                    // for the selected domain.
                    PopulateAvailableGroupsAndUsers(guid);
                }
            }

            if (sysQuestion == null)
            {
                // The question is gone or could not be read: back to the list, as Cancel does.
                Response.Redirect(Request.Url.AbsoluteUri, true);
                return;
            }

            // Stored so the next postback knows the question's original status and weights.
            this.Page.RegisterHiddenField(HIDDEN_STATUS, ((int)sysQuestion.Status).ToString());
            this.Page.RegisterHiddenField(HIDDEN_OLD_CORRECT_WEIGHT, sysQuestion.CorrectResponseWeight.ToString());
            this.Page.RegisterHiddenField(HIDDEN_OLD_WRONG_WEIGHT, sysQuestion.WrongResponseWeight.ToString());

            // For an existing question, the required flag, answer length, expression, case option
            // and answer source stay read-only. The weights and the enabled state remain editable.
            bool bEnableChanges = false;
            ckRequired.Enabled = bEnableChanges;
            txtMinLength.Enabled = bEnableChanges;
            txtRegExp.Enabled = bEnableChanges;
            ckCaseSensitive.Enabled = bEnableChanges;
            cbAnswerSource.Enabled = bEnableChanges;
        }

        /// <summary>
        /// The new GUID ties three requests together, sent in this order: the ACL, the question in
        /// the default language with an empty Language, and, when localized text was entered, a
        /// second record with only that text and the selected language. Each failure shows the
        /// service's message and stops, and success redirects to a fresh list.
        /// </summary>
        private void CreateNewQuestion()
        {
            if(!ValidateQuestionDetails())
                return;
            
            // Generated here so the ACL can be stored under the GUID before the question record is
            // added.
            Guid guid = Guid.NewGuid();

            WebRef.AddQuestionAclRequest msgAddNewAcl = new WebRef.AddQuestionAclRequest();
            msgAddNewAcl.Acl = BuildAclFromControls().ToArray();
            msgAddNewAcl.GUID = guid.ToString();
            WebRef.RequestResult result = AdminFrame.WebService.ExecuteRequest(msgAddNewAcl);

            if(!result.Succeeded)
            {
                GuiHelper.ShowErrorMessage(result.ErrorMessage, labelMessage);
                return;
            }

            WebRef.AddQuestionRequest msgAddQuestion = new WebRef.AddQuestionRequest();
            msgAddQuestion.Question = BuildQuestionFromControls();
            msgAddQuestion.Question.Language = String.Empty;
            msgAddQuestion.Question.GUID = guid;

            result = AdminFrame.WebService.ExecuteRequest(msgAddQuestion);

            if(!result.Succeeded)
            {
                GuiHelper.ShowErrorMessage(result.ErrorMessage, labelMessage);
                return;
            }

            // Trimmed, so whitespace alone adds no localized record.
            if (txtLocalizedText.Text.Trim().Length > 0)
            {
                msgAddQuestion = new WebRef.AddQuestionRequest();
                msgAddQuestion.Question = new WebRef.SystemQuestion();
                // The localized record carries only text, language and GUID. All other settings
                // live on the default-language record.
                msgAddQuestion.Question.QuestionText = txtLocalizedText.Text;
                msgAddQuestion.Question.Language = cbLanguages.SelectedValue;
                msgAddQuestion.Question.GUID = guid;

                result = AdminFrame.WebService.ExecuteRequest(msgAddQuestion);

                if (!result.Succeeded)
                {
                    GuiHelper.ShowErrorMessage(result.ErrorMessage, labelMessage);
                    return;
                }
            }

            labelMessage.Text = "";
            // endResponse true ends the request here.
            Response.Redirect(Request.Url.AbsoluteUri, true);
        }

        /// <summary>
        /// Sends the ACL first, then the default-language settings, then the localized text under
        /// the selected language, stopping with the service's message at the first failure.
        /// </summary>
        private void ModifyExistingQuestion(string szGUID)
        {
            if(!ValidateQuestionDetails())
            {
                // A failed validation stays on the form, so the hidden fields must be written
                // again or the next submit would be taken as a new question.
                ReRegisterHiddenFields();
                return;
            }

            Guid guid = new Guid(szGUID);

            WebRef.AddQuestionAclRequest msgAddNewAcl = new WebRef.AddQuestionAclRequest();
            msgAddNewAcl.Acl = BuildAclFromControls().ToArray();
            msgAddNewAcl.GUID = guid.ToString();
            WebRef.RequestResult result = AdminFrame.WebService.ExecuteRequest(msgAddNewAcl);

            if(!result.Succeeded)
            {
                GuiHelper.ShowErrorMessage(result.ErrorMessage, labelMessage);
                return;
            }

            // Clone is true only when the hidden field holds "True" in any letter case.
            bool bCloneQuestion = (Request.Form[HIDDEN_CLONE] != null && Request.Form[HIDDEN_CLONE].Equals(true.ToString(), StringComparison.OrdinalIgnoreCase));

            WebRef.ModifyQuestionRequest oModifyRequest = new WebRef.ModifyQuestionRequest();
            oModifyRequest.Question = BuildQuestionFromControls();
            oModifyRequest.Question.Language = string.Empty;
            oModifyRequest.Question.GUID = guid;
            oModifyRequest.Clone = bCloneQuestion;

            result = AdminFrame.WebService.ExecuteRequest(oModifyRequest);

            if (!result.Succeeded)
            {
                GuiHelper.ShowErrorMessage(result.ErrorMessage, labelMessage);
                return;
            }

            // An empty language value means the default language, which has no separate localized
            // text to save.
            if (String.IsNullOrEmpty(cbLanguages.SelectedValue))
            {
                // Default language selected, return to list view
                Response.Redirect(Request.Url.AbsoluteUri, true);
                return;
            }

            // With Clone set, result.Item holds the GUID of the new copy, and the localized text
            // goes to that copy instead of the original.
            if (bCloneQuestion)
                guid = (Guid)result.Item; // replace with new guid

            oModifyRequest = new WebRef.ModifyQuestionRequest();
            oModifyRequest.Question = new WebRef.SystemQuestion();
            oModifyRequest.Question.Language = cbLanguages.SelectedValue;
            oModifyRequest.Question.GUID = guid;
            oModifyRequest.Question.QuestionText = txtLocalizedText.Text;

            result = AdminFrame.WebService.ExecuteRequest(oModifyRequest);
            if (result.Succeeded)
            {
                Response.Redirect(Request.Url.AbsoluteUri, true);
                return;
            }
            // Reached only when the localized update fails, which leaves the form on screen with
            // the message.
            GuiHelper.ShowErrorMessage(result.ErrorMessage, labelMessage);
        }

        /// <summary>
        /// Runs the page validators through GuiHelper first. Only then is a non-empty expression
        /// checked by compiling it wrapped in ^ and $. A compile error shows its message and fails
        /// validation.
        /// </summary>
        private bool ValidateQuestionDetails()
        {
            if(!GuiHelper.ValidatePage(this.Page, labelMessage))
                return false;

            if (txtRegExp.Text.Trim().Length > 0)
            {
                try
                {
                    Regex r = new Regex("^" + txtRegExp.Text.Trim() + "$");
                }
                catch (Exception ex)
                {
                    labelMessage.ForeColor = Color.Red;
                    labelMessage.Text = GuiHelper.GetString("Admin.Questions~ErrorRegEx") + ex.Message;
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Builds the ACL to save. Entries of other trust domains are kept unchanged from
        /// m_systemQuestionAcl. For the selected domain, each allow and deny list item is matched
        /// by Description against the ACL entries the service returns, and the first match is taken
        /// with its AceType set to Allow or Deny.
        /// </summary>
        private List<WebRef.SSPRAcl> BuildAclFromControls()
        {
            List<WebRef.SSPRAcl> acl = new List<WebRef.SSPRAcl>();

            foreach(WebRef.SSPRAcl a in m_systemQuestionAcl)
            {
                ListItem li = new ListItem(a.Description);
                if(a.Domain != lbTrustDomains.SelectedValue)
                    acl.Add(a);
            }

            // An AclSearchForAllDomain with no filter set asks the service for the full list to
            // match against.
            WebRef.AclInfoRequest msgGetAclInfo = new WebRef.AclInfoRequest();
            WebRef.AclSearchForAllDomain aclSearch = new WebRef.AclSearchForAllDomain();
            msgGetAclInfo.Item = aclSearch;
            WebRef.RequestResult result = AdminFrame.WebService.ExecuteRequest(msgGetAclInfo);

            // If the service call fails, the selected domain's original entries are added back, so
            // the result holds the same entries as the loaded ACL, with other domains first.
            if(!result.Succeeded)
            {
                foreach(WebRef.SSPRAcl a in m_systemQuestionAcl)
                {
                    ListItem li = new ListItem(a.Description);
                    if(a.Domain == lbTrustDomains.SelectedValue)
                        acl.Add(a);
                }
                return acl;
            }

            WebRef.SSPRAcl[] aclActual = (WebRef.SSPRAcl[])result.Item;

            // A ListItem built from text alone has that text as its Value, so Value equals the
            // Description it was created from. An item with no matching entry is dropped.
            foreach(ListItem liAllow in lbAllowACL.Items)
            {
                foreach(WebRef.SSPRAcl aclEntry in aclActual)
                {
                    if(aclEntry.Description == liAllow.Value)
                    {
                        aclEntry.AceType = WebRef.AceType.Allow;
                        acl.Add(aclEntry);
                        break;
                    }
                }
            }

            foreach(ListItem liDeny in lbDenyACL.Items)
            {
                foreach(WebRef.SSPRAcl aclEntry in aclActual)
                {
                    if(aclEntry.Description == liDeny.Value)
                    {
                        aclEntry.AceType = WebRef.AceType.Deny;
                        acl.Add(aclEntry);
                        break;
                    }
                }
            }

            return acl;
        }

        private WebRef.SystemQuestion BuildQuestionFromControls()
        {
            WebRef.SystemQuestion sysQuestion = new WebRef.SystemQuestion();

            // Encoded on save and decoded in ShowQuestionDetails, so the round trip keeps the text
            // the administrator typed.
            sysQuestion.QuestionText = Server.HtmlEncode(txtQuestionText.Text);

            if(cbAnswerSource.SelectedIndex == 0)
                sysQuestion.AnswerSource = WebRef.AnswerSource.UserSupplied;
            else
            {
                sysQuestion.AnswerSource = WebRef.AnswerSource.ExternalValidator;
                sysQuestion.ExternalValidator = cbAnswerSource.SelectedValue;
            }

            // int.Parse relies on the required and compare validators having passed in
            // ValidateQuestionDetails. A non-numeric value would throw FormatException.
            sysQuestion.MinLength = int.Parse(txtMinLength.Text);
            sysQuestion.RegExp = txtRegExp.Text.Trim();
            sysQuestion.CorrectResponseWeight = int.Parse(txtCorrectWeight.Text);
            sysQuestion.WrongResponseWeight = int.Parse(txtWrongWeight.Text);
            sysQuestion.Required = ckRequired.Checked;

            // Options keeps its default when the box is not ticked.
            if(ckCaseSensitive.Checked)
                sysQuestion.Options = WebRef.QuestionOptions.CaseSensitive;

            if(IsCreatingNewQuestion())
                sysQuestion.Status = ( ckEnabled.Checked ? WebRef.QuestionStatus.Enabled : WebRef.QuestionStatus.Disabled );
            else
            {
                // A ticked box always gives Enabled. For an existing question, the posted original
                // status decides the unticked case: a question that was Disabled stays Disabled,
                // and any other original status becomes Denied.
                WebRef.QuestionStatus oldStatus = (WebRef.QuestionStatus)int.Parse(Request.Form[HIDDEN_STATUS]);
                if(oldStatus == WebRef.QuestionStatus.Disabled)
                    sysQuestion.Status = ( ckEnabled.Checked ? WebRef.QuestionStatus.Enabled : WebRef.QuestionStatus.Disabled );
                else
                    sysQuestion.Status = ( ckEnabled.Checked ? WebRef.QuestionStatus.Enabled : WebRef.QuestionStatus.Denied );
            }

            return sysQuestion;
        }

        private void ResetDetailsForm()
        {
            // Repopulates the answer sources from the service on each call, then returns every
            // field to its default: required on, case-sensitive and enabled off, all editable.
            PopulateAnswerSource();


            cbAnswerSource.SelectedIndex = 0;
            cbAnswerSource_SelectedIndexChanged(null, null);

            txtQuestionText.Text = String.Empty;
            txtMinLength.Text = String.Empty;
            txtRegExp.Text = String.Empty;
            txtCorrectWeight.Text = String.Empty;
            txtWrongWeight.Text = String.Empty;

            ckRequired.Checked = true;
            ckCaseSensitive.Checked = false;
            ckEnabled.Checked = false;
            labelMessage.Text = String.Empty;

            ckShowUsers.Text = GuiHelper.GetString("Admin.Questions~ShowUsers");

            txtCorrectWeight.Enabled = true;
            txtWrongWeight.Enabled = true;
            ckRequired.Enabled = true;
            ckCaseSensitive.Enabled = true;
            cbAnswerSource.Enabled = true;
            txtMinLength.Enabled = true;
            txtRegExp.Enabled = true;

            // On a new question no GUID is posted, so this resets the session ACL to empty. On an
            // existing question it loads that question's ACL.
            PopulateAvailableGroupsAndUsers(Request.Form.Get(HIDDEN_GUID));

            Language oLanguage = AdminFrame.Settings.DefaultLanguage;
            if (oLanguage != null)
            {
                labelDefaultLanguage.Text = oLanguage.DisplayText;
            }

            oLanguage = AdminFrame.Settings.Languages[cbLanguages.SelectedValue];
            if (oLanguage != null)
            {
                labelLanguage.Text = oLanguage.DisplayText;
            }
            // The localized row and its required validator are on only when a language with a
            // non-empty value is selected.
            htmlLocalizedLanguageRow.Visible = cbLanguages.SelectedValue != String.Empty;
            requireLocalizedText.Enabled = cbLanguages.SelectedValue != String.Empty;
        }

        /// <summary>
        /// Clears the three lists. For a given GUID it fetches the ACL, stores it in
        /// m_systemQuestionAcl, fills the allow and deny lists for the selected domain, and caches
        /// each domain's allow and deny collections in session for the domain handlers. The
        /// available list stays empty until a search runs, and any exception is shown in
        /// labelMessage.
        /// </summary>
        private void PopulateAvailableGroupsAndUsers(string guid)
        {
            lbAllowACL.Items.Clear();
            lbDenyACL.Items.Clear();
            lbACL.Items.Clear();

            try
            {
                if(!string.IsNullOrEmpty(guid))
                {
                    WebRef.AclInfoRequest msgGetAclInfo = new WebRef.AclInfoRequest();
                    WebRef.AclSearchByGuid aclSearch = new WebRef.AclSearchByGuid();
                    aclSearch.GUID = new Guid(guid);
                    msgGetAclInfo.Item = aclSearch;

                    WebRef.RequestResult result = AdminFrame.WebService.ExecuteRequest(msgGetAclInfo);

                    if(result.Succeeded)
                    {
                        m_systemQuestionAcl = (WebRef.SSPRAcl[])result.Item;
                        foreach (WebRef.SSPRAcl a in m_systemQuestionAcl)
                        {
                            ListItem li = new ListItem(a.Description);
                            
                            // In this first pass every non-Allow entry lands in the deny list. The
                            // per-domain cache below takes only explicit Deny entries.
                            if(a.Domain == lbTrustDomains.SelectedValue)
                            {
                                if(a.AceType == WebRef.AceType.Allow)
                                    lbAllowACL.Items.Add(li);
                                else
                                    lbDenyACL.Items.Add(li);
                            }
                        }

                        ListItemCollection items;
                        ListItemCollection denyItems;
                        for (int i = 0; i < lbTrustDomains.Items.Count; i++)
                        {
                            items = new ListItemCollection();
                            denyItems = new ListItemCollection();
                            foreach (WebRef.SSPRAcl a in m_systemQuestionAcl)
                            {
                                if (a.Domain == lbTrustDomains.Items[i].Text)
                                {
                                    if (a.AceType == WebRef.AceType.Allow)
                                    {
                                        items.Add(new ListItem(a.Description));
                                    }
                                    else if (a.AceType == WebRef.AceType.Deny)
                                    {
                                        denyItems.Add(new ListItem(a.Description));
                                    }
                                }
                            }
                            // Concatenating a ListItem uses its ToString, which returns its Text.
                            // Domain items were added from plain strings, so the key matches the
                            // lookups built from SelectedValue.
                            Session["allow:" + lbTrustDomains.Items[i]] = items;
                            Session["deny:" + lbTrustDomains.Items[i]] = denyItems;
                        }
                    }
                }
                else
                {
                    m_systemQuestionAcl = new WebRef.SSPRAcl[0];
                }
            }
            catch(Exception exp)
            {
                GuiHelper.ShowErrorMessage(exp.Message, labelMessage);
            }
        }

        private void PopulateAvailableGroupsAndUsersEx()
        {

            // The value is written under HKEY_LOCAL_MACHINE, so it applies to every session on the
            // server, unlike the lists held in session state.
            Registry.SetValue(KeyName, "DisplayDomain", lbTrustDomains.SelectedValue);

            lbAllowACL.Items.Clear();
            lbDenyACL.Items.Clear();
            lbACL.Items.Clear();
            // A missing session entry is null, and enumerating it throws. The empty catch then
            // leaves that list empty.
            ListItemCollection items = (ListItemCollection)Session["allow:" + lbTrustDomains.SelectedValue];
            try
            {
                foreach (ListItem item in items)
                {
                    lbAllowACL.Items.Add(item);
                }

            }
            catch (Exception) { };
            ListItemCollection denyItems = (ListItemCollection)Session["deny:" + lbTrustDomains.SelectedValue];
            try
            {
                foreach (ListItem item in denyItems)
                {
                    lbDenyACL.Items.Add(item);
                }
            }
            catch (Exception) { };
            ListItemCollection allItems = (ListItemCollection)Session["all:" + lbTrustDomains.SelectedValue];
            try
            {
                foreach (ListItem item in allItems)
                {
                    lbACL.Items.Add(item);
                }
            }
            catch (Exception) { };

            try
            {
                WebRef.AclInfoRequest msgGetAclInfo = new WebRef.AclInfoRequest();
                WebRef.AclSearchForAllDomain aclSearch = new WebRef.AclSearchForAllDomain();
                aclSearch.Filter = txtSearchFilter.Text.ToString();
                msgGetAclInfo.Item = aclSearch;

                WebRef.RequestResult result = AdminFrame.WebService.ExecuteRequest(msgGetAclInfo);

                if (result.Succeeded)
                {
                    WebRef.SSPRAcl[] aclActual = (WebRef.SSPRAcl[])result.Item;
                    foreach (WebRef.SSPRAcl a in aclActual)
                    {
                        if (a.SecurityType == WebRef.SecurityType.Group)
                        {
                            ListItem li = new ListItem(a.Description);

                            // ListItem equality compares Text and Value, so a description already
                            // listed, whether from the session cache or the group pass, is not
                            // added twice.
                            if (lbACL.Items.IndexOf(li) == -1)
                            {
                                lbACL.Items.Add(li);
                            }
                        }
                    }
                    if (ckShowUsers.Checked)
                    {
                        foreach (WebRef.SSPRAcl a in aclActual)
                        {
                            if (a.SecurityType == WebRef.SecurityType.User)
                            {
                                ListItem li = new ListItem(a.Description);

                                if (lbACL.Items.IndexOf(li) == -1)
                                {
                                    lbACL.Items.Add(li);
                                }
                            }
                        }
                    }

                    // Entries already allowed or denied are taken out of the available list.
                    // FindByText returns the allow item itself, and Remove drops the equal item
                    // from lbACL.
                    ListItemCollection li2 = lbAllowACL.Items;
                    foreach (ListItem item in li2)
                    {
                        lbACL.Items.Remove(lbAllowACL.Items.FindByText(item.Text));
                    }
                    li2 = lbDenyACL.Items;
                    foreach (ListItem item in li2)
                    {
                        lbACL.Items.Remove(lbDenyACL.Items.FindByText(item.Text));
                    }
                }
            }
            catch (Exception exp)
            {
                GuiHelper.ShowErrorMessage(exp.Message, labelMessage);
            }
        }



        /// <summary>
        /// Moves the selected available entries into the allow list, removes them from the session
        /// "all:" cache, and stores the updated allow list back under the domain's key.
        /// </summary>
        protected void btAddAllowEntry_OnClick(object o, EventArgs e)
        {
            ReRegisterHiddenFields();
            int[] sltItems = lbACL.GetSelectedIndices();
            if (sltItems != null)
            {
                ListItemCollection tmpItems = lbACL.Items;
                foreach (int i in sltItems)
                {
                    ListItem item = tmpItems[i];
                    lbAllowACL.Items.Add(item);
                }
                ListItemCollection selItems = new ListItemCollection();
                ListItemCollection allItems = (ListItemCollection)Session["all:" + lbTrustDomains.SelectedValue];
                // The items are collected first and removed by text afterwards, because removing
                // by index inside the loop would shift later indices. With indices 1 and 3
                // selected, removing index 1 first would move the item at 3 to 2.
                foreach (int i in sltItems)
                {
                        selItems.Add(tmpItems[i]);

                        // The "all:" entry is null after Initialize until something stores it.
                        // Count then throws, the empty catch skips the removal, and null is stored
                        // back below.
                        try
                        {
                            if (allItems.Count > 0)
                            {
                                allItems.Remove(tmpItems[i]);
                            }
                        }
                        catch (Exception) { };
                }
                foreach (ListItem item in selItems)
                {
                    ListItem itemInACL = lbACL.Items.FindByText(item.Text);
                    lbACL.Items.Remove(itemInACL);
                }
                // Clearing both selections keeps moved items from staying selected after the move.
                lbACL.ClearSelection();
                lbAllowACL.ClearSelection();

                Session["allow:" + lbTrustDomains.SelectedValue] = lbAllowACL.Items;
                Session["all:" + lbTrustDomains.SelectedValue] = allItems;

            }


            return;
        }

        /// <summary>
        /// Moves the selected allow entries back to the available list. The "all:" cache is rebuilt
        /// as the removed items followed by the cached ones, so removing G1 with a cache of G2
        /// stores G1, G2. With no cache, only the removed items are stored.
        /// </summary>
        protected void btRemoveAllowEntry_OnClick(object o, EventArgs e)
        {
            ReRegisterHiddenFields();
            int[] sltItems = lbAllowACL.GetSelectedIndices();
            if (sltItems != null)
            {
                ListItemCollection tmpItems = lbAllowACL.Items;
                foreach (int i in sltItems)
                {
                    ListItem item = tmpItems[i];
                    lbACL.Items.Add(item);
                }
                ListItemCollection selItems = new ListItemCollection();
                foreach (int i in sltItems)
                {
                        selItems.Add(tmpItems[i]);
                }
                foreach (ListItem item in selItems)
                {
                    ListItem itemInAllow = lbAllowACL.Items.FindByText(item.Text);
                    lbAllowACL.Items.Remove(itemInAllow);
                }
                lbAllowACL.ClearSelection();
                lbACL.ClearSelection();

                Session["allow:" + lbTrustDomains.SelectedValue] = lbAllowACL.Items;
                ListItemCollection allItems = (ListItemCollection)Session["all:" + lbTrustDomains.SelectedValue];
                try
                {
                    for(int i = 0; i < allItems.Count; i++)
                    {
                        selItems.Add(allItems[i]);
                    }
                }
                catch (Exception) { };
                Session["all:" + lbTrustDomains.SelectedValue] = selItems;

            }


            return;
        }

        /// <summary>
        /// Same steps as btAddAllowEntry_OnClick, with the deny list and its "deny:" key as the
        /// target.
        /// </summary>
        protected void btAddDenyEntry_OnClick(object o, EventArgs e)
        {
            ReRegisterHiddenFields();

            int[] sltItems = lbACL.GetSelectedIndices();
            if (sltItems != null)
            {
                ListItemCollection tmpItems = lbACL.Items;
                foreach (int i in sltItems)
                {
                    ListItem item = tmpItems[i];
                    lbDenyACL.Items.Add(item);
                }
                ListItemCollection selItems = new ListItemCollection();

                ListItemCollection allItems = (ListItemCollection)Session["all:" + lbTrustDomains.SelectedValue];
                foreach (int i in sltItems)
                {
                    selItems.Add(tmpItems[i]);

                    try
                    {
                        if (allItems.Count > 0)
                        {
                            allItems.Remove(tmpItems[i]);
                        }
                    }
                    catch (Exception) { };
                }
                foreach (ListItem item in selItems)
                {
                    ListItem itemInACL = lbACL.Items.FindByText(item.Text);
                    lbACL.Items.Remove(itemInACL);
                }

                lbACL.ClearSelection();
                lbDenyACL.ClearSelection();

                Session["deny:" + lbTrustDomains.SelectedValue] = lbDenyACL.Items;
                Session["all:" + lbTrustDomains.SelectedValue] = allItems;
            }


            return;
        }



        /// <summary>
        /// Mirror of btRemoveAllowEntry_OnClick for the deny list and its "deny:" session key.
        /// </summary>
        protected void btRemoveDenyEntry_OnClick(object o, EventArgs e)
        {
            ReRegisterHiddenFields();
            int[] sltItems = lbDenyACL.GetSelectedIndices();
            if (sltItems != null)
            {
                ListItemCollection tmpItems = lbDenyACL.Items;
                foreach (int i in sltItems)
                {
                    ListItem item = tmpItems[i];
                    lbACL.Items.Add(item);
                }
                ListItemCollection selItems = new ListItemCollection();
                foreach (int i in sltItems)
                {
                    selItems.Add(tmpItems[i]);
                }
                foreach (ListItem item in selItems)
                {
                    ListItem itemInAllow = lbDenyACL.Items.FindByText(item.Text);
                    lbDenyACL.Items.Remove(itemInAllow);
                }
                lbDenyACL.ClearSelection();
                lbACL.ClearSelection();

                Session["deny:" + lbTrustDomains.SelectedValue] = lbDenyACL.Items;
                ListItemCollection allItems = (ListItemCollection)Session["all:" + lbTrustDomains.SelectedValue];
                try
                {
                    for(int i = 0; i < allItems.Count; i++)
                    {
                        selItems.Add(allItems[i]);
                    }
                }
                catch (Exception) { };
                Session["all:" + lbTrustDomains.SelectedValue] = selItems;

            }

            return;
        }

        #region Web Form Designer generated code
        private bool IsCreatingNewQuestion()
        {
            // A missing or empty hidden GUID means the form was opened with the new-question
            // button.
            string sGuid = Request.Form.Get(HIDDEN_GUID);
            return (sGuid == null || sGuid == "");
        }

        private void ReRegisterHiddenFields()
        {
            // Page.RegisterHiddenField writes a field for the current render only, so every
            // postback that stays on the details form copies the posted values forward. Skipping
            // this would make the next submit lose the GUID and create a new question.
            InternalRegisterHiddenField(HIDDEN_GUID);
            InternalRegisterHiddenField(HIDDEN_STATUS);
            InternalRegisterHiddenField(HIDDEN_CLONE);
            InternalRegisterHiddenField(HIDDEN_OLD_CORRECT_WEIGHT);
            InternalRegisterHiddenField(HIDDEN_OLD_WRONG_WEIGHT);
        }

        private void InternalRegisterHiddenField(string name)
        {
            // Empty or missing values are not written, so a new question never gains a GUID field.
            string value = Request.Form.Get(name);
            if (value != null && value != string.Empty)
                this.Page.RegisterHiddenField(name, value);
        }

        private void MarkLanguages()
        {
            // Prefixes "*" to each non-default language for which the helper returns at least one
            // enabled question with an empty Language. ShowQuestionList flags the same case with a
            // warning icon. Nothing is marked when the questions cannot be read.
            WebRef.QuestionsInfoRequest oQuestions = new WebRef.QuestionsInfoRequest();
            oQuestions.Item = new WebRef.QuestionSearchForAll();
            WebRef.RequestResult result = AdminFrame.WebService.ExecuteRequest(oQuestions);
            if (!result.Succeeded)
                return;

            SystemQuestionHelper questions = new SystemQuestionHelper((WebRef.SystemQuestion[])result.Item);

            foreach (ListItem li in cbLanguages.Items)
            {
                if (li.Value == String.Empty)
                    continue;

                bool bMark = false;
                foreach (WebRef.SystemQuestion q in questions.GetLocalizedQuestions(li.Value))
                {
                    if (q.Language == String.Empty && q.Status == WebRef.QuestionStatus.Enabled)
                    {
                        bMark = true;
                        break;
                    }
                }
                if (bMark)
                    li.Text = "*" + li.Text;
            }
        }

        protected override void OnInit(EventArgs e)
        {
            InitializeComponent();
            base.OnInit(e);
            // Applies GuiHelper's button animation to the three main buttons after base
            // initialization.
            GuiHelper.AnimateButton(btNewQuestion);
            GuiHelper.AnimateButton(btSubmit);
            GuiHelper.AnimateButton(btCancel);
        }

        private void InitializeComponent()
        {

        }

        #endregion

        protected void lbTrustDomains_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Restores the cached lists in the same way as PopulateAvailableGroupsAndUsersEx, but
            // runs no search. The registry value is updated so Initialize preselects this domain
            // next time.
            Registry.SetValue(KeyName, "DisplayDomain", lbTrustDomains.SelectedValue);
            lbAllowACL.Items.Clear();
            lbDenyACL.Items.Clear();
            lbACL.Items.Clear();
            ListItemCollection items = (ListItemCollection)Session["allow:" + lbTrustDomains.SelectedValue];
            try
            {
                foreach (ListItem item in items)
                {
                    lbAllowACL.Items.Add(item);
                }
                    
            }
            catch (Exception) { };
            ListItemCollection denyItems = (ListItemCollection)Session["deny:" + lbTrustDomains.SelectedValue];
            try
            {
                foreach (ListItem item in denyItems)
                {
                    lbDenyACL.Items.Add(item);
                }
            }
            catch (Exception) { };
            ListItemCollection allItems = (ListItemCollection)Session["all:" + lbTrustDomains.SelectedValue];
            try
            {
                foreach (ListItem item in allItems)
                {
                    lbACL.Items.Add(item);
                }
            }
            catch (Exception) { };

        }
    }
}
