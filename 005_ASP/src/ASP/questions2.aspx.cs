/*
 * Builds the controls and HTML markup of the questions admin page, placed in the contentMain
 * placeholder of the AdminFrame master page. The constructor loads a string resource and a
 * file-dependency list once, and every instance shares them. FrameworkInitialize then points the
 * page at that resource and calls BuildControlTree, which registers InitializeContent as the
 * content template. InitializeContent creates a message label, a question-list panel and a
 * question-details panel, each holding its own server form. Their render delegates write literal
 * table markup and render each child control by its position in Controls, so the order in which
 * controls are added is what places them in the markup.
 */
using System;
using System.Drawing;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using ManagementClient;

namespace ASP
{
	/// <summary>
	/// The control fields assigned here and the event handlers wired here are inherited from
	/// ManagementClient.questions, not declared in this class.
	/// </summary>
	public class questions_aspx : ManagementClient.questions, System.Web.SessionState.IRequiresSessionState, IHttpHandler
	{
		/// <summary>
		/// The first constructed instance sets this flag, so the resource read and dependency setup
		/// below run only once per application domain.
		/// </summary>
		private static bool initialized;
		/// <summary>
		/// Holds the resource read by ReadStringResource. FrameworkInitialize hands it to
		/// SetStringResourcePointer, and RenderQuestionDetailsPanel later copies byte ranges from
		/// it.
		/// </summary>
		private static object stringResource;
		private static object fileDependencies;

		public questions_aspx()
		{
			AppRelativeVirtualPath = "~/questions.aspx";
			// Only the first instance takes this branch. Later instances reuse the static
			// stringResource and fileDependencies without reading them again.
			if (!initialized)
			{
				stringResource = ReadStringResource();
				// These are the markup, master page and code-behind paths the page depends on.
				// They are wrapped once and attached to every instance in FrameworkInitialize.
				string[] dependencies = new string[] {
					"~/questions.aspx",
					"~/AdminFrame.master",
					"~/AdminFrame.master.cs",
					"~/questions.aspx.cs"
				};
				fileDependencies = GetWrappedFileDependencies(dependencies);
				initialized = true;
			}
			// ScriptTimeout is given in seconds and is set again on every instance, since it
			// applies to the current server object and not to the static state.
			Server.ScriptTimeout = 30000000;
		}

		/// <summary>
		/// The string resource pointer is set before the tree is built, so the
		/// WriteUTF8ResourceString calls in the render delegates can read from it at render time.
		/// The file dependencies are added after the controls exist.
		/// </summary>
		protected override void FrameworkInitialize()
		{
			base.FrameworkInitialize();
			SetStringResourcePointer(stringResource, 0);
			BuildControlTree(this);
			AddWrappedFileDependencies(fileDependencies);
		}

		public override int GetTypeHashCode()
		{
			// The page reports this fixed constant as its type hash code.
			return 275480591;
		}

		public override void ProcessRequest(HttpContext context)
		{
			base.ProcessRequest(context);
		}

		/// <summary>
		/// Setting MasterPageFile here, during framework initialization, is early enough for
		/// ASP.NET to apply the master. The page's content is added only through the contentMain
		/// template, whose InitializeContent runs when the master instantiates the content.
		/// </summary>
		private void BuildControlTree(questions_aspx page)
		{
			page.MasterPageFile = "~/AdminFrame.master";
			InitializeCulture();
			AddContentTemplate("contentMain", new CompiledTemplateBuilder(new BuildTemplateMethod(InitializeContent)));
		}

		#region Initialize Controls
		/// <summary>
		/// Fills the row with two cells: a language label and the localized-text box.
		/// RenderDetailsForm renders the whole row as control 2, so it has to stay a complete table
		/// row.
		/// </summary>
		private void InitializeLocalizedLanguageRow(HtmlTableRow row)
		{
			HtmlTableCell cell = new HtmlTableCell("td");
			cell.Attributes["class"] = "cell";
			cell.Controls.Add(new LiteralControl("\r\n\t\t\t\t\t"));
			Label label = new Label();
			labelLanguage = label;
			label.ApplyStyleSheetSkin(this);
			label.ID = "labelLanguage";
			cell.Controls.Add(label);
			cell.Controls.Add(new LiteralControl("\r\n\t\t\t\t"));
			row.Cells.Add(cell);

			HtmlTableCell cell2 = new HtmlTableCell("td");
			cell2.Attributes["class"] = "cell_end";
			cell2.Controls.Add(new LiteralControl("\r\n\t\t\t\t\t"));
			TextBox textbox = new TextBox();
			txtLocalizedText = textbox;
			textbox.ApplyStyleSheetSkin(this);
			textbox.ID = "txtLocalizedText";
			textbox.Width = new Unit(250, UnitType.Pixel);
			textbox.CssClass = "textbox";
			textbox.Attributes["autocomplete"] = "off";
			cell2.Controls.Add(textbox);
			cell2.Controls.Add(new LiteralControl("\r\n\t\t\t\t"));
			row.Cells.Add(cell2);
		}
		
