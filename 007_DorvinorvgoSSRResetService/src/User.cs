using System;
using System.Collections.Generic;
using System.Xml.Serialization;

using SSPRHelper;

using Dorvinor.vgoSSR.ResetService.Reset;

namespace Dorvinor.vgoSSR.ResetService
{
    /// <summary>
    /// A domain user as the service knows it: the stored enrolment (answers, e-mail, language),
    /// the reset lockout and the enrolment bypass count. Users are stored by SID.
    /// </summary>
    public class User
    {
        private string m_szLabel = string.Empty;
        private string m_szSid = string.Empty;
        private string m_szFullName = string.Empty;
        private string m_szEmail = string.Empty;
        private string m_szLanguage = string.Empty;
        private string m_szConnectorUsername = null;
        private bool m_bProvisioned = false;
        private bool m_bIsDeleteable = true;
        private DateTime m_dtUserLockoutTime = DateTime.MinValue;
        private DateTime m_dtEnrollDateTime = DomainUser.NO_ENROLL_DATE;
        private int m_nUserLockoutCount = 0;
        private int m_nUserEnrollmentByPassCount = 0;
        private List<InterviewAnswer> m_oAnswerList = new List<InterviewAnswer>();

        public User()
        {
        }

        public User(string label)
        {
            m_szLabel = label;
        }

        public User(string label, string sid)
        {
            m_szLabel = label;
            m_szSid = sid;
        }

        /// <summary>
        /// The account name, "DOMAIN\name" (the user lists hold the name alone).
        /// </summary>
        public string Label
        {
            get { return m_szLabel; }
            set { m_szLabel = value; }
        }

        public string SID
        {
            get { return m_szSid; }
            set { m_szSid = value; }
        }

        public string FullName
        {
            get { return m_szFullName; }
            set { m_szFullName = value; }
        }

        public string Email
        {
            get { return m_szEmail; }
            set { m_szEmail = value; }
        }

        /// <summary>
        /// The language code the user enrolled in; "" when unset.
        /// </summary>
        public string Language
        {
            get { return m_szLanguage; }
            set { m_szLanguage = value; }
        }

        /// <summary>
        /// The user's name at the configured connector, or null.
        /// </summary>
        public string ConnectorUsername
        {
            get { return m_szConnectorUsername; }
            set { m_szConnectorUsername = value; }
        }

        /// <summary>
        /// True when the user is enrolled.
        /// </summary>
        public bool Provisioned
        {
            get { return m_bProvisioned; }
            set { m_bProvisioned = value; }
        }

        public bool IsDeleteable
        {
            get { return m_bIsDeleteable; }
            set { m_bIsDeleteable = value; }
        }

        /// <summary>
        /// The user is locked out of resets until this time.
        /// </summary>
        public DateTime UserLockoutTime
        {
            get { return m_dtUserLockoutTime; }
            set { m_dtUserLockoutTime = value; }
        }

        /// <summary>
        /// The failed reset attempts since the last lockout or success.
        /// </summary>
        public int UserLockoutCount
        {
            get { return m_nUserLockoutCount; }
            set { m_nUserLockoutCount = value; }
        }

        /// <summary>
        /// How many times the user has put off the forced enrolment.
        /// </summary>
        public int UserEnrollmentByPassCount
        {
            get { return m_nUserEnrollmentByPassCount; }
            set { m_nUserEnrollmentByPassCount = value; }
        }

        public DateTime EnrollDateTime
        {
            get { return m_dtEnrollDateTime; }
            set { m_dtEnrollDateTime = value; }
        }

        /// <summary>
        /// The user's enrolled answers (hashed); never sent to clients.
        /// </summary>
        [XmlIgnore]
        public List<InterviewAnswer> AnswerList
        {
            get { return m_oAnswerList; }
            set { m_oAnswerList = value; }
        }

        /// <summary>
        /// Checks an answer to one of the user's questions: a right answer scores the question's
        /// CorrectResponseWeight, a wrong one (or a question the user has no answer to) its
        /// WrongResponseWeight. The answer to a question whose answer source is an external
        /// validator is checked by that validator.
        /// </summary>
        public int AnswerQuestion(SystemQuestion question, string answer)
        {
            foreach (InterviewAnswer enrolled in m_oAnswerList)
            {
                if (enrolled.SystemQuestionGUID == question.GUID)
                {
                    if (question.AnswerSource == AnswerSource.ExternalValidator)
                    {
                        Validators.IAnswerValidator validator = Validators.ValidatorHelper.GetValidator(question.ExternalValidator);
                        if (validator != null && validator.IsValidAnswer(this, answer))
                        {
                            return question.CorrectResponseWeight;
                        }
                    }
                    else if (Helper.IsSameAnswer(question.FoldAnswer(answer), enrolled.Answer))
                    {
                        return question.CorrectResponseWeight;
                    }
                    break;
                }
            }
            return question.WrongResponseWeight;
        }

