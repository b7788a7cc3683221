/*
 * Drives the Enrollment SOAP service through its generated client, with each test opening a
 * session for "root" inside a RootEnrolment scope. Start points the client at the local server,
 * gives it a cookie container that later calls on the same client reuse, and begins an EnrollUser
 * activity. The first test walks through the session's opening stage and state, the connector
 * logon, the answer checks and the refused early finish, then cancels. The second test adds
 * question ACL entries to Questions.xml before starting. It then reads how the interview
 * parameters change for root and for a Staff member who re-enrols.
 */
using System;
using System.Net;
using System.Xml.Linq;
using Tests.EnrollSvc;
using Tests.Sites;
using Xunit;

namespace Tests.Server
{
    /// <summary>
    /// The Enrollment web service's rules, over SOAP as the enrolment site calls it.
    /// </summary>
    public class EnrollServiceTests
    {
        /// <summary>
        /// Returns a client that is already inside a started enrolment. Every later call in a test
        /// goes through this same client and its cookie container.
        /// </summary>
        private static Enrollment Start()
        {
            Enrollment client = new Enrollment();
            client.Url = "http://127.0.0.1:" + Server.Base + "/webservices/Enrollment.asmx";
            client.CookieContainer = new CookieContainer();
            EnrollmentOperation start = client.StartEnrollment("root", EnrollmentActivity.EnrollUser, "", "");
            // The assertion message is the service's ResultInfo, so a failed start reports the
            // service's own reason.
            Assert.True(start.Succeeded, start.Result.ResultInfo);
            return client;
        }

        [Fact]
        public void RequiredQuestionsCannotBeSkippedNorTheEnrolmentFinishedEarly()
        {
            // The RootEnrolment is disposed when the block ends, after the session has been
            // cancelled.
            using (new RootEnrolment())
            {
                Enrollment client = Start();
                EnrollmentSessionData status = (EnrollmentSessionData)client.GetEnrollmentSessionStatus().Item;
                Assert.Equal(EnrollmentStage.LowLevelAccess, status.SessionStage);
                Assert.Equal(EnrollmentState.InterviewInProgress, status.SessionState);
                // No connector is configured here, so the logon fails and names that as the cause
                // rather than checking the credentials.
                EnrollmentOperation logon = client.AuthenticateToConnector("root", "Root#2024");
                Assert.False(logon.Succeeded);
                Assert.Equal("No connector is configured.", logon.Result.ResultInfo);

                SystemQuestion first = (SystemQuestion)client.GetNextQuestion().Item;
                Assert.True(first.Required);
                // The refusals come before the accepted answer because the current question moves
                // on once it is answered. Skip is refused on a Required question, and a freshly
                // made GUID is refused because it is not the current question's.
                EnrollmentOperation skip = client.AnswerQuestion(new EnrollmentAnswer { GUID = first.GUID, Skip = true });
                Assert.Equal("A required question cannot be skipped.", skip.Result.ResultInfo);
                EnrollmentOperation other = client.AnswerQuestion(new EnrollmentAnswer { GUID = Guid.NewGuid(), Answer = "blue" });
                Assert.Equal("The question answered is not the current question.", other.Result.ResultInfo);
                Assert.True(client.AnswerQuestion(new EnrollmentAnswer { GUID = first.GUID, Answer = "blue" }).Succeeded);

                // One answer does not complete the interview, so finishing is refused. Cancelling
                // then ends the session: the status call fails, and root is still not enrolled, so
                // nothing was stored.
                EnrollmentOperation finish = client.FinishEnrollment();
                Assert.Equal("The enrolment is not complete.", finish.Result.ResultInfo);
                Assert.True(client.CancelEnrollment().Succeeded);
                Assert.False(client.GetEnrollmentSessionStatus().Succeeded);
                Assert.False(client.IsUserEnrolled("root"));
            }
        }

        [Fact]
        public void QuestionsTheAclDeniesOrTheSiteRemovesAreLeftOut()
        {
            using (RootEnrolment store = new RootEnrolment())
            {
                // Staff (alice, bob, carol) may not use the pet question; only root may use the food one.
                store.Edit("Questions.xml", doc => doc.Root.Add(
                    new XElement("QuestionAcl", new XElement("GUID", "33333333-3333-3333-3333-333333333333"), new XElement("Domain", "CORP"),
                        new XElement("Description", "Staff"), new XElement("SecurityType", "Group"), new XElement("AceType", "Deny")),
                    new XElement("QuestionAcl", new XElement("GUID", "44444444-4444-4444-4444-444444444444"), new XElement("Domain", "CORP"),
                        new XElement("Description", "Site Account"), new XElement("SecurityType", "User"), new XElement("AceType", "Allow"))));
                // The session starts after the edit, so the interview parameters are read with
                // both ACL entries in place.
                Enrollment client = Start();
                EnrollmentInterviewParameters parameters = (EnrollmentInterviewParameters)client.GetInterviewParameters().Item;
                Assert.Equal("", parameters.ConnectorName);
                // The five counts go into one array so a single assertion compares them in order;
                // each is 2 for root.
                Assert.Equal(new[] { 2, 2, 2, 2, 2 }, new[] { parameters.TotalRequiredQuestions, parameters.MinRequiredQuestions,
                    parameters.UserSuppliedRequiredQuestions, parameters.TotalOptionalQuestions, parameters.UserSuppliedOptionalQuestions });

                // Removing the food question for security leaves root one optional question
                // instead of two.
                Assert.True(client.RemoveQuestionForSecurity(new SystemQuestion { GUID = new Guid("44444444-4444-4444-4444-444444444444") }).Succeeded);
                parameters = (EnrollmentInterviewParameters)client.GetInterviewParameters().Item;
                Assert.Equal(1, parameters.TotalOptionalQuestions);
                client.CancelEnrollment();

                // bob is in Staff: the pet question is denied him, the food question not allowed him.
                Enrollment bob = new Enrollment { Url = client.Url, CookieContainer = new CookieContainer() };
                // The start result is not checked; the optional count alone shows the ACL effect.
                // It is 2 for root and 0 for bob, because one entry denies his group and the other
                // allows only root's account.
                bob.StartEnrollment(@"CORP\bob", EnrollmentActivity.ReenrollUser, "", "");
                Assert.Equal(0, ((EnrollmentInterviewParameters)bob.GetInterviewParameters().Item).TotalOptionalQuestions);
                bob.CancelEnrollment();
            }
        }
    }
}
