/*
 * Lets a Windows password-reset service be managed and account data be read through direct Win32
 * calls. The service "SSPRChangePasswordSvc" can be given a logon account (after the account is
 * granted the "Logon as Service" right), queried for that account, checked for running, or stopped
 * and started again. Domain users can have their password set, their lockout cleared, or their
 * full name read at the domain controller. Names are converted to and from SID strings, with UPN
 * names cracked to the NT form first. Each public method opens and closes its own native handles
 * and buffers, so no state is shared between calls.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Threading;
using Dorvinor.vgoSSR.SSPRResources;
using SSPRHelper;

  
namespace UnManagedWindowsSDK
{
    /// <summary>
    /// Thrown by the SID helpers when a Win32 call fails; the error code is only appended to the
    /// message text.
    /// </summary>
    public class CUnmanagedExceptions : ApplicationException
    {
        public CUnmanagedExceptions() : base() { }
        public CUnmanagedExceptions(string message) : base(message) { }
        public CUnmanagedExceptions(string message, Exception inner) : base(message, inner) { }
    }


    /// <summary>
    /// Abstract with only static members, so it is used as a function library and never
    /// instantiated.
    /// </summary>
    public abstract class UnManagedWindowsFunctions
    {
        #region WinServices
        /// <summary>
        /// Imports that don't name a CharSet use DllImport's default ANSI set, so functions such as
        /// OpenService, QueryServiceConfig, LookupAccountName and ConvertSidToStringSid bind to
        /// their ANSI variants; strings they return are read with PtrToStringAnsi.
        /// </summary>
        [DllImport("advapi32.dll")]
        static extern IntPtr OpenSCManager(StringBuilder strMachineName, StringBuilder strDataBase, uint dwAccess);

        [DllImport("advapi32.dll")]
        static extern int CloseServiceHandle(IntPtr theHandle);

        [DllImport("advapi32.dll")]
        static extern IntPtr OpenService(IntPtr SCHandle, string strService, uint dwAccess);

        [DllImport("advapi32.dll")]
        static extern int ChangeServiceConfig(IntPtr ServiceHandle, 
            int dwServiceType, 
            int dwStartType, 
            int dwErrorControl, 
            StringBuilder lpPathName, 
            StringBuilder lpLoadOrder, 
            int lpdwTagId, 
            StringBuilder lpDependencies, 
            StringBuilder lpServiceName, 
            StringBuilder lpPassword,
            StringBuilder lpDisplayName);

        [DllImport("advapi32.dll")]
        static extern int StartService(IntPtr ServiceHandle, int dwParameterCount, StringBuilder lpParameters);

        [DllImport("advapi32.dll")]
        static extern bool QueryServiceConfig(IntPtr ServiceHandle, IntPtr ServiceConfig, int BufferSize, ref int   BytesNeeded);

        [DllImport("advapi32.dll")]
        static extern bool QueryServiceStatusEx(IntPtr hService, int InfoLevel, ref ServiceStatus lpBuffer, int cbBufSize, ref int pcbBytesNeeded);

        [DllImport("advapi32.dll")]
        static extern bool ControlService(IntPtr ServiceHandle, int dwControl, ref ServiceStatus theStatus);

        [DllImport("advapi32.dll")]
        static extern int LsaOpenPolicy(
			                            IntPtr SystemName,       // IntPtr.Zero
                                        ref LSA_OBJECT_ATTRIBUTES ObjectAttributes,
                                        int AccessMask,
							            ref IntPtr PolicyHandle);

        [DllImport("advapi32.dll")]
        static extern int LsaClose(IntPtr PolicyHandle);

        [DllImport("advapi32.dll")]
        static extern int LsaAddAccountRights(
						       IntPtr PolicyHandle,
						       byte[] AccountSid,
						       IntPtr UserRights,  // PLSA_UNICODE_STRING
						       int CountOfRights);

        [DllImport("advapi32.dll")]
        static extern int ConvertSidToStringSid(byte[] pSID, IntPtr lptStr);

        [DllImport("advapi32.dll", SetLastError = true)]
        static extern int LookupAccountName(StringBuilder lpSystemName, StringBuilder lpAccountName, byte[] pSid, ref uint cdSid,
                                        StringBuilder lpDomain, ref uint cdDomainName, ref int peUse);

        [DllImport("Kernel32.dll")]
        static extern int GetLastError();

        [DllImport("advapi32.dll", SetLastError = true)]
        static extern int LookupAccountSid(StringBuilder lpSystemName, IntPtr pSid, StringBuilder lpName, ref uint cchName,
                                            StringBuilder lpDomain, ref uint cchRefDomain, ref int peUse);

        [DllImport("advapi32.dll")]
        static extern int ConvertStringSidToSid(StringBuilder lpSid, ref IntPtr lptSid);

        [DllImport("advapi32.dll")]
        static extern int CreateWellKnownSid(int well_known_sid_type, byte[] domainSid, byte[] pSid,
                                                ref uint cbSid);

        [DllImport("Netapi32.Dll")]
        static extern int NetGetDCName(IntPtr szServerName, IntPtr szDomainName, ref IntPtr pBuffer);

        [DllImport("Netapi32.Dll")]
        static extern int NetUserGetInfo(IntPtr szServer, IntPtr szName, int nLevel, ref IntPtr oInfo);

        [DllImport("Netapi32.Dll")]
        static extern int NetUserSetInfo(IntPtr szServer, IntPtr szName, int nLevel, IntPtr pInfo, IntPtr pParmErr);

        [DllImport("Netapi32.Dll")]
        static extern int NetApiBufferFree(IntPtr pBuffer);

        /// <summary>
        /// Unicode, so the domain controller name is passed as a UTF-16 string.
        /// </summary>
        [DllImport("ntdsapi.dll", CharSet = CharSet.Unicode)]
        static extern int DsBind(string DomainController, IntPtr DnsDomainName, ref IntPtr phDS);

        [DllImport("ntdsapi.dll")]
        static extern int DsUnBind(IntPtr phDS);

        /// <summary>
        /// ANSI, because ConvertNameFromUpnToNt passes the UPN as an ANSI string and the result
        /// item's strings are marshalled back as ANSI.
        /// </summary>
        [DllImport("ntdsapi.dll", CharSet = CharSet.Ansi)]
        static extern int DsCrackNames(IntPtr hDS, int Flags, int formatOffered, int formatDesired, int cNames,
                                        IntPtr rpNames, ref IntPtr ppResult);

        [DllImport("ntdsapi.dll")]
        static extern int DsFreeNameResult(IntPtr pResult);


        /// <summary>
        /// These token functions are public, unlike the other imports, so other classes can call
        /// them directly.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern bool LogonUser(
		        string lpszUsername, 
		        string lpszDomain, 
		        string lpszPassword, 
		        int dwLogonType,
		        int dwLogonProvider, 
                ref IntPtr phToken);

        [DllImport("advapi32.dll", CharSet=CharSet.Auto, SetLastError=true)]
        public static extern bool DuplicateToken(IntPtr ExistingTokenHandle, int SECURITY_IMPERSONATION_LEVEL, ref IntPtr DuplicateTokenHandle);

        [DllImport("advapi32.dll", CharSet=CharSet.Auto, SetLastError=true)]
        public static extern bool ImpersonateLoggedOnUser(IntPtr ExistingTokenHandle);

        [DllImport("advapi32.dll", CharSet=CharSet.Auto, SetLastError=true)]
        public static extern bool RevertToSelf();

        [DllImport("kernel32.dll", CharSet=CharSet.Auto)]
        public static extern bool CloseHandle(IntPtr TokenHandle);

        private const string SSPR_SERVICE_NAME = "SSPRChangePasswordSvc";
        private const uint SC_DESIRED_ACCESS = 0x000F003F;    //SC_MANAGER_ALL_ACCESS
        private const int SERVICE_STOPPED = 1;
        private const int STOP_SERVICE = 1;
        /// <summary>
        /// Passed as a DWORD this is 0xFFFFFFFF, which makes ChangeServiceConfig keep the service
        /// type, start type and error control unchanged.
        /// </summary>
        private const int SERVICE_NO_CHANGE = -1;
        private const int SC_STATUS_PROCESS_INFO = 0;
        private const int NERR_SUCCESS = 0;
        private const int NO_ERROR = 0;
        private const int DS_NT4_ACCOUNT_NAME = 2;
        private const int DS_NAME_NO_ERROR = 0;
        private const int DS_USER_PRINCIPAL_NAME = 8;
        /// <summary>
        /// Byte size of the flags word written for NetUserSetInfo level 1008.
        /// </summary>
        private const int DWORD_SIZE = 4;
        private const int POLICY_CREATE_ACCOUNT = 0x00000010;
        private const int POLICY_LOOKUP_NAMES = 0x00000800;
        private const int STATUS_SUCCESS = 0x00000000;
        private const string LOGON_AS_SERVICE = "SeServiceLogonRight";
        /// <summary>
        /// Buffer size used when a Local System SID is built by hand in GetPSid.
        /// </summary>
        private const uint SECURITY_MAX_SID_SIZE = 68;

        /// <summary>
        /// Laid out as the nine DWORDs returned by QueryServiceStatusEx at level 0; ControlService
        /// fills only its leading fields.
        /// </summary>
        public struct ServiceStatus
        {
            public int  dwServiceType;
            public int dwCurrentState;
            public int dwControlAccepted;
            public int dwWin32ExitCode;
            public int dwServiceSpecificExitCode;
            public int dwCheckPoint;
            public int dwWaitHint;
            public int dwProcessId;
            public int dwServiceFlags;
        }

        /// <summary>
        /// Matches the fixed header that QueryServiceConfig writes at the start of its buffer; the
        /// pointer fields point at strings inside the same buffer.
        /// </summary>
        private struct QUERY_SERVICE_CONFIG
        {
            public int ServiceType;
            public int StartType;
            public int ErrorControl;
            public IntPtr BinaryPathName;
            public IntPtr LoadOrderGroup;
            public int TagId;
            public IntPtr Dependencies;
            public IntPtr ServiceStartName;
            public IntPtr DisplayName;

            public void Init()
            {
                ServiceType = 0;
                StartType = 0;
                ErrorControl = 0;
                BinaryPathName = IntPtr.Zero;
                LoadOrderGroup = IntPtr.Zero;
                TagId = 0;
                Dependencies = IntPtr.Zero;
                ServiceStartName = IntPtr.Zero;
                DisplayName = IntPtr.Zero;
            }
        }
        #endregion

        #region Net
        /// <summary>
        /// Level 20 user record from NetUserGetInfo; Flags is read to clear the lockout bit and
        /// FullName for the display name.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct USER_INFO_20
        {
            public IntPtr Name;
            public IntPtr FullName;
            public IntPtr Comment;
            public Int32 Flags;
            public Int32 UserID;

            public void Init()
            {
                Name = IntPtr.Zero;
                FullName = IntPtr.Zero;
                Comment = IntPtr.Zero;
                Flags = 0;
                UserID = 0;
            }
        }

        /// <summary>
        /// The per-name result of DsCrackNames; Domain and Name are marshalled from the native
        /// string pointers when the item is copied.
        /// </summary>
        private struct DS_NAME_RESULT_ITEM
        {
            public int Status;
            public string Domain;
            public string Name;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct LSA_OBJECT_ATTRIBUTES
        {
            public int Length;
            public IntPtr RootDirectory;
            public IntPtr ObjectName;
            public int Attributes;
            public IntPtr SecurityDescriptor;
            public IntPtr SecurityQualityOfService;
        }

        /// <summary>
        /// Length counts bytes without the terminator and MaximumLength includes it.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct LSA_UNICODE_STRING
        {
            public short Length;
            public short MaximumLength;
            public IntPtr Buffer;
        }
        #endregion

        #region SetNTServiceAccount
        /// <summary>
        /// Returns true only when ChangeServiceConfig reports success (nonzero); failure to open
        /// the LSA policy or to add the right throws, while failure to find the account's SID
        /// returns false.
        /// </summary>
        public static bool SetNTServiceAccount(string strAccountRaw, string strPassword)
        {
            //Grant logon as service privilege
            LSA_OBJECT_ATTRIBUTES objectAttributes = new LSA_OBJECT_ATTRIBUTES();
            // LSA requires Length to be set; every other field is zero, and the null system name
            // opens the policy of the local machine.
            objectAttributes.Length = Marshal.SizeOf(typeof(LSA_OBJECT_ATTRIBUTES));
            objectAttributes.Attributes = 0;
            objectAttributes.ObjectName = IntPtr.Zero;
            objectAttributes.RootDirectory = IntPtr.Zero;
            objectAttributes.SecurityDescriptor = IntPtr.Zero;
            objectAttributes.SecurityQualityOfService = IntPtr.Zero;
            IntPtr policyHandle = IntPtr.Zero;
            int returnValue = LsaOpenPolicy(IntPtr.Zero, ref objectAttributes, POLICY_CREATE_ACCOUNT | POLICY_LOOKUP_NAMES, ref policyHandle);

            // The status is an NTSTATUS and is shown in hex, since that is the form such codes are
            // listed in.
            if(returnValue != STATUS_SUCCESS)
                throw (new Exception("Unable grant 'Logon as Service' privilege: 0x" + returnValue.ToString("x")));

            // create memory for the right
            IntPtr right = Marshal.StringToHGlobalUni(LOGON_AS_SERVICE);

            LSA_UNICODE_STRING unicodeString = new LSA_UNICODE_STRING();
            unicodeString.Buffer = right;
            // For "SeServiceLogonRight" (19 characters) Length is 38 bytes and MaximumLength 40,
            // the two extra bytes being the terminator.
            unicodeString.Length = (short)(LOGON_AS_SERVICE.Length*2);
            unicodeString.MaximumLength = (short)((LOGON_AS_SERVICE.Length+1)*2);
            // The struct is pinned so that the address handed to LsaAddAccountRights stays valid
            // for the call. It is freed together with the policy handle and the string, whether
            // or not the calls succeed.
            GCHandle items = GCHandle.Alloc(unicodeString, GCHandleType.Pinned);
            
            
            try
            {
                // The SID is looked up from the name as passed in, before any domain prefix is
                // added below; GetPSid throws when the lookup fails.
                byte[] accountSID = GetPSid(strAccountRaw);
                // add the right to the account
                returnValue = LsaAddAccountRights(policyHandle, accountSID, items.AddrOfPinnedObject(), 1);
            }
            catch
            {
                // Any exception from the lookup or the add ends the method with false, and the
                // finally block still releases the policy handle, the pinned struct and the
                // string.
                return false;
            }
            finally
            {
                LsaClose(policyHandle);
                items.Free();
                Marshal.FreeHGlobal(right);
            }

            if(returnValue != STATUS_SUCCESS)
                throw (new Exception("Unable grant 'Logon as Service' privilege: 0x" + returnValue.ToString("x")));
            //end of grant logon as service privilege

            string strAccount = "";
            // Runs at most once: every path through the body either breaks (when the service
            // manager cannot be opened, giving false) or returns.
            for(;;)
            {
                if(-1 == strAccountRaw.IndexOf(@"\"))
                {
                    // none passed in, so its implied local - prepend it
                    string fullName = WindowsIdentity.GetCurrent().Name;
                    int left;
                    if (-1 != (left = fullName.IndexOf(@"\")))
                    {
                        strAccount = fullName.Substring(0, left + 1);
                        strAccount += strAccountRaw;
                    }
                }
                else
                {
                    //full path is specified - use it
                    strAccount = strAccountRaw;
                }

                bool bError = false;

                // Null machine and database names open the service manager of the local machine.
                IntPtr hScm = OpenSCManager(null, null, SC_DESIRED_ACCESS);

                if (IntPtr.Zero == hScm)
                    break;

                IntPtr hSvr = OpenService(hScm, SSPR_SERVICE_NAME, SC_DESIRED_ACCESS);

                if (IntPtr.Zero != hSvr)
                {
                    // The builders carry the account and password as the lpServiceStartName and
                    // lpPassword arguments, the only settings this call changes.
                    StringBuilder strName = new StringBuilder(strAccount, strAccount.Length + 1);
                    StringBuilder strPwd = new StringBuilder(strPassword, strPassword.Length + 1);

                    // Null path, load order, dependencies and display name, together with the
                    // SERVICE_NO_CHANGE values, leave the rest of the configuration as it is.
                    int r = ChangeServiceConfig(hSvr,
                        SERVICE_NO_CHANGE,
                        SERVICE_NO_CHANGE,
                        SERVICE_NO_CHANGE,
                        null,
                        null,
                        0,
                        null,
                        strName,
                        strPwd,
                        null);

                    CloseServiceHandle(hSvr);

                    // ChangeServiceConfig returns nonzero on success, so bError is true exactly
                    // when the change was applied.
                    if (0 != r)
                        bError = true;
                }

                CloseServiceHandle(hScm);

                // If the service itself cannot be opened, bError is still false and so is the
                // result.
                return bError;
            }

            return false;
        }
        #endregion

        #region GetNTServiceAccount
        public static string GetNTServiceAccount()
        {
            // Neither handle is checked; the buffer is sized by a first query with no buffer,
            // which fills cBytesNeeded with the size required.
            IntPtr hScm = OpenSCManager(null, null, SC_DESIRED_ACCESS);
            IntPtr hSvr = OpenService(hScm, SSPR_SERVICE_NAME, SC_DESIRED_ACCESS);

            int cBytesNeeded=0;
            QueryServiceConfig(hSvr, IntPtr.Zero, 0, ref cBytesNeeded);

            IntPtr ifoAlloc = Marshal.AllocHGlobal(cBytesNeeded);

            // The second query fills the header followed by the strings it points to; if it fails,
            // everything is released and an empty string is returned.
            if(false == QueryServiceConfig(hSvr, ifoAlloc, cBytesNeeded, ref cBytesNeeded))
            {
                Marshal.FreeHGlobal(ifoAlloc);
                CloseServiceHandle(hSvr);
                CloseServiceHandle(hScm);
                return "";
            }

            QUERY_SERVICE_CONFIG infoStruct = (QUERY_SERVICE_CONFIG)Marshal.PtrToStructure(ifoAlloc, typeof(QUERY_SERVICE_CONFIG));

            // A null start name is reported as "Local System". The name is read before the
            // buffer that holds it is freed.
            string strAccount = (IntPtr.Zero == infoStruct.ServiceStartName) ? "Local System" : Marshal.PtrToStringAnsi(infoStruct.ServiceStartName);

            Marshal.FreeHGlobal(ifoAlloc);
            CloseServiceHandle(hSvr);
            CloseServiceHandle(hScm);

            return strAccount;
        }
        #endregion

        #region RestartNTService
        /// <summary>
        /// Returns true whenever the service could be opened, whatever the outcome of the stop and
        /// start requests; false when the manager or the service cannot be opened.
        /// </summary>
        public static bool RestartNTService()
        {
            bool bRet = false;
            IntPtr hScm = OpenSCManager(null, null, SC_DESIRED_ACCESS);

            if (IntPtr.Zero == hScm)
                return bRet;

            IntPtr hSvr = OpenService(hScm, SSPR_SERVICE_NAME, SC_DESIRED_ACCESS);

            if (IntPtr.Zero != hSvr)
            {
                //stop the service
                ServiceStatus theStatus = new ServiceStatus();
                // Control code 1 asks the service to stop; the result isn't checked, because
                // polling and the start request follow either way.
                ControlService(hSvr, STOP_SERVICE, ref theStatus);

                bool bRetStopService;
                
                //need to status the service until it is stopped
                int junk = 0;
                // Polls up to 10 times one second apart, so the wait for the stop lasts at most
                // about 10 s, then 2 s more pass before the start request.
                for (int i = 0; i < 10; i++)
                {
                    bRetStopService = QueryServiceStatusEx(hSvr, SC_STATUS_PROCESS_INFO, ref theStatus, Marshal.SizeOf(theStatus), ref junk);

					// A failing status query also ends the wait, as no further state can be read.
					if (!bRetStopService || (SERVICE_STOPPED == theStatus.dwCurrentState))
						break;

					Thread.Sleep(1000);
                }
                // STOP service may have failed if we aren't permitted anymore - possibly because of wrong account
                // Or it may have totally succeeded - in any event - wait a while and try to start it again

                //we've to wait 
                Thread.Sleep(2000);
                //start the service
                StartService(hSvr, 0, null);
                
                CloseServiceHandle(hSvr);

                bRet = true;
            }

            CloseServiceHandle(hScm);

            return bRet;
        }
        #endregion

        #region SetUserInfo
        private const int UF_LOCKOUT = 0x0010;
        private const int SERVICE_RUNNING = 4;

        /// <summary>
        /// Sets the password of the user ("DOMAIN\name" or a name in the machine's domain) at the
        /// domain controller. Returns the network management status: 0 on success, for example
        /// 2245 (NERR_PasswordTooShort) when the domain's password policy refuses the password.
        /// </summary>
        public static int SetUserPassword(string szUserName, string szPassword)
        {
            // USER_INFO_1003 holds only the pointer to the password.
            IntPtr pPassword = Marshal.StringToHGlobalUni(szPassword == null ? "" : szPassword);
            // The level 1003 record is a single pointer, so a pointer-sized block holding the
            // password's address stands for the whole struct.
            IntPtr pInfo = Marshal.AllocHGlobal(IntPtr.Size);
            Marshal.WriteIntPtr(pInfo, pPassword);

            // SetUserInfo resolves the domain controller and strips the domain from the name; both
            // blocks are freed after the call returns.
            int nRet = SetUserInfo(szUserName, 1003, pInfo);

            Marshal.FreeHGlobal(pInfo);
            Marshal.FreeHGlobal(pPassword);
            return nRet;
        }

        /// <summary>
        /// Unlocks the user's account: reads its flags (level 20) and writes them back without
        /// UF_LOCKOUT (USER_INFO_1008). Returns the network management status.
        /// </summary>
        public static int UnlockUserAccount(string szUserName)
        {
            string szName = szUserName;
            // server may be zero when no controller is found; the Net call then targets the local
            // machine and FreeHGlobal does nothing with it.
            IntPtr server = GetUserServer(ref szName);
            IntPtr namePtr = Marshal.StringToHGlobalUni(szName);
            IntPtr pBuffer = IntPtr.Zero;

            // Level 20 is read first so that the other flag bits are written back unchanged.
            int nRet = NetUserGetInfo(server, namePtr, 20, ref pBuffer);

            Marshal.FreeHGlobal(server);
            Marshal.FreeHGlobal(namePtr);

            // On failure no buffer was returned for the caller to free, so the status is passed
            // straight back.
            if (NERR_SUCCESS != nRet)
                return nRet;

            // Only Flags is used, so the API buffer can be freed right after the copy.
            USER_INFO_20 user = (USER_INFO_20)Marshal.PtrToStructure(pBuffer, typeof(USER_INFO_20));
            NetApiBufferFree(pBuffer);

            IntPtr pInfo = Marshal.AllocHGlobal(DWORD_SIZE);
            // Clears only bit 0x0010, e.g. flags 0x0211 become 0x0201.
            Marshal.WriteInt32(pInfo, user.Flags & ~UF_LOCKOUT);
            // The original "DOMAIN\name" is passed on, because SetUserInfo splits the domain off
            // by itself.
            nRet = SetUserInfo(szUserName, 1008, pInfo);
            Marshal.FreeHGlobal(pInfo);
            return nRet;
        }

        /// <summary>
        /// Returns whether the password-change service is running; false when it cannot be
        /// opened or queried.
        /// </summary>
        public static bool IsNTServiceRunning()
        {
            IntPtr hScm = OpenSCManager(null, null, SC_DESIRED_ACCESS);
            if (IntPtr.Zero == hScm)
                return false;

            bool bRunning = false;
            IntPtr hSvr = OpenService(hScm, SSPR_SERVICE_NAME, SC_DESIRED_ACCESS);
            if (IntPtr.Zero != hSvr)
            {
                ServiceStatus theStatus = new ServiceStatus();
                int junk = 0;
                // Running means the query succeeded and the state equals SERVICE_RUNNING (4); any
                // other state, such as stopping or paused, gives false.
                bRunning = QueryServiceStatusEx(hSvr, SC_STATUS_PROCESS_INFO, ref theStatus, Marshal.SizeOf(theStatus), ref junk)
                    && SERVICE_RUNNING == theStatus.dwCurrentState;
                CloseServiceHandle(hSvr);
            }
            CloseServiceHandle(hScm);
            return bRunning;
        }

        /// <summary>
        /// Sends one NetUserSetInfo call for the given level at the user's domain controller and
        /// returns its status; pInfo stays owned by the caller.
        /// </summary>
        private static int SetUserInfo(string szUserName, int nLevel, IntPtr pInfo)
        {
            string szName = szUserName;
            // szName is a copy, so the caller's string is untouched while GetUserServer strips the
            // domain from it.
            IntPtr server = GetUserServer(ref szName);
            IntPtr namePtr = Marshal.StringToHGlobalUni(szName);

            int nRet = NetUserSetInfo(server, namePtr, nLevel, pInfo, IntPtr.Zero);

            Marshal.FreeHGlobal(server);
            Marshal.FreeHGlobal(namePtr);
            return nRet;
        }

        /// <summary>
        /// Returns the name of the controller of the user's domain (to be freed with FreeHGlobal,
        /// zero when none is found) and leaves the name without its domain in szUserName.
        /// </summary>
        private static IntPtr GetUserServer(ref string szUserName)
        {
            IntPtr domainPtr = IntPtr.Zero;
            if (-1 != szUserName.IndexOf('\\'))
            {
                domainPtr = Marshal.StringToHGlobalUni(szUserName.Split('\\')[0]);
                szUserName = szUserName.Split('\\')[1];
            }

            IntPtr dcPtr = IntPtr.Zero;
            // A zero domain pointer asks for the controller of the machine's primary domain.
            int nRet = NetGetDCName(IntPtr.Zero, domainPtr, ref dcPtr);
            Marshal.FreeHGlobal(domainPtr);
            if (NERR_SUCCESS != nRet)
                return IntPtr.Zero;

            // The name is copied into HGlobal memory so that callers can free it with FreeHGlobal,
            // while the API buffer goes back through NetApiBufferFree.
            IntPtr server = Marshal.StringToHGlobalUni(Marshal.PtrToStringUni(dcPtr));
            NetApiBufferFree(dcPtr);
            return server;
        }
        #endregion

        #region grabSID

        /// <summary>
        /// Returns the level 20 FullName of the user at its domain controller, or null when the
        /// controller or the user cannot be found.
        /// </summary>
        public static string GetFullUserName(string szUserName)
        {
            IntPtr ServerName = IntPtr.Zero;
            
            // As in GetUserServer, "DOMAIN\name" is split; without a backslash the primary
            // domain's controller is used.
            if(-1 != szUserName.IndexOf('\\'))
            {
                string domainName = szUserName.Split(new char[] { '\\' })[0];
                szUserName = szUserName.Split(new char[] { '\\' })[1];
                ServerName = Marshal.StringToCoTaskMemUni(domainName);
            }

            IntPtr dcPtr = IntPtr.Zero;
            // ServerName is CoTaskMem memory here, so it is released with FreeCoTaskMem instead of
            // FreeHGlobal.
            int nRet=NetGetDCName(IntPtr.Zero, ServerName, ref dcPtr);
            Marshal.FreeCoTaskMem(ServerName);
            
            if(NERR_SUCCESS != nRet)
                return null;

            string strDc = Marshal.PtrToStringUni(dcPtr);
            NetApiBufferFree(dcPtr);

            IntPtr server=Marshal.StringToHGlobalUni(strDc);
            IntPtr namePtr=Marshal.StringToHGlobalUni(szUserName);

            // dcPtr is reused to receive the level 20 buffer, the controller name buffer having
            // already been freed.
            nRet=NetUserGetInfo(server, namePtr, 20, ref dcPtr);

            Marshal.FreeHGlobal(server);
            Marshal.FreeHGlobal(namePtr);

            if(NERR_SUCCESS != nRet)
                return null;

            // FullName points into the API buffer, so it is copied to a managed string before
            // NetApiBufferFree.
            USER_INFO_20 user = (USER_INFO_20)Marshal.PtrToStructure(dcPtr, typeof(USER_INFO_20));
            string s = Marshal.PtrToStringUni(user.FullName);

            NetApiBufferFree(dcPtr);

            return s;
        }

        /// <summary>
        /// Turns a SID string into "DOMAIN\name"; an unresolved SID gives the localized
        /// unknown-user text and other failures throw.
        /// </summary>
        public static string GetAccountName(string strSid)
        {

            //first convert the given string into psid			
            StringBuilder strStringSid = new StringBuilder(strSid, strSid.Length + 1);

            IntPtr ptrPSid = IntPtr.Zero;
            // The API allocates the binary SID and ptrPSid must be freed after use; a failure here
            // throws before anything is allocated.
            int cRetConvert = ConvertStringSidToSid(strStringSid, ref ptrPSid);

            //if this function fails then there should be some pinvoke problem
            if (0 == cRetConvert)
            {
                string strException = "Failed to sid string to sid with Code";

                int nError = GetLastError();
                strException += nError.ToString();

                CUnmanagedExceptions err = new CUnmanagedExceptions(strException);
                throw(err);
            }

            // Both buffer sizes start at zero, so the first LookupAccountSid call only reports how
            // many characters each buffer needs.
            int peUse = -1;
            StringBuilder strUserName = new StringBuilder();
            StringBuilder strDomainName = new StringBuilder();


            uint cchName = (uint)0;
            uint cchRefDomain = (uint)0;

            cRetConvert = LookupAccountSid(null,            // name of local or remote computer
                                ptrPSid,                    // security identifier
                                strUserName,                // account name buffer
                                ref cchName,                // size of account name buffer 
                                strDomainName,              // domain name
                                ref cchRefDomain,           // size of domain name buffer
                                ref peUse);                 // SID type

            
            // Read at once, because later interop calls could overwrite the saved error.
            int nLastErr = Marshal.GetLastWin32Error();

            if (0 == cRetConvert)
            {
                
                // For codes 122 and 126 the reported sizes are used for a second call; capacity
                // gets one extra character for the terminator.
                if ((122 == nLastErr) || (126 == nLastErr))
                {
                    strUserName.EnsureCapacity((int)cchName + 1);
                    strDomainName.EnsureCapacity((int)cchRefDomain + 1);
                    
                    
                    cRetConvert = LookupAccountSid(null,            // name of local or remote computer
                                ptrPSid,                    // security identifier
                                strUserName,                // account name buffer
                                ref cchName,                // size of account name buffer 
                                strDomainName,              // domain name
                                ref cchRefDomain,           // size of domain name buffer
                                ref peUse);                 // SID type
                    // The SID was allocated by the API: FreeHGlobal releases it with LocalFree.
                    Marshal.FreeHGlobal(ptrPSid);
                
                    // On a second failure, error 1332 gives the unknown-user text; any other code
                    // throws with the code in the message.
                    if (0 == cRetConvert)
                    {
                        nLastErr = Marshal.GetLastWin32Error();
                        
                        //need to know when it hasn't been resolved
                        if(1332 == nLastErr)
                            return LocalizationManager.GetString("Admin.EnrollAndResetLogs~UnknownUser");

                        string szMsg = "Failed user name on second call with error" + nLastErr.ToString();

                        CUnmanagedExceptions err = new CUnmanagedExceptions(szMsg);
                        throw(err);

                    }

                    //calculate and convert the account
                    return strDomainName.ToString() + "\\" + strUserName.ToString();
                }
            }

            // Reached when the first call did not fail with 122 or 126; 1332 gives the
            // unknown-user text, and every other outcome ends in a Win32Exception.
            Marshal.FreeHGlobal(ptrPSid);
            if((0 == cRetConvert) && (1332 == nLastErr))
                return LocalizationManager.GetString("Admin.EnrollAndResetLogs~UnknownUser");

            throw new Win32Exception(nLastErr);
        }

        /// <summary>
        /// Returns the binary SID of an account; the name may be "DOMAIN\name", a local name or a
        /// UPN, and an account that cannot be mapped gets the Local System SID.
        /// </summary>
        private static byte[] GetPSid(string strUser)
        {
            //System or Local System?

            //Get the Psid for the given user
            uint cdSid = 0;
            uint cdRefDomainName = 0;
            StringBuilder szUserName = new StringBuilder(strUser,strUser.Length + 1);
            int peUse = -1;
            StringBuilder szDomain = new StringBuilder();
            StringBuilder strDomainName = new StringBuilder("", 2);
            // A one-byte placeholder; the first lookup passes a size of zero, so it only fills
            // cdSid and cdRefDomainName with the sizes needed.
            byte[] byteSid=new Byte[1];
            
            // A name with '@' after its first character is a UPN and is cracked to the NT form; if
            // cracking fails the name becomes empty.
            if(strUser.IndexOf("@") > 0)
            {
                string strNtName = ConvertNameFromUpnToNt(strUser);
                szUserName = new StringBuilder(strNtName, strNtName.Length + 1);
            }

            int nRet = LookupAccountName(null,  // name of local or remote computer
                                        szUserName, // account name
                                        byteSid, // security identifier
                                        ref cdSid, // size of security identifier
                                        szDomain,   // domain name
                                        ref cdRefDomainName, // size of domain name
                                        ref peUse); // SID type (SIdTypeUSEr - that's all we need)
            
            


            //This call should always fail

            int nLastErr = Marshal.GetLastWin32Error();
            
            //nLast should be 122
            //nLastErr == 126 on 2003
            if((0 == nRet) && ((122 == nLastErr)||(126 == nLastErr)))
            {
                //Allocate memory for the SID - cchRefDomainName and cSid now contain the allocation 
                //size they need
                
                szDomain = new StringBuilder((int)cdRefDomainName,(int)cdRefDomainName+1);
                // The SID buffer takes the size from the first call, e.g. 28 bytes for a typical
                // domain user SID.
                byteSid = new byte[cdSid];

                
                // strDomainName is an empty builder used as the system name here.
                nRet = LookupAccountName(strDomainName,	// name of local or remote computer
                        szUserName, // account name
                        byteSid, // pSid to retrieve
                        ref cdSid,   // pSid length
                        szDomain,   // ref domain name
                        ref cdRefDomainName, // ref domain size
                        ref peUse);  // SIDTypeUser
                       
                       
                // Only a return value of exactly 1 counts as success for the second lookup.
                if(1 != nRet)
                {
                    
                    nLastErr = Marshal.GetLastWin32Error();
                    
                    //This seems to be what Local System returns - so we need to check for it
                    //and do something manually
                    if(1332 == nLastErr)
                    {
                        cdSid = SECURITY_MAX_SID_SIZE;
                        byteSid = new byte[cdSid];
                        
                        // With a null domain SID, CreateWellKnownSid builds the Local System SID,
                        // writing its real length back into cdSid.
                        nRet = CreateWellKnownSid((int)WellKnownSidType.LocalSystemSid, null, byteSid, ref cdSid);
                        
                    }
                    else
                    {
                        string szMsg = "Failed Account Lookup After Allocation with Error";
                        int nErr = Marshal.GetLastWin32Error();
                        szMsg += nErr.ToString();
                        
                        CUnmanagedExceptions err = new CUnmanagedExceptions(szMsg);
                        throw (err);
                        
                    }
                    
                }
                
            }
            else if((0 == nRet) && (1332 == nLastErr))
            {
                //This seems to be what Local System returns - so we need to check for it
                //and do something manually
                uint cdSidLocal = SECURITY_MAX_SID_SIZE;
                // Same fallback when the very first lookup already reports 1332.
                byteSid = new byte[cdSidLocal];
 
                nRet = CreateWellKnownSid((int)WellKnownSidType.LocalSystemSid, null, byteSid, ref cdSidLocal);
            }
            else
            {
                //Some serious error must be occured
                string szMsg = "Failed Account First Call with error ";
                szMsg += nLastErr.ToString();

                CUnmanagedExceptions err = new CUnmanagedExceptions(szMsg);
                throw (err);
            }
            // Every path above either fills byteSid or throws, so the one-byte placeholder is
            // never returned.
            return byteSid;
        }

        /// <summary>
        /// Returns the SID of an account in its string form (beginning "S-1-"); failures from
        /// GetPSid or the conversion throw CUnmanagedExceptions.
        /// </summary>
        public static string GetAccountSid(string strUser)
        {
            byte[] byteSid = GetPSid(strUser);

            string strSid=null;
            // This pointer-sized slot is passed as the address that ConvertSidToStringSid writes
            // the new string's pointer into.
            IntPtr stringPtr = Marshal.AllocHGlobal(IntPtr.Size);

            //WinXP Bug:
            //in the winxp the first argument is the address of the pointer to the sid
            //in the win2k the first argument is just the pointer to the sid

            //Convert the sid to string
            int cRet = ConvertSidToStringSid(byteSid, stringPtr);
            if (0 != cRet)
            {

                // The slot now holds the pointer to the API-allocated string, which is read out
                // and freed after being copied.
                IntPtr thisPtr = Marshal.ReadIntPtr(stringPtr);
                strSid = Marshal.PtrToStringAnsi(thisPtr);
                // The string was allocated by the API: FreeHGlobal releases it with LocalFree.
                Marshal.FreeHGlobal(thisPtr);
            

                Marshal.FreeHGlobal(stringPtr);
            }
            else // if failed free the allocated memory
            {
                Marshal.FreeHGlobal(stringPtr);

                string szMsg = "Failed Convert Sid to String with error";
                int nErr = GetLastError();
                szMsg += nErr.ToString();

                CUnmanagedExceptions err = new CUnmanagedExceptions(szMsg);
                throw (err);

            }

            return strSid;
        }
        /// <summary>
        /// Returns the NT form ("DOMAIN\name") of a UPN, or an empty string when the bind, the
        /// crack or the item status fails.
        /// </summary>
        private static string ConvertNameFromUpnToNt(string strUpnName)
        {
            string strNtName = string.Empty;
            int hResult = 0;
            IntPtr hDS = IntPtr.Zero;

            // Binds to the controller named by BaseDomainObjectEnumerator; no DNS domain name is
            // given.
            hResult = DsBind(BaseDomainObjectEnumerator.GetDomainController(), IntPtr.Zero, ref hDS);

            if (hResult != NO_ERROR)
            {
                return strNtName;
            }

            IntPtr pResult = IntPtr.Zero;
            IntPtr deRefUpn = Marshal.StringToHGlobalAnsi(strUpnName);
            // DsCrackNames expects an array of string pointers; pinning the IntPtr that holds the
            // string gives the address of a one-element array.
            GCHandle hanDSName = GCHandle.Alloc(deRefUpn, GCHandleType.Pinned);

            int formatOffered = DS_USER_PRINCIPAL_NAME;
            int formatDesired = DS_NT4_ACCOUNT_NAME;
            int cNames = 1;

            // Flags 0 with the user-principal-name format offered and the NT4 account format
            // wanted, for exactly one name.
            hResult = DsCrackNames(hDS, 0, formatOffered, formatDesired, cNames, hanDSName.AddrOfPinnedObject(), ref pResult);

            hanDSName.Free();
            Marshal.FreeHGlobal(deRefUpn);

            // The result is used only when the call succeeded and the item count at its start
            // equals the one name sent.
            if (hResult == NO_ERROR && Marshal.ReadInt32(pResult) == cNames)
            {
                // The items pointer follows the count at pointer alignment, IntPtr.Size bytes in.
                IntPtr ipItemFirst = Marshal.ReadIntPtr(new IntPtr(pResult.ToInt64() + IntPtr.Size));
                DS_NAME_RESULT_ITEM item = (DS_NAME_RESULT_ITEM)Marshal.PtrToStructure(ipItemFirst, typeof(DS_NAME_RESULT_ITEM));

                // Status is per item; a nonzero value leaves strNtName empty even though the call
                // itself succeeded.
                if (item.Status == DS_NAME_NO_ERROR)
                {
                    strNtName = item.Name;
                }


                DsFreeNameResult(pResult);
            }
            DsUnBind(hDS);
            
            return strNtName;
        }
        #endregion
    }
}
