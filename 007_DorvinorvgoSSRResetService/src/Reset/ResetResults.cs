/*
 * Holds the types that the reset web methods send back. ResetOperationResult wraps every answer
 * with a success flag, a message, an error code and an untyped Item. ServiceResult reports a
 * password set or an unlock. ResetSessionData turns an interview's own ResetState into the state
 * name the reset client reads. The XmlInclude list names the types Item may hold, so that
 * XmlSerializer can write them.
 */
using System;
using System.Xml.Serialization;

namespace Dorvinor.vgoSSR.ResetService.Reset
{
    /// <summary>
    /// The answer of every reset web method: (object item) and () succeed, (string message) fails
    /// with ResultInfo.
    /// </summary>
    [XmlInclude(typeof(SystemQuestion))]
    [XmlInclude(typeof(ServiceResult))]
    [XmlInclude(typeof(ResetSessionData))]
    public class ResetOperationResult
    {
        private bool m_bSucceeded = true;
        private string m_szResultInfo = string.Empty;
        private object m_oItem = null;
        /// <summary>
        /// This starts at zero and no constructor sets it, so any other code has to be assigned
        /// through ErrorCode.
        /// </summary>
        private int m_nErrorCode = 0;

        public ResetOperationResult()
        {
        }

        public ResetOperationResult(object item)
        {
            m_oItem = item;
        }

        /// <summary>
        /// A string argument binds to this overload, so a successful string item has to be set
        /// through Item instead.
        /// </summary>
        public ResetOperationResult(string message)
        {
            m_bSucceeded = false;
            m_szResultInfo = message;
        }

        public bool Succeeded
        {
            get { return m_bSucceeded; }
            set { m_bSucceeded = value; }
        }

        public string ResultInfo
        {
            get { return m_szResultInfo; }
            set { m_szResultInfo = value; }
        }

        public object Item
        {
            get { return m_oItem; }
            set { m_oItem = value; }
        }

        public int ErrorCode
        {
            get { return m_nErrorCode; }
            set { m_nErrorCode = value; }
        }
    }

    /// <summary>
    /// The outcome of setting a password or unlocking an account. Status holds the reset client's
    /// ServiceReturnCode numbers (0 success).
    /// </summary>
    public class ServiceResult
    {
        private int m_nStatus = 0;
        /// <summary>
        /// Stays null, not empty, when no temporary password was made.
        /// </summary>
        private string m_szTempPassword = null;

        public int Status
        {
            get { return m_nStatus; }
            set { m_nStatus = value; }
        }

        /// <summary>
        /// The password made in temporary password mode.
        /// </summary>
        public string TempPassword
        {
            get { return m_szTempPassword; }
            set { m_szTempPassword = value; }
        }
    }

    /// <summary>
    /// The state of a reset session, in the names the reset client reads.
    /// </summary>
    public class ResetSessionData
    {
        private ResetState m_nResetInterviewState = ResetState.NotStarted;

        /// <summary>
        /// XmlSerializer needs this parameterless constructor; it then sets ResetInterviewState
        /// through the property.
        /// </summary>
        public ResetSessionData()
        {
        }

        /// <summary>
        /// Started becomes WaitForAnswer. Completed_Granted, Completed_Declined and
        /// Completed_Failed become CleanupSuccess, CleanupSoftFail and CleanupFail.
        /// Password_Change_Done and Unlock_Account_Done become ResetSuccess and AccountUnlocked.
        /// Every other state, such as Initialized, Password_Change_Fail or TimedOut, falls to
        /// NotStarted, the same value a default-constructed instance holds.
        /// </summary>
        public ResetSessionData(ResetInterview interview)
        {
            switch (interview.State)
            {
                case ResetState.Started:
                    m_nResetInterviewState = ResetState.WaitForAnswer;
                    break;
                case ResetState.Completed_Granted:
                    m_nResetInterviewState = ResetState.CleanupSuccess;
                    break;
                case ResetState.Completed_Declined:
                    m_nResetInterviewState = ResetState.CleanupSoftFail;
                    break;
                case ResetState.Completed_Failed:
                    m_nResetInterviewState = ResetState.CleanupFail;
                    break;
                case ResetState.Password_Change_Done:
                    m_nResetInterviewState = ResetState.ResetSuccess;
                    break;
                case ResetState.Unlock_Account_Done:
                    m_nResetInterviewState = ResetState.AccountUnlocked;
                    break;
                default:
                    m_nResetInterviewState = ResetState.NotStarted;
                    break;
            }
        }

        public ResetState ResetInterviewState
        {
            get { return m_nResetInterviewState; }
            set { m_nResetInterviewState = value; }
        }
    }
}
