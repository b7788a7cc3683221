/*
 * Integration tests of the admin WebForms site, driven over HTTP with one cookie session per test
 * class instance. Get fetches a page; Fields scrapes its inputs and selects with regular
 * expressions; Post reposts them with name/value changes; Event adds __EVENTTARGET to mimic
 * auto-postbacks. Options, List, Value, Message and Rows read options, field values, the message
 * label and question grid rows out of the returned HTML. CallReset posts a hand-built SOAP
 * envelope to the reset service so tests can confirm that saved settings take effect there. Each
 * test that changes settings or question ACLs restores them in a finally block.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Dorvinor.vgoSSR.ResetService.Management;
using Xunit;

namespace Tests.Sites
{
    /// <summary>
    /// The admin site driven as an administrator's browser drives it: a page is fetched, then its
    /// form is posted back with its view state, event validation and the changed fields.
    /// </summary>
    public class AdminSiteTests
    {
        /// <summary>
        /// The same port variable and default as Server.Base, so both point at one running site.
        /// </summary>
        private static readonly string Base = "http://127.0.0.1:" + (Environment.GetEnvironmentVariable("SSPR_PORT_BASE") ?? "8080");
        /// <summary>
        /// Name prefix of the content-page controls as posted; names use "$" while rendered IDs use
        /// "_", as the patterns in List and Message show.
        /// </summary>
        private const string P = "ctl00$contentMain$";
        /// <summary>
        /// Per-instance cookies hold the admin session; xUnit builds a new instance for each test,
        /// and one test builds a second instance to act as another administrator.
        /// </summary>
        private readonly HttpClient m_client = new HttpClient(new HttpClientHandler { CookieContainer = new CookieContainer() });

        private string Get(string page)
        {
            // Blocks on the task synchronously; the whole class runs its HTTP calls this way.
            HttpResponseMessage response = m_client.GetAsync(Base + "/admin/" + page).Result;
            string html = response.Content.ReadAsStringAsync().Result;
            // The page body becomes the failure message, so a server error page is visible in the
            // test output.
            Assert.True(response.IsSuccessStatusCode, html);
            return html;
        }

        /// <summary>
        /// Posts the page's form: its fields as the browser holds them, changed by name/value
        /// pairs (a null value leaves the field out, as an unchecked box).
        /// </summary>
        private string Post(string page, string html, params string[] changes)
        {
            // Fields come from the HTML passed in, not from the server, so posting an earlier page
            // posts that page's view state and values.
            Dictionary<string, List<string>> fields = Fields(html);
            // Changes come in name,value pairs; an odd count makes changes[i + 1] throw
            // IndexOutOfRangeException.
            for (int i = 0; i < changes.Length; i += 2)
            {
                // Removing first is what lets a null value leave the field out entirely, as an
                // unchecked box is.
                fields.Remove(changes[i]);
                // A "|" splits a value into several entries posted under the same name, e.g. "a|b"
                // becomes two pairs, as a multi-select list posts them.
                if (changes[i + 1] != null)
                    fields[changes[i]] = changes[i + 1].Split('|').ToList();
            }
            // Each field is flattened to one pair per value; a field with an empty list, such as a
            // select with nothing selected, posts nothing.
            List<KeyValuePair<string, string>> form = fields.SelectMany(f => f.Value.Select(v => new KeyValuePair<string, string>(f.Key, v))).ToList();
            HttpResponseMessage response = m_client.PostAsync(Base + "/admin/" + page, new FormUrlEncodedContent(form)).Result;
            string result = response.Content.ReadAsStringAsync().Result;
            Assert.True(response.IsSuccessStatusCode, result);
            return result;
        }

        private static Dictionary<string, List<string>> Fields(string html)
        {
            Dictionary<string, List<string>> fields = new Dictionary<string, List<string>>();
            // Every input tag in the page is matched, in document order; a later tag with the same
            // name replaces an earlier one.
            foreach (Match input in Regex.Matches(html, "<input[^>]*>"))
            {
                string type = Attribute(input.Value, "type");
                // Submit and button inputs are left out so that only the button named in changes
                // is posted, which is how WebForms picks the click handler; an unchecked checkbox
                // is left out as a browser leaves it out.
                if (type == "submit" || type == "button" || (type == "checkbox" && !input.Value.Contains("checked")))
                    continue;
                // A checked box posts "on"; other inputs post their decoded value, or "" when the
                // tag has no value attribute.
                fields[Attribute(input.Value, "name")] = new List<string> { type == "checkbox" ? "on" : WebUtility.HtmlDecode(Attribute(input.Value, "value") ?? "") };
            }
            // The lazy match stops at the first closing tag; only selected options are kept, so a
            // select with none selected gets an empty list.
            foreach (Match select in Regex.Matches(html, "<select[^>]*name=\"([^\"]*)\"[^>]*>(.*?)</select>", RegexOptions.Singleline))
                fields[select.Groups[1].Value] = Options(select.Value).Where(o => o.Selected).Select(o => o.Value).ToList();
            return fields;
        }

        private static string Attribute(string tag, string name)
        {
            // Needs a space before the attribute and double quotes, e.g. ' type="text"' gives
            // "text"; the first occurrence in the tag wins, and a missing attribute gives null.
            Match m = Regex.Match(tag, " " + name + "=\"([^\"]*)\"");
            return m.Success ? m.Groups[1].Value : null;
        }

        /// <summary>
        /// One option of a select: decoded value, decoded display text and whether it is marked
        /// selected.
        /// </summary>
        private class Option { public string Value, Text; public bool Selected; }

        private static List<Option> Options(string select)
        {
            // The option text must not contain nested tags; Selected is a substring test on the
            // option's attributes.
            return Regex.Matches(select, "<option([^>]*)>([^<]*)</option>").Cast<Match>().Select(m => new Option {
                Value = WebUtility.HtmlDecode(Attribute(m.Groups[1].Value, "value")), Text = WebUtility.HtmlDecode(m.Groups[2].Value),
                Selected = m.Groups[1].Value.Contains("selected") }).ToList();
        }

        private static List<Option> List(string html, string id)
        {
            // Finds a select by id, with or without the content prefix; no match gives an empty
            // string and therefore an empty list.
            return Options(Regex.Match(html, "<select[^>]*id=\"(ctl00_contentMain_)?" + id + "\".*?</select>", RegexOptions.Singleline).Value);
        }

        private static string Value(string html, string name)
        {
            // Throws KeyNotFoundException when the field is absent, and
            // ArgumentOutOfRangeException for a select with nothing selected.
            return Fields(html)[name][0];
        }

        private static string Message(string html)
        {
            // Text of the message label up to its first tag; an absent label gives "".
            return WebUtility.HtmlDecode(Regex.Match(html, "id=\"ctl00_contentMain_labelMessage\"[^>]*>([^<]*)<").Groups[1].Value);
        }

        /// <summary>
        /// Calls a method of the PasswordReset web service (SOAP) and returns its result's text.
        /// </summary>
        private string CallReset(string method, string args)
        {
            // A SOAP 1.1 envelope with the method element in the service namespace; args are
            // inserted as raw XML, so any text inside them must already be escaped.
            string body = "<?xml version=\"1.0\" encoding=\"utf-8\"?><soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\"><soap:Body>"
                + "<" + method + " xmlns=\"http://www.dorvinor.com/\">" + args + "</" + method + "></soap:Body></soap:Envelope>";
            StringContent content = new StringContent(body, System.Text.Encoding.UTF8, "text/xml");
            // The SOAPAction header carries the namespace plus the method name, in quotes, to
            // select the operation.
            content.Headers.Add("SOAPAction", "\"http://www.dorvinor.com/" + method + "\"");
            string result = m_client.PostAsync(Base + "/webservices/PasswordReset.asmx", content).Result.Content.ReadAsStringAsync().Result;
            // Returns the text of the methodResult element, e.g. IsExcluded gives "true" or
            // "false"; a fault or an absent element gives "".
            return Regex.Match(result, "<" + method + "Result>([^<]*)<").Groups[1].Value;
        }

        /// <summary>
        /// One grid row as displayed: braced GUID, text in the shown language, Yes/No columns and
        /// weight.
        /// </summary>
        private class Row { public string Guid, Text, Enabled, Required; public int Weight; }

        /// <summary>
        /// The rows of the question list: the link (its ID holds the GUID), Enabled, Required, Weight.
        /// </summary>
        private static List<Row> Rows(string html)
        {
            // The GUID is taken between "$" and the encoded quote of the link's postback call; an
            // optional icon may precede the text, and the weight may be negative and must be
            // followed by a space. Rows not in this shape are silently skipped.
            return Regex.Matches(html, @"\$(\{[0-9a-f-]+\})&#39;[^>]*>(?:<img[^>]*>)?([^<]*)</a></td><td[^>]*>(Yes|No)</td><td[^>]*>(Yes|No)</td><td[^>]*>(-?[0-9]+) ")
                .Cast<Match>().Select(m => new Row { Guid = m.Groups[1].Value, Text = WebUtility.HtmlDecode(m.Groups[2].Value),
                    Enabled = m.Groups[3].Value, Required = m.Groups[4].Value, Weight = int.Parse(m.Groups[5].Value) }).ToList();
        }

        /// <summary>
        /// Posts the questions page as its links and auto-postback lists do (__doPostBack).
        /// </summary>
        private string Event(string html, string target, params string[] changes)
        {
            // The target pair goes first, so a change naming the same field replaces it, e.g.
            // Event(html, P + "header_0") posts a click on the first column header.
            return Post("questions.aspx", html, new[] { "__EVENTTARGET", target }.Concat(changes).ToArray());
        }

        /// <summary>
        /// Invalid input is refused and not saved, and correcting it on the refused page saves
        /// without losing the excluded users in the hidden field.
        /// </summary>
        [Fact]
        public void SettingsAreShownAndValuesTheValidatorsRefuseAreNotSaved()
        {
            string html = Get("settings.aspx");
            string success = Value(html, P + "txtSuccess");
            // The success level is shown as a whole number, possibly negative.
            Assert.Matches("^-?[0-9]+$", success);

            string excluded = Value(html, "ExcludedUsers_value");
            // A non-empty list makes the later check that it was kept meaningful.
            Assert.NotEqual("", excluded);

            // An unbalanced parenthesis makes the pattern invalid.
            string result = Post("settings.aspx", html, P + "txtUserEmailFormat", "([a-z]+@corp", P + "btSubmit", "Submit");
            Assert.StartsWith("The regular expression is not valid.", Message(result));

            result = Post("settings.aspx", html, P + "txtSuccess", "ten", P + "btSubmit", "Submit");
            Assert.Equal("Enter a number for the authentication success level.", Message(result));
            // A fresh page still shows the old value, so the refused value was not stored.
            Assert.Equal(success, Value(Get("settings.aspx"), P + "txtSuccess"));

            // Corrected on the refused page and saved: the excluded users are kept.
            try
            {
                // The refused page's own form is posted, carrying the hidden field as that page
                // rendered it.
                result = Post("settings.aspx", result, P + "txtSuccess", success, P + "btSubmit", "Submit");
                Assert.Equal("The settings were saved.", Message(result));
                Assert.Equal(excluded, Value(Get("settings.aspx"), "ExcludedUsers_value"));
            }
            finally
            {
                // Runs even after a failed assertion; a fresh page is posted so the restore uses
                // current view state.
                Post("settings.aspx", Get("settings.aspx"), "ExcludedUsers_value", excluded, P + "btSubmit", "Submit");
            }
        }

        /// <summary>
        /// A saved setting shows again on reload and is what the reset service reports.
        /// </summary>
        [Fact]
        public void SavedSettingsAreShownAgainAndTheResetServiceUsesThem()
        {
            string html = Get("settings.aspx");
            string deferrals = Value(html, P + "txtDeferCount");
            // The count is raised by two, e.g. "3" becomes "5", so it surely differs from the
            // stored value.
            string changed = (int.Parse(deferrals) + 2).ToString();
            try
            {
                string result = Post("settings.aspx", html, P + "txtDeferCount", changed, P + "btSubmit", "Submit");
                Assert.Equal("The settings were saved.", Message(result));
                Assert.Equal(changed, Value(Get("settings.aspx"), P + "txtDeferCount"));
                // The service reads the setting from the store, so its answer must equal the new
                // count.
                Assert.Equal(changed, CallReset("GetForceByPassCount", ""));
            }
            finally
            {
                Post("settings.aspx", Get("settings.aspx"), P + "txtDeferCount", deferrals, P + "btSubmit", "Submit");
            }
        }

        /// <summary>
        /// Excluded-user entries found in both domains are saved and shown, and the reset service
        /// then treats matching users as excluded.
        /// </summary>
        [Fact]
        public void ExcludedUsersFoundInBothDomainsAndSavedAreExcludedFromReset()
        {
            string editor = Get("excludedUsersEditor.aspx");
            // Values are prefixed "G:" for groups and "U:" for users, followed by DOMAIN\name.
            editor = Post("excludedUsersEditor.aspx", editor, "btSearch", "Search");
            List<string> found = List(editor, "lbACL").Select(o => o.Value).ToList();
            Assert.Contains("G:CORP\\Helpdesk", found);
            Assert.Contains("G:SALES\\Sales Team", found);
            // Users are hidden until the show-users box is ticked.
            Assert.DoesNotContain(found, v => v.StartsWith("U:"));

            // The box is ticked and named as the event target, as its auto-postback does.
            editor = Post("excludedUsersEditor.aspx", editor, "ckShowUsers", "on", "__EVENTTARGET", "ckShowUsers");
            found = List(editor, "lbACL").Select(o => o.Value).ToList();
            Assert.Contains("G:CORP\\Helpdesk", found);
            // Single fails unless exactly one SALES user entry matches.
            string erin = found.Single(v => v.StartsWith("U:SALES\\") && v.Contains("Erin"));

            // The editor's OK and the settings page's script append the entries to the hidden field.
            string html = Get("settings.aspx");
            string excluded = Value(html, "ExcludedUsers_value");
            Assert.Equal("false", CallReset("IsExcluded", "<user>CORP\\bob</user>"));
            Assert.Equal("false", CallReset("IsExcluded", "<user>SALES\\erin</user>"));
            try
            {
                // Entries are comma-joined, and an empty existing value is filtered out so the
                // list does not start with a comma.
                string added = string.Join(",", new[] { excluded, "G:CORP\\Helpdesk", erin }.Where(e => e != ""));
                string result = Post("settings.aspx", html, "ExcludedUsers_value", added, P + "btSubmit", "Submit");
                Assert.Equal("The settings were saved.", Message(result));
                List<Option> shown = List(Get("settings.aspx"), "lbExcludedUsers");
                Assert.Contains(shown, o => o.Text == "CORP\\Helpdesk" && o.Value == "G:CORP\\Helpdesk");
                // The shown text is the value without its two-character type prefix.
                Assert.Contains(shown, o => o.Value == erin && o.Text == erin.Substring(2));

                // This CORP user has no user entry of its own among the added ones, so the group
                // entry must cover it; the last check shows other users stay allowed.
                Assert.Equal("true", CallReset("IsExcluded", "<user>CORP\\bob</user>"));
                Assert.Equal("true", CallReset("IsExcluded", "<user>SALES\\erin</user>"));
                Assert.Equal("false", CallReset("IsExcluded", "<user>CORP\\carol</user>"));
            }
            finally
            {
                Post("settings.aspx", Get("settings.aspx"), "ExcludedUsers_value", excluded, P + "btSubmit", "Submit");
            }
        }

        /// <summary>
        /// The question grid's footer sums the points of required questions and warns when they
        /// cannot reach the success level; each header sorts its column, and the language list
        /// switches the texts.
        /// </summary>
        [Fact]
        public void QuestionListIsShownPerLanguageWithThePointsFooterAndSortedByEachColumn()
        {
            string html = Get("questions.aspx");
            List<Row> rows = Rows(html);
            Assert.NotEmpty(rows);
            // If the footer is absent the groups are empty and int.Parse throws.
            Match footer = Regex.Match(html, @"Total points of the required questions: ([0-9]+) \(success level: ([0-9]+)\)");
            int total = int.Parse(footer.Groups[1].Value);
            // Only rows that are both enabled and required count toward the total.
            Assert.Equal(rows.Where(r => r.Enabled == "Yes" && r.Required == "Yes").Sum(r => r.Weight), total);
            // The warning appears exactly when the total is below the success level.
            Assert.Equal(total < int.Parse(footer.Groups[2].Value), html.Contains("cannot reach the authentication success level"));

            string settings = Get("settings.aspx");
            string success = Value(settings, P + "txtSuccess");
            try
            {
                // One point above the total makes the level unreachable, so the warning must show.
                Post("settings.aspx", settings, P + "txtSuccess", (total + 1).ToString(), P + "btSubmit", "Submit");
                Assert.Contains("cannot reach the authentication success level", Get("questions.aspx"));
            }
            finally
            {
                Post("settings.aspx", Get("settings.aspx"), P + "txtSuccess", success, P + "btSubmit", "Submit");
            }

            // Text sorts ascending ignoring case; the other headers sort descending, which puts
            // "Yes" before "No" and high weights first.
            html = Event(html, P + "header_0");
            Assert.Equal(Rows(html).Select(r => r.Text).OrderBy(t => t, StringComparer.CurrentCultureIgnoreCase), Rows(html).Select(r => r.Text));
            html = Event(html, P + "header_1");
            Assert.Equal(Rows(html).Select(r => r.Enabled).OrderByDescending(e => e), Rows(html).Select(r => r.Enabled));
            html = Event(html, P + "header_2");
            Assert.Equal(Rows(html).Select(r => r.Required).OrderByDescending(e => e), Rows(html).Select(r => r.Required));
            html = Event(html, P + "header_3");
            Assert.Equal(Rows(html).Select(r => r.Weight).OrderByDescending(w => w), Rows(html).Select(r => r.Weight));
            // The order is kept for the administrator.
            Assert.Equal(Rows(html).Select(r => r.Guid), Rows(Get("questions.aspx")).Select(r => r.Guid));

            // The language list is both the event target and the posted value, as its
            // auto-postback sends it.
            html = Event(html, P + "cbLanguages", P + "cbLanguages", "de");
            Assert.Equal("de", List(html, "cbLanguages").Single(o => o.Selected).Value);
            // Switching language changes texts but not the number of rows.
            Assert.Equal(rows.Count, Rows(html).Count);
            // "*German": some enabled question lacks its German text, and its row carries the warning.
            Assert.True(!List(html, "cbLanguages").Single(o => o.Value == "de").Text.StartsWith("*") || html.Contains("src='warning.gif'"));
        }

        /// <summary>
        /// A question created with a translation and allow/deny ACL entries can be modified in
        /// another domain, cloned with its own GUID and disabled.
        /// </summary>
        [Fact]
        public void QuestionIsCreatedWithTranslationAndAclThenModifiedClonedAndDisabled()
        {
            // Six hex characters of a new GUID keep the text unique across runs.
            string text = "Favourite colour " + Guid.NewGuid().ToString("N").Substring(0, 6) + "?";
            // German is selected first so the localized text box edits the German text.
            string html = Event(Get("questions.aspx"), P + "cbLanguages", P + "cbLanguages", "de");
            html = Post("questions.aspx", html, P + "btNewQuestion", "New question");
            html = Post("questions.aspx", html, P + "btSearch", "Search");
            // An entry is added by posting it as the selected item of the search list together
            // with the add button.
            html = Post("questions.aspx", html, P + "lbACL", "Helpdesk", P + "btAddAllowEntry", ">>");
            html = Post("questions.aspx", html, P + "lbACL", "Staff", P + "btAddDenyEntry", ">>");
            // ckRequired null posts the box unchecked; the Create button submits the new question.
            html = Post("questions.aspx", html, P + "txtQuestionText", text, P + "txtLocalizedText", "Lieblingsfarbe?",
                P + "txtCorrectWeight", "7", P + "txtWrongWeight", "-3", P + "txtMinLength", "2", P + "ckRequired", null, P + "ckEnabled", "on", P + "btSubmit", "Create");
            // The grid shows the selected language, so the row is found by its German text.
            Row row = Rows(html).Single(r => r.Text == "Lieblingsfarbe?");
            Assert.Equal("Yes", row.Enabled);
            Assert.Equal(7, row.Weight);

            // Modified: a new weight, and the ACL gets entries of the second domain.
            // Switching the domain stores it as the DisplayDomain; it is put back afterwards.
            string domain = Value(Get("excludedUsersEditor.aspx"), "lbTrustDomains");
            // The GUID already carries braces, matching the link's control name.
            html = Event(html, P + row.Guid);
            Assert.Equal(text, Value(html, P + "txtQuestionText"));
            Assert.Equal("Lieblingsfarbe?", Value(html, P + "txtLocalizedText"));
            Assert.Equal(new[] { "Helpdesk" }, List(html, "lbAllowACL").Select(o => o.Text));
            Assert.Equal(new[] { "Staff" }, List(html, "lbDenyACL").Select(o => o.Text));
            try
            {
                html = Event(html, P + "lbTrustDomains", P + "lbTrustDomains", "SALES");
                html = Event(html, P + "ckShowUsers", P + "ckShowUsers", "on");
                html = Post("questions.aspx", html, P + "lbACL", "Sales Team", P + "btAddAllowEntry", ">>");
                html = Post("questions.aspx", html, P + "lbACL", "Erin Green", P + "btAddDenyEntry", ">>");
                html = Post("questions.aspx", html, P + "txtCorrectWeight", "9", P + "btSubmit", "Modify");
                Assert.Equal(9, Rows(html).Single(r => r.Guid == row.Guid).Weight);
                html = Event(html, P + row.Guid);
                Assert.Equal(new[] { "Sales Team" }, List(html, "lbAllowACL").Select(o => o.Text));
                Assert.Equal(new[] { "Erin Green" }, List(html, "lbDenyACL").Select(o => o.Text));
                // Switching back to CORP shows the CORP entries again, so the ACL is kept
                // separately per domain.
                html = Event(html, P + "lbTrustDomains", P + "lbTrustDomains", "CORP");
                Assert.Equal(new[] { "Helpdesk" }, List(html, "lbAllowACL").Select(o => o.Text));
                Assert.Equal(new[] { "Staff" }, List(html, "lbDenyACL").Select(o => o.Text));
            }
            finally
            {
                // Restores the display domain read from the excluded-users editor before the
                // switch.
                html = Event(html, P + "lbTrustDomains", P + "lbTrustDomains", domain);
            }

            // Cloned: a second question with its own GUID and translation.
            html = Post("questions.aspx", html, P + "txtLocalizedText", "Lieblingsfarbe (Kopie)?", "CloneQuestion", "True", P + "btSubmit", "Modify");
            Row clone = Rows(html).Single(r => r.Text == "Lieblingsfarbe (Kopie)?");
            Assert.NotEqual(row.Guid, clone.Guid);
            Assert.Equal(9, clone.Weight);
            // The original keeps its GUID and its own translation.
            Assert.Contains(Rows(html), r => r.Guid == row.Guid && r.Text == "Lieblingsfarbe?");

            // Disabled: both questions are no longer offered.
            foreach (string guid in new[] { row.Guid, clone.Guid })
            {
                html = Event(html, P + guid);
                // Leaving ckEnabled out posts it unchecked, disabling the question.
                html = Post("questions.aspx", html, P + "ckEnabled", null, P + "btSubmit", "Modify");
                Assert.Equal("No", Rows(html).Single(r => r.Guid == guid).Enabled);
            }
        }

        /// <summary>
        /// Opening a question with an ACL and then creating a new one must not carry that ACL into
        /// the new question.
        /// </summary>
        [Fact]
        public void NewQuestionIsStoredWithoutTheAclOfTheQuestionOpenedBefore()
        {
            // The test store's food question gets an ACL while the test runs.
            const string food = "44444444-4444-4444-4444-444444444444";
            // The ACL is written straight to the store through the management request; the second
            // entry is a user deny entry.
            new AddQuestionAclRequest { GUID = food, Acl = { new SSPRAcl { Domain = "CORP", Description = "Staff" },
                new SSPRAcl { Domain = "CORP", Description = "Carol White", SecurityType = SecurityType.User, AceType = AceType.Deny } } }.Execute();
            string domain = Value(Get("excludedUsersEditor.aspx"), "lbTrustDomains");
            string text = "New question " + Guid.NewGuid().ToString("N").Substring(0, 6) + "?";
            try
            {
                string html = Event(Get("questions.aspx"), P + "{" + food + "}");
                Assert.Equal(new[] { "Staff" }, List(html, "lbAllowACL").Select(o => o.Text));
                // Back to the list, then a new question with empty lists while SALES is shown.
                html = Post("questions.aspx", Get("questions.aspx"), P + "btNewQuestion", "New question");
                html = Event(html, P + "lbTrustDomains", P + "lbTrustDomains", "SALES");
                // ckEnabled null creates the question disabled.
                html = Post("questions.aspx", html, P + "txtQuestionText", text, P + "txtCorrectWeight", "5", P + "txtWrongWeight", "-5",
                    P + "txtMinLength", "2", P + "ckEnabled", null, P + "btSubmit", "Create");
                // The new question's GUID is taken from the grid by its unique text.
                Guid created = new Guid(Rows(html).Single(r => r.Text == text).Guid);
                // The store file is read directly to see what the service saved.
                XDocument questions = XDocument.Load(Server.Server.StoreFile("Questions.xml"));
                // GUIDs are compared parsed, so braces in the grid value do not matter.
                Assert.DoesNotContain(questions.Root.Elements("QuestionAcl"), e => new Guid((string)e.Element("GUID")) == created);
            }
            finally
            {
                // Runs the request for the food question with no entries, as the test's cleanup.
                new AddQuestionAclRequest { GUID = food }.Execute();
                string editor = Post("questions.aspx", Get("questions.aspx"), P + "btNewQuestion", "New question");
                // The display domain is put back through a new-question editor page, where the
                // domain list is shown.
                Event(editor, P + "lbTrustDomains", P + "lbTrustDomains", domain);
            }
        }

        /// <summary>
        /// A save from one admin session keeps that session's question ACL even while a second
        /// session opens another question.
        /// </summary>
        [Fact]
        public void QuestionIsSavedWithItsOwnAclWhileAnotherAdministratorOpensAnother()
        {
            const string food = "44444444-4444-4444-4444-444444444444";
            new AddQuestionAclRequest { GUID = food, Acl = { new SSPRAcl { Domain = "CORP", Description = "Staff" }, new SSPRAcl { Domain = "SALES", Description = "Sales Team" } } }.Execute();
            try
            {
                string html = Event(Get("questions.aspx"), P + "{" + food + "}");
                // A second instance has its own cookies and therefore its own admin session.
                AdminSiteTests other = new AdminSiteTests();
                other.Event(other.Get("questions.aspx"), P + "{11111111-1111-1111-1111-111111111111}");
                // Modify is posted unchanged; the stored ACL must still be the food question's two
                // entries.
                Post("questions.aspx", html, P + "btSubmit", "Modify");
                XDocument questions = XDocument.Load(Server.Server.StoreFile("Questions.xml"));
                // Descriptions are sorted so the check does not depend on storage order.
                Assert.Equal(new[] { "Sales Team", "Staff" }, questions.Root.Elements("QuestionAcl")
                    .Where(e => (string)e.Element("GUID") == food).Select(e => (string)e.Element("Description")).OrderBy(d => d));
            }
            finally
            {
                new AddQuestionAclRequest { GUID = food }.Execute();
            }
        }

        /// <summary>
        /// A link to a GUID not in the store brings back the list page with its rows.
        /// </summary>
        [Fact]
        public void LinkOfAQuestionNoLongerStoredLeadsBackToTheList()
        {
            Assert.NotEmpty(Rows(Event(Get("questions.aspx"), P + "{" + Guid.NewGuid() + "}")));
        }
    }
}
