/*
 * Runs whole resets through the Server helpers: start, two right answers, then a Finish whose mode
 * each test varies. The modes are setting a new password, a password the policy refuses and that
 * is then retried, an unlock that sets no password, and a temporary password the service makes.
 * Each test proves the account's final state with a logon using the resulting password. The first
 * test also waits for mail and syslog alerts and reads the stored events from Events.xml.
 */
using System.IO;
using Tests.ResetSvc;
using Xunit;

namespace Tests.Server
{
    /// <summary>
    /// Whole resets through the PasswordReset web service, as the reset site makes them.
    /// </summary>
    public class ResetTests
    {
        [Fact]
        public void FullResetSetsThePasswordMailsTheAlertsAndStoresTheEvent()
        {
            Listener mail = Server.Mail, syslog = Server.Syslog;
            PasswordReset client = Server.Client();
            // alice enrolled in German: the service answers her language and asks in it.
            ResetOperationResult start = client.resetPasswordStart(new ResetStartRequest { Label = @"CORP\alice", IPAddress = "10.0.0.7", Language = "en-us" });
            Assert.True(start.Succeeded, start.ResultInfo);
            // Item carries the language the session will use: "de", the enrolled one, not the
            // "en-us" that was asked for.
            Assert.Equal("de", start.Item.ToString());
            Assert.NotNull(syslog.WaitFor(@"User 'CORP\alice' started a reset session."));

            SystemQuestion first = Server.Answer(client, true);
            // Either question may come first, so the text is checked against both German
            // questions.
            Assert.Contains(first.QuestionText, new[] { "Was ist Ihre Lieblingsfarbe?", "In welcher Stadt sind Sie geboren?" });
            Assert.Equal(ResetState.WaitForAnswer, Server.State(client));
            Server.Answer(client, true);
            Assert.Equal(ResetState.CleanupSuccess, Server.State(client));

            ResetOperationResult finish = Server.Finish(client, "Alice#2025new");
            Assert.True(finish.Succeeded, finish.ResultInfo);
            // An ErrorCode of 0 together with ResetSuccess means the password was set.
            Assert.Equal(0, finish.ErrorCode);
            Assert.Equal(ResetState.ResetSuccess, Server.State(client));
            Assert.True(Server.LogonUser("CORP", "alice", "Alice#2025new"));

            Assert.NotNull(mail.WaitFor(@"CORP\alice reset the password"));
            Assert.NotNull(mail.WaitFor("alice@corp.example.com"));
            Assert.NotNull(syslog.WaitFor(@"User 'CORP\alice' successfully reset his/her password."));
            string events = File.ReadAllText(Server.StoreFile("Events.xml"));
            Assert.Contains("<State>Password_Change_Done</State>", events);
            Assert.Contains("<HostAddress>10.0.0.7</HostAddress>", events);
            // 0001-01-01 is how DateTime.MinValue is written, so its absence shows an end time was
            // stored for the session.
            Assert.DoesNotContain("<SessionEnd>0001-01-01", events);
        }

        [Fact]
        public void PasswordThePolicyRefusesCanBeRetried()
        {
            PasswordReset client = Server.Start(@"CORP\bob");
            Server.Answer(client, true);
            Server.Answer(client, true);

            // The call succeeds but ErrorCode is 10, and the state stays CleanupSuccess. That lets
            // Finish be called again on the same session with another password.
            ResetOperationResult refused = Server.Finish(client, "short");
            Assert.True(refused.Succeeded, refused.ResultInfo);
            Assert.Equal(10, refused.ErrorCode);
            Assert.Equal(ResetState.CleanupSuccess, Server.State(client));

            ResetOperationResult retry = Server.Finish(client, "Bob#2025new");
            Assert.Equal(0, retry.ErrorCode);
            Assert.Equal(ResetState.ResetSuccess, Server.State(client));
            Assert.True(Server.LogonUser("CORP", "bob", "Bob#2025new"));
        }

        [Fact]
        public void UnlockOnlyUnlocksAndKeepsThePassword()
        {
            // The logon fails before the session and succeeds afterwards with the same password.
            // Finish passes a null password with the third argument set, and the session ends in
            // AccountUnlocked.
            Assert.False(Server.LogonUser("CORP", "carol", "Carol#2024"));
            PasswordReset client = Server.Start(@"CORP\carol");
            Server.Answer(client, true);
            Server.Answer(client, true);

            ResetOperationResult finish = Server.Finish(client, null, true);
            Assert.Equal(0, finish.ErrorCode);
            Assert.Equal(ResetState.AccountUnlocked, Server.State(client));
            Assert.True(Server.LogonUser("CORP", "carol", "Carol#2024"));
        }

        [Fact]
        public void TemporaryPasswordModeMakesAndSetsAPassword()
        {
            // dave by UPN, in the trusted domain.
            PasswordReset client = Server.Start("dave@sales.example.com");
            Server.Answer(client, true);
            Server.Answer(client, true);

            // An empty password makes the service create one. Item holds a ServiceResult whose
            // TempPassword, at least eight characters long, logs on in SALES.
            ResetOperationResult finish = Server.Finish(client, "");
            ServiceResult result = (ServiceResult)finish.Item;
            Assert.Equal(0, result.Status);
            Assert.True(result.TempPassword.Length >= 8);
            Assert.True(Server.LogonUser("SALES", "dave", result.TempPassword));
        }
    }
}
