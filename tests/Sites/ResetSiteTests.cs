/*
 * Drives the password reset pages end to end over HTTP against the test server, as a user would
 * step through them. Browser holds one HttpClient with a cookie container, so its session lasts
 * across the first GET and every later post. Html always holds the last page received, and each
 * Post rebuilds the form from that page's hidden inputs. Start loads the first page and posts a
 * user name; PassQuiz then answers questions while one is shown. Tests that edit the store's
 * settings or the domain data file rewrite it in place and put the old text back in a finally
 * block.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using Xunit;

namespace Tests.Sites
{
    /// <summary>
    /// The reset site /reset driven over HTTP as a browser drives it: each step posts the form the
    /// page rendered (hidden fields, the fields filled in, the button clicked) with the session
    /// cookie. The users and answers are the test store's (tests/Server/Store).
    /// </summary>
    public class ResetSiteTests
    {
        /// <summary>
        /// Base URL for every request; the site paths below are appended to it.
        /// </summary>
        private static readonly string Site = "http://127.0.0.1:" + Server.Server.Base;

        /// <summary>
        /// Keys are matched as substrings of the shown question and values are the answers sent;
        /// for example, a question containing "city" gets "Paris".
        /// </summary>
        private static readonly Dictionary<string, string> m_answers = new Dictionary<string, string>
        {
            { "colour", "BLUE" }, { "city", "Paris" }, { "pet", "rex" }, { "food", "pizza" },
        };

        /// <summary>
        /// One browser session: the cookie container keeps the session cookie, so the site can
        /// track the current step between posts.
        /// </summary>
        private class Browser
        {
            private readonly HttpClient m_client = new HttpClient(new HttpClientHandler { CookieContainer = new CookieContainer() });
            public string Html;

            /// <summary>
            /// A GET of the page; other paths let a test add a query string or load a help page.
            /// </summary>
            public Browser(string path = "/reset/_default.aspx")
            {
                Html = m_client.GetStringAsync(Site + path).Result;
            }

            public void Post(string button, params string[] fields)
            {
                Dictionary<string, string> form = new Dictionary<string, string>();
                // Carries the page's hidden state back as a browser would, but only for inputs
                // whose attributes come in exactly this order; values are HTML-decoded because the
                // markup encodes them.
                foreach (Match m in Regex.Matches(Html, "<input type=\"hidden\" name=\"([^\"]+)\" id=\"[^\"]+\" value=\"([^\"]*)\""))
                    form[m.Groups[1].Value] = WebUtility.HtmlDecode(m.Groups[2].Value);
                // Fields alternate name, value; for example ("txtAnswer", "rex") sets
                // txtAnswer=rex, and a pair overrides a hidden field with the same name.
                for (int i = 0; i < fields.Length; i += 2)
                    form[fields[i]] = fields[i + 1];
                // The button's name in the form marks it as the one clicked, as a browser posts
                // only the submit button pressed.
                form[button] = "x";
                // Always posts to the reset page, whatever page Html came from, and the response
                // replaces Html.
                HttpResponseMessage response = m_client.PostAsync(Site + "/reset/_default.aspx", new FormUrlEncodedContent(form)).Result;
                Html = response.Content.ReadAsStringAsync().Result;
            }

            public bool Shows(string id)
            {
                // A plain text search for the id attribute, so it says whether the element is in
                // the markup, not whether it is visible.
                return Html.Contains("id=\"" + id + "\"");
            }

            public string Question
            {
                // Text of the question label up to the next tag; an empty string when there is no
                // question, as a failed match has empty groups.
                get { return Regex.Match(Html, "id=\"labelQuestion\">([^<]*)<").Groups[1].Value; }
            }

            public void Answer(bool right)
            {
                // A wrong answer is always "wrong"; a right one is the value of the last key found
                // in the question, or "wrong" if no key matches.
                string answer = "wrong";
                foreach (KeyValuePair<string, string> known in m_answers)
                    if (right && Question.Contains(known.Key))
                        answer = known.Value;
                Post("btAnswer", "txtAnswer", answer);
            }
        }

        /// <summary>
        /// Enters the user (in the domain of the list's index) and answers every question rightly.
        /// </summary>
        private static Browser PassQuiz(string user, string domainIndex = "0")
        {
            Browser browser = Start(user, domainIndex);
            // Answers at most five questions and stops as soon as no question label is rendered.
            for (int i = 0; i < 5 && browser.Shows("labelQuestion"); i++)
                browser.Answer(true);
            return browser;
        }

        private static Browser Start(string user, string domainIndex = "0")
        {
            Browser browser = new Browser();
            // The domain is posted as its index in the list, so "1" picks the second domain.
            browser.Post("btOK", "txtUsername", user, "Hidden_SelectedDomain", domainIndex);
            return browser;
        }

        /// <summary>
        /// Runs the test with the unlock choice and the temporary password mode switched off in the
        /// store's settings, which the service reads on each request; puts them back after.
        /// </summary>
        private static void WithoutUnlockChoiceAndTempPasswords(Action test)
        {
            // Only elements set exactly to true are changed; a setting already false stays as it
            // is.
            string file = Server.Server.StoreFile("Configuration.xml");
            string settings = File.ReadAllText(file);
            File.WriteAllText(file, settings.Replace("<ShowUnlockOption>true<", "<ShowUnlockOption>false<")
                .Replace("<EnableTempPasswordMode>true<", "<EnableTempPasswordMode>false<"));
            try
            {
                test();
            }
            finally
            {
                // Restores the old settings even when the test fails, so later tests see the store
                // unchanged.
                File.WriteAllText(file, settings);
            }
        }

        [Fact]
        public void ListsTheTrustedDomainsWithTheDefaultSelected()
        {
            Browser browser = new Browser();
            Assert.Contains("<option selected=\"selected\" value=\"CORP\">CORP</option>", browser.Html);
            Assert.Contains("<option value=\"SALES\">SALES</option>", browser.Html);
            Assert.Contains("Forgot your password", browser.Html);
            // A lower-case Domain in the query string still selects the upper-case option.
            Assert.Contains("<option selected=\"selected\" value=\"SALES\">", new Browser("/reset/_default.aspx?Domain=sales&User=dave").Html);
        }

        [Fact]
        public void HelpLinkOpensTheHelpPage()
        {
            // The help URL is taken from the page script's window.open call; it is root-relative,
            // so Browser can append it to the site address.
            string url = Regex.Match(new Browser().Html, "window.open\\('([^']+)'").Groups[1].Value;
            Assert.Equal("/vgoselfservicereset/help/web/reset.htm", url);
            Assert.Contains("Reset your password", new Browser(url).Html);

            // alice enrolled in German: her help link is the German folder's, which serves the page.
            url = Regex.Match(Start(@"CORP\alice").Html, "window.open\\('([^']+)'").Groups[1].Value;
            Assert.Equal("/vgoselfservicereset/help/web/de/reset.htm", url);
            Assert.Contains("Reset your password", new Browser(url).Html);
        }

        [Fact]
        public void EmptyUserNameIsRefused()
        {
            Browser browser = Start("");
            Assert.Contains("Enter your user name.", browser.Html);
            // A refused name keeps the user on the first step, so no question is rendered.
            Assert.False(browser.Shows("labelQuestion"));
        }

        [Fact]
        public void UnknownUserIsToldSo()
        {
            Assert.Contains("The user is unknown or has not enrolled", Start("nobody").Html);
        }

        [Fact]
        public void LockedOutUserIsToldSo()
        {
            Browser browser = Start(@"CORP\user06");
            Assert.Contains("Your account is locked out", browser.Html);
            // The user name box is still shown, so the user can enter another name.
            Assert.True(browser.Shows("txtUsername"));
        }

        [Fact]
        public void QuestionsComeOneAtATimeAndOnlyOptionalOnesCanBeSkipped()
        {
            // user02: one required question, then two optional ones.
            Browser browser = Start("user02");
            Assert.Contains("colour", browser.Question);
            // The first question is required, so no skip button is offered.
            Assert.False(browser.Shows("btSkip"));
            browser.Answer(true);
            Assert.True(browser.Shows("btSkip"));
            string skipped = browser.Question;
            // A skip posts no answer and must move on to a different question.
            browser.Post("btSkip");
            Assert.NotEqual(skipped, browser.Question);
            browser.Answer(true);
            // The test store shows the unlock choice.
            Assert.True(browser.Shows("rbUnlockAccount"));
            Assert.True(browser.Shows("btNext"));
        }

        [Fact]
        public void CancelReturnsToTheFirstStep()
        {
            Browser browser = Start("bob");
            Assert.True(browser.Shows("labelQuestion"));
            browser.Post("btCancel01");
            Assert.True(browser.Shows("txtUsername"));
            Assert.False(browser.Shows("labelQuestion"));
        }

        [Fact]
        public void MismatchedPasswordsAreRefused()
        {
            WithoutUnlockChoiceAndTempPasswords(() =>
            {
                Browser browser = PassQuiz("bob");
                // With the unlock choice off, passing the quiz leads straight to the password
                // form.
                Assert.False(browser.Shows("rbUnlockAccount"));
                browser.Post("btResetPassword", "txtNewPassword", "Bob#2025one", "txtConfirmPassword", "Bob#2025two");
                Assert.Contains("The passwords do not match.", browser.Html);
                // The refused pair must leave the old password in place, so a logon with either
                // new one fails.
                Assert.False(Server.Server.LogonUser("CORP", "bob", "Bob#2025one"));
            });
        }

        [Fact]
        public void PasswordThePolicyRefusesIsShownThenAGoodOneIsSet()
        {
            WithoutUnlockChoiceAndTempPasswords(() =>
            {
                Browser browser = PassQuiz("bob");
                browser.Post("btResetPassword", "txtNewPassword", "short", "txtConfirmPassword", "short");
                Assert.Contains("does not meet the password policy", browser.Html);
                // After a policy refusal the password form stays, so a second try posts from the
                // same page.
                Assert.True(browser.Shows("txtNewPassword"));
                browser.Post("btResetPassword", "txtNewPassword", "Bob#2025web", "txtConfirmPassword", "Bob#2025web");
                Assert.Contains("Your password was reset.", browser.Html);
                Assert.True(browser.Shows("imgSuccess"));
                Assert.True(Server.Server.LogonUser("CORP", "bob", "Bob#2025web"));
            });
        }

        [Fact]
        public void UnlockOnlyUnlocksTheAccount()
        {
            // user03 locked out in the stand-in domain's data (UF_LOCKOUT), put back after.
            string file = Environment.GetEnvironmentVariable("SSPR_DOMAIN_DATA");
            // The whole file is read first so the finally block can write it back unchanged.
            string data = File.ReadAllText(file);
            File.WriteAllText(file, data.Replace("user03\t1113\t0x0201", "user03\t1113\t0x0211"));
            try
            {
                Assert.False(Server.Server.LogonUser("CORP", "user03", "User03#2024"));
                Browser browser = PassQuiz("user03");
                // The choice page is kept so it can be posted again later, as a browser does after
                // Back.
                string choice = browser.Html;
                browser.Post("btNext", "ResetOrUnlock", "rbUnlockAccount");
                Assert.Contains("Your account was unlocked.", browser.Html);
                Assert.True(Server.Server.LogonUser("CORP", "user03", "User03#2024"));

                // Back to the choice and Next again: the finished reset is no longer in the session.
                browser.Html = choice;
                // Posting the old page again finds no reset in the session, so the site goes back
                // to the user name step.
                browser.Post("btNext", "ResetOrUnlock", "rbUnlockAccount");
                Assert.True(browser.Shows("txtUsername"));
            }
            finally
            {
                File.WriteAllText(file, data);
            }
        }

        [Fact]
        public void TemporaryPasswordModeShowsTheNewPassword()
        {
            // dave in SALES, the list's second domain; the test store is in temporary password mode.
            Browser browser = PassQuiz("dave", "1");
            // Picks a reset rather than an unlock; in temporary mode the page shows the generated
            // password.
            browser.Post("btNext", "ResetOrUnlock", "rbResetPassword");
            // The password is read from the bold text, and a logon in the second domain shows it
            // was really set.
            string password = Regex.Match(browser.Html, "temporary password is: <b>([^<]+)</b>").Groups[1].Value;
            Assert.True(Server.Server.LogonUser("SALES", "dave", password));
        }

        [Fact]
        public void FailedQuizOffersTryAgainUntilTheUserIsLockedOut()
        {
            // The test store locks a user out at the second failed quiz.
            Browser browser = Start("user07");
            browser.Answer(false);
            browser.Answer(false);
            Assert.Contains("did not verify your identity", browser.Html);
            Assert.True(browser.Shows("btTryAgain"));

            // Try again returns to the first step and the name is entered anew, starting a second
            // quiz.
            browser.Post("btTryAgain");
            browser.Post("btOK", "txtUsername", "user07");
            browser.Answer(false);
            browser.Answer(false);
            Assert.Contains("did not verify your identity", browser.Html);
            // The second failure locks the user out, so no Try again button is offered.
            Assert.False(browser.Shows("btTryAgain"));
        }

        [Fact]
        public void WarnsWhenThePasswordChangeServiceIsStopped()
        {
            string file = Environment.GetEnvironmentVariable("SSPR_DOMAIN_DATA");
            string data = File.ReadAllText(file);
            File.WriteAllText(file, data.Replace("SSPRChangePasswordSvc\t4", "SSPRChangePasswordSvc\t1"));
            try
            {
                // A fresh load of the first page is enough to show the warning.
                Browser browser = new Browser();
                Assert.Contains("The password reset service is not running.", browser.Html);
                Assert.True(browser.Shows("imgWarning"));
                // Without the user name box no reset can be started.
                Assert.False(browser.Shows("txtUsername"));
            }
            finally
            {
                File.WriteAllText(file, data);
            }
        }
    }
}