		/// <summary>
		/// The text box must remain Controls[0] of the panel, because RenderLabeledPanel renders
		/// exactly that index.
		/// </summary>
		private void InitializeAnswerAttributePanel(Panel container1)
		{
			TextBox textbox = new TextBox();
			txtAnswerAttribute = textbox;
			textbox.ApplyStyleSheetSkin(this);
			textbox.ID = "txtAnswerAttribute";
			textbox.CssClass = "textbox";
			textbox.Attributes["autocomplete"] = "off";
			textbox.Width = new Unit(250, UnitType.Pixel);
			container1.Controls.Add(textbox);
			// The delegate replaces the panel's default rendering, so the panel writes a table row
			// rather than a div wrapping the box.
			container1.SetRenderMethodDelegate(new RenderMethod(RenderAnswerAttributePanel));
		}

		private void InitializeAnswerTextPanel(Panel container1)
		{
			TextBox textbox = new TextBox();
			txtAnswerText = textbox;
			textbox.ApplyStyleSheetSkin(this);
			textbox.ID = "txtAnswerText";
			textbox.CssClass = "textbox";
			textbox.Attributes["autocomplete"] = "off";
			textbox.Width = new Unit(250, UnitType.Pixel);
			container1.Controls.Add(textbox);
			container1.SetRenderMethodDelegate(new RenderMethod(RenderAnswerTextPanel));
		}

		/// <summary>
		/// Used for the single-line fields of the details form. Callers may override the 250-pixel
		/// width afterwards, as txtSearchFilter does with a percentage.
		/// </summary>
		private TextBox CreateTextBox(string id)
		{
			TextBox textbox = new TextBox();
			textbox.ApplyStyleSheetSkin(this);
			textbox.ID = id;
			textbox.Width = new Unit(250, UnitType.Pixel);
			textbox.CssClass = "textbox";
			textbox.Attributes["autocomplete"] = "off";
			return textbox;
		}

		/// <summary>
		/// Move buttons are created disabled, with the disabled CSS class to match. Nothing in this
		/// class enables them.
		/// </summary>
		private Button CreateMoveButton(string id, string text, EventHandler handler)
		{
			Button button = new Button();
			button.ApplyStyleSheetSkin(this);
			button.ID = id;
			button.Text = text;
			button.Enabled = false;
			button.CssClass = "button button_disabled";
			button.Width = new Unit(50, UnitType.Pixel);
			button.Click += handler;
			return button;
		}

		/// <summary>
		/// Multiple selection lets several entries be chosen in one list at the same time.
		/// </summary>
		private ListBox CreateListBox(string id, int rows)
		{
			ListBox listbox = new ListBox();
			listbox.ApplyStyleSheetSkin(this);
			listbox.ID = id;
			listbox.Rows = rows;
			listbox.Width = new Unit(165, UnitType.Pixel);
			listbox.SelectionMode = ListSelectionMode.Multiple;
			return listbox;
		}

		/// <summary>
		/// Display None and no client script mean the check runs only on the server during
		/// validation. Nothing is rendered next to the field.
		/// </summary>
		private RequiredFieldValidator CreateRequiredValidator(string id, string controlToValidate)
		{
			RequiredFieldValidator validator = new RequiredFieldValidator();
			validator.ApplyStyleSheetSkin(this);
			validator.ID = id;
			validator.ControlToValidate = controlToValidate;
			validator.Display = ValidatorDisplay.None;
			validator.EnableClientScript = false;
			return validator;
		}

		/// <summary>
		/// The value is compared as an integer against a constant. Non-integer text fails the
		/// comparison, but an empty box passes, which is why each such field also gets a required
		/// validator.
		/// </summary>
		private CompareValidator CreateCompareValidator(string id, string controlToValidate, ValidationCompareOperator compareOperator, string valueToCompare)
		{
			CompareValidator validator = new CompareValidator();
			validator.ApplyStyleSheetSkin(this);
			validator.ID = id;
			validator.ControlToValidate = controlToValidate;
			validator.Operator = compareOperator;
			validator.ValueToCompare = valueToCompare;
			validator.Type = ValidationDataType.Integer;
			validator.Display = ValidatorDisplay.None;
			validator.EnableClientScript = false;
			return validator;
		}
		
