/*
 * Drives the Administration web service through its generated client: each request object goes
 * through ExecuteRequest, and the typed answer in RequestResult.Item is cast by the caller. Tests
 * that change the store first snapshot a store file's text and write it back in a finally block,
 * so a failing assertion still leaves the file intact for the other tests. One test also runs a
 * reset through the reset service to see a changed setting take effect.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Tests.AdminSvc;
using Xunit;
using Reset = Tests.ResetSvc;

namespace Tests.Server
{
    /// <summary>
    /// The Administration web service's management requests, sent as the admin and reset pages
    /// send them. Each test puts back the store files it changes.
    /// </summary>
    public class AdministrationTests
    {
        /// <summary>
        /// Every request sent through this helper must succeed; a failure fails the test, with the
        /// service's error message as the assertion text.
        /// </summary>
        static RequestResult Execute(ManagementRequest request)
        {
            Administration admin = new Administration();
            admin.Url = "http://127.0.0.1:" + Server.Base + "/webservices/Administration.asmx";
            RequestResult result = admin.ExecuteRequest(request);
            Assert.True(result.Succeeded, result.ErrorMessage);
            return result;
        }

        /// <summary>
        /// The cast holds only for question search criteria, which the service answers with a
        /// SystemQuestion array.
        /// </summary>
        static SystemQuestion[] Questions(QuestionSearchCriteria criteria)
        {
            return (SystemQuestion[])Execute(new QuestionsInfoRequest { Item = criteria }).Item;
        }

        static User[] Users(UserSearchCriteria criteria)
        {
            return (User[])Execute(new UsersInfoRequest { Item = criteria }).Item;
        }

        [Fact]
        public void ParametersAreModifiedAndTheResetUsesTheNewSuccessLevel()
        {
            // The snapshot is taken before any change, so the finally block can restore the
            // parameters exactly.
            string file = Server.StoreFile("Configuration.xml");
            string stored = File.ReadAllText(file);
            try
            {
                ResetServiceParameters parameters = (ResetServiceParameters)Execute(new ParametersInfoRequest()).Item;
                // The test relies on the stored starting level of 10.
                Assert.Equal(10, parameters.AuthenticationSuccessLevel);

                // As the settings page sends them: only its fields are set and applied.
                ModifyServiceParametersRequest request = new ModifyServiceParametersRequest();
                // BasicParameters limits the change to the settings page's fields; SyslogServer is
                // not set here and keeps its stored value, as checked below.
                request.ParametersFilter = ModifyServiceParametersFilter.BasicParameters;
                request.Parameters = new ResetServiceParameters
                {
                    AuthenticationSuccessLevel = 15, AuthenticationFailureLevel = -15, UserLockoutCount = 2,
                    UserLockoutHours = 1, ByPassForceEnrollmentCount = 4, ShowUnlockOption = true,
                    EnableTempPasswordMode = true, UserEmailFormat = "", ExcludedUsersList = @"G:CORP\Helpdesk"
                };
                Execute(request);

                parameters = (ResetServiceParameters)Execute(new ParametersInfoRequest()).Item;
                Assert.Equal(15, parameters.AuthenticationSuccessLevel);
                Assert.Equal(4, parameters.ByPassForceEnrollmentCount);
                Assert.Equal(@"G:CORP\Helpdesk", parameters.ExcludedUsersList);
                Assert.Equal("127.0.0.1", parameters.SyslogServer);

                // bob's two required answers score 10: no longer enough.
                Reset.PasswordReset client = Server.Start(@"CORP\bob");
                Server.Answer(client, true);
                Server.Answer(client, true);
                Assert.Equal(Reset.ResetState.WaitForAnswer, Server.State(client));
                Server.Answer(client, true);
                Assert.Equal(Reset.ResetState.CleanupSuccess, Server.State(client));
                client.resetUserCancel();
            }
            finally
            {
                File.WriteAllText(file, stored);
            }
        }

        [Fact]
        public void AclSearchFindsGroupsAndUsersOfEveryDomain()
        {
            // The filter "a" matches names containing that letter in every domain; each hit is
            // turned into a Type:Domain\Name string and sorted.
            SSPRAcl[] acl = (SSPRAcl[])Execute(new AclInfoRequest { Item = new AclSearchForAllDomain { Filter = "a" } }).Item;
            string[] found = acl.Select(a => a.SecurityType + ":" + a.Domain + "\\" + a.Description).OrderBy(s => s).ToArray();
            Assert.Contains(@"Group:CORP\Staff", found);
            Assert.Contains(@"User:CORP\Alice Smith", found);
            Assert.Contains(@"Group:SALES\Sales Team", found);
            Assert.Contains(@"User:SALES\Dave Brown", found);
            // This user's name holds no "a", so it must not be found.
            Assert.DoesNotContain(@"User:CORP\Bob Jones", found);
            // Both domains' controllers are one directory: each entry comes once, in its domain.
            Assert.Equal(found.Distinct().Count(), found.Length);
            Assert.DoesNotContain(@"User:CORP\Dave Brown", found);
        }

        [Fact]
        public void QuestionIsAddedWithTranslationAndAclFoundModifiedAndCloned()
        {
            string file = Server.StoreFile("Questions.xml");
            string stored = File.ReadAllText(file);
            try
            {
                // As the questions page creates one: the ACL, the neutral question, its translation.
                Guid guid = Guid.NewGuid();
                // The ACL is added under the new GUID before the question: one allow entry for a
                // group and one deny entry for a user.
                Execute(new AddQuestionAclRequest
                {
                    GUID = guid.ToString(),
                    Acl = new[]
                    {
                        new SSPRAcl { SecurityType = SecurityType.Group, Domain = "CORP", Description = "Staff", AceType = AceType.Allow },
                        new SSPRAcl { SecurityType = SecurityType.User, Domain = "SALES", Description = "Dave Brown", AceType = AceType.Deny }
                    }
                });
                Execute(new AddQuestionRequest { Question = new SystemQuestion
                {
                    GUID = guid, Language = "", QuestionText = "Your first school?", Status = QuestionStatus.Disabled,
                    Options = QuestionOptions.CaseSensitive, CorrectResponseWeight = 7, WrongResponseWeight = -3, MinLength = 2, Required = true
                } });
                // The translation sends only the GUID, language and text; the asserts below show
                // the service fills its other fields from the neutral question.
                Execute(new AddQuestionRequest { Question = new SystemQuestion { GUID = guid, Language = "de", QuestionText = "Ihre erste Schule?" } });

                SystemQuestion[] found = Questions(new QuestionSearchByGuid { GUID = guid });
                // The neutral entry, with the empty language, comes first, so indexes 0 and 1
                // below are the neutral and German entries.
                Assert.Equal(new[] { "", "de" }, found.Select(q => q.Language));
                Assert.Equal("Ihre erste Schule?", found[1].QuestionText);
                // The translation carries the neutral question's fields.
                Assert.Equal(QuestionStatus.Disabled, found[1].Status);
                Assert.Equal(7, found[1].CorrectResponseWeight);
                Assert.Contains(Questions(new QuestionSearchByRequired { Required = true }), q => q.GUID == guid);
                Assert.DoesNotContain(Questions(new QuestionSearchByRequired { Required = false }), q => q.GUID == guid);
                // Searching all questions returns both language entries of the GUID.
                Assert.Equal(2, Questions(new QuestionSearchForAll()).Count(q => q.GUID == guid));

                SSPRAcl[] acl = (SSPRAcl[])Execute(new AclInfoRequest { Item = new AclSearchByGuid { GUID = guid } }).Item;
                Assert.Equal(new[] { "Allow:CORP:Staff", "Deny:SALES:Dave Brown" }, acl.Select(a => a.AceType + ":" + a.Domain + ":" + a.Description));

                SystemQuestion changed = found[0];
                changed.Status = QuestionStatus.Enabled;
                changed.QuestionText = "Your school?";
                Execute(new ModifyQuestionRequest { Question = changed });
                // Changing the neutral entry's status also changes the translation's, read here at
                // index 1.
                Assert.Equal(QuestionStatus.Enabled, Questions(new QuestionSearchByGuid { GUID = guid })[1].Status);

                // A clone gets a new GUID with the translation and the ACL; the original stays.
                changed.CorrectResponseWeight = 9;
                // With Clone set, the modified question is stored under a new GUID returned in
                // Item, and the original keeps its old values, such as weight 7.
                Guid clone = (Guid)Execute(new ModifyQuestionRequest { Question = changed, Clone = true }).Item;
                Assert.NotEqual(guid, clone);
                SystemQuestion[] cloned = Questions(new QuestionSearchByGuid { GUID = clone });
                Assert.Equal(new[] { 9, 9 }, cloned.Select(q => q.CorrectResponseWeight));
                Assert.Equal("Ihre erste Schule?", cloned[1].QuestionText);
                Assert.Equal(7, Questions(new QuestionSearchByGuid { GUID = guid })[0].CorrectResponseWeight);
                // The clone carries both ACL entries.
                Assert.Equal(2, ((SSPRAcl[])Execute(new AclInfoRequest { Item = new AclSearchByGuid { GUID = clone } }).Item).Length);
            }
            finally
            {
                File.WriteAllText(file, stored);
            }
        }

        [Fact]
        public void UsersAreListedAllEnrolledNotEnrolledBySidAndByProvisioned()
        {
            // The domain's users joined with the stored ones (DisplayDomain CORP).
            string[] all = Users(new UserSearchFindAll { ShowEnrolledUsers = true, ShowNonEnrolledUsers = true }).Select(u => u.Label).ToArray();
            string[] enrolled = Users(new UserSearchFindAll { ShowEnrolledUsers = true }).Select(u => u.Label).ToArray();
            User[] notEnrolled = Users(new UserSearchFindAll { ShowNonEnrolledUsers = true });
            // The domain has 35 users, so every domain user is listed, whether enrolled or not.
            Assert.Equal(35, all.Length);
            Assert.Contains("alice", enrolled);
            Assert.DoesNotContain("dave", enrolled);
            Assert.Contains(notEnrolled, u => u.Label == "user30" && u.FullName == "User 30");
            // Together, the enrolled and not-enrolled lists hold exactly the full list, with no
            // name in both and none missing.
            Assert.Equal(all.OrderBy(s => s), enrolled.Concat(notEnrolled.Select(u => u.Label)).OrderBy(s => s));

            // A SID search returns exactly one user, labelled with its domain.
            User alice = Users(new UserSearchBySID { SID = "S-1-5-21-1004336348-1177238915-682003330-1101" }).Single();
            Assert.Equal(@"CORP\alice", alice.Label);
            Assert.Equal("alice@corp.example.com", alice.Email);
            // The provisioned users include one from the second domain.
            Assert.Contains(Users(new UserSearchByProvisioned { Provisioned = true }), u => u.Label == @"SALES\dave");
        }

        [Fact]
        public void ConfigurationValidatorsAndEnrolmentRecordsByState()
        {
            SystemConfiguration config = (SystemConfiguration)Execute(new SystemConfigurationInfoRequest { LoadAlerts = true, LoadNTService = true }).Item;
            Assert.Equal("helpdesk@corp.example.com", config.EmailAlerts.ToAddress);
            Assert.Equal(@"CORP\svc-sspr", config.NTServiceAccount);
            // Only the type of the validator list is checked, not the names in it.
            Assert.IsType<string[]>(Execute(new ValidatorInfoRequest()).Item);

            string file = Server.StoreFile("Events.xml");
            // The events file may not exist yet; a null snapshot makes the finally block delete
            // the file instead of rewriting it.
            string stored = File.Exists(file) ? File.ReadAllText(file) : null;
            try
            {
                XElement events = stored == null ? new XElement("Events") : XElement.Parse(stored);
                // Two sessions that differ only in state are added, so the test can check that the
                // state search keeps one and drops the other.
                foreach (string state in new[] { "Finished_Enrolled", "InterviewComplete" })
                {
                    events.Add(new XElement("EnrollmentSessions", new XElement("User", @"CORP\erin-" + state),
                        new XElement("SessionStart", "2026-01-02T10:00:00"), new XElement("SessionEnd", "2026-01-02T10:05:00"),
                        new XElement("SessionState", state), new XElement("SessionStage", "LowLevelAccess")));
                }
                events.Save(file);
                EnrollmentSessionData[] sessions = (EnrollmentSessionData[])Execute(new EnrollmentsInfoRequest
                {
                    SearchByState = new EnrollmentSearchByState { State = EnrollmentState.Finished_Enrolled }
                }).Item;
                // SessionEnd is read back from the XML text into a DateTime equal to the value
                // written.
                Assert.Contains(sessions, s => s.User == @"CORP\erin-Finished_Enrolled" && s.SessionEnd == new DateTime(2026, 1, 2, 10, 5, 0));
                Assert.DoesNotContain(sessions, s => s.User == @"CORP\erin-InterviewComplete");
            }
            finally
            {
                if (stored == null)
                    File.Delete(file);
                else
                    File.WriteAllText(file, stored);
            }
        }

        [Fact]
        public void FailingRequestAnswersItsMessage()
        {
            // The client is built here instead of through Execute, which would fail the test on
            // the expected error.
            Administration admin = new Administration();
            admin.Url = "http://127.0.0.1:" + Server.Base + "/webservices/Administration.asmx";
            // A users request without its criteria.
            RequestResult result = admin.ExecuteRequest(new UsersInfoRequest());
            Assert.False(result.Succeeded);
            // The missing criteria surface as a null-reference error, whose message comes back in
            // ErrorMessage with Succeeded false rather than being raised on the client.
            Assert.Contains("Object reference", result.ErrorMessage);
        }
    }
}
