using System;
using System.Collections.Generic;
using System.Data;
using System.DirectoryServices;
using System.Xml.Serialization;

using SSPRHelper;

namespace Dorvinor.vgoSSR.ResetService.Management
{
    /// <summary>
    /// Whether an ACL entry names a group or a user.
    /// </summary>
    public enum SecurityType
    {
        Group,
        User
    }

    /// <summary>
    /// Whether an ACL entry allows or denies.
    /// </summary>
    public enum AceType
    {
        Allow,
        Deny
    }

    /// <summary>
    /// An entry of a question's access list: a group or user of a domain, named by its directory
    /// cn (a user's full name).
    /// </summary>
    public class SSPRAcl
    {
        private SecurityType m_nSecurityType = SecurityType.Group;
        private string m_szDomain = string.Empty;
        private string m_szDescription = string.Empty;
        private AceType m_nAceType = AceType.Allow;

        public SecurityType SecurityType
        {
            get { return m_nSecurityType; }
            set { m_nSecurityType = value; }
        }

        /// <summary>
        /// The domain's NetBIOS name.
        /// </summary>
        public string Domain
        {
            get { return m_szDomain; }
            set { m_szDomain = value; }
        }

        /// <summary>
        /// The group's name or the user's full name (the directory cn).
        /// </summary>
        public string Description
        {
            get { return m_szDescription; }
            set { m_szDescription = value; }
        }

        public AceType AceType
        {
            get { return m_nAceType; }
            set { m_nAceType = value; }
        }
    }

    /// <summary>
    /// Management request that returns the ACL entries its criteria select.
    /// </summary>
    public class AclInfoRequest : ManagementRequest
    {
        private AclSearchCriteria m_criteria;

        [XmlElement("SearchForAllDomain", typeof(AclSearchForAllDomain))]
        [XmlElement("SearchByGuid", typeof(AclSearchByGuid))]
        public AclSearchCriteria Criteria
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
    /// Base type of the ACL searches.
    /// </summary>
    public abstract class AclSearchCriteria
    {
        public abstract List<SSPRAcl> search();
    }

    /// <summary>
    /// The groups and users whose name contains the filter, in every trusted domain, read from
    /// each domain's controller over LDAP.
    /// </summary>
    public class AclSearchForAllDomain : AclSearchCriteria
    {
        private string m_szFilter = string.Empty;

        public string Filter
        {
            get { return m_szFilter; }
            set { m_szFilter = value; }
        }

        public override List<SSPRAcl> search()
        {
            List<SSPRAcl> acl = new List<SSPRAcl>();
            foreach (string domain in BaseDomainObjectEnumerator.GetAllTrustedDomains())
            {
                string dcController = BaseDomainObjectEnumerator.GetDomainController(domain);
                dcController = dcController.Substring(dcController.LastIndexOf("\\") + 1);

                DirectorySearcher searcher = new DirectorySearcher(new DirectoryEntry("LDAP://" + dcController));
                searcher.Filter = "(&(|(objectClass=groupOfNames)(objectClass=inetOrgPerson))(cn=" + ("*" + m_szFilter + "*").Replace("**", "*") + "))";
                searcher.PropertiesToLoad.Add("cn");
                searcher.PropertiesToLoad.Add("objectClass");
                foreach (SearchResult result in searcher.FindAll())
                {
                    // The entry's domain is the first dc= of its name: cn=x,dc=corp,dc=example,dc=com
                    // is in CORP. A controller may answer for other domains too.
                    string szPath = result.Path.ToUpper();
                    if (szPath.Substring(szPath.IndexOf(",DC=") + 4).Split(',')[0] != domain.ToUpper())
                    {
                        continue;
                    }
                    SSPRAcl entry = new SSPRAcl();
                    entry.Domain = domain;
                    entry.Description = (string)result.Properties["cn"][0];
                    entry.SecurityType = result.Properties["objectClass"].Contains("groupOfNames") ? SecurityType.Group : SecurityType.User;
                    acl.Add(entry);
                }
            }
            return acl;
        }
    }

    /// <summary>
    /// The stored ACL of a question.
    /// </summary>
    public class AclSearchByGuid : AclSearchCriteria
    {
        private Guid m_guid = Guid.Empty;

        public Guid GUID
        {
            get { return m_guid; }
            set { m_guid = value; }
        }

        public override List<SSPRAcl> search()
        {
            DataSets.QuestionsDataSet oDataSet = new DataSets.QuestionsDataSet();
            new StorageInterface.CPresistenceStorage().Read(oDataSet);
            List<SSPRAcl> acl = new List<SSPRAcl>();
            foreach (DataRow oRow in oDataSet.QuestionAcl.Rows)
            {
                if ((Guid)oRow["GUID"] == m_guid)
                {
                    SSPRAcl entry = new SSPRAcl();
                    StorageInterface.CPresistenceStorage.ReadObject(oRow, entry);
                    acl.Add(entry);
                }
            }
            return acl;
        }
    }

    /// <summary>
    /// Management request that replaces the stored ACL of a question.
    /// </summary>
    public class AddQuestionAclRequest : ManagementRequest
    {
        private string m_szGUID = string.Empty;
        private List<SSPRAcl> m_oAcl = new List<SSPRAcl>();

        public string GUID
        {
            get { return m_szGUID; }
            set { m_szGUID = value; }
        }

        public List<SSPRAcl> Acl
        {
            get { return m_oAcl; }
            set { m_oAcl = value; }
        }

        public override RequestResult Execute()
        {
            Guid guid = new Guid(m_szGUID);
            new StorageInterface.CPresistenceStorage().Update<DataSets.QuestionsDataSet>(delegate(DataSets.QuestionsDataSet oDataSet)
            {
                foreach (DataRow oRow in oDataSet.QuestionAcl.Select())
                {
                    if ((Guid)oRow["GUID"] == guid)
                    {
                        oRow.Delete();
                    }
                }
                foreach (SSPRAcl entry in m_oAcl)
                {
                    DataRow oRow = oDataSet.QuestionAcl.NewRow();
                    StorageInterface.CPresistenceStorage.WriteObject(entry, oRow);
                    oRow["GUID"] = guid;
                    oDataSet.QuestionAcl.Rows.Add(oRow);
                }
            });
            return new RequestResult();
        }
    }
}
