using System;
using System.Collections.Generic;
using System.DirectoryServices;

using SSPRHelper;
using UnManagedWindowsSDK;

using Dorvinor.vgoSSR.ResetService.Management;

namespace Dorvinor.vgoSSR.ResetService.Enrollment
{
    /// <summary>
    /// One user's enrolment: hands out the enabled questions the user's ACL allows, required ones
    /// before optional ones, one at a time, collects the answers (user-supplied ones hashed), and
    /// on finish stores them with the e-mail and language and makes the user enrolled. A
    /// re-enrolment replaces the stored answers. The session is stored when it ends.
    /// </summary>
    public class EnrollmentInterview
    {
        private User m_oUser;
        private EnrollmentActivity m_nActivity;
        private string m_szEmail;
        private string m_szLanguage;

        /// <summary>
        /// The questions of this enrolment; the ones not yet handed out are in m_oPool.
        /// </summary>
        private List<SystemQuestion> m_oQuestions = new List<SystemQuestion>();
        private List<SystemQuestion> m_oPool = new List<SystemQuestion>();
        private SystemQuestion m_oPending = null;
        private List<InterviewAnswer> m_oAnswers = new List<InterviewAnswer>();
        private EnrollmentSessionData m_oSessionData = new EnrollmentSessionData();

        public EnrollmentInterview(User user, EnrollmentActivity activity, string email, string language)
        {
            m_oUser = user;
            m_nActivity = activity;
            m_szEmail = email == null ? string.Empty : email;
            m_szLanguage = language == null ? string.Empty : language;

            m_oSessionData.User = user.Label;
            m_oSessionData.SessionStart = DateTime.Now;
            m_oSessionData.SessionState = EnrollmentState.InterviewInProgress;
            // With a connector the user first logs on to it (AuthenticateToConnector).
            m_oSessionData.SessionStage = Service.getResetService().Connector == null ?
                EnrollmentStage.LowLevelAccess : EnrollmentStage.CheckCredentials;

            SetupQuestions();
        }

        public User User
        {
            get { return m_oUser; }
        }

        public EnrollmentActivity Activity
        {
            get { return m_nActivity; }
        }

        /// <summary>
        /// The session's record; its state is InterviewComplete once every question is answered
        /// or skipped.
        /// </summary>
        public EnrollmentSessionData SessionData
        {
            get
            {
                if (m_oSessionData.SessionState == EnrollmentState.InterviewInProgress &&
                    m_oSessionData.SessionStage == EnrollmentStage.LowLevelAccess &&
                    m_oPool.Count == 0 && m_oPending == null)
                {
                    m_oSessionData.SessionState = EnrollmentState.InterviewComplete;
                }
                return m_oSessionData;
            }
        }

        /// <summary>
        /// The question counts of this enrolment. Every required question must be answered.
        /// </summary>
        public EnrollmentInterviewParameters Parameters
        {
            get
            {
                EnrollmentInterviewParameters parameters = new EnrollmentInterviewParameters();
                if (Service.getResetService().Connector != null)
                {
                    parameters.ConnectorName = Service.getResetService().Connector.GetType().Name;
                }
                foreach (SystemQuestion question in m_oQuestions)
                {
                    bool bUserSupplied = question.AnswerSource == AnswerSource.UserSupplied;
                    if (question.Required)
                    {
                        parameters.TotalRequiredQuestions++;
                        parameters.UserSuppliedRequiredQuestions += bUserSupplied ? 1 : 0;
                    }
                    else
                    {
                        parameters.TotalOptionalQuestions++;
                        parameters.UserSuppliedOptionalQuestions += bUserSupplied ? 1 : 0;
                    }
                }
                parameters.MinRequiredQuestions = parameters.TotalRequiredQuestions;
                return parameters;
            }
        }

        /// <summary>
        /// Leaves a question out of this enrolment, unless it has already been handed out.
        /// </summary>
        public void RemoveQuestion(Guid guid)
        {
            m_oPool.RemoveAll(delegate(SystemQuestion question) { return question.GUID == guid; });
            m_oQuestions.RemoveAll(delegate(SystemQuestion question) { return question.GUID == guid && question != m_oPending; });
        }

        /// <summary>
        /// Hands out the next question; the question stays pending until it is answered or
        /// skipped, and asking again returns it again.
        /// </summary>
        public SystemQuestion NextQuestion()
        {
            CheckInProgress();
            if (m_oPending == null)
            {
                if (m_oPool.Count == 0)
                {
                    throw new InvalidOperationException("No question is left in this enrolment.");
                }
                m_oPending = m_oPool[0];
                m_oPool.RemoveAt(0);
            }
            return m_oPending;
        }

        /// <summary>
        /// Answers or skips the pending question. Required questions cannot be skipped.
        /// </summary>
        public void Answer(EnrollmentAnswer answer)
        {
            CheckInProgress();
            if (m_oPending == null || answer.GUID != m_oPending.GUID)
            {
                throw new InvalidOperationException("The question answered is not the current question.");
            }
            if (answer.Skip)
            {
                if (m_oPending.Required)
                {
                    throw new InvalidOperationException("A required question cannot be skipped.");
                }
            }
            else if (m_oPending.AnswerSource == AnswerSource.UserSupplied)
            {
                m_oAnswers.Add(new InterviewAnswer(m_oPending, answer.Answer));
            }
            else
            {
                // An external validator checks the answer at reset time; only the question is kept.
                InterviewAnswer validated = new InterviewAnswer();
                validated.SystemQuestionGUID = m_oPending.GUID;
                validated.Answer = string.Empty;
                m_oAnswers.Add(validated);
            }
            m_oPending = null;
        }