		/// <summary>
		/// The order of the Controls.Add calls below defines the indexes used in RenderDetailsForm:
		/// 0 default-language label, 1 question text, 2 localized row, 3–12 properties and
		/// constraints, 13–23 access-control controls, 24–25 submit and cancel, 26–37 validators.
		/// Inserting or moving a control shifts every later index.
		/// </summary>
		private void InitializeDetailsForm(HtmlForm container1)
		{
			container1.ID = "formDetails";
			// Submission goes through a client-side OnSubmit function, which can cancel the post
			// by returning false. DefaultButton makes the Enter key trigger btSubmit.
			container1.Attributes["onsubmit"] = "return OnSubmit()";
			container1.DefaultButton = "btSubmit";

			Label label = new Label();
			labelDefaultLanguage = label;
			label.ApplyStyleSheetSkin(this);
			label.ID = "labelDefaultLanguage";
			container1.Controls.Add(label);

			txtQuestionText = CreateTextBox("txtQuestionText");
			container1.Controls.Add(txtQuestionText);

			HtmlTableRow htmlTableRow = new HtmlTableRow();
			htmlLocalizedLanguageRow = htmlTableRow;
			htmlTableRow.ID = "htmlLocalizedLanguageRow";
			InitializeLocalizedLanguageRow(htmlTableRow);
			container1.Controls.Add(htmlTableRow);

			txtCorrectWeight = CreateTextBox("txtCorrectWeight");
			container1.Controls.Add(txtCorrectWeight);

			// CausesValidation is set on this box alone, so the validators run when its value
			// changes, not only on the submit button.
			TextBox textbox3 = CreateTextBox("txtWrongWeight");
			txtWrongWeight = textbox3;
			textbox3.CausesValidation = true;
			container1.Controls.Add(textbox3);

			CheckBox checkbox = new CheckBox();
			ckRequired = checkbox;
			checkbox.ApplyStyleSheetSkin(this);
			checkbox.ID = "ckRequired";
			container1.Controls.Add(checkbox);

			CheckBox checkbox2 = new CheckBox();
			ckEnabled = checkbox2;
			checkbox2.ApplyStyleSheetSkin(this);
			checkbox2.ID = "ckEnabled";
			container1.Controls.Add(checkbox2);

			DropDownList dropdownlist = new DropDownList();
			cbAnswerSource = dropdownlist;
			dropdownlist.ApplyStyleSheetSkin(this);
			dropdownlist.ID = "cbAnswerSource";
			dropdownlist.CssClass = "textbox";
			// AutoPostBack posts the form as soon as another answer source is chosen.
			dropdownlist.AutoPostBack = true;
			container1.Controls.Add(dropdownlist);

			Panel panel = new Panel();
			panelAnswerAttribute = panel;
			panel.ApplyStyleSheetSkin(this);
			panel.ID = "panelAnswerAttribute";
			InitializeAnswerAttributePanel(panel);
			container1.Controls.Add(panel);

			Panel panel2 = new Panel();
			panelAnswerText = panel2;
			panel2.ApplyStyleSheetSkin(this);
			panel2.ID = "panelAnswerText";
			InitializeAnswerTextPanel(panel2);
			container1.Controls.Add(panel2);

			txtMinLength = CreateTextBox("txtMinLength");
			container1.Controls.Add(txtMinLength);

			txtRegExp = CreateTextBox("txtRegExp");
			container1.Controls.Add(txtRegExp);

			CheckBox checkbox3 = new CheckBox();
			ckCaseSensitive = checkbox3;
			checkbox3.ApplyStyleSheetSkin(this);
			checkbox3.ID = "ckCaseSensitive";
			container1.Controls.Add(checkbox3);

			// The percentage width overrides the 250-pixel width set by CreateTextBox.
			TextBox textbox6 = CreateTextBox("txtSearchFilter");
			txtSearchFilter = textbox6;
			textbox6.Width = new Unit(25, UnitType.Percentage);
			container1.Controls.Add(textbox6);

			DropDownList dropdownlist2 = new DropDownList();
			lbTrustDomains = dropdownlist2;
			dropdownlist2.ApplyStyleSheetSkin(this);
			dropdownlist2.ID = "lbTrustDomains";
			dropdownlist2.Width = new Unit(23, UnitType.Percentage);
			dropdownlist2.AutoPostBack = true;
			// Choosing another domain posts back right away and raises
			// lbTrustDomains_SelectedIndexChanged.
			dropdownlist2.SelectedIndexChanged += new EventHandler(lbTrustDomains_SelectedIndexChanged);
			container1.Controls.Add(dropdownlist2);

			Button button = new Button();
			btSearch = button;
			button.ApplyStyleSheetSkin(this);
			button.ID = "btSearch";
			button.CssClass = "button";
			button.Click += new EventHandler(btSearch_Click);
			container1.Controls.Add(button);

			lbACL = CreateListBox("lbACL", 14);
			container1.Controls.Add(lbACL);

			CheckBox checkbox4 = new CheckBox();
			ckShowUsers = checkbox4;
			checkbox4.ApplyStyleSheetSkin(this);
			checkbox4.ID = "ckShowUsers";
			checkbox4.AutoPostBack = true;
			checkbox4.CheckedChanged += new EventHandler(ckShowUsers_OnCheckedChanged);
			container1.Controls.Add(checkbox4);

			// The pairs are: >> adds to a list, << removes from it, first for allow and then for
			// deny. Each pair is rendered between the source list and the allow and deny lists.
			btAddAllowEntry = CreateMoveButton("btAddAllowEntry", ">>", new EventHandler(btAddAllowEntry_OnClick));
			container1.Controls.Add(btAddAllowEntry);
			btRemoveAllowEntry = CreateMoveButton("btRemoveAllowEntry", "<<", new EventHandler(btRemoveAllowEntry_OnClick));
			container1.Controls.Add(btRemoveAllowEntry);
			btAddDenyEntry = CreateMoveButton("btAddDenyEntry", ">>", new EventHandler(btAddDenyEntry_OnClick));
			container1.Controls.Add(btAddDenyEntry);
			btRemoveDenyEntry = CreateMoveButton("btRemoveDenyEntry", "<<", new EventHandler(btRemoveDenyEntry_OnClick));
			container1.Controls.Add(btRemoveDenyEntry);

			lbAllowACL = CreateListBox("lbAllowACL", 6);
			container1.Controls.Add(lbAllowACL);
			lbDenyACL = CreateListBox("lbDenyACL", 6);
			container1.Controls.Add(lbDenyACL);

			Button button6 = new Button();
			btSubmit = button6;
			button6.ApplyStyleSheetSkin(this);
			button6.ID = "btSubmit";
			button6.CssClass = "button";
			button6.Click += new EventHandler(btSubmit_Click);
			container1.Controls.Add(button6);

			Button button7 = new Button();
			btCancel = button7;
			button7.ApplyStyleSheetSkin(this);
			button7.ID = "btCancel";
			button7.CssClass = "button";
			button7.Click += new EventHandler(btCancel_Click);
			container1.Controls.Add(button7);

			requireQuestionText = CreateRequiredValidator("requireQuestionText", "txtQuestionText");
			container1.Controls.Add(requireQuestionText);
			requireLocalizedText = CreateRequiredValidator("requireLocalizedText", "txtLocalizedText");
			container1.Controls.Add(requireLocalizedText);
			// The answer-attribute and answer-text checks start disabled, so an empty box in
			// either panel passes until the validator is enabled.
			requireAnswerAttribute = CreateRequiredValidator("requireAnswerAttribute", "txtAnswerAttribute");
			requireAnswerAttribute.Enabled = false;
			container1.Controls.Add(requireAnswerAttribute);
			requireAnswerText = CreateRequiredValidator("requireAnswerText", "txtAnswerText");
			requireAnswerText.Enabled = false;
			container1.Controls.Add(requireAnswerText);
			requireCorrectWeight = CreateRequiredValidator("requireCorrectWeight", "txtCorrectWeight");
			container1.Controls.Add(requireCorrectWeight);
			requireWrongWeight = CreateRequiredValidator("requireWrongWeight", "txtWrongWeight");
			container1.Controls.Add(requireWrongWeight);
			requireMinLength = CreateRequiredValidator("requireMinLength", "txtMinLength");
			container1.Controls.Add(requireMinLength);

			// Compares the two weight boxes as integers and fails when they are equal. Together
			// with the range checks below (correct ≥ 0, wrong ≤ 0), this rules out correct 0 with
			// wrong 0, while correct 5 with wrong -2 passes.
			CompareValidator compareValidator = new CompareValidator();
			validateNoZeroWeights = compareValidator;
			compareValidator.ApplyStyleSheetSkin(this);
			compareValidator.ID = "validateNoZeroWeights";
			compareValidator.ControlToValidate = "txtCorrectWeight";
			compareValidator.Operator = ValidationCompareOperator.NotEqual;
			compareValidator.ControlToCompare = "txtWrongWeight";
			compareValidator.Type = ValidationDataType.Integer;
			compareValidator.Display = ValidatorDisplay.None;
			compareValidator.EnableClientScript = false;
			container1.Controls.Add(compareValidator);

			validateCorrectWeight = CreateCompareValidator("validateCorrectWeight", "txtCorrectWeight", ValidationCompareOperator.GreaterThanEqual, "0");
			container1.Controls.Add(validateCorrectWeight);
			validateWrongWeight = CreateCompareValidator("validateWrongWeight", "txtWrongWeight", ValidationCompareOperator.LessThanEqual, "0");
			container1.Controls.Add(validateWrongWeight);
			// The two checks together bound the minimum length to 1–100 inclusive: 0 fails the
			// first, 101 fails the second, and 1 or 100 pass both.
			validateMinLengthGreaterThan = CreateCompareValidator("validateMinLengthGreaterThan", "txtMinLength", ValidationCompareOperator.GreaterThanEqual, "1");
			container1.Controls.Add(validateMinLengthGreaterThan);
			validateMinLengthLessThan = CreateCompareValidator("validateMinLengthLessThan", "txtMinLength", ValidationCompareOperator.LessThanEqual, "100");
			container1.Controls.Add(validateMinLengthLessThan);

			// After this, the form renders only through RenderDetailsForm, which places controls
			// 0–37 by index.
			container1.SetRenderMethodDelegate(new RenderMethod(RenderDetailsForm));
		}
		
