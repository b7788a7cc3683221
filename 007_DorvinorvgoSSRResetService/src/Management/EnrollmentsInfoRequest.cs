using System.Collections.Generic;
using System.Xml.Serialization;

using Dorvinor.vgoSSR.ResetService.Enrollment;

namespace Dorvinor.vgoSSR.ResetService.Management
{
    /// <summary>
    /// Management request that returns the stored enrolment sessions its criteria select.
    /// </summary>
    public class EnrollmentsInfoRequest : ManagementRequest
    {
        private EnrollmentSearchCriteria m_criteria;

        [XmlElement("SearchByState", typeof(EnrollmentSearchByState))]
        public EnrollmentSearchCriteria Criteria
        {
            get { return m_criteria; }
            set { m_criteria = value; }
        }

        public override RequestResult Execute()
        {
            return new RequestResult(m_criteria.search());
        }
    }

    /// <summary>
    /// Base type of the enrolment session searches.
    /// </summary>
    public abstract class EnrollmentSearchCriteria
    {
        public abstract List<EnrollmentSessionData> search();
    }

    /// <summary>
    /// The stored enrolment sessions in a state, each user's together and the newest first, as
    /// UserSearchFindAll reads them.
    /// </summary>
    public class EnrollmentSearchByState : EnrollmentSearchCriteria
    {
        private EnrollmentState m_nState;

        public EnrollmentState State
        {
            get { return m_nState; }
            set { m_nState = value; }
        }

        public override List<EnrollmentSessionData> search()
        {
            List<EnrollmentSessionData> sessions = new List<EnrollmentSessionData>();
            foreach (EnrollmentSessionData session in EnrollmentSessionData.LoadAll())
            {
                if (session.SessionState == m_nState)
                {
                    sessions.Add(session);
                }
            }
            sessions.Sort(delegate(EnrollmentSessionData a, EnrollmentSessionData b)
            {
                int nByUser = string.Compare(a.User, b.User, true);
                return nByUser != 0 ? nByUser : b.SessionEnd.CompareTo(a.SessionEnd);
            });
            return sessions;
        }
    }
}
