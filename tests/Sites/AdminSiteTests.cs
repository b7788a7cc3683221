using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using Xunit;

namespace Tests.Sites
{
    /// <summary>
    /// The admin site driven as an administrator's browser drives it: a page is fetched, then its
    /// form is posted back with its view state, event validation and the changed fields.
    /// </summary>
    public class AdminSiteTests
    {
        private static readonly string Base = "http://127.0.0.1:" + (Environment.GetEnvironmentVariable("SSPR_PORT_BASE") ?? "8080");
        private const string P = "ctl00$contentMain$";
        private readonly HttpClient m_client = new HttpClient(new HttpClientHandler { CookieContainer = new CookieContainer() });

        private string Get(string page)
        {
            HttpResponseMessage response = m_client.GetAsync(Base + "/admin/" + page).Result;
            string html = response.Content.ReadAsStringAsync().Result;
            Assert.True(response.IsSuccessStatusCode, html);
            return html;
        }

        /// <summary>
        /// Posts the page's form: its fields as the browser holds them, changed by name/value
        /// pairs (a null value leaves the field out, as an unchecked box).
        /// </summary>
        private string Post(string page, string html, params string[] changes)
        {
            Dictionary<string, List<string>> fields = Fields(html);
            for (int i = 0; i < changes.Length; i += 2)
            {
                fields.Remove(changes[i]);
                if (changes[i + 1] != null)
                    fields[changes[i]] = changes[i + 1].Split('|').ToList();
            }
            List<KeyValuePair<string, string>> form = fields.SelectMany(f => f.Value.Select(v => new KeyValuePair<string, string>(f.Key, v))).ToList();
            HttpResponseMessage response = m_client.PostAsync(Base + "/admin/" + page, new FormUrlEncodedContent(form)).Result;
            string result = response.Content.ReadAsStringAsync().Result;
            Assert.True(response.IsSuccessStatusCode, result);
            return result;
        }

        private static Dictionary<string, List<string>> Fields(string html)
        {
            Dictionary<string, List<string>> fields = new Dictionary<string, List<string>>();
            foreach (Match input in Regex.Matches(html, "<input[^>]*>"))
            {
                string type = Attribute(input.Value, "type");
                if (type == "submit" || type == "button" || (type == "checkbox" && !input.Value.Contains("checked")))
                    continue;
                fields[Attribute(input.Value, "name")] = new List<string> { type == "checkbox" ? "on" : WebUtility.HtmlDecode(Attribute(input.Value, "value") ?? "") };
            }
            foreach (Match select in Regex.Matches(html, "<select[^>]*name=\"([^\"]*)\"[^>]*>(.*?)</select>", RegexOptions.Singleline))
                fields[select.Groups[1].Value] = Options(select.Value).Where(o => o.Selected).Select(o => o.Value).ToList();
            return fields;
        }

        private static string Attribute(string tag, string name)
        {
            Match m = Regex.Match(tag, " " + name + "=\"([^\"]*)\"");
            return m.Success ? m.Groups[1].Value : null;
        }

        private class Option { public string Value, Text; public bool Selected; }

        private static List<Option> Options(string select)
        {
            return Regex.Matches(select, "<option([^>]*)>([^<]*)</option>").Cast<Match>().Select(m => new Option {
                Value = WebUtility.HtmlDecode(Attribute(m.Groups[1].Value, "value")), Text = WebUtility.HtmlDecode(m.Groups[2].Value),
                Selected = m.Groups[1].Value.Contains("selected") }).ToList();
        }

        private static List<Option> List(string html, string id)
        {
            return Options(Regex.Match(html, "<select[^>]*id=\"(ctl00_contentMain_)?" + id + "\".*?</select>", RegexOptions.Singleline).Value);
        }

        private static string Value(string html, string name)
        {
            return Fields(html)[name][0];
        }

        private static string Message(string html)
        {
            return WebUtility.HtmlDecode(Regex.Match(html, "id=\"ctl00_contentMain_labelMessage\"[^>]*>([^<]*)<").Groups[1].Value);
        }