		/// <summary>
		/// Fills the master's contentMain placeholder. Both panels hold a server form, and ASP.NET
		/// allows only one server form to render visibly per request, so at most one of
		/// panelQuestionList and panelQuestionDetails may be visible at render time.
		/// </summary>
		private void InitializeContent(Control parameterContainer)
		{
			parameterContainer.Controls.Add(new LiteralControl("\r\n<p class=\"message\">\r\n\t"));
			Label label = new Label();
			labelMessage = label;
			label.TemplateControl = this;
			label.ApplyStyleSheetSkin(this);
			label.ID = "labelMessage";
			// The class plus the explicit Verdana 13-pixel font fix how the message text looks,
			// whatever the skin sets.
			label.CssClass = "br_forecolor";
			label.Font.Names = new string[] {"Verdana"};
			label.Font.Size = new FontUnit(new Unit(13, UnitType.Pixel));
			parameterContainer.Controls.Add(label);
			parameterContainer.Controls.Add(new LiteralControl("\r\n</p>\r\n"));
			Panel panel = new Panel();
			panelQuestionList = panel;
			panel.TemplateControl = this;
			panel.ApplyStyleSheetSkin(this);
			panel.ID = "panelQuestionList";
			InitializeQuestionListPanel(panel);
			parameterContainer.Controls.Add(panel);
			parameterContainer.Controls.Add(new LiteralControl("\r\n"));
			Panel panel2 = new Panel();
			panelQuestionDetails = panel2;
			panel2.TemplateControl = this;
			panel2.ApplyStyleSheetSkin(this);
			panel2.ID = "panelQuestionDetails";
			// This form is panel2's only child, which is why RenderQuestionDetailsPanel renders it
			// as Controls[0].
			HtmlForm htmlForm = new HtmlForm();
			formDetails = htmlForm;
			InitializeDetailsForm(htmlForm);
			panel2.Controls.Add(htmlForm);
			panel2.SetRenderMethodDelegate(new RenderMethod(RenderQuestionDetailsPanel));
			parameterContainer.Controls.Add(panel2);
			parameterContainer.Controls.Add(new LiteralControl("\r\n"));
		}
		
