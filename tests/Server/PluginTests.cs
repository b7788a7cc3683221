using System;
using System.Xml;
using Tests.ResetSvc;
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
        /// configuration; "" removes it. A configured connector takes over every reset, so
        /// each test that sets one sets "" again.
        /// </summary>
        private static void SetConnector(string assembly)
        {
            string file = Server.StoreFile("Configuration.xml");
            XmlDocument doc = new XmlDocument();
            doc.Load(file);
            XmlNode parameters = doc.SelectSingleNode("/Configuration/ResetServiceParameters");
            XmlNode node = parameters.SelectSingleNode("ConnectorAssembly");
            if (node != null)
                parameters.RemoveChild(node);
            if (assembly != "")
                parameters.AppendChild(doc.CreateElement("ConnectorAssembly")).InnerText = assembly;
            doc.Save(file);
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
            SetConnector("StubConnector.dll");
            try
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
            finally
            {
                SetConnector("");
            }
            // Without the connector user28, who enrolled no answers here, cannot start.
            Assert.False(Server.Client().resetPasswordStart(new ResetStartRequest { Label = @"CORP\user28" }).Succeeded);
        }

        [Fact]
        public void ValidatorsAreOfferedAsAnswerSources()
        {
            AdminSvc.Administration admin = new AdminSvc.Administration();
            admin.Url = "http://127.0.0.1:" + Server.Base + "/webservices/Administration.asmx";
            AdminSvc.RequestResult result = admin.ExecuteRequest(new AdminSvc.ValidatorInfoRequest());
            Assert.True(result.Succeeded, result.ErrorMessage);
            Assert.Equal(new[] { "StubValidator.dll|Employee number (HR system)" }, (string[])result.Item);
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
