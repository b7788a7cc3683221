namespace SSPRHelper {
    /// <summary>
    /// Class that implements a generic collection for domain users.
    /// </summary>
    public class DomainUserCollection : BaseDomainObjectCollection<DomainUser> {
        /// <summary>
        /// Default constructor.
        /// </summary>
        public DomainUserCollection() :
            base() {
        }
    }
}