		/// <summary>
		/// Wraps the question-list form in a fixed-height scrolling div. The form itself renders
		/// its three children through RenderQuestionListForm.
		/// </summary>
		private void InitializeQuestionListPanel(Control parameterContainer)
		{
			parameterContainer.Controls.Add(new LiteralControl("\r\n<div style=\"OVERFLOW: auto; HEIGHT: 435px\">\r\n\t<table cellspacing=\"0\" cellpadding=\"0\" border=\"0\"><tr>\r\n\t\t<td valign=\"middle\" height=\"435\">\r\n\t\t\t"));
			HtmlForm htmlForm = new HtmlForm();
			formQuestionList = htmlForm;
			htmlForm.ID = "formQuestionList";
			InitializeQuestionListForm(htmlForm);
			htmlForm.SetRenderMethodDelegate(new RenderMethod(RenderQuestionListForm));
			parameterContainer.Controls.Add(htmlForm);
			parameterContainer.Controls.Add(new LiteralControl("\r\n\t\t</td></tr>\r\n\t</table>\r\n</div>\r\n"));
		}
		
		/// <summary>
		/// The order matters for RenderQuestionListForm: language selector at index 0, questions
		/// table at 1, new-question button at 2.
		/// </summary>
		private void InitializeQuestionListForm(Control parameterContainer)
		{
			DropDownList dropdownlist = new DropDownList();
			cbLanguages = dropdownlist;
			dropdownlist.ApplyStyleSheetSkin(this);
			dropdownlist.ID = "cbLanguages";
			// View state is on, so the selected language survives postbacks. AutoPostBack raises
			// cbLanguages_SelectedIndexChanged as soon as the choice changes.
			dropdownlist.EnableViewState = true;
			dropdownlist.AutoPostBack = true;
			dropdownlist.SelectedIndexChanged += new EventHandler(cbLanguages_SelectedIndexChanged);
			parameterContainer.Controls.Add(dropdownlist);
			// Only the table's look is set here. Rows are not added in this class.
			Table table = new Table();
			tblQuestions = table;
			table.ApplyStyleSheetSkin(this);
			table.ID = "tblQuestions";
			table.CellPadding = 0;
			table.CellSpacing = 0;
			table.Font.Names = new string[] {"verdana"};
			table.Font.Size = new FontUnit(new Unit(13, UnitType.Pixel));
			table.ForeColor = Color.Black;
			table.BorderColor = Color.FromArgb(195, 195, 195);
			table.BackColor = Color.FromArgb(232, 232, 232);
			table.BorderStyle = BorderStyle.Solid;
			table.BorderWidth = new Unit(1, UnitType.Pixel);
			parameterContainer.Controls.Add(table);
			Button button = new Button();
			btNewQuestion = button;
			button.ApplyStyleSheetSkin(this);
			button.ID = "btNewQuestion";
			button.CssClass = "button";
			button.Click += new EventHandler(btNewQuestion_Click);
			parameterContainer.Controls.Add(button);
		}
		#endregion
		
