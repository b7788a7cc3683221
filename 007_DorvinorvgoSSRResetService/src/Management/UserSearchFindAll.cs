using System;
using System.Collections.Generic;
using System.Text;

using System.DirectoryServices;

using System.Security.Principal;

using UnManagedWindowsSDK;

using Microsoft.Win32;

using SSPRHelper;

using Dorvinor.vgoSSR.Messages;
using Dorvinor.vgoSSR.ResetService.Enrollment;
using Dorvinor.vgoSSR.ResetService.Management;
using Dorvinor.vgoSSR.SSPRResources;

namespace Dorvinor.vgoSSR.ResetService.Management
{
    /// <summary>
    /// Builds the admin user list by merging users stored in the SSPR database with the accounts
    /// enumerated from one domain, then filtering by the enrolled and non-enrolled flags.
    /// </summary>
    public class UserSearchFindAll : UserSearchCriteria
    {
        private bool m_bShowEnrolledUsers = false;
        private bool m_bShowNonEnrolledUsers = false;
        private bool m_bShowEnrollDateTime = false;

        /// <summary>
        /// True if users enrolled in SSPR should be included in the results
        /// </summary>
        public bool ShowEnrolledUsers
        {
            get { return m_bShowEnrolledUsers; }
            set { m_bShowEnrolledUsers = value; }
        }

        /// <summary>
        /// True if users not enrolled in SSPR should be included in the results
        /// </summary>
        public bool ShowNonEnrolledUsers
        {
            get { return m_bShowNonEnrolledUsers; }
            set { m_bShowNonEnrolledUsers = value; }
        }

        /// <summary>
        /// True if the enroll date and time   should be added to the results (deprecated)
        /// </summary>
        public bool ShowEnrollDateTime
        {
            get { return m_bShowEnrollDateTime; }
            set { m_bShowEnrollDateTime = value; }
        }
        
        /// <summary>
        /// Returns a list of User objects filtered by the search parameters
        /// </summary>
        public override List<User> search()
        {                        
            string szDefaultDomain = BaseDomainObjectEnumerator.GetMachineDomain();
            // The DisplayDomain registry value overrides the machine's own domain; when the value
            // or its key is absent, the machine domain is used.
            string szDomain = (string)Registry.GetValue(
                @"HKEY_LOCAL_MACHINE\SOFTWARE\Dorvinor\SSPR\SSPRService", "DisplayDomain", szDefaultDomain) ?? szDefaultDomain;

            // With both flags off nothing can match, so an empty list is returned before any
            // storage or directory work is done.
            if (!ShowEnrolledUsers && !ShowNonEnrolledUsers)
            {
                return new List<User>();
            }

            SystemConfigurationInfoRequest sysConfigurationRequest = new SystemConfigurationInfoRequest();
            sysConfigurationRequest.LoadNTService = true;
            RequestResult sysConfigurationResult = sysConfigurationRequest.Execute();
            
            // A failed configuration load is reported with its message, as the listing errors
            // below are.
            if (!sysConfigurationResult.Succeeded)
            {
                throw new Exception(sysConfigurationResult.ErrorMessage);
            }

            SystemConfiguration config = (SystemConfiguration)sysConfigurationResult.Item;
            UserCollection vgoUsers = null;

            // obtain list of all enrolled users
            try
            {
                vgoUsers = GetEnrolledUsers(szDomain);
            }
            catch (Exception ex)
            {
                string szErrorMessage = string.Format(LocalizationManager.GetString("Admin.Users~ErrorListingEnrolledUsers"), szDomain, ex.Message);
                // The original exception is replaced by a localized message that carries only its
                // text, so the stack trace and inner exception are lost here.
                throw new Exception(szErrorMessage);
            }

            // obtain list of all domain users
            DomainUserCollection domainUsers = null;

            try
            {
                domainUsers = DomainUserEnumerator.Enumerate(szDomain);
            }
            catch (Exception ex)
            {
                string szErrorMessage = string.Format(LocalizationManager.GetString("Admin.Users~ErrorListingDomainUsers"), szDomain, ex.Message);
                throw new Exception(szErrorMessage);
            }

            //attempt to find the full names of all vgoUsers 
            foreach (User vgoUser in vgoUsers)
            {
                // Domain lookups are keyed by the short account name, which GetEnrolledUsers
                // stores in Label after dropping the domain prefix.
                if(domainUsers.Contains(vgoUser.Label))
                {
                    vgoUser.FullName = domainUsers[vgoUser.Label].FullName;
                }
            }

            //now update the set of vgoUsers to match the search parameters
            if (ShowNonEnrolledUsers)
            {
                if (ShowEnrolledUsers) //show all users
                {
                    foreach (DomainUser domainUser in domainUsers)
                    {
                        // Stored users are kept as they are and only domain accounts with no
                        // stored record are added, so each name appears once.
                        if (!vgoUsers.ContainsName(domainUser.Name))
                        {
                            User newUser = new User(domainUser.Name);
                            newUser.FullName = domainUser.FullName;
                            newUser.IsDeleteable = false; //in order to delete a vgoUser, it must be enrolled

                            vgoUsers.Add(newUser);
                        }
                    }
                }
                else //only show non-enrolled vgoUsers.
                {
                    UserCollection nonEnrolledOnlyUsers = new UserCollection();

                    foreach (DomainUser domainUser in domainUsers)
                    {
                        User newUser = new User();
                        newUser.Label = domainUser.Name;
                        newUser.FullName = domainUser.FullName;
                        newUser.IsDeleteable = false; //in order to delete a vgoUser, it must be enrolled

                        nonEnrolledOnlyUsers.Add(newUser);
                    }

                    foreach (User user in vgoUsers)
                    {
                        // A stored user who is enrolled and still exists in the domain is dropped
                        // from the non-enrolled list. A stored but unenrolled user keeps its
                        // entry, gets the stored SID and becomes deleteable because a database
                        // record exists for it.
                        if (user.Provisioned && domainUsers.Contains(user.Label))
                        {
                            nonEnrolledOnlyUsers.RemoveByName(user.Label);
                        }
                        else if (nonEnrolledOnlyUsers.ContainsName(user.Label))
                        {
                            User userToUpdate = nonEnrolledOnlyUsers.FindByName(user.Label);
                            userToUpdate.SID = user.SID;
                            userToUpdate.IsDeleteable = true;
                        }
                    }

                    vgoUsers = nonEnrolledOnlyUsers;
                }
            }
            else //only show enrolled vgoUsers
            {
                UserCollection onlyEnrolledUsers = new UserCollection();
                
                foreach (User user in vgoUsers)
                {
                    // The enrolled-only view uses the Provisioned flag alone, so enrolled users
                    // missing from the domain listing are still shown.
                    if (user.Provisioned)
                    {
                        onlyEnrolledUsers.Add(user);
                    }                    
                }

                vgoUsers = onlyEnrolledUsers;
            }

            return new List<User>(vgoUsers);
        }


