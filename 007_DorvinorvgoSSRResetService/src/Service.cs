using System;
using System.Reflection;
using System.Security.Cryptography;

using UnManagedWindowsSDK;

using Dorvinor.vgoSSR.ResetService.Reset;

namespace Dorvinor.vgoSSR.ResetService
{
    /// <summary>
    /// The Reset Service: one instance a process, shared by every web service request. It finds
    /// users, keeps the users of the active sessions, reads the service parameters and the question
    /// list from the store, and sets passwords through the Windows API.
    /// </summary>
    public class Service
    {
        private static Service m_oService = null;
        private static readonly object m_oLock = new object();

        /// <summary>
        /// The SID that the account lookup answers for a name that maps to no account.
        /// </summary>
        private const string LOCAL_SYSTEM_SID = "S-1-5-18";

        private UserCollection m_oUsers = new UserCollection();
        private Dorvinor.vgoSSR.Connectors.ISSPRConnector m_oConnector = null;
        private string m_szConnectorAssembly = string.Empty;

        private Service()
        {
        }

        /// <summary>
        /// Returns the singleton instance, creating it on the first call.
        /// </summary>
        public static Service getResetService()
        {
            lock (m_oLock)
            {
                if (m_oService == null)
                {
                    m_oService = new Service();
                }
                return m_oService;
            }
        }

        /// <summary>
        /// The users of the active sessions; findUser returns these objects while they are here.
        /// </summary>
        public UserCollection Users
        {
            get { return m_oUsers; }
        }

        /// <summary>
        /// The service parameters as stored; setting them stores them.
        /// </summary>
        public ResetServiceParameters ServiceParameters
        {
            get { return ResetServiceParameters.Load(); }
            set { value.Store(); }
        }

        /// <summary>
        /// The system questions of every language, as stored.
        /// </summary>
        public SystemQuestionList questionList
        {
            get { return SystemQuestionList.Load(); }
        }

        /// <summary>
        /// The configured connector that owns the reset interview, or null when none is configured.
        /// It is loaded from the plug-in folder when the ConnectorAssembly setting names another.
        /// </summary>
        public Dorvinor.vgoSSR.Connectors.ISSPRConnector Connector
        {
            get
            {
                ResetServiceParameters parameters = this.ServiceParameters;
                lock (m_oLock)
                {
                    if (parameters.ConnectorAssembly != m_szConnectorAssembly)
                    {
                        m_oConnector = parameters.ConnectorAssembly == string.Empty ? null :
                            (Dorvinor.vgoSSR.Connectors.ISSPRConnector)CreatePlugin(parameters.PluginPath(parameters.ConnectorAssembly), typeof(Dorvinor.vgoSSR.Connectors.ISSPRConnector));
                        m_szConnectorAssembly = parameters.ConnectorAssembly;
                    }
                    return m_oConnector;
                }
            }
            set { m_oConnector = value; }
        }

        /// <summary>
        /// Makes an instance of the first public class in the plug-in assembly that implements the
        /// interface; null when there is none.
        /// </summary>
        internal static object CreatePlugin(string szAssemblyFile, Type oInterface)
        {
            foreach (Type oType in Assembly.LoadFrom(szAssemblyFile).GetExportedTypes())
            {
                if (oType.IsClass && !oType.IsAbstract && oInterface.IsAssignableFrom(oType))
                {
                    return Activator.CreateInstance(oType);
                }
            }
            return null;
        }

        /// <summary>
        /// Finds a user by "DOMAIN\name", UPN or bare name. Returns the cached or stored user, a new
        /// unprovisioned user when none is stored, or null when the account does not exist.
        /// </summary>
        public User findUser(string label)
        {
            string szSid;
            try
            {
                szSid = UnManagedWindowsFunctions.GetAccountSid(label);
            }
            catch
            {
                return null;
            }
            if (szSid == null || szSid == LOCAL_SYSTEM_SID)
            {
                return null;
            }

            lock (m_oUsers)
            {
                User user = m_oUsers.FindBySid(szSid);
                if (user == null)
                {
                    user = User.Load(szSid);
                    if (user == null)
                    {
                        user = new User(label, szSid);
                    }
                    user.Label = UnManagedWindowsFunctions.GetAccountName(szSid);
                    m_oUsers.Add(user);
                }
                return user;
            }
        }

        /// <summary>
        /// Sets the user's new password, or only unlocks the account. In temporary password mode an
        /// empty password is replaced by a made one, returned in TempPassword. The Status holds the
        /// reset client's ServiceReturnCode numbers.
        /// </summary>
        public ServiceResult ResetPassword(User user, string szNewPassword, bool bUnlockAccountOnly)
        {
            ServiceResult result = new ServiceResult();
            string szAccount = UnManagedWindowsFunctions.GetAccountName(user.SID);
            int nError;

            if (bUnlockAccountOnly)
            {
                nError = UnManagedWindowsFunctions.UnlockUserAccount(szAccount);
            }
            else
            {
                if (string.IsNullOrEmpty(szNewPassword) && this.ServiceParameters.EnableTempPasswordMode)
                {
                    szNewPassword = MakeTempPassword();
                    result.TempPassword = szNewPassword;
                }
                nError = UnManagedWindowsFunctions.SetUserPassword(szAccount, szNewPassword);
            }

            result.Status = ToServiceReturnCode(nError);
            if (result.Status != 0)
            {
                result.TempPassword = null;
            }
            return result;
        }

        /// <summary>
        /// Whether the password-change NT service is running.
        /// </summary>
        public static bool IsNTServiceRunning()
        {
            return UnManagedWindowsFunctions.IsNTServiceRunning();
        }

        /// <summary>
        /// Maps a network management error to the reset client's ServiceReturnCode number.
        /// </summary>
        private static int ToServiceReturnCode(int nError)
        {
            switch (nError)
            {
                case 0: return 0;          // Success
                case 2221: return 1;       // NERR_UserNotFound: NoUser
                case 5: return 2;          // ERROR_ACCESS_DENIED: AccessDenied
                case 2351: return 3;       // NERR_InvalidComputer: InvalidComputer
                case 87: return 6;         // ERROR_INVALID_PARAMETER: InvalidParameter
                case 2226: return 7;       // NERR_NotPrimary: NotPrimary
                case 2234: return 8;       // NERR_SpeGroupOp: SpecialGroup
                case 2452: return 9;       // NERR_LastAdmin: LastAdmin
                case 2203:                 // NERR_BadPassword
                case 2245: return 10;      // NERR_PasswordTooShort: BadPassword
                default: return 4;         // UnknownError
            }
        }

        /// <summary>
        /// Makes a 12 character password holding upper and lower case letters, digits and a sign,
        /// which the domain's password policy takes.
        /// </summary>
        private static string MakeTempPassword()
        {
            string[] arrSets = { "ABCDEFGHJKLMNPQRSTUVWXYZ", "abcdefghijkmnopqrstuvwxyz", "23456789", "#$%+=?" };
            byte[] arrRandom = new byte[12];
            RandomNumberGenerator.Create().GetBytes(arrRandom);
            char[] arrPassword = new char[arrRandom.Length];
            for (int i = 0; i < arrRandom.Length; i++)
            {
                string szSet = arrSets[i < arrSets.Length ? i : arrRandom[i] % 3];
                arrPassword[i] = szSet[arrRandom[i] % szSet.Length];
            }
            return new string(arrPassword);
        }
    }
}
