using System;
using System.Collections.Generic;
using System.Web.UI;
using SSPRHelper;

namespace ManagementClient
{
    /// <summary>
    /// The master page of the admin site: links between the admin pages and the contentMain
    /// placeholder; it also gives the pages the service and the domains they work with.
    /// </summary>
    public class AdminFrame : MasterPage
    {
        private static Settings m_oSettings = new Settings();

        /// <summary>
        /// The Administration web service, at the URL under the appSettings key
        /// AdminSvc.Administration.
        /// </summary>
        public static AdminSvc.Administration WebService
        {
            get { return new AdminSvc.Administration(); }
        }

        public static Settings Settings
        {
            get { return m_oSettings; }
        }

        /// <summary>
        /// The machine's domain and the domains it trusts (NetBIOS names).
        /// </summary>
        public static List<string> TrustDomains
        {
            get { return BaseDomainObjectEnumerator.GetAllTrustedDomains(); }
        }

        /// <summary>
        /// The domain the service runs in: the machine's domain.
        /// </summary>
        public static string SSPRDomain
        {
            get { return BaseDomainObjectEnumerator.GetMachineDomain(); }
        }
    }
}