        /// <summary>
        /// Returns every stored user whose SID resolves to an account in the given domain. The
        /// domain is compared case-insensitively and Label holds the name without its domain
        /// prefix.
        /// </summary>
        private UserCollection GetEnrolledUsers(string domain)
        {
            // obtain users enrolled in SSPR

            StorageInterface.CPresistenceStorage oStorage = new StorageInterface.CPresistenceStorage();
            DataSets.UserInformationDataSet oDataSet = new DataSets.UserInformationDataSet();
            oStorage.GetListOfUsers(ref oDataSet, "", "");

            UserCollection vgoUsers = new UserCollection();

            foreach (DataSets.UserInformationDataSet.UserInformationRow oRow in oDataSet.UserInformation)
            {
                User vgoUser = new User(oRow.strUserName, oRow.strSid);

                // Each SID is resolved through the OS rather than trusting the stored user name,
                // so a renamed account shows its current name and domain.
                string szAccountName = UnManagedWindowsFunctions.GetAccountName(oRow.strSid);
                string szCurrentDomain = szAccountName.Split('\\')[0].ToUpper();

                if (szCurrentDomain == domain.ToUpper())
                {
                    vgoUser.Provisioned = oRow.bEnrolled;

                    if (!oRow.IsLockOutTimeNull())
                    {
                        vgoUser.UserLockoutTime = oRow.LockOutTime;
                    }

					if (!oRow.IsLockoutCountNull())
					{
						vgoUser.UserLockoutCount = oRow.LockoutCount;
					}

                    vgoUser.Label = szAccountName.Split('\\')[1];

                    vgoUsers.Add(vgoUser);
                }
            }

            // Enrollment times need a second request, so that request is made only when
            // ShowEnrollDateTime is set.
            if (!m_bShowEnrollDateTime)
            {
                return vgoUsers;
            }

            EnrollmentSearchByState oCriteria = new EnrollmentSearchByState();
            oCriteria.State = EnrollmentState.Finished_Enrolled;

            EnrollmentsInfoRequest oRequest = new EnrollmentsInfoRequest();
            oRequest.Criteria = oCriteria;

            RequestResult oRequestResult = oRequest.Execute();

            if (!oRequestResult.Succeeded)
            {
                return vgoUsers;
            }

            string szCurrentUsername = string.Empty;

            foreach (EnrollmentSessionData oSessionData in oRequestResult.Item as List<EnrollmentSessionData>)
            {
                // Consecutive sessions for the same user are skipped after the first one that
                // matched, so only the first session seen per user sets EnrollDateTime.
                if (oSessionData.User == szCurrentUsername)
                {
                    continue;
                }

                string szAccountDomain = oSessionData.User.Split('\\')[0].ToUpper();
                string szAccountName = oSessionData.User.Split('\\')[1];

                // Both sides are compared upper-cased, so a domain given in lower case matches.
                if (szAccountDomain != domain.ToUpper())
                {
                    continue;
                }

                szCurrentUsername = oSessionData.User;
               
                User vgoUser = vgoUsers.FindByName(szAccountName);

                if (vgoUser != null)
                {
                    vgoUser.EnrollDateTime = oSessionData.SessionEnd;
                }
            }

            return vgoUsers;
        }
    }
}
