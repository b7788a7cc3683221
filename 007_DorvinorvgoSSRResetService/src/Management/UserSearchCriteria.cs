/*
 * Provides two user searches, each returning a new list. The search by SID yields zero or one
 * user. The search by enrolment flag reads the stored user rows, keeps those whose bEnrolled
 * equals Provisioned, and loads each kept user by its row's SID.
 */
using System.Collections.Generic;

namespace Dorvinor.vgoSSR.ResetService.Management
{
    /// <summary>
    /// Base type of the user searches of UsersInfoRequest.
    /// </summary>
    public abstract class UserSearchCriteria
    {
        public abstract List<User> search();
    }

    /// <summary>
    /// The stored user with the SID.
    /// </summary>
    public class UserSearchBySID : UserSearchCriteria
    {
        private string m_szSID = string.Empty;

        public string SID
        {
            get { return m_szSID; }
            set { m_szSID = value; }
        }

        public override List<User> search()
        {
            List<User> users = new List<User>();
            // A SID with no stored user gives an empty list, not null.
            User user = User.Load(m_szSID);
            if (user != null)
            {
                users.Add(user);
            }
            return users;
        }
    }

    /// <summary>
    /// The stored users that are (or are not) enrolled.
    /// </summary>
    public class UserSearchByProvisioned : UserSearchCriteria
    {
        private bool m_bProvisioned = true;

        public bool Provisioned
        {
            get { return m_bProvisioned; }
            set { m_bProvisioned = value; }
        }

        public override List<User> search()
        {
            DataSets.UserInformationDataSet oDataSet = new DataSets.UserInformationDataSet();
            // The rows are loaded into the data set passed by reference, and the filtering is then
            // done in memory below.
            new StorageInterface.CPresistenceStorage().GetListOfUsers(ref oDataSet, "", "");
            List<User> users = new List<User>();
            foreach (DataSets.UserInformationDataSet.UserInformationRow oRow in oDataSet.UserInformation)
            {
                // Provisioned true keeps enrolled rows and false keeps the others. Each match
                // costs a further User.Load by the row's SID.
                if (oRow.bEnrolled == m_bProvisioned)
                {
                    users.Add(User.Load(oRow.strSid));
                }
            }
            return users;
        }
    }
}
