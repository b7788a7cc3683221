using System;
using System.Collections.Generic;

namespace Dorvinor.vgoSSR.ResetService.Enrollment
{
    /// <summary>
    /// The states of an enrolment session.
    /// </summary>
    public enum EnrollmentState
    {
        Invalid,
        InterviewComplete,
        Finished_Enrolled,
        InterviewInProgress,
        Cancelled
    }

    /// <summary>
    /// The stages of an enrolment session.
    /// </summary>
    public enum EnrollmentStage
    {
        LowLevelAccess,
        CheckCredentials
    }

    /// <summary>
    /// The record of an enrolment session, as stored and as the clients read it.
    /// </summary>
    public class EnrollmentSessionData
    {
        private string m_szUser = string.Empty;
        private DateTime m_dtSessionStart;
        private DateTime m_dtSessionEnd;
        private EnrollmentState m_nSessionState = EnrollmentState.Invalid;
        private EnrollmentStage m_nSessionStage = EnrollmentStage.LowLevelAccess;

        /// <summary>
        /// The user, "DOMAIN\name".
        /// </summary>
        public string User
        {
            get { return m_szUser; }
            set { m_szUser = value; }
        }

        public DateTime SessionStart
        {
            get { return m_dtSessionStart; }
            set { m_dtSessionStart = value; }
        }

        public DateTime SessionEnd
        {
            get { return m_dtSessionEnd; }
            set { m_dtSessionEnd = value; }
        }

        public EnrollmentState SessionState
        {
            get { return m_nSessionState; }
            set { m_nSessionState = value; }
        }

        public EnrollmentStage SessionStage
        {
            get { return m_nSessionStage; }
            set { m_nSessionStage = value; }
        }

        /// <summary>
        /// Appends the session to the stored enrolment sessions.
        /// </summary>
        public void Store()
        {
            new StorageInterface.CPresistenceStorage().Update<DataSets.EventsDataSet>(delegate(DataSets.EventsDataSet oDataSet)
            {
                System.Data.DataRow oRow = oDataSet.EnrollmentSessions.NewRow();
                StorageInterface.CPresistenceStorage.WriteObject(this, oRow);
                oDataSet.EnrollmentSessions.Rows.Add(oRow);
            });
        }

        /// <summary>
        /// The stored enrolment sessions, in the order they were stored.
        /// </summary>
        public static List<EnrollmentSessionData> LoadAll()
        {
            DataSets.EventsDataSet oDataSet = new DataSets.EventsDataSet();
            new StorageInterface.CPresistenceStorage().Read(oDataSet);
            List<EnrollmentSessionData> sessions = new List<EnrollmentSessionData>();
            foreach (System.Data.DataRow oRow in oDataSet.EnrollmentSessions.Rows)
            {
                EnrollmentSessionData session = new EnrollmentSessionData();
                StorageInterface.CPresistenceStorage.ReadObject(oRow, session);
                sessions.Add(session);
            }
            return sessions;
        }
    }
}
