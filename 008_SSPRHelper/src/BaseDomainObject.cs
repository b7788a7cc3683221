using System;

namespace SSPRHelper {
    /// <summary>
    /// The base class that all domain objects must inherit from.
    /// </summary>
    public abstract class BaseDomainObject : IComparable {

        /// <summary>
        /// Private member containing the SID string of the domain object.
        /// </summary>
        protected string m_strSid;

        /// <summary>
        /// Private member containing the name of the domain object.
        /// </summary>
        protected string m_strName;

        /// <summary>
        /// The default constructor.
        /// </summary>
        public BaseDomainObject() {
            // Both fields start empty rather than null, so a default-constructed object never has
            // a null Name, which the collection uses as a dictionary key.
            m_strSid = String.Empty;
            m_strName = String.Empty;
        }

        /// <summary>
        /// An overloaded constructor that takes the name of the object.
        /// </summary>
        /// <param name="name">The name of the domain object.</param>
        public BaseDomainObject(string name)
            : this() {
            // Chains to the default constructor first so Sid is empty rather than null.
            m_strName = name;
        }

        /// <summary>
        /// Property that accesses the SID string.
        /// </summary>
        public string Sid {
            get {
                return m_strSid;
            }
            set {
                m_strSid = value;
            }
        }

        /// <summary>
        /// Property that accesses the name of the domain object.
        /// </summary>
        public string Name {
            get {
                return m_strName;
            }
            set {
                m_strName = value;
            }
        }

        /// <summary>
        /// Method required by IComparable that compares two domain objects by name.
        /// </summary>
        /// <param name="o">An object that implements IComparable and derives from a domain object.</param>
        /// <returns>An integer that indicates the sort ordering of the two compared objects.</returns>
        public int CompareTo(object o) {
            // Throws InvalidCastException when o is not a BaseDomainObject and
            // NullReferenceException when o is null. Case is ignored, so "abc" and "ABC" sort as
            // equal.
            BaseDomainObject me = (BaseDomainObject)o;
            return String.Compare(this.Name, me.Name, StringComparison.OrdinalIgnoreCase);
        }
    }
}