        /// <summary>
        /// Loads the stored user with the given SID, or returns null.
        /// </summary>
        public static User Load(string szSid)
        {
            DataSets.UserInformationDataSet oDataSet = new DataSets.UserInformationDataSet();
            new StorageInterface.CPresistenceStorage().GetListOfUsers(ref oDataSet, "", szSid);
            DataSets.UserInformationDataSet.UserInformationRow oRow = oDataSet.UserInformation.FindBystrSid(szSid);
            if (oRow == null)
            {
                return null;
            }

            User user = new User(oRow.strUserName, oRow.strSid);
            user.Provisioned = oRow.bEnrolled;
            if (!oRow.IsLockOutTimeNull())
            {
                user.UserLockoutTime = oRow.LockOutTime;
            }
            if (!oRow.IsLockoutCountNull())
            {
                user.UserLockoutCount = oRow.LockoutCount;
            }
            user.Email = oRow.IsNull("Email") ? string.Empty : (string)oRow["Email"];
            user.Language = oRow.IsNull("Language") ? string.Empty : (string)oRow["Language"];
            user.ConnectorUsername = oRow.IsNull("ConnectorUsername") ? null : (string)oRow["ConnectorUsername"];
            user.UserEnrollmentByPassCount = oRow.IsNull("ByPassCount") ? 0 : (int)oRow["ByPassCount"];
            foreach (System.Data.DataRow oAnswer in oDataSet.UserAnswers.Select(string.Format("strSid = '{0}'", szSid.Replace("'", "''"))))
            {
                InterviewAnswer answer = new InterviewAnswer();
                answer.SystemQuestionGUID = (Guid)oAnswer["QuestionGUID"];
                answer.Answer = (string)oAnswer["Answer"];
                user.AnswerList.Add(answer);
            }
            return user;
        }

        /// <summary>
        /// Stores the user (its record and its answers), replacing the stored one.
        /// </summary>
        public void StoreUser()
        {
            new StorageInterface.CPresistenceStorage().Update<DataSets.UserInformationDataSet>(delegate(DataSets.UserInformationDataSet oDataSet)
            {
                DataSets.UserInformationDataSet.UserInformationRow oRow = oDataSet.UserInformation.FindBystrSid(m_szSid);
                if (oRow == null)
                {
                    oRow = (DataSets.UserInformationDataSet.UserInformationRow)oDataSet.UserInformation.NewRow();
                    oRow.strSid = m_szSid;
                    oDataSet.UserInformation.Rows.Add(oRow);
                }
                oRow.strUserName = m_szLabel;
                oRow.bEnrolled = m_bProvisioned;
                oRow.LockOutTime = m_dtUserLockoutTime;
                oRow.LockoutCount = m_nUserLockoutCount;
                oRow["Email"] = m_szEmail;
                oRow["Language"] = m_szLanguage;
                oRow["ConnectorUsername"] = (object)m_szConnectorUsername ?? DBNull.Value;
                oRow["ByPassCount"] = m_nUserEnrollmentByPassCount;

                foreach (System.Data.DataRow oAnswer in oDataSet.UserAnswers.Select(string.Format("strSid = '{0}'", m_szSid.Replace("'", "''"))))
                {
                    oAnswer.Delete();
                }
                foreach (InterviewAnswer answer in m_oAnswerList)
                {
                    oDataSet.UserAnswers.Rows.Add(m_szSid, answer.SystemQuestionGUID, answer.Answer);
                }
            });
        }

        /// <summary>
        /// Stores the reset session as a reset event.
        /// </summary>
        public void WriteResetEvent(ResetInterview interview)
        {
            new StorageInterface.CPresistenceStorage().Update<DataSets.EventsDataSet>(delegate(DataSets.EventsDataSet oDataSet)
            {
                oDataSet.ResetEvents.Rows.Add(m_szSid, m_szLabel, interview.SessionStart, interview.SessionEnd,
                    interview.State.ToString(), interview.ProgressWeight, interview.HostAddress);
            });
        }
    }

    /// <summary>
    /// A list of users with lookups by account name and SID.
    /// </summary>
    public class UserCollection : List<User>
    {
        public bool ContainsName(string name)
        {
            return FindByName(name) != null;
        }

        public User FindByName(string name)
        {
            return this.Find(delegate(User user) { return string.Compare(user.Label, name, true) == 0; });
        }

        public void RemoveByName(string name)
        {
            this.RemoveAll(delegate(User user) { return string.Compare(user.Label, name, true) == 0; });
        }

        public User FindBySid(string sid)
        {
            return this.Find(delegate(User user) { return user.SID == sid; });
        }
    }

    /// <summary>
    /// A user's enrolled answer to a system question: the question's GUID and the answer's hash.
    /// </summary>
    public class InterviewAnswer
    {
        private Guid m_guidQuestion;
        private string m_szAnswer;

        public InterviewAnswer()
        {
        }

        /// <summary>
        /// An answer to the question, hashed as AnswerQuestion checks it.
        /// </summary>
        public InterviewAnswer(SystemQuestion question, string answer)
        {
            m_guidQuestion = question.GUID;
            m_szAnswer = Helper.GetAnswerHash(question.FoldAnswer(answer));
        }

        public Guid SystemQuestionGUID
        {
            get { return m_guidQuestion; }
            set { m_guidQuestion = value; }
        }

        /// <summary>
        /// The answer's hash (Helper.GetAnswerHash).
        /// </summary>
        public string Answer
        {
            get { return m_szAnswer; }
            set { m_szAnswer = value; }
        }

        /// <summary>
        /// The question this answers, in the neutral language.
        /// </summary>
        public SystemQuestion GetSystemQuestionObj()
        {
            return Service.getResetService().questionList.find(m_guidQuestion, string.Empty);
        }
    }
}
