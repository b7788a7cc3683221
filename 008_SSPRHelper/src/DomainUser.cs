using System;

namespace SSPRHelper {
    /// <summary>
    /// Class that represents a user object.
    /// </summary>
    public class DomainUser : BaseDomainObject {
        private string m_strFullName;

        /// <summary>
        /// The user's full name (e.g. Joe Man)
        /// </summary>
        public string FullName {
            get { return m_strFullName; }
            set { m_strFullName = value; }
        }

        /// <summary>
        /// Value meaning that the user has no enrollment date/time
        /// </summary>
        public static readonly DateTime NO_ENROLL_DATE = DateTime.MinValue;

        /// <summary>
        /// Holds NO_ENROLL_DATE until set, so DateTime.MinValue means not enrolled.
        /// </summary>
        private DateTime m_dtEnrolledDateTime;
        public DateTime EnrolledDateTime {
            get { return m_dtEnrolledDateTime; }
            set { m_dtEnrolledDateTime = value; }
        }

        /// <summary>
        /// Default constructor.
        /// </summary>
        public DomainUser()
            : base() {
            // The name constructors do not chain here: DomainUser(name) leaves FullName null.
            // EnrolledDateTime still equals NO_ENROLL_DATE there, because default(DateTime) is
            // DateTime.MinValue.
            m_strFullName = String.Empty;
            m_dtEnrolledDateTime = NO_ENROLL_DATE;
        }

        /// <summary>
        /// An overloaded constructor that takes the user's name.
        /// </summary>
        /// <param name="name">The name of the user.</param>
        public DomainUser(string name)
            : base(name) {
        }

        /// <summary>
        /// An overloaded constructor that takes the user's name and full name.
        /// </summary>
        /// <param name="name">The name of the user.</param>
        /// <param name="fullName">The full name of the user.</param>
        public DomainUser(string name, string fullName)
            : base(name) {
            m_strFullName = fullName;
        }
    }
}