		#region Render Controls
		/// <summary>
		/// Writes a centred localized "Language" caption with the selector, then the questions
		/// table, then the new-question button right-aligned. Indexes 0–2 must match the add order
		/// in InitializeQuestionListForm.
		/// </summary>
		private void RenderQuestionListForm(HtmlTextWriter __w, Control parameterContainer)
		{
			__w.Write("\r\n\t\t\t\t<p style=\"text-align:center\">\r\n\t\t\t\t");
			__w.Write(ManagementClient.GuiHelper.GetString("Admin.Questions~Language"));
			__w.Write(" ");
			parameterContainer.Controls[0].RenderControl(__w);
			__w.Write("\r\n\t\t\t\t</p>\r\n\t\t\t\t");
			parameterContainer.Controls[1].RenderControl(__w);
			__w.Write("\r\n\t\t\t\t<div style=\"padding-top: 10px; text-align:right\">\r\n\t\t\t\t\t");
			parameterContainer.Controls[2].RenderControl(__w);
			__w.Write("\r\n\t\t\t\t</div>\r\n\t\t\t");
		}

		/// <summary>
		/// Writes one table row: the localized caption from resourceKey, then the panel's first
		/// child in the value cell. It is shared by both answer panels, which each hold a single
		/// text box.
		/// </summary>
		private static void RenderLabeledPanel(HtmlTextWriter writer, Control container, string resourceKey)
		{
			writer.Write("\r\n\t\t\t\t<tr>\r\n\t\t\t\t\t<td class=\"cell\">\r\n\t\t\t\t\t\t");
			writer.Write(GuiHelper.GetString(resourceKey));
			writer.Write("\r\n\t\t\t\t\t</td>\r\n\t\t\t\t\t<td class=\"cell_end\">\r\n\t\t\t\t\t\t");
			container.Controls[0].RenderControl(writer);
			writer.Write("\r\n\t\t\t\t\t</td>\r\n\t\t\t\t</tr>\r\n\t\t\t");
		}

		private void RenderAnswerAttributePanel(HtmlTextWriter writer, Control container)
		{
			RenderLabeledPanel(writer, container, "Admin.Questions~AnswerAttribute");
		}

		private void RenderAnswerTextPanel(HtmlTextWriter writer, Control container)
		{
			RenderLabeledPanel(writer, container, "Admin.Questions~AnswerText");
		}

