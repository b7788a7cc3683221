/*
 * Site tests of the enrolment pages run as CORP\root. RootEnrolment snapshots four store files,
 * removes root's records and enrolment sessions, offers Edit for further XML changes and restores
 * the files on Dispose; each edit clears the service's cache of root. EnrollSiteTests drives
 * EnrollUser.aspx with Get and Post, which keep the last page in m_page and repost its hidden
 * fields, so Get must come before the first Post. Text and Buttons flatten that page for
 * assertions, and results are then checked through the store's User objects, the files on disk and
 * the reset service.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Dorvinor.vgoSSR.ResetService;
using Dorvinor.vgoSSR.ResetService.Management;
using Xunit;
using Store = Tests.Server.Server;

namespace Tests.Sites
{
    /// <summary>
    /// Keeps the test store's files as they were and starts from CORP\root (the account the sites
    /// run under) not enrolled and without enrolment sessions; Dispose puts the files back.
    /// </summary>
    public sealed class RootEnrolment : IDisposable
    {
        /// <summary>
        /// Matched against strSid elements to find root's records in UserInformation.xml.
        /// </summary>
        public const string RootSid = "S-1-5-21-1004336348-1177238915-682003330-1104";
        /// <summary>
        /// A null value records that the file did not exist at the start.
        /// </summary>
        private readonly Dictionary<string, string> m_saved = new Dictionary<string, string>();

        public RootEnrolment()
        {
            // The snapshot is taken before any edit, so Dispose restores the files exactly as
            // found.
            foreach (string name in new[] { "UserInformation.xml", "Events.xml", "Questions.xml", "Configuration.xml" })
                m_saved[name] = File.Exists(Store.StoreFile(name)) ? File.ReadAllText(Store.StoreFile(name)) : null;
            // Removes every child of the root element whose strSid is root's, so both its user
            // record and its answers go.
            Edit("UserInformation.xml", doc => doc.Root.Elements().Where(e => (string)e.Element("strSid") == RootSid).Remove());
            // Removes only root's enrolment sessions; other users' sessions are kept.
            Edit("Events.xml", doc => doc.Root.Elements("EnrollmentSessions").Where(e => (string)e.Element("User") == @"CORP\root").Remove());
        }

        /// <summary>
        /// Changes a store file; the service reads the store on each call. The service's cache of
        /// root is dropped so that root is read again.
        /// </summary>
        public void Edit(string name, Action<XDocument> change)
        {
            string file = Store.StoreFile(name);
            // A missing file starts a document whose root is named after the file, e.g.
            // "Events.xml" gives an Events element.
            XDocument doc = File.Exists(file) ? XDocument.Load(file) : new XDocument(new XElement(Path.GetFileNameWithoutExtension(name)));
            change(doc);
            doc.Save(file);
            // Clearing the cache after saving makes the service read root's changed records.
            Store.Client().RemoveUserFromCache("root");
        }

        /// <summary>
        /// Sets the e-mail format (an empty format refuses every address) and whether it is required.
        /// </summary>
        public void EmailFormat(bool required)
        {
            Edit("Configuration.xml", doc =>
            {
                // Assumes the element exists; a configuration without it throws
                // NullReferenceException.
                XElement parameters = doc.Root.Element("ResetServiceParameters");
                // A bool is written as "true" or "false".
                parameters.SetElementValue("UserEmailRequired", required);
                parameters.SetElementValue("UserEmailFormat", @"[^@\s]+@[^@\s]+\.[a-z]+");
            });
        }

        public static XElement Question(XDocument doc, string guid)
        {
            // Returns the base-language record of the question, whose Language is empty; First
            // throws when there is none.
            return doc.Root.Elements().First(e => (string)e.Element("GUID") == guid && (string)e.Element("Language") == "");
        }

        public void Dispose()
        {
            // Files that did not exist are deleted, the others are rewritten with their saved
            // text.
            foreach (KeyValuePair<string, string> saved in m_saved)
            {
                if (saved.Value == null)
                    File.Delete(Store.StoreFile(saved.Key));
                else
                    File.WriteAllText(Store.StoreFile(saved.Key), saved.Value);
            }
            Store.Client().RemoveUserFromCache("root");
        }
    }

    /// <summary>
    /// The enrolment site /enroll driven over HTTP as a browser does: rendered forms posted back
    /// with their hidden fields and the session cookie.
    /// </summary>
    public class EnrollSiteTests
    {
        /// <summary>
        /// Per-instance cookies hold the enrolment session across Get and Post.
        /// </summary>
        private readonly HttpClient m_http = new HttpClient(new HttpClientHandler { CookieContainer = new CookieContainer() });
        private readonly string m_url = "http://127.0.0.1:" + Store.Base + "/enroll/EnrollUser.aspx";
        /// <summary>
        /// The current page; every Get and Post replaces it, and Post reads its hidden fields from
        /// it.
        /// </summary>
        private string m_page;

        private void Get()
        {
            m_page = m_http.GetStringAsync(m_url).Result;
        }

        private void Post(string button, params string[] fields)
        {
            List<KeyValuePair<string, string>> form = new List<KeyValuePair<string, string>>();
            // Only these three hidden fields are carried over, each only if present on the current
            // page.
            foreach (string name in new[] { "__VIEWSTATE", "__EVENTVALIDATION", "QUESTION_GUID" })
            {
                // The pattern expects the name attribute before value in the tag.
                Match hidden = Regex.Match(m_page, "name=\"" + name + "\"[^>]*value=\"([^\"]*)\"");
                if (hidden.Success)
                    form.Add(new KeyValuePair<string, string>(name, WebUtility.HtmlDecode(hidden.Groups[1].Value)));
            }
            for (int i = 0; i < fields.Length; i += 2)
                form.Add(new KeyValuePair<string, string>(fields[i], fields[i + 1]));
            // The clicked button is posted by name with any value; WebForms uses its presence to
            // run the handler.
            form.Add(new KeyValuePair<string, string>(button, "x"));
            HttpResponseMessage response = m_http.PostAsync(m_url, new FormUrlEncodedContent(form)).Result;
            m_page = response.Content.ReadAsStringAsync().Result;
            Assert.True(response.IsSuccessStatusCode, m_page);
        }

        private void Answer(string answer, string confirm = null)
        {
            // The confirmation defaults to the answer, so only a mismatch test passes it.
            Post("btNext", "txtAnswer", answer, "txtConfirm", confirm ?? answer);
        }

        private string Text
        {
            // Everything from the body tag on has its tags replaced by spaces, is decoded and has
            // whitespace collapsed, e.g. "<b>Question 1</b> of 2" reads "Question 1 of 2"; a page
            // without "<body" makes Substring throw.
            get { return Regex.Replace(WebUtility.HtmlDecode(Regex.Replace(m_page.Substring(m_page.IndexOf("<body")), "<[^>]*>", " ")), @"\s+", " "); }
        }

        private string[] Buttons
        {
            // Labels of submit inputs in page order; the pattern needs type before value in the
            // tag.
            get { return Regex.Matches(m_page, "type=\"submit\"[^>]*value=\"([^\"]*)\"").Cast<Match>().Select(m => m.Groups[1].Value).ToArray(); }
        }

        private static User StoredRoot()
        {
            // Null when root is not stored, as after a cancelled enrolment.
            return User.Load(RootEnrolment.RootSid);
        }

        /// <summary>
        /// Enrols required and optional answers, stores them without plain text and then passes a
        /// reset with them.
        /// </summary>
        [Fact]
        public void EnrolsRequiredAndOptionalAnswersThenResetsWithThem()
        {
            using (RootEnrolment store = new RootEnrolment())
            {
                // The e-mail address is optional for this run.
                store.EmailFormat(false);
                Get();
                Assert.Contains("Hello root.", Text);
                Assert.Contains("You are not enrolled yet.", Text);
                Assert.Equal(new[] { "Start" }, Buttons);

                Post("btStart", "txtEmail", "root@corp.example.com", "lbLanguages", "en-us");
                Assert.Contains("Step 1: Required questions", Text);
                // Two required questions are asked before the optional stage.
                Assert.Contains("Question 1 of 2 What is your favourite colour?", Text);
                Assert.Equal(new[] { "Next", "Cancel" }, Buttons);
                Answer("BLUE");
                Assert.Contains("Question 2 of 2 In which city were you born?", Text);
                Answer("Paris");
                Assert.Contains("Step 2: Optional questions", Text);
                Assert.Contains("You may now answer optional questions", Text);

                Post("btOptionalNext");
                Assert.Contains("What was the name of your first pet?", Text);
                Assert.Equal(new[] { "Next", "Skip", "Skip all", "Cancel" }, Buttons);
                // Skip is posted with empty answer fields.
                Post("btSkip", "txtAnswer", "", "txtConfirm", "");
                Assert.Contains("What is your favourite food?", Text);
                Answer("pizza");
                Assert.Contains("All questions are done. Click Finish", Text);
                // Taken before Finish so the stored enrolment time can be checked within a range.
                DateTime finished = DateTime.Now;
                Post("btFinish");
                Assert.Contains("Thank you. You are now enrolled in Self Service Password Reset.", Text);

                User root = StoredRoot();
                Assert.True(root.Provisioned);
                Assert.Equal("root@corp.example.com", root.Email);
                Assert.Equal("en-us", root.Language);
                Assert.Equal(3, root.AnswerList.Count);
                // The answer text does not appear in the stored file.
                Assert.DoesNotContain("BLUE", File.ReadAllText(Store.StoreFile("UserInformation.xml")));

                Get();
                Assert.Contains("You are already enrolled.", Text);
                Assert.Equal(new[] { "Re-enrol" }, Buttons);

                // The enrolled answers pass a reset; the password is set to the one it had.
                Tests.ResetSvc.PasswordReset reset = Store.Start(@"CORP\root");
                Store.Answer(reset, true);
                Store.Answer(reset, true);
                Tests.ResetSvc.ResetOperationResult result = Store.Finish(reset, "Root#2024");
                Assert.True(result.Succeeded, result.ResultInfo);
                Assert.Equal(0, result.ErrorCode);

                UsersInfoRequest users = new UsersInfoRequest();
                users.Criteria = new UserSearchFindAll { ShowEnrolledUsers = true, ShowEnrollDateTime = true };
                // The item is cast to a user list; Single fails unless exactly one user has the
                // label root.
                User listed = ((List<User>)users.Execute().Item).Single(u => u.Label == "root");
                Assert.True(listed.Provisioned);
                // One second of slack before Finish covers timestamp rounding.
                Assert.InRange(listed.EnrollDateTime, finished.AddSeconds(-1), DateTime.Now);
            }
        }

        /// <summary>
        /// Re-enrolling in German replaces the existing answers, and the user list shows the new
        /// enrolment time.
        /// </summary>
        [Fact]
        public void ReenrolmentInTheChosenLanguageReplacesTheAnswers()
        {
            using (RootEnrolment store = new RootEnrolment())
            {
                // Seeds root as enrolled with one old answer to the pet question.
                store.Edit("UserInformation.xml", doc => doc.Root.Add(
                    new XElement("UserInformation", new XElement("strSid", RootEnrolment.RootSid), new XElement("strUserName", @"CORP\root"), new XElement("bEnrolled", true)),
                    new XElement("UserAnswers", new XElement("strSid", RootEnrolment.RootSid), new XElement("QuestionGUID", "33333333-3333-3333-3333-333333333333"), new XElement("Answer", "old"))));
                // Seeds a finished earlier session so the listed time must come from the new one.
                store.Edit("Events.xml", doc => doc.Root.Add(new XElement("EnrollmentSessions", new XElement("User", @"CORP\root"),
                    new XElement("SessionStart", "2020-01-02T10:00:00"), new XElement("SessionEnd", "2020-01-02T10:05:00"),
                    new XElement("SessionState", "Finished_Enrolled"), new XElement("SessionStage", "LowLevelAccess"))));
                DateTime started = DateTime.Now;
                Get();
                Assert.Contains("You are already enrolled.", Text);
                Assert.Equal(new[] { "Re-enrol" }, Buttons);

                // An empty address with German selected; the questions then show in German.
                Post("btStart", "txtEmail", "", "lbLanguages", "de");
                Assert.Contains("Was ist Ihre Lieblingsfarbe?", Text);
                // The help link is read from the window.open script and must point at the German
                // help page, which is then fetched.
                string help = Regex.Match(m_page, "window.open\\('([^']+)'").Groups[1].Value;
                Assert.Equal("/vgoselfservicereset/help/web/de/enroll.htm", help);
                Assert.Contains("Enrolment help", m_http.GetStringAsync("http://127.0.0.1:" + Store.Base + help).Result);
                Answer("green");
                Answer("Rome");
                Post("btOptionalNext");
                Answer("rex");
                Assert.Contains("What is your favourite food?", Text);
                // Skip all ends the optional stage and finishes the enrolment.
                Post("btSkipAll", "txtAnswer", "", "txtConfirm", "");
                Assert.Contains("Thank you.", Text);

                User root = StoredRoot();
                Assert.Equal("de", root.Language);
                // Exactly three answers remain, one per answered question, so the old pet answer
                // was replaced and the skipped food question has none.
                Assert.Equal(new[] { new Guid("11111111-1111-1111-1111-111111111111"), new Guid("22222222-2222-2222-2222-222222222222"), new Guid("33333333-3333-3333-3333-333333333333") },
                    root.AnswerList.Select(a => a.SystemQuestionGUID).OrderBy(g => g).ToArray());

                // The user list shows the newest enrolment's time.
                UsersInfoRequest users = new UsersInfoRequest();
                users.Criteria = new UserSearchFindAll { ShowEnrolledUsers = true, ShowEnrollDateTime = true };
                Assert.True(((List<User>)users.Execute().Item).Single(u => u.Label == "root").EnrollDateTime >= started.AddSeconds(-1));
            }
        }

        /// <summary>
        /// With a required address, blank or badly formed input is refused until it matches the
        /// configured format.
        /// </summary>
        [Fact]
        public void RequiredEmailMustBeGivenInTheConfiguredFormat()
        {
            using (RootEnrolment store = new RootEnrolment())
            {
                store.EmailFormat(true);
                Get();
                Assert.DoesNotContain("(optional)", Text);
                // A single space counts as no address; "root@corp" lacks the dot and suffix the
                // format demands.
                Post("btStart", "txtEmail", " ", "lbLanguages", "en-us");
                Assert.Contains("Enter a valid e-mail address.", Text);
                Post("btStart", "txtEmail", "root@corp", "lbLanguages", "en-us");
                Assert.Contains("Enter a valid e-mail address.", Text);
                Post("btStart", "txtEmail", "root@corp.example.com", "lbLanguages", "en-us");
                Assert.Contains("What is your favourite colour?", Text);
            }
        }

        /// <summary>
        /// Each invalid answer is refused with its own message, and cancelling stores no user and
        /// records a cancelled session.
        /// </summary>
        [Fact]
        public void BadAnswersAreRefusedAndCancelStoresNothing()
        {
            using (RootEnrolment store = new RootEnrolment())
            {
                // A letters-only pattern is set on the base-language colour question.
                store.Edit("Questions.xml", doc => RootEnrolment.Question(doc, "11111111-1111-1111-1111-111111111111").SetElementValue("RegExp", "[A-Za-z]+"));
                Get();
                Post("btStart", "txtEmail", "", "lbLanguages", "en-us");
                Answer("");
                Assert.Contains("Enter an answer.", Text);
                Answer("ab");
                // Two characters are below the minimum the message names.
                Assert.Contains("The answer must have at least 3 characters.", Text);
                Answer("blue1");
                // The digit falls outside the letters-only pattern.
                Assert.Contains("The answer does not have the required format.", Text);
                Answer("blue", "blve");
                Assert.Contains("The answer and its confirmation do not match.", Text);
                // After the mismatch the same question is still shown.
                Assert.Contains("Question 1 of 2 What is your favourite colour?", Text);
                Answer("blue");
                Assert.Contains("In which city were you born?", Text);

                Post("btCancel");
                Assert.Contains("You are not enrolled yet.", Text);
                // Nothing was stored for root after Cancel.
                Assert.Null(StoredRoot());
                // The session is recorded in Events.xml with state Cancelled.
                Assert.Contains("<SessionState>Cancelled</SessionState>", File.ReadAllText(Store.StoreFile("Events.xml")));
            }
        }
    }
}