        /// <summary>
        /// Calls a method of the PasswordReset web service (SOAP) and returns its result's text.
        /// </summary>
        private string CallReset(string method, string args)
        {
            string body = "<?xml version=\"1.0\" encoding=\"utf-8\"?><soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\"><soap:Body>"
                + "<" + method + " xmlns=\"http://www.dorvinor.com/\">" + args + "</" + method + "></soap:Body></soap:Envelope>";
            StringContent content = new StringContent(body, System.Text.Encoding.UTF8, "text/xml");
            content.Headers.Add("SOAPAction", "\"http://www.dorvinor.com/" + method + "\"");
            string result = m_client.PostAsync(Base + "/webservices/PasswordReset.asmx", content).Result.Content.ReadAsStringAsync().Result;
            return Regex.Match(result, "<" + method + "Result>([^<]*)<").Groups[1].Value;
        }

        [Fact]
        public void SettingsAreShownAndValuesTheValidatorsRefuseAreNotSaved()
        {
            string html = Get("settings.aspx");
            string success = Value(html, P + "txtSuccess");
            Assert.Matches("^-?[0-9]+$", success);

            string result = Post("settings.aspx", html, P + "txtSuccess", "ten", P + "btSubmit", "Submit");
            Assert.Equal("Enter a number for the authentication success level.", Message(result));

            result = Post("settings.aspx", html, P + "txtUserEmailFormat", "([a-z]+@corp", P + "btSubmit", "Submit");
            Assert.StartsWith("The regular expression is not valid.", Message(result));

            Assert.Equal(success, Value(Get("settings.aspx"), P + "txtSuccess"));
        }

        [Fact]
        public void SavedSettingsAreShownAgainAndTheResetServiceUsesThem()
        {
            string html = Get("settings.aspx");
            string deferrals = Value(html, P + "txtDeferCount");
            string changed = (int.Parse(deferrals) + 2).ToString();
            try
            {
                string result = Post("settings.aspx", html, P + "txtDeferCount", changed, P + "btSubmit", "Submit");
                Assert.Equal("The settings were saved.", Message(result));
                Assert.Equal(changed, Value(Get("settings.aspx"), P + "txtDeferCount"));
                Assert.Equal(changed, CallReset("GetForceByPassCount", ""));
            }
            finally
            {
                Post("settings.aspx", Get("settings.aspx"), P + "txtDeferCount", deferrals, P + "btSubmit", "Submit");
            }
        }

        [Fact]
        public void ExcludedUsersFoundInBothDomainsAndSavedAreExcludedFromReset()
        {
            string editor = Get("excludedUsersEditor.aspx");
            editor = Post("excludedUsersEditor.aspx", editor, "btSearch", "Search");
            List<string> found = List(editor, "lbACL").Select(o => o.Value).ToList();
            Assert.Contains("G:CORP\\Helpdesk", found);
            Assert.Contains("G:SALES\\Sales Team", found);
            Assert.DoesNotContain(found, v => v.StartsWith("U:"));

            editor = Post("excludedUsersEditor.aspx", editor, "ckShowUsers", "on", "__EVENTTARGET", "ckShowUsers");
            found = List(editor, "lbACL").Select(o => o.Value).ToList();
            Assert.Contains("G:CORP\\Helpdesk", found);
            string dave = found.Single(v => v.StartsWith("U:SALES\\") && v.Contains("Dave"));

            // The editor's OK and the settings page's script append the entries to the hidden field.
            string html = Get("settings.aspx");
            string excluded = Value(html, "ExcludedUsers_value");
            Assert.False(CallReset("IsExcluded", "<user>CORP\\bob</user>") == "true");
            try
            {
                string added = string.Join(",", new[] { excluded, "G:CORP\\Helpdesk", dave }.Where(e => e != ""));
                string result = Post("settings.aspx", html, "ExcludedUsers_value", added, P + "btSubmit", "Submit");
                Assert.Equal("The settings were saved.", Message(result));
                List<Option> shown = List(Get("settings.aspx"), "lbExcludedUsers");
                Assert.Contains(shown, o => o.Text == "CORP\\Helpdesk" && o.Value == "G:CORP\\Helpdesk");
                Assert.Contains(shown, o => o.Value == dave && o.Text == dave.Substring(2));

                Assert.Equal("true", CallReset("IsExcluded", "<user>CORP\\bob</user>"));
                Assert.Equal("true", CallReset("IsExcluded", "<user>SALES\\dave</user>"));
                Assert.Equal("false", CallReset("IsExcluded", "<user>CORP\\alice</user>"));
            }
            finally
            {
                Post("settings.aspx", Get("settings.aspx"), "ExcludedUsers_value", excluded, P + "btSubmit", "Submit");
            }
        }
    }
}