		/// <summary>
		/// The fragments close the current cell and open the next. The plain variants give a normal
		/// label row, the bot variants mark the last row of a section, and nextHeaderRow starts a
		/// full-width section header. Each RenderControl index below must match the add order in
		/// InitializeDetailsForm.
		/// </summary>
		private void RenderDetailsForm(HtmlTextWriter writer, Control container)
		{
			const string headerStart = "<td class=\"cell_header\" colspan=\"2\">\r\n\t\t\t\t\t";
			const string valueCell = "\r\n\t\t\t\t</td>\r\n\t\t\t\t<td class=\"cell_end\">\r\n\t\t\t\t\t";
			const string bottomValueCell = "\r\n\t\t\t\t</td>\r\n\t\t\t\t<td class=\"cell_bot_end\">\r\n\t\t\t\t\t";
			const string nextRow = "\r\n\t\t\t\t</td></tr><tr>\r\n\t\t\t\t<td class=\"cell\">\r\n\t\t\t\t\t";
			const string nextBottomRow = "\r\n\t\t\t\t</td></tr><tr>\r\n\t\t\t\t<td class=\"cell_bot\">\r\n\t\t\t\t\t";
			const string nextHeaderRow = "\r\n\t\t\t\t</td></tr><tr>\r\n\t\t\t\t" + headerStart;
			const string filterGap = "\r\n\t\t\t\t    ";

			writer.Write("\r\n\t<table cellspacing=\"0\" cellpadding=\"0\" border=\"0\"><tr>\r\n\t\t<td>\r\n\t\t\t<table class=\"main\" cellspacing=\"0\" style=\"background-color: #e8e8e8\"><tr>\r\n\t\t\t\t" + headerStart);
			writer.Write(GuiHelper.GetString("Admin.Questions~QuestionText"));
			writer.Write(nextRow);
			container.Controls[0].RenderControl(writer);
			writer.Write(valueCell);
			container.Controls[1].RenderControl(writer);
			writer.Write("\r\n\t\t\t\t</td></tr>");
			// Control 2 is the localized-language row, an HtmlTableRow. It is rendered between
			// closed rows because it writes its own tr element.
			container.Controls[2].RenderControl(writer);
			writer.Write("<tr>\r\n\t\t\t\t" + headerStart);
			writer.Write(GuiHelper.GetString("Admin.Questions~QuestionProperties"));
			writer.Write(nextRow);
			writer.Write(GuiHelper.GetString("Admin.Questions~CorrectWeight"));
			writer.Write(valueCell);
			container.Controls[3].RenderControl(writer);
			writer.Write(nextRow);
			writer.Write(GuiHelper.GetString("Admin.Questions~WrongWeight"));
			writer.Write(valueCell);
			container.Controls[4].RenderControl(writer);
			writer.Write(nextRow);
			writer.Write(GuiHelper.GetString("Admin.Questions~Required"));
			writer.Write(valueCell);
			container.Controls[5].RenderControl(writer);
			writer.Write(nextBottomRow);
			writer.Write(GuiHelper.GetString("Admin.Questions~Enabled"));
			writer.Write(bottomValueCell);
			container.Controls[6].RenderControl(writer);
			writer.Write(nextHeaderRow);
			writer.Write(GuiHelper.GetString("Admin.Questions~AnswerConstraints"));
			writer.Write("\r\n\t\t\t\t</td></tr><tr>\r\n\t\t\t\t<td class=\"cell\" height=\"31\">\r\n\t\t\t\t\t");
			writer.Write(GuiHelper.GetString("Admin.Questions~AnswerSource"));
			writer.Write("\r\n\t\t\t\t</td>\r\n\t\t\t\t<td class=\"cell_end\" height=\"31\">\r\n\t\t\t\t\t");
			container.Controls[7].RenderControl(writer);
			writer.Write("\r\n\t\t\t\t</td></tr>\r\n\t\t\t");
			// Panels 8 and 9 each write their own table row through RenderLabeledPanel, so no tr
			// is opened for them here.
			container.Controls[8].RenderControl(writer);
			writer.Write("\r\n\t\t\t");
			container.Controls[9].RenderControl(writer);
			writer.Write("<tr>\r\n\t\t\t\t<td class=\"cell\">\r\n\t\t\t\t\t");
			writer.Write(GuiHelper.GetString("Admin.Questions~MinAnswerLength"));
			writer.Write(valueCell);
			container.Controls[10].RenderControl(writer);
			writer.Write(nextRow);
			writer.Write(GuiHelper.GetString("Admin.Questions~AnswerFormat"));
			writer.Write(valueCell);
			container.Controls[11].RenderControl(writer);
			writer.Write(nextBottomRow);
			writer.Write(GuiHelper.GetString("Admin.Questions~CaseSensitive"));
			writer.Write(bottomValueCell);
			container.Controls[12].RenderControl(writer);
			writer.Write(nextHeaderRow);
			writer.Write(GuiHelper.GetString("Admin.Questions~AccessControl"));
			writer.Write("\r\n\t\t\t\t</td></tr><tr>\r\n\t\t\t\t<td class=\"cell\" colspan=\"2\">" + filterGap);
			writer.Write(GuiHelper.GetString("Admin.Common~SearchFilter"));
			writer.Write(filterGap);
			// Search box, domain list and search button share one full-width cell, separated by
			// filterGap.
			container.Controls[13].RenderControl(writer);
			writer.Write(filterGap);
			writer.Write(GuiHelper.GetString("Admin.Common~Domains"));
			writer.Write(filterGap);
			container.Controls[14].RenderControl(writer);
			writer.Write(filterGap);
			container.Controls[15].RenderControl(writer);
			writer.Write("\r\n\t\t\t\t</td></tr><tr>\r\n\t\t\t\t<td class=\"cell_bot_end\" colspan=\"2\">\r\n\t\t\t\t\t<table cellpadding=\"0\" cellspacing=\"0\"><tr>\r\n\t\t\t\t\t\t<td>\r\n\t\t\t\t\t\t\t");
			writer.Write(GuiHelper.GetString("Admin.Questions~UsersAndGroups"));
			writer.Write("<br />");
			// The source list (16) sits above the show-users checkbox (17). The middle column
			// holds the four move buttons (18–21), and the right column the allow (22) and deny
			// (23) lists.
			container.Controls[16].RenderControl(writer);
			writer.Write("<br />\r\n\t\t\t\t\t\t\t");
			container.Controls[17].RenderControl(writer);
			writer.Write("\r\n\t\t\t\t\t\t</td>\r\n\t\t\t\t\t\t<td style=\"padding: 0 20 0 20\">\r\n\t\t\t\t\t\t\t");
			container.Controls[18].RenderControl(writer);
			writer.Write("<br /><br />\r\n\t\t\t\t\t\t\t");
			container.Controls[19].RenderControl(writer);
			writer.Write("\r\n\t\t\t\t\t\t\t<br /><br /><br />\r\n\t\t\t\t\t\t\t");
			container.Controls[20].RenderControl(writer);
			writer.Write("<br /><br />\r\n\t\t\t\t\t\t\t");
			container.Controls[21].RenderControl(writer);
			writer.Write("\r\n\t\t\t\t\t\t</td>\r\n\t\t\t\t\t\t<td>\r\n\t\t\t\t\t\t\t");
			writer.Write(GuiHelper.GetString("Admin.Questions~Allow"));
			writer.Write("<br />");
			container.Controls[22].RenderControl(writer);
			writer.Write("<br /><br />\r\n\t\t\t\t\t\t\t");
			writer.Write(GuiHelper.GetString("Admin.Questions~Deny"));
			writer.Write("<br />");
			container.Controls[23].RenderControl(writer);
			writer.Write("\r\n\t\t\t\t\t\t</td></tr>\r\n\t\t\t\t\t</table>\r\n\t\t\t\t</td></tr>\r\n\t\t\t</table>\r\n\t\t</td></tr><tr>\r\n\t\t<td class=\"submit\">\r\n\t\t\t");
			container.Controls[24].RenderControl(writer);
			writer.Write("\r\n\t\t\t");
			container.Controls[25].RenderControl(writer);
			writer.Write("\r\n\t\t</td></tr>\r\n\t</table>\r\n\t");
			// Renders the validators at indexes 26–36 each followed by a newline and tab. The last
			// one, 37, is written apart so the markup ends with a plain newline. Adding a
			// validator requires moving both bounds.
			for (int index = 26; index < 37; index++)
			{
				container.Controls[index].RenderControl(writer);
				writer.Write("\r\n\t");
			}
			container.Controls[37].RenderControl(writer);
			writer.Write("\r\n");
		}

		/// <summary>
		/// Renders the details form, then two byte ranges of the string resource: offset 0, length
		/// 1473, and offset 1473, length 1058. The localized weight-change confirmation text is
		/// written between them. The offsets and lengths must match the resource loaded in the
		/// constructor.
		/// </summary>
		private void RenderQuestionDetailsPanel(HtmlTextWriter __w, Control parameterContainer)
		{
			__w.Write("\r\n");
			parameterContainer.Controls[0].RenderControl(__w);
			WriteUTF8ResourceString(__w, 0, 1473, true);
			__w.Write(GuiHelper.GetString("Admin.Questions~ConfirmWeightChange"));
			WriteUTF8ResourceString(__w, 1473, 1058, true);
		}
		#endregion
	}
}
