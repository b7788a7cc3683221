/*
 * Answers a management request for the system configuration by filling only the parts the caller's
 * flags ask for. With LoadAlerts, the e-mail alert settings are read from the persistence store
 * into the configuration's EmailAlerts object. With LoadNTService, the service account comes from
 * the unmanaged Windows helper. Parts not asked for keep the defaults of a new
 * SystemConfiguration.
 */
using System;

using UnManagedWindowsSDK;

namespace Dorvinor.vgoSSR.ResetService.Management
{
    /// <summary>
    /// Reads the system configuration: the e-mail alert settings and the NT service's account.
    /// </summary>
    public class SystemConfigurationInfoRequest : ManagementRequest
    {
        private bool m_bLoadAlerts = false;
        private bool m_bLoadNTService = false;

        public bool LoadAlerts
        {
            get { return m_bLoadAlerts; }
            set { m_bLoadAlerts = value; }
        }

        public bool LoadNTService
        {
            get { return m_bLoadNTService; }
            set { m_bLoadNTService = value; }
        }

        public override RequestResult Execute()
        {
            SystemConfiguration config = new SystemConfiguration();
            // An exception from either read becomes a failed result carrying only its message, so
            // a store error and a service-lookup error reach the caller alike. With both flags
            // false, nothing is read and an all-default configuration is returned.
            try
            {
                if (m_bLoadAlerts)
                {
                    // ReadSetting fills the passed object in place, the same way
                    // ResetServiceParameters.Load uses it, so the alerts land directly in config.
                    new StorageInterface.CPresistenceStorage().ReadSetting(config.EmailAlerts);
                }
                if (m_bLoadNTService)
                {
                    config.NTServiceAccount = UnManagedWindowsFunctions.GetNTServiceAccount();
                }
            }
            catch (Exception ex)
            {
                return new RequestResult(ex.Message);
            }
            return new RequestResult(config);
        }
    }

    /// <summary>
    /// The system configuration.
    /// </summary>
    public class SystemConfiguration
    {
        private EmailAlerts m_oEmailAlerts = new EmailAlerts();
        private string m_szNTServiceAccount = string.Empty;

        public EmailAlerts EmailAlerts
        {
            get { return m_oEmailAlerts; }
            set { m_oEmailAlerts = value; }
        }

        /// <summary>
        /// The account the password-change NT service logs on as.
        /// </summary>
        public string NTServiceAccount
        {
            get { return m_szNTServiceAccount; }
            set { m_szNTServiceAccount = value; }
        }
    }
}