        /// <summary>
        /// Stores the answers, e-mail and language, makes the user enrolled and stores the session
        /// as Finished_Enrolled.
        /// </summary>
        public void Finish()
        {
            if (SessionData.SessionState != EnrollmentState.InterviewComplete)
            {
                throw new InvalidOperationException("The enrolment is not complete.");
            }

            m_oUser.AnswerList = m_oAnswers;
            m_oUser.Email = m_szEmail;
            m_oUser.Language = m_szLanguage;
            m_oUser.Provisioned = true;
            m_oUser.StoreUser();

            EndSession(EnrollmentState.Finished_Enrolled);
        }

        /// <summary>
        /// Ends an unfinished enrolment without changing the user, and stores the session as
        /// Cancelled.
        /// </summary>
        public void Cancel()
        {
            if (m_oSessionData.SessionState != EnrollmentState.Finished_Enrolled &&
                m_oSessionData.SessionState != EnrollmentState.Cancelled)
            {
                EndSession(EnrollmentState.Cancelled);
            }
        }

        private void EndSession(EnrollmentState nState)
        {
            m_oSessionData.SessionState = nState;
            m_oSessionData.SessionEnd = DateTime.Now;
            m_oSessionData.Store();
            Service.getResetService().Users.Remove(m_oUser);
        }

        private void CheckInProgress()
        {
            if (m_oSessionData.SessionStage != EnrollmentStage.LowLevelAccess ||
                (m_oSessionData.SessionState != EnrollmentState.InterviewInProgress &&
                 m_oSessionData.SessionState != EnrollmentState.InterviewComplete))
            {
                throw new InvalidOperationException("The enrolment is not taking answers.");
            }
        }

        /// <summary>
        /// Takes the enabled neutral questions that the ACL allows, in the enrolment language when
        /// translated, required ones first.
        /// </summary>
        private void SetupQuestions()
        {
            SystemQuestionList questionList = Service.getResetService().questionList;
            List<string> names = null;
            List<SystemQuestion> optional = new List<SystemQuestion>();

            foreach (SystemQuestion neutral in questionList)
            {
                if (neutral.Language != string.Empty || neutral.Status != QuestionStatus.Enabled)
                {
                    continue;
                }
                AclSearchByGuid aclSearch = new AclSearchByGuid();
                aclSearch.GUID = neutral.GUID;
                List<SSPRAcl> acl = aclSearch.search();
                if (acl.Count > 0)
                {
                    if (names == null)
                    {
                        names = GetUserNames();
                    }
                    if (!AclAllows(acl, names))
                    {
                        continue;
                    }
                }

                SystemQuestion question = neutral;
                SystemQuestion translated = m_szLanguage == string.Empty ? null : questionList.find(neutral.GUID, m_szLanguage);
                if (translated != null)
                {
                    question = (SystemQuestion)translated.Clone();
                    question.UpdateFromNeutralQuestion(neutral);
                }

                if (question.Required)
                {
                    m_oQuestions.Add(question);
                }
                else
                {
                    optional.Add(question);
                }
            }
            m_oQuestions.AddRange(optional);
            m_oPool.AddRange(m_oQuestions);
        }

        /// <summary>
        /// A Deny entry naming the user or one of the user's groups denies the question; when there
        /// are Allow entries, one of them must name the user or a group.
        /// </summary>
        private bool AclAllows(List<SSPRAcl> acl, List<string> names)
        {
            bool bHasAllow = false;
            bool bAllowed = false;
            foreach (SSPRAcl entry in acl)
            {
                bool bMatches = names.Contains((entry.Domain + "\\" + entry.Description).ToUpper());
                if (entry.AceType == AceType.Deny)
                {
                    if (bMatches)
                    {
                        return false;
                    }
                }
                else
                {
                    bHasAllow = true;
                    bAllowed |= bMatches;
                }
            }
            return !bHasAllow || bAllowed;
        }

        /// <summary>
        /// The names an ACL entry may name the user by, "DOMAIN\NAME" in upper case: the user's
        /// full name (the directory cn) and the groups of its memberOf at the domain controller
        /// (none when the directory cannot be read).
        /// </summary>
        private List<string> GetUserNames()
        {
            List<string> names = new List<string>();
            try
            {
                string szAccount = UnManagedWindowsFunctions.GetAccountName(m_oUser.SID);
                string szDomain = szAccount.Split('\\')[0].ToUpper();
                string szFullName = UnManagedWindowsFunctions.GetFullUserName(szAccount);
                names.Add((szDomain + "\\" + szFullName).ToUpper());
                string szController = BaseDomainObjectEnumerator.GetDomainController(szDomain);
                szController = szController.Substring(szController.LastIndexOf("\\") + 1);

                DirectorySearcher searcher = new DirectorySearcher(new DirectoryEntry("LDAP://" + szController));
                searcher.Filter = string.Format("(cn={0})", szFullName);
                searcher.PropertiesToLoad.Add("memberOf");
                SearchResult result = searcher.FindOne();
                if (result != null)
                {
                    foreach (string szGroup in result.Properties["memberOf"])
                    {
                        names.Add((szDomain + "\\" + szGroup.Split(',')[0].Substring(3)).ToUpper());
                    }
                }
            }
            catch (Exception)
            {
            }
            return names;
        }
    }
}
