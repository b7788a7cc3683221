/*
 * Runs one password-reset interview for a provisioned user as a state machine. firstStep builds
 * the question pool, then nextQuestionStep and answerStep alternate until updateInterviewState
 * grants or declines, and finalStep resets the password or unlocks the account. Answers are scored
 * locally through incrementWeight or, when the reset service has a connector, by a connector
 * session that hands out one question at a time and reports the score. A successful finalStep,
 * quitInterview and timeoutInterview each write the reset event, remove the user from the
 * service's Users collection and release the connector session. Outcomes are logged and may send
 * e-mail alerts on background threads.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Timers;
using System.Threading;
using System.Net.Mail;

using UnManagedWindowsSDK;
using Dorvinor.vgoSSR.ResetService.Management;
using Dorvinor.vgoSSR.SSPRResources;


namespace Dorvinor.vgoSSR.ResetService.Reset
{
    /// <summary>
    /// Class represents an entire user interview transaction.
    /// </summary>
    public class ResetInterview 
    {
        /// <summary>
        /// Default constructor.  Here for programming only.
        /// </summary>
        public ResetInterview()
        {
        }

        /// <summary>
        /// The start time is taken before the provisioning check. An unprovisioned user makes the
        /// constructor throw InvalidUserStateException, so the state never reaches Initialized.
        /// </summary>
        public ResetInterview(User user)
        {
            this.user = user;
            this.sessionStart = DateTime.Now;

            if (!this.user.Provisioned)
            {
                throw new InvalidUserStateException(this.user);
            }

            // all good, then update state
            state = ResetState.Initialized;
        }

        /// <summary>
        /// The user that is taking this reset quiz.
        /// </summary>
        public User User
        {
            get { return user; }
            set { user = value; }
        }


        /// <summary>
        /// The begin time of the reset session.
        /// </summary>
        public DateTime SessionStart
        {
            get { return sessionStart; }
            set { sessionStart = value; }
        }

        /// <summary>
        /// The end time of the reset session.
        /// </summary>
        public DateTime SessionEnd
        {
            get { return sessionEnd; }
            set { sessionEnd = value; }
        }

        /// <summary>
        /// The score of the reset session.
        /// </summary>
        public int ProgressWeight
        {
            // The setter lets callers overwrite the score that updateInterviewState compares
            // against the service's success and failure levels.
            get { return progressWeight; }
            set { progressWeight = value; }
        }


        /// <summary>
        /// The state of the reset session.
        /// </summary>
        public ResetState State
        {
            get { return state; }
            set { state = value; }
        }


        public string HostAddress
        {
            get { return m_szHostAddress; }
            set { m_szHostAddress = value; }
        }

        /// <summary>
        /// Utility function to indicate that an external connector service is doing the reset interview.
        /// </summary>
        public bool IsUsingConnector
        {
            // m_oConnectorReset is only assigned in firstStep and is cleared by the ending paths,
            // so this flag switches question supply and scoring between local and connector modes.
            get { return m_oConnectorReset != null; }
        }


        /// <summary>
        /// First step of the interview process.
        /// </summary>
        /// <param name="start">The request parameters</param>
        public void firstStep(ResetStartRequest start)
        {
            // firstStep is accepted only in Initialized. A failure further down leaves the state
            // unchanged, so the step can be called again after it threw.
            if (ResetState.Initialized != state)
            {
                throw new InvalidResetStateException(state);
            }

            string szMessage = string.Format("User '{0}' started a reset session.", user.Label);
            Syslog.SendInfo(szMessage, LogFilter.ResetStart);

            // With a connector configured, only parameters that have values are passed: Username
            // when the user has a ConnectorUsername, and Language when the request carries one.
            if (Service.getResetService().Connector != null)
            {
                Dictionary<Dorvinor.vgoSSR.Connectors.InitialParameters, string> initParams = new Dictionary<Dorvinor.vgoSSR.Connectors.InitialParameters, string>();
                if (user.ConnectorUsername != null)
                {
                    initParams.Add(Dorvinor.vgoSSR.Connectors.InitialParameters.Username, user.ConnectorUsername);
                }
                if (start.Language != null)
                {
                    initParams.Add(Dorvinor.vgoSSR.Connectors.InitialParameters.Language, start.Language);
                }

                // A session left over from an earlier firstStep that threw is reused rather than
                // created again. It is re-initialized either way.
                if (m_oConnectorReset == null)
                {
                    m_oConnectorReset = Service.getResetService().Connector.CreatePasswordResetSession();
                }
                m_oConnectorReset.Initialize(initParams);
            }


            // update the question pool
            setupQuestionLists(start.Language);

            // A user whose answer list yields no questions cannot take the quiz, and the state
            // stays Initialized.
            if (questionPool.Count == 0)
            {
                throw new UserNotEnrolledException();
            }

            // The caller's IP address is kept in HostAddress only once the pool is ready.
            m_szHostAddress = start.IPAddress;

            // all good, then update state
            state = ResetState.Started;
        }


        public SystemQuestion nextQuestionStep()
        {
            // m_bPending enforces strict alternation: each nextQuestionStep must be followed by
            // answerStep before another question is handed out.
            if (m_bPending)
            {
                throw new InvalidResetStateException("Cannot request next question while there is a question pending an answer.");
            }

            switch (state)
            {
                case ResetState.Unknown:
                    // fall through
                case ResetState.Initialized:
                    throw new InvalidResetStateException(state);

                case ResetState.Completed_Granted:
                    // fall through
                case ResetState.Completed_Failed:
                    // fall through
                case ResetState.Password_Change_Done:
                    // fall through
                case ResetState.Password_Change_Fail:
                    // fall through
                case ResetState.Request_Canceled:
                    // fall through
                case ResetState.Unlock_Account_Done:
                    // fall through
                case ResetState.TimedOut:
                    // fall through
                default:
                    throw new InvalidResetStateException(state);

                // Only Started hands out questions. The returned object is also kept in
                // m_oQuestion, so answerStep scores and removes exactly that question.
                case ResetState.Started:
                    {
                        m_bPending = true;
                        m_oQuestion = this.getNextQuestion();

                        return m_oQuestion;
                    }
            }
        }


        /// <summary>
        /// The answer step interface.
        /// </summary>
        public void answerStep(ResetAnswerQuestionRequest answer)
        {
            if (!m_bPending)
            {
                throw new InvalidResetStateException("Cannot answer question when there is no question pending.");
            }

            if (!answer.Skip)
            {
                if (!IsUsingConnector)
                {
                    // In local mode the user object grades the answer and returns a signed weight,
                    // which incrementWeight adds to the running score.
                    int weight = user.AnswerQuestion(m_oQuestion, answer.Answer);
                    this.incrementWeight(weight);
                }
                else
                {
                    m_oConnectorReset.AnswerQuestion(ConvertToQuestion(m_oQuestion), answer.Answer);
                    // In connector mode the connector keeps the score, so progressWeight is
                    // replaced by its current value rather than added to.
                    progressWeight = m_oConnectorReset.GetCurrentScore();
                }

                // Removing the answered question shifts later entries down, so questionIndex now
                // points at the following one. For example, pool A,B,C with index 1 answers B,
                // which leaves A,C with index 1 on C.
                questionPool.Remove(m_oQuestion);

                // request the next question
                if (IsUsingConnector)
                {
                    // The connector supplies one question at a time, so its next question is
                    // appended after each answer. A null leaves the pool empty, and
                    // updateInterviewState then declines unless the score has already reached the
                    // success level.
                    Dorvinor.vgoSSR.Connectors.Question newQuestion = m_oConnectorReset.GetNextQuestion();
                    
                    if (newQuestion != null)
                    {
                        questionPool.Add(new SystemQuestion(newQuestion));
                    }
                }

            }
            else
            {
                // A skipped question stays in the pool and is not scored; only the index moves on.
                this.questionIndex++;
            }

            // Wraps the index so that skipped questions come round again. For example, skipping
            // the last of three questions (index 2) gives 3, which resets to 0. The wrap also
            // keeps the index valid after the last entry is removed.
            if (this.questionIndex >= questionPool.Count)
            {
                this.questionIndex = 0;
            }

            // This runs before m_bPending is cleared. It may move the state to Completed_Granted
            // or Completed_Declined, after which nextQuestionStep throws.
            this.updateInterviewState();

            m_bPending = false;
        }


        public ServiceResult finalStep(ResetFinishRequest end)
        {

            // A call after one that threw releases the connector here (the flag below is still
            // set); a successful call releases it after the reset event is written.
            if ((bInterviewOver) && (IsUsingConnector))
            {
                m_oConnectorReset.CleanUp();
                m_oConnectorReset = null;
            }

            bInterviewOver = true;

            if (m_bPending)
            {
                throw new InvalidResetStateException("Cannot finalize interview because there is a question pending.");
            }

            // Only Completed_Granted, and Password_Change_Fail on a retry, lead to a password
            // change. Every other state throws InvalidResetStateException.
            switch (state)
            {
                case ResetState.Unknown:
                    // fall through
                case ResetState.Initialized:
                    // fall through
                case ResetState.Started:
                    throw new InvalidResetStateException(state);

                case ResetState.Completed_Declined:
                    // fall through
                case ResetState.Completed_Failed:
                    // fall through
                case ResetState.Password_Change_Done:
                    // fall through
                case ResetState.Unlock_Account_Done:
                    throw new InvalidResetStateException(state);

                case ResetState.TimedOut:
                    // fall through
                default:
                    throw new InvalidResetStateException(state);

                // Any state(s) under here is okay.
                case ResetState.Completed_Granted:
                    // fall through
                case ResetState.Password_Change_Fail:
                    
                    Service service = Service.getResetService();
                    ServiceResult result = null;

                    // attempt to change the password here
                    try
                    {
                        // UnlockAccountOnly asks the service to unlock without a new password; a
                        // request built with the unlock-only constructor leaves NewPassword null.
                        // A Status of 0 counts as success.
                        result = service.ResetPassword(user, end.NewPassword, end.UnlockAccountOnly);
                        
                        // if success, then finalize reset session
                        if (result.Status == 0)
                        {
                            // check to see if we're unlocking the account. If so
                            // don't proceed with anything else.
                            if (end.UnlockAccountOnly)
                            {
                                // Unlock and reset each get their own end state, log text, and
                                // pair of admin and user alerts.
                                state = ResetState.Unlock_Account_Done;

                                string szLogMessage = string.Format("User '{0}' successfully unlocked his/her account.", user.Label);
                                Syslog.SendInfo(szLogMessage, LogFilter.ResetSuccess);

                                AlertAdmin_UnlockSuccess();
                                AlertUser_UnlockSuccess();
                            }
                            else
                            {
                                state = ResetState.Password_Change_Done;

                                string szLogMessage = string.Format("User '{0}' successfully reset his/her password.", user.Label);
                                Syslog.SendInfo(szLogMessage, LogFilter.ResetSuccess);

                                AlertAdmin_ResetSuccess();
                                AlertUser_ResetSuccess();
                            }
                        }
                        else
                        {
                            //we have completed the interview.  Reset it to false, so that
                            //the interview can be tried again.
                            bInterviewOver = false;
                        }
                    }
                    catch (Exception ex)
                    {
                        // An exception from the reset sets Password_Change_Fail, a state finalStep
                        // accepts, so the caller may retry after the exception is rethrown.
                        state = ResetState.Password_Change_Fail;
                        throw ex;
                    }

                    if ((state == ResetState.Unlock_Account_Done) 
                         || (state == ResetState.Password_Change_Done)
                         || (state == ResetState.Password_Change_Fail)
                         || (state == ResetState.Request_Canceled))
                    {
                        // Only a zero status finalizes the interview: end time, reset event,
                        // removal from the service's Users and release of the connector session. A
                        // nonzero status returns the result with the interview still open.
                        if (result.Status == 0)
                        {
                            sessionEnd = DateTime.Now;
                            user.WriteResetEvent(this);
                            service.Users.Remove(User);

                            if (IsUsingConnector)
                            {
                                m_oConnectorReset.CleanUp();
                                m_oConnectorReset = null;
                            }
                        }
                    }
                    
                    return result;
            }
        }


        /// <summary>
        /// This interface had been deprecated.  Its here for backwards compat.
        /// </summary>
        public void quitInterview()
        {
            // Once the interview has been finalized or timed out, quitting does nothing, so the
            // reset event is not written twice.
            if (bInterviewOver)
            {
                return;
            }

            switch (State)
            {
                case ResetState.Unknown:
                    // fall through
                case ResetState.Initialized:
                    // fall through
                case ResetState.Started:
                    // fall through
                case ResetState.Completed_Granted:
                    // States before a password change become Request_Canceled, which
                    // timeoutInterview logs as a cancellation.
                    state = ResetState.Request_Canceled;
                    break;

                case ResetState.Completed_Declined:
                    // pass through, can't decline twice
                    break;

                case ResetState.Completed_Failed:
                    // pass through, can't fail twice
                    break;

                case ResetState.Password_Change_Done:
                    // pass through, can't complete twice
                    break;

                case ResetState.Password_Change_Fail:
                    // doing nothing will allow the interview to finish up properly
                    break;

                case ResetState.Request_Canceled:
                    // pass through, user already quit
                    break;

                case ResetState.Unlock_Account_Done:
                    // pass through, user already quit
                    break;

                case ResetState.TimedOut:
                    // pass through, user already quit
                    break;
            }

            // Every quit that passes the first check ends through timeoutInterview, whatever the
            // state, so the event and the log entry are written.
            this.timeoutInterview();
            return;
        }

        public void timeoutInterview()
        {
            // The interview is marked over first, so later quitInterview calls return at once.
            bInterviewOver = true;

            sessionEnd = DateTime.Now;
            questionPool = null;

            user.WriteResetEvent(this);

            Service service = Service.getResetService();
            service.Users.Remove(this.User);

            if (IsUsingConnector)
            {
                m_oConnectorReset.CleanUp();
                m_oConnectorReset = null;
            }

            // write log message
            string szLogMessage = string.Empty;
            // The filter defaults to ResetCancel. Only the declined and failed states switch to
            // ResetFail and are sent as warnings; every other state, Started included, is logged
            // as a timeout.
            LogFilter nLogFilter = LogFilter.ResetCancel;
            
            if (state == ResetState.Completed_Declined || state == ResetState.Completed_Failed)
            {
                szLogMessage = string.Format("User '{0}' failed the reset quiz.", user.Label);
                nLogFilter = LogFilter.ResetFail;
            }
            else if (state == ResetState.Request_Canceled)
            {
                szLogMessage = string.Format("User '{0}' cancelled the reset session.", user.Label);
            }
			else
			{
				szLogMessage = string.Format("User '{0}' timed out the reset session.", user.Label);
			}
            
            if (nLogFilter == LogFilter.ResetFail)
            {
                Syslog.SendWarning(szLogMessage, nLogFilter);
            }
            else
            {
                Syslog.SendInfo(szLogMessage, nLogFilter);
            }

            // A lockout time still in the future means the account is locked. updateInterviewState
            // sets it ahead on lockout and to the current time on a grant, and the current time no
            // longer passes this test.
            if (user.UserLockoutTime > DateTime.Now)
            {
                szLogMessage = string.Format("User '{0}' has been locked out!", user.Label);
                Syslog.SendWarning(szLogMessage, LogFilter.ResetLockedOut);
            }
        }

        #region Data Members

        /// <summary>
        /// The interview's subject. Its answers, language, lockout counters and e-mail drive pool
        /// setup, scoring and alerts.
        /// </summary>
        private User user = null;
        private DateTime sessionStart;
        private DateTime sessionEnd;

        /// <summary>
        /// In local mode this holds required questions in random order followed by extended
        /// questions in random order. In connector mode it holds the connector's current question.
        /// </summary>
        private IList questionPool;
        /// <summary>
        /// True between nextQuestionStep and answerStep. finalStep refuses to run while it is set.
        /// </summary>
        private bool m_bPending = false;


        // interview variables
        private int progressWeight;
        private int numberWrong;
        private int numberRight;

        /// <summary>
        /// Each public step checks this before acting and then advances it.
        /// </summary>
        private ResetState state;
        private bool exhaustedRequired;
        /// <summary>
        /// Position in questionPool of the question to ask next. Skips advance it, and it wraps to
        /// 0 at the end of the pool.
        /// </summary>
        private int questionIndex;
        /// <summary>
        /// Set once an ending path has run, after which quitInterview does nothing. finalStep
        /// clears it again after a nonzero reset status so the reset can be retried.
        /// </summary>
        private Boolean bInterviewOver = false;

        /// <summary>
        /// The question handed out by nextQuestionStep that is awaiting answerStep.
        /// </summary>
        private SystemQuestion m_oQuestion = null;

        private Dorvinor.vgoSSR.Connectors.ISSPRPasswordReset m_oConnectorReset; 

        /// <summary>
        /// Stores where the reset interview is coming from.
        /// </summary>
        private string m_szHostAddress = string.Empty;

        #endregion Data Members

        #region Private Methods

        /// <summary>
        /// Rebuilds the pool from scratch. In local mode each stored answer supplies its question,
        /// replaced by the version in the user's language when the service's question list has one
        /// for the same GUID. Required and extended questions are shuffled separately so that
        /// required ones come first.
        /// </summary>
        private void setupQuestionLists(string langCode)
        {
            questionPool = new ArrayList();
            string userLanguage = user.Language;

            if (!IsUsingConnector)
            {
                SystemQuestionList questionList = Service.getResetService().questionList;
                ArrayList required = new ArrayList();
                ArrayList extended = new ArrayList();

                foreach (InterviewAnswer answer in user.AnswerList)
                {
                    SystemQuestion question = answer.GetSystemQuestionObj();
                    if (userLanguage != string.Empty)
                    {
                        SystemQuestion usersLanguageQuestion = questionList.find(answer.SystemQuestionGUID, userLanguage);
                        if (usersLanguageQuestion != null)
                        {
                            // UpdateFromNeutralQuestion is called on the clone, not on the shared
                            // list's own entry.
                            usersLanguageQuestion = (SystemQuestion)usersLanguageQuestion.Clone();
                            usersLanguageQuestion.UpdateFromNeutralQuestion(question);
                            question = usersLanguageQuestion;
                        }
                    }

                    if (question.Required)
                    {
                        required.Add(question);
                    }
                    else
                    {
                        extended.Add(question);
                    }
                }

                // Required questions go in first; updateInterviewState relies on this to hold back
                // a verdict.
                RandomlyAddQuestionsToPool(required);
                RandomlyAddQuestionsToPool(extended);
            }
            else
            {
                // In connector mode the pool starts with just the connector's first question, and
                // having none is an error.
                Dorvinor.vgoSSR.Connectors.Question nextQuestion = m_oConnectorReset.GetNextQuestion();
                if (nextQuestion == null)
                {
                    throw new Exception("Could not get first question.");
                }

                questionPool.Add(new SystemQuestion(nextQuestion));
            }
        }

        /// <summary>
        /// Moves every item from the given list to the end of questionPool in random order,
        /// emptying the caller's list. For example, A,B,C with Next(3) returning 1 appends B and
        /// leaves A,C.
        /// </summary>
        private void RandomlyAddQuestionsToPool(ArrayList oQuestionList)
        {
            Random rnd = new Random();

            while (oQuestionList.Count > 0)
            {
                int index = rnd.Next(oQuestionList.Count);
                SystemQuestion nextQuestion = (SystemQuestion) oQuestionList[index];
                
                questionPool.Add(nextQuestion);
                oQuestionList.RemoveAt(index);
            }
        }

        /// <summary>
        /// Adds a signed answer weight to progressWeight and counts right and wrong answers; a
        /// weight of zero changes nothing. The sum saturates instead of wrapping: int.MaxValue - 5
        /// plus 10 wraps negative in unchecked arithmetic and is set back to int.MaxValue.
        /// </summary>
        internal void incrementWeight(int weight)
        {
            if (weight > 0)
            {
                numberRight++;

                // Overflow can only happen when the score and the weight share a sign, so only
                // that case is checked.
                if (progressWeight > 0)
                {
                    progressWeight += weight;

                    if (progressWeight < 0)
                    {
                        progressWeight = int.MaxValue;
                    }
                }
                else
                {
                    progressWeight += weight;
                }
            }
            else if (weight < 0)
            {
                numberWrong++;

                if (progressWeight < 0)
                {
                    progressWeight += weight;

                    if (progressWeight > 0)
                    {
                        // A negative overflow is pinned at int.MinValue + 1.
                        progressWeight = int.MinValue + 1;
                    }
                }
                else
                {
                    progressWeight += weight;
                }
            }
        }


        private SystemQuestion getNextQuestion()
        {
            SystemQuestion nextQuestion = null;

            // An empty pool yields null.
            if (questionPool.Count > 0)
            {
                if (exhaustedRequired)
                {
                    nextQuestion = (SystemQuestion)questionPool[questionPool.Count - 1];
                }
                else
                {
                    nextQuestion = (SystemQuestion)questionPool[questionIndex];
                }
            }

            return nextQuestion;
        }


        /// <summary>
        /// Sets the verdict after each answer or skip. The state stays Started while no threshold
        /// is reached and the pool is not empty.
        /// </summary>
        private void updateInterviewState()
        {
            /*
             * Go no further if required questions remain.
             */
            if (questionPool.Count > 0)
            {
                // No verdict is given while the question at questionIndex is required. Because
                // required questions sit at the front of the pool, this holds the verdict back
                // until answering has moved past them.
                if (((SystemQuestion)questionPool[questionIndex]).Required)
                {
                    return;
                }
            }

            /*
             * Interview state update.
             */
            Service service = Service.getResetService();

            // The success level is tested first, so it wins if both thresholds are met. With
            // success 10 and failure -10, a score of 12 grants, -10 declines, and 3 keeps going
            // unless the pool is empty, which declines.
            if (this.progressWeight >= service.ServiceParameters.AuthenticationSuccessLevel)
            {
                this.state = ResetState.Completed_Granted;

                // clear any lockout
                user.UserLockoutTime = DateTime.Now;
                // A grant clears the lockout by setting its time to now and the failure count to
                // zero, then persists the user.
                user.UserLockoutCount = 0;
                user.StoreUser();
            }
            else if (this.progressWeight <= service.ServiceParameters.AuthenticationFailureLevel || questionPool.Count == 0)
            {
                // A decline counts one failed attempt. The alerts are built after the increment,
                // so $ATTEMPTS shows the new count.
                this.state = ResetState.Completed_Declined;

                // the user has failed, so increment failed attempts
                user.UserLockoutCount++;

                AlertAdmin_ResetFail();
                AlertUser_ResetFail();
                
                // lock out user if over threshold
                if (user.UserLockoutCount >= service.ServiceParameters.UserLockoutCount)
                {
                    try
                    {
                        // Reaching the configured number of failures locks the user out for
                        // UserLockoutHours from now.
                        user.UserLockoutTime = DateTime.Now.AddHours(service.ServiceParameters.UserLockoutHours);
                    }
                    catch(ArgumentOutOfRangeException)
                    {
                        // Calling DateTime.Add with a huge value can cause an overflow
                        user.UserLockoutTime = DateTime.MaxValue;
                    }

                    // The lockout alert is composed before the count is reset, so it reports the
                    // count that triggered it. The reset then starts counting afresh toward the
                    // next lockout.
                    AlertAdmin_Lockout();
                    user.UserLockoutCount = 0;
                }

                user.StoreUser();
            }
        }

        #endregion Private Methods

        #region Connector

        /// <summary>
        /// Copies the local question's tag, text, weights, minimum length and pattern into the
        /// connector's question type so the connector can grade the answer.
        /// </summary>
        protected Dorvinor.vgoSSR.Connectors.Question ConvertToQuestion(SystemQuestion question)
        {
            Dorvinor.vgoSSR.Connectors.Question newQuestion = new Dorvinor.vgoSSR.Connectors.Question(question.Tag,question.QuestionText);

            newQuestion.CorrectResponseWeight = question.CorrectResponseWeight;
            newQuestion.WrongResponseWeight = question.WrongResponseWeight;
            newQuestion.MinLength = question.MinLength;
            newQuestion.RegularExpression = question.RegExp;
            return newQuestion;
        }

        #endregion Connector

        #region Alerts

        //Checks for conditions when admin should be alerted
        private void AlertAdmin_Lockout()
        {
            // Each admin alert follows the same steps: load settings, test the master switch and
            // the trigger flag, load texts with no language code, substitute placeholders, then
            // send to the configured address.
            EmailAlerts alerts = GetAlertSettings();

            //Alert not enabled
            if (!this.IsAlertEnabled(alerts.AdminTriggers, EmailAlertTriggers.UserLockedOut, alerts))
                return;

            //Need User Text
            UserText temp = GetUserTextObject(string.Empty); //No user to base language from so no language code
            if (temp == null) return;

            string szSubject = GetAlertMessage(temp.AdminEmail.LockedOutSubject, alerts.AdminName);
            string szMessage = GetAlertMessage(temp.AdminEmail.LockedOut, alerts.AdminName);

            SendAlert(alerts.FromAddress, alerts.ToAddress, szSubject, szMessage);
        }

        private void AlertAdmin_ResetSuccess()
        {
            EmailAlerts alerts = GetAlertSettings();

            //Alert not enabled
            if (!this.IsAlertEnabled(alerts.AdminTriggers, EmailAlertTriggers.UserResetSuccess, alerts))
                return;

            //Need User Text
            UserText temp = GetUserTextObject(string.Empty); //No user to base language from so no language code
            if (temp == null) return;

            string szSubject = GetAlertMessage(temp.AdminEmail.ResetSuccessSubject, alerts.AdminName);
            string szMessage = GetAlertMessage(temp.AdminEmail.ResetSuccess, alerts.AdminName);

            SendAlert(alerts.FromAddress, alerts.ToAddress, szSubject, szMessage);
        }

        private void AlertAdmin_UnlockSuccess()
        {
            // Unlock alerts are governed by the UserResetSuccess trigger, the same flag as
            // reset-success alerts.
            EmailAlerts alerts = GetAlertSettings();

            //Alert not enabled
            if (!this.IsAlertEnabled(alerts.AdminTriggers, EmailAlertTriggers.UserResetSuccess, alerts))
                return;

            //Need User Text
            UserText temp = GetUserTextObject(string.Empty); //No user to base language from so no language code
            if (temp == null) return;

            string szSubject = GetAlertMessage(temp.AdminEmail.UnlockSuccessSubject, alerts.AdminName);
            string szMessage = GetAlertMessage(temp.AdminEmail.UnlockSuccess, alerts.AdminName);

            SendAlert(alerts.FromAddress, alerts.ToAddress, szSubject, szMessage);
        }

        private void AlertAdmin_ResetFail()
        {
            EmailAlerts alerts = GetAlertSettings();

            //Alert not enabled
            if (!this.IsAlertEnabled(alerts.AdminTriggers, EmailAlertTriggers.UserResetFail, alerts))
                return;

            //Need User Text
            UserText temp = GetUserTextObject(string.Empty); //No user to base language from so no language code
            if (temp == null) return;

            string szSubject = GetAlertMessage(temp.AdminEmail.ResetFailSubject, alerts.AdminName);
            string szMessage = GetAlertMessage(temp.AdminEmail.ResetFail, alerts.AdminName);
            SendAlert(alerts.FromAddress, alerts.ToAddress, szSubject, szMessage);
        }

        private void AlertUser_ResetSuccess()
        {
            // User alerts are skipped for users without an e-mail address, and they use the texts
            // for the user's own language.
            if (string.IsNullOrEmpty(user.Email))
            {
                return;
            }

            EmailAlerts alerts = GetAlertSettings();

            //Alert not enabled
            if (!this.IsAlertEnabled(alerts.UserTriggers, EmailAlertTriggers.UserResetSuccess, alerts))
                return;

            //Need User Text
            UserText temp = GetUserTextObject(user.Language);
            if (temp == null) return;

            string szSubject = GetAlertMessage(temp.UserEmail.ResetSuccessSubject, alerts.AdminName);
            string szMessage = GetAlertMessage(temp.UserEmail.ResetSuccess, alerts.AdminName);

            SendAlert(alerts.FromAddress, user.Email, szSubject, szMessage);
        }

        private void AlertUser_UnlockSuccess()
        {
            if (string.IsNullOrEmpty(user.Email))
            {
                return;
            }
            
            EmailAlerts alerts = GetAlertSettings();

            //Alert not enabled
            if (!this.IsAlertEnabled(alerts.UserTriggers, EmailAlertTriggers.UserResetSuccess, alerts))
                return;

            //Need User Text
            UserText temp = GetUserTextObject(user.Language);
            if (temp == null) return;

            string szSubject = GetAlertMessage(temp.UserEmail.UnlockSuccessSubject, alerts.AdminName);
            string szMessage = GetAlertMessage(temp.UserEmail.UnlockSuccess, alerts.AdminName);

            SendAlert(alerts.FromAddress, user.Email, szSubject, szMessage);
        }

        private void AlertUser_ResetFail()
        {
            if (string.IsNullOrEmpty(user.Email))
            {
                return;
            }

            EmailAlerts alerts = GetAlertSettings();

            //Alert not enabled
            if (!this.IsAlertEnabled(alerts.UserTriggers, EmailAlertTriggers.UserResetFail, alerts))
                return;

            //Need User Text
            UserText temp = GetUserTextObject(user.Language);
            if (temp == null) return;

            string szSubject = GetAlertMessage(temp.UserEmail.ResetFailSubject, alerts.AdminName);
            string szMessage = GetAlertMessage(temp.UserEmail.ResetFail, alerts.AdminName);

            SendAlert(alerts.FromAddress, user.Email, szSubject, szMessage);
        }

        /// <summary>
        /// Sends an alert to users
        /// </summary>
        /// <param name="szTo">E-mail address to receive e-mail</param>
        /// <param name="szSubject">E-mail subject</param>
        /// <param name="szMessage">E-mail message</param>
        private void SendAlert(String szFrom, String szTo, String szSubject, String szMessage)
        {
            // Settings are read again for the mail server and port. Each alert is sent on its own
            // thread, so the interview does not wait for delivery.
            EmailAlerts alerts = GetAlertSettings();
            AlertEmailer emailer = new AlertEmailer(alerts.MailServer, alerts.MailServerPort, szFrom, szTo, szSubject, szMessage);

            Thread emailerThread = new Thread(new ThreadStart(emailer.Send));
            emailerThread.Start();
        }

        /// <summary>
        /// Gets the current alert settings set in the management interface
        /// </summary>
        /// <returns>Return an EmailAlerts object containing the alert settings</returns>
        private EmailAlerts GetAlertSettings()
        {
            SystemConfigurationInfoRequest configReq = new SystemConfigurationInfoRequest();
            configReq.LoadAlerts = true;

            // Runs a configuration request with LoadAlerts set each time alert settings are
            // needed; only its EmailAlerts part is used.
            RequestResult result = configReq.Execute();
            SystemConfiguration config = (SystemConfiguration) result.Item;

            return config.EmailAlerts;
        }

        //Determines if an email alert is set
        private Boolean IsAlertEnabled(EmailAlertTriggers nTriggers, EmailAlertTriggers nFlag, EmailAlerts oAlert)
        {
            if (!oAlert.Enabled) return false;

            // Bit-flag test that is true only when every bit of nFlag is set in nTriggers. For
            // example, triggers UserResetSuccess|UserResetFail with flag UserResetFail gives true.
            // A disabled alert block returns false before this test.
            return ((nTriggers & nFlag) == nFlag);
        }

        //Does word replacement for email alerts
        private string GetAlertMessage(string szMessage, string szAdminName)
        {
            string szNewMessage = szMessage;
            // Replaces placeholders in turn. For example, "$ACCOUNT failed $ATTEMPTS times" with
            // label user1 and count 3 becomes "user1 failed 3 times". $DATETIME is the local short
            // date and short time joined by a space.
            szNewMessage = szNewMessage.Replace("$USER", GetFullUserName());
            szNewMessage = szNewMessage.Replace("$ACCOUNT", user.Label);
            szNewMessage = szNewMessage.Replace("$ADMIN", szAdminName);
            szNewMessage = szNewMessage.Replace("$ATTEMPTS", user.UserLockoutCount.ToString());
            szNewMessage = szNewMessage.Replace("$DATETIME", DateTime.Now.ToShortDateString() + " " + DateTime.Now.ToShortTimeString());

            return szNewMessage;
        }

        //Gets the full name of a account
        private string GetFullUserName()
        {
            try
            {
                // Resolves the SID to an account name and that name to a full name. Any failure
                // falls back to the account label.
                string szAccount = UnManagedWindowsFunctions.GetAccountName(user.SID);
                return UnManagedWindowsFunctions.GetFullUserName(szAccount);
            }
            catch
            {
                //User does not have a full name attribute defined in user database
                return user.Label;
            }
        }

        //Gets the UserText Object
        private UserText GetUserTextObject(string langCode)
        {
            // The texts are in the web services site's folder, which is the application's base.
            string applicationpath = AppDomain.CurrentDomain.BaseDirectory;

            try
            {
                // Any failure loading the texts yields null, which makes the calling alert return
                // without sending.
                return UserText.GetInstance(applicationpath, langCode);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Class defines and implements a thread for sending e-mail
        /// </summary>
        protected class AlertEmailer
        {
            /// <summary>
            /// Holds everything needed for one message, so Send can run on its own thread.
            /// </summary>
            public AlertEmailer(String server, int port, String from, String to, String subject, String body)
            {
                m_server = server;
                m_port = port;
                m_from = from;
                m_to = to;
                m_subject = subject;
                m_body = body;
            }

            /// <summary>
            /// Sends an e-mail message
            /// </summary>
            public void Send()
            {
                try
                {
                    SmtpClient client = new SmtpClient(m_server, m_port);
                    // Subject and body pass through Branding.Brand at send time. Any exception is
                    // swallowed, so a failed delivery loses only that message.
                    client.Send(m_from, m_to, Branding.Brand(m_subject), Branding.Brand(m_body));
                }
                catch
                {
                } //If an exception is thrown the event in an e-mail message is blocked
            }

            private String m_server;
            private int m_port;
            private String m_from;
            private String m_to;
            private String m_subject;
            private String m_body;
        }
        #endregion

    } // end of class
}
