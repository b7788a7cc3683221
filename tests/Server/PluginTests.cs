using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using Tests.ResetSvc;
using Tests.Sites;
using Xunit;
using AdminSvc = Tests.AdminSvc;

namespace Tests.Server
{
    /// <summary>
    /// The plug-ins of the web services' plug-in folder: the stand-in connector (stubs/StubConnector,
    /// its user jwhite is CORP\user28's name there) and the stand-in validator
    /// (stubs/StubValidator, which holds CORP\user27's employee number for question 5555...).
    /// </summary>
    public class PluginTests
    {
        /// <summary>
        /// Configures the connector as the administrator does, in the service's stored
        /// configuration. A configured connector takes over every reset and enrolment, so the
        /// store's files are put back when the result is disposed.
        /// </summary>
        private static RootEnrolment Connector()
        {
            RootEnrolment store = new RootEnrolment();
            store.Edit("Configuration.xml", doc => doc.Root.Element("ResetServiceParameters").SetElementValue("ConnectorAssembly", "StubConnector.dll"));
            return store;
        }

        private static string Answer(PasswordReset client, string answer)
        {
            ResetOperationResult next = client.resetUserQuestion(new ResetNextQuestionRequest());
            Assert.True(next.Succeeded, next.ResultInfo);
            Assert.True(client.resetUserAnswer(new ResetAnswerQuestionRequest { Answer = answer }).Succeeded);
            return ((SystemQuestion)next.Item).QuestionText;
        }

        [Fact]
        public void ResetThroughTheConfiguredConnector()
        {
            using (Connector())
            {
                // The connector's questions, its score: -10 + 5 stays under the success level.
                PasswordReset client = Server.Start(@"CORP\user28");
                Assert.Equal("What is the number on your building badge?", Answer(client, "B-0000"));
                Assert.Equal(ResetState.WaitForAnswer, Server.State(client));
                Assert.Equal("On which floor is your desk?", Answer(client, "seventh"));
                Assert.Equal(ResetState.CleanupSoftFail, Server.State(client));

                client = Server.Start(@"CORP\user28");
                Answer(client, "B-3030");
                Answer(client, "Seventh");
                Assert.Equal(ResetState.CleanupSuccess, Server.State(client));
                Assert.True(Server.Finish(client, "User28#2025").Succeeded);
                Assert.True(Server.LogonUser("CORP", "user28", "User28#2025"));
            }
            // Without the connector user28, who enrolled no answers here, cannot start.
            Assert.False(Server.Client().resetPasswordStart(new ResetStartRequest { Label = @"CORP\user28" }).Succeeded);
        }

        /// <summary>
        /// Gets a page of the sites, or posts its form (its view state) with the fields and the
        /// button or event target, as a browser does; returns the page's text.
        /// </summary>
        private static string Post(HttpClient http, string path, ref string page, params string[] fields)
        {
            string url = "http://127.0.0.1:" + Server.Base + path;
            if (page == null)
                return page = http.GetStringAsync(url).Result;
            List<KeyValuePair<string, string>> form = new List<KeyValuePair<string, string>>();
            foreach (Match hidden in Regex.Matches(page, "name=\"(__VIEWSTATE|__EVENTVALIDATION)\"[^>]*value=\"([^\"]*)\""))
                form.Add(new KeyValuePair<string, string>(hidden.Groups[1].Value, WebUtility.HtmlDecode(hidden.Groups[2].Value)));
            for (int i = 0; i < fields.Length; i += 2)
                form.Add(new KeyValuePair<string, string>(fields[i], fields[i + 1]));
            page = http.PostAsync(url, new FormUrlEncodedContent(form)).Result.Content.ReadAsStringAsync().Result;
            return WebUtility.HtmlDecode(Regex.Replace(page, "<[^>]*>", " "));
        }

        private const string EnrollPage = "/enroll/EnrollUser.aspx";

        [Fact]
        public void EnrolmentAsksForTheConnectorCredentialsFirst()
        {
            using (Connector())
            {
                HttpClient http = new HttpClient(new HttpClientHandler { CookieContainer = new CookieContainer() });
                string page = null;
                Post(http, EnrollPage, ref page);
                string text = Post(http, EnrollPage, ref page, "txtEmail", "", "lbLanguages", "en-us", "btStart", "x");
                Assert.Contains("Log on to StubConnector with your user name and password.", text);
                Assert.DoesNotContain("What is your favourite colour?", text);

                text = Post(http, EnrollPage, ref page, "txtUsername", "jwhite", "txtPassword", "Conn#2025", "btAuthenticate", "x");
                Assert.Contains("The user name or password is wrong.", text);

                text = Post(http, EnrollPage, ref page, "txtUsername", "jwhite", "txtPassword", "Conn#2024", "btAuthenticate", "x");
                Assert.DoesNotContain("The user name or password is wrong.", text);
                Assert.Contains("What is your favourite colour?", text);
            }
        }

        [Fact]
        public void ValidatorsAreOfferedAsAnswerSources()
        {
            AdminSvc.Administration admin = new AdminSvc.Administration();
            admin.Url = "http://127.0.0.1:" + Server.Base + "/webservices/Administration.asmx";
            AdminSvc.RequestResult result = admin.ExecuteRequest(new AdminSvc.ValidatorInfoRequest());
            Assert.True(result.Succeeded, result.ErrorMessage);
            Assert.Equal(new[] { "StubValidator.dll|Employee number (HR system)" }, (string[])result.Item);

            // The questions page offers it, and shows it chosen for the question that names it.
            HttpClient http = new HttpClient(new HttpClientHandler { CookieContainer = new CookieContainer() });
            string page = null;
            Post(http, "/admin/questions.aspx", ref page);
            Post(http, "/admin/questions.aspx", ref page, "__EVENTTARGET", "ctl00$contentMain${55555555-5555-5555-5555-555555555555}");
            Assert.Contains("<option selected=\"selected\" value=\"StubValidator.dll\">Employee number (HR system)</option>", page);
        }

        [Fact]
        public void ValidatorChecksTheAnswerToItsQuestion()
        {
            PasswordReset client = Server.Start(@"CORP\user27");
            Assert.Equal("What is your employee number?", Answer(client, "E-0000"));
            Assert.Equal(ResetState.CleanupSoftFail, Server.State(client));

            client = Server.Start(@"CORP\user27");
            Answer(client, "E-2727");
            Assert.Equal(ResetState.CleanupSuccess, Server.State(client));
            client.resetUserCancel();
        }
    }
}
