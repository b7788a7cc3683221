/*
 * Wraps a user search. The XML element name chosen for Criteria decides which criteria subclass is
 * deserialized, and Execute returns that criteria's search result in a RequestResult.
 */
using System.Xml.Serialization;

namespace Dorvinor.vgoSSR.ResetService.Management
{
    public class UsersInfoRequest : ManagementRequest
    {
        private UserSearchCriteria m_criteria;
        
        
        public UsersInfoRequest()
        {

        }


        [XmlElement("UserSearchBySID", typeof(UserSearchBySID))]
        [XmlElement("SearchByProvisioned", typeof(UserSearchByProvisioned))]
		[XmlElement("SearchFindAll", typeof(UserSearchFindAll))]
        public UserSearchCriteria Criteria
        {
            get
            {
                return m_criteria;
            }
            set
            {
                m_criteria = value;
            }
        }


        public override RequestResult Execute()
        {
            // Criteria must be set before Execute; it is called without a null check.
            RequestResult returnResult = new RequestResult(m_criteria.search());

            return returnResult;
        }
    }
}
