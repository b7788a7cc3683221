using System;
using System.IO;

namespace Dorvinor.vgoSSR.ResetService
{
    /// <summary>
    /// The service settings, kept as one row of the store's configuration. A setting that is not
    /// stored has the default given here.
    /// </summary>
    public class ResetServiceParameters
    {
        private int m_nAuthenticationSuccessLevel = 10;
        private int m_nAuthenticationFailureLevel = -10;
        private int m_nUserLockoutCount = 3;
        private int m_nUserLockoutHours = 24;
        private int m_nByPassForceEnrollmentCount = 3;
        private bool m_bUserEmailRequired = false;
        private string m_szUserEmailFormat = string.Empty;
        private bool m_bShowUnlockOption = true;
        private bool m_bEnableTempPasswordMode = false;
        private string m_szExcludedUsersList = string.Empty;
        private string m_szSyslogServer = string.Empty;
        private int m_nSyslogPort = 514;
        private LogFilter m_nSyslogFilter = LogFilter.ResetStart | LogFilter.ResetSuccess | LogFilter.ResetFail | LogFilter.ResetCancel | LogFilter.ResetLockedOut;
        private string m_szPluginFolder = "bin/plugins";
        private string m_szConnectorAssembly = string.Empty;

        /// <summary>
        /// A reset is granted when the score reaches this level.
        /// </summary>
        public int AuthenticationSuccessLevel
        {
            get { return m_nAuthenticationSuccessLevel; }
            set { m_nAuthenticationSuccessLevel = value; }
        }

        /// <summary>
        /// A reset is declined when the score falls to this level.
        /// </summary>
        public int AuthenticationFailureLevel
        {
            get { return m_nAuthenticationFailureLevel; }
            set { m_nAuthenticationFailureLevel = value; }
        }

        /// <summary>
        /// The failed resets after which the user is locked out.
        /// </summary>
        public int UserLockoutCount
        {
            get { return m_nUserLockoutCount; }
            set { m_nUserLockoutCount = value; }
        }

        public int UserLockoutHours
        {
            get { return m_nUserLockoutHours; }
            set { m_nUserLockoutHours = value; }
        }

        public int ByPassForceEnrollmentCount
        {
            get { return m_nByPassForceEnrollmentCount; }
            set { m_nByPassForceEnrollmentCount = value; }
        }

        public bool UserEmailRequired
        {
            get { return m_bUserEmailRequired; }
            set { m_bUserEmailRequired = value; }
        }

        public string UserEmailFormat
        {
            get { return m_szUserEmailFormat; }
            set { m_szUserEmailFormat = value; }
        }

        public bool ShowUnlockOption
        {
            get { return m_bShowUnlockOption; }
            set { m_bShowUnlockOption = value; }
        }

        public bool EnableTempPasswordMode
        {
            get { return m_bEnableTempPasswordMode; }
            set { m_bEnableTempPasswordMode = value; }
        }

        /// <summary>
        /// Comma separated "U:DOMAIN\Full Name" and "G:DOMAIN\Group" entries excluded from forced
        /// enrolment.
        /// </summary>
        public string ExcludedUsersList
        {
            get { return m_szExcludedUsersList; }
            set { m_szExcludedUsersList = value; }
        }

        /// <summary>
        /// The syslog host; "" sends no syslog messages.
        /// </summary>
        public string SyslogServer
        {
            get { return m_szSyslogServer; }
            set { m_szSyslogServer = value; }
        }

        public int SyslogPort
        {
            get { return m_nSyslogPort; }
            set { m_nSyslogPort = value; }
        }

        /// <summary>
        /// The events sent to syslog.
        /// </summary>
        public LogFilter SyslogFilter
        {
            get { return m_nSyslogFilter; }
            set { m_nSyslogFilter = value; }
        }

        /// <summary>
        /// The folder of the plug-in assemblies (the connector and the external answer
        /// validators), relative to the web services' folder.
        /// </summary>
        public string PluginFolder
        {
            get { return m_szPluginFolder; }
            set { m_szPluginFolder = value; }
        }

        /// <summary>
        /// The file name of the configured connector's assembly in the plug-in folder; "" when no
        /// connector is configured.
        /// </summary>
        public string ConnectorAssembly
        {
            get { return m_szConnectorAssembly; }
            set { m_szConnectorAssembly = value; }
        }

        /// <summary>
        /// The full path of a file in the plug-in folder.
        /// </summary>
        public string PluginPath(string szFile)
        {
            return Path.Combine(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, m_szPluginFolder), szFile);
        }

        /// <summary>
        /// Reads the stored parameters.
        /// </summary>
        public static ResetServiceParameters Load()
        {
            ResetServiceParameters parameters = new ResetServiceParameters();
            new StorageInterface.CPresistenceStorage().ReadSetting(parameters);
            return parameters;
        }

        /// <summary>
        /// Stores the parameters.
        /// </summary>
        public void Store()
        {
            new StorageInterface.CPresistenceStorage().WriteSetting(this);
        }
    }
}
