/*
 * Runs reset sessions through the Server helpers to check how the quiz ends. Two failed attempts
 * lock a user out and raise syslog and mail alerts. A skipped optional question is replaced by a
 * different one. Cancel and time-out each close the session, and unknown or unenrolled users are
 * turned away when they try to start.
 */
using System.Collections.Generic;
using System.IO;
using Tests.ResetSvc;
using Xunit;

namespace Tests.Server
{
    /// <summary>
    /// The reset quiz's rules and its other ends: decline and lockout, skip, cancel, time-out and
    /// the users who cannot start.
    /// </summary>
    public class QuizTests
    {
        [Fact]
        public void WrongAnswersDeclineAndLockOutAfterTheConfiguredCount()
        {
            Listener mail = Server.Mail, syslog = Server.Syslog;
            PasswordReset client = Server.Client();
            // Each attempt is two wrong answers ending in CleanupSoftFail. The user is not locked
            // before either attempt but is locked after the second, so two failures reach the
            // lockout.
            for (int attempt = 1; attempt <= 2; attempt++)
            {
                Assert.False(client.IsLockedOut(@"CORP\user01"));
                client.resetPasswordStart(new ResetStartRequest { Label = @"CORP\user01" });
                // "Paris" is case sensitive: "wrong" fails either question.
                Server.Answer(client, false);
                Server.Answer(client, false);
                Assert.Equal(ResetState.CleanupSoftFail, Server.State(client));
                // Cancelling lets the next loop pass start a fresh session on the same client.
                client.resetUserCancel();
            }
            Assert.True(client.IsLockedOut(@"CORP\user01"));
            Assert.NotNull(syslog.WaitFor(@"User 'CORP\user01' has been locked out!"));
            Assert.NotNull(mail.WaitFor(@"CORP\user01 failed a password reset"));
            Assert.NotNull(mail.WaitFor(@"CORP\user01 is locked out"));
        }

        [Fact]
        public void SkipMovesToAnotherOptionalQuestion()
        {
            PasswordReset client = Server.Start(@"CORP\user02");
            Assert.True(Server.Answer(client, true).Required);
            Assert.Equal(ResetState.WaitForAnswer, Server.State(client));
            SystemQuestion skipped = Server.Answer(client, false, true);
            Assert.Equal(ResetState.WaitForAnswer, Server.State(client));
            SystemQuestion next = Server.Answer(client, true);
            // Comparing GUIDs shows the skip did not bring the same question back. After the
            // required and the replacement answers, the session reaches CleanupSuccess.
            Assert.NotEqual(skipped.GUID, next.GUID);
            Assert.Equal(ResetState.CleanupSuccess, Server.State(client));
        }

        [Fact]
        public void CancelEndsTheSessionAndTimeoutStoresIt()
        {
            PasswordReset client = Server.Start(@"CORP\user03");
            Assert.Equal(ResetState.WaitForAnswer, Server.State(client));
            Assert.True(client.resetUserCancel().Succeeded);
            // After cancel, the same client reports NotStarted, so no session is left open.
            Assert.Equal(ResetState.NotStarted, Server.State(client));

            client = Server.Start(@"CORP\user03");
            // A time-out ends the session: asking for another question fails, and Events.xml
            // records the session as Request_Canceled.
            Assert.True(client.resetUserTimeout().Succeeded);
            Assert.False(client.resetUserQuestion(new ResetNextQuestionRequest()).Succeeded);
            Assert.Contains("<State>Request_Canceled</State>", File.ReadAllText(Server.StoreFile("Events.xml")));
        }

        [Fact]
        public void UnknownAndUnenrolledUsersCannotStart()
        {
            PasswordReset client = Server.Client();
            // The two refusals differ. An unknown user gets the exception name in ResultInfo,
            // while an unenrolled user gets USER_NOT_FOUND followed by the label.
            ResetOperationResult unknown = client.resetPasswordStart(new ResetStartRequest { Label = @"CORP\nobody" });
            Assert.False(unknown.Succeeded);
            Assert.Contains("UserNotEnrolledException", unknown.ResultInfo);
            ResetOperationResult unenrolled = client.resetPasswordStart(new ResetStartRequest { Label = @"CORP\user04" });
            Assert.False(unenrolled.Succeeded);
            Assert.Equal(@"USER_NOT_FOUND:CORP\user04", unenrolled.ResultInfo);
        }
    }
}
