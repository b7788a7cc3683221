/*
 * Finds domain controllers, the local machine's domain and its trusted domains by calling netapi32
 * through P/Invoke, and exposes the display-information call and its constants to derived
 * enumerators such as the user enumerator. Every role-based lookup goes through
 * GetPrimaryDomainInfo, and standalone roles short-circuit to the local machine name instead of a
 * domain. Each native buffer is copied into a managed struct with Marshal.PtrToStructure before it
 * is freed, so no pointer outlives its call.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace SSPRHelper {
    /// <summary>
    /// The base enumerator class contains methods that can be used to enumerate domains, trusts, and general domain information.
    /// </summary>
    public abstract class BaseDomainObjectEnumerator {

        //Replacements for NetGetDCName for .NET 4.0+
        [StructLayout(LayoutKind.Sequential)]
        protected struct DOMAIN_CONTROLLER_INFO {
            /// <summary>
            /// Field order and sizes must mirror the native layout that PtrToStructure reads; the
            /// four uint fields together fill the 16 bytes of the domain GUID.
            /// </summary>
            public string DomainControllerName;
            public string DomainControllerAddress;
            public uint DomainControllerAddressType;
            public uint DomainGuid1;
            public uint DomainGuid2;
            public uint DomainGuid3;
            public uint DomainGuid4;

            public string DomainName;
            public string DnsForestName;
            public uint Flags;
            public string DcSiteName;
            public string ClientSiteName;
        }

        /// <summary>
        /// Null or empty input falls back to the parameterless overload, which uses the machine's
        /// own domain; otherwise the name is looked up as a NetBIOS name. The native return code is
        /// ignored, so a zero output pointer is the only failure signal and yields null.
        /// </summary>
        public static string GetDomainController(string domain) {
            if (String.IsNullOrEmpty(domain)) {
                return GetDomainController();
            }

            IntPtr pDcInfo = IntPtr.Zero;
            DsGetDcName(IntPtr.Zero, domain, IntPtr.Zero, IntPtr.Zero, DS_IS_FLAT_NAME, ref pDcInfo);
            if (pDcInfo == IntPtr.Zero) {
                return null;
            }
            
            // The struct, strings included, is copied into managed memory first, so the native
            // buffer can be released right after.
            DOMAIN_CONTROLLER_INFO dcInfo = (DOMAIN_CONTROLLER_INFO)Marshal.PtrToStructure(pDcInfo, typeof(DOMAIN_CONTROLLER_INFO));
            NetApiBufferFree(pDcInfo);
            return dcInfo.DomainControllerName;
        }

        [DllImport("netapi32.dll")]
        private static extern int DsGetDcName(IntPtr ComputerName, string DomainName, IntPtr DomainGUID, IntPtr SiteName, 
                                              int Flags, ref IntPtr DomainControllerInfo);

        /// <summary>
        /// Layout read from the level-1 result of DsRoleGetPrimaryDomainInformation; only
        /// MachineRole and DomainNameFlat are read in this class.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        protected struct DSROLE_PRIMARY_DOMAIN_INFO_BASIC {
            public int MachineRole;
            public int Flags;
            public string DomainNameFlat;
            public int DomainNameDns;
            public string DomainForestName;
            IntPtr DomainGUID;
        };


        /// <summary>
        /// Info level 1 selects the basic structure, roles 0 and 2 are the standalone workstation
        /// and server roles, and DS_IS_FLAT_NAME marks the domain argument as a NetBIOS name.
        /// </summary>
        private const int DsRolePrimaryDomainInfoBasic = 1;
        private const int DsRole_RoleStandaloneWorkstation = 0;
        private const int DsRole_RoleStandaloneServer = 2;
        private const int DS_IS_FLAT_NAME = 0x00010000;


        /// <summary>
        /// A failed role lookup returns false, so an error is reported the same as a domain-joined
        /// machine.
        /// </summary>
        public static bool IsStandaloneMachine() {
            DSROLE_PRIMARY_DOMAIN_INFO_BASIC info;
            bool standalone = false;

            try {
                info = GetPrimaryDomainInfo();
            }
            catch {
                return false;
            }

            if (info.MachineRole == BaseDomainObjectEnumerator.DsRole_RoleStandaloneWorkstation ||
                info.MachineRole == BaseDomainObjectEnumerator.DsRole_RoleStandaloneServer) {
                standalone = true;
            }
            return standalone;
        }

        /// <summary>
        /// Three outcomes a caller must tell apart: an empty string when the role lookup throws,
        /// "\\" plus the machine name when standalone (for example "\\WS01"), and null when no
        /// controller buffer comes back.
        /// </summary>
        public static string GetDomainController() {
            DSROLE_PRIMARY_DOMAIN_INFO_BASIC info;

            try {
                info = GetPrimaryDomainInfo();
            }
            catch {
                return "";
            }

            if (info.MachineRole == BaseDomainObjectEnumerator.DsRole_RoleStandaloneWorkstation ||
                info.MachineRole == BaseDomainObjectEnumerator.DsRole_RoleStandaloneServer) {
                return @"\\" + Environment.MachineName;
            }
            else {
                IntPtr pDcInfo = IntPtr.Zero;
                DsGetDcName(IntPtr.Zero, info.DomainNameFlat, IntPtr.Zero, IntPtr.Zero, BaseDomainObjectEnumerator.DS_IS_FLAT_NAME, ref pDcInfo);
                if (pDcInfo == IntPtr.Zero) {
                    return null;
                }
                DOMAIN_CONTROLLER_INFO dcInfo = (DOMAIN_CONTROLLER_INFO)Marshal.PtrToStructure(pDcInfo, typeof(DOMAIN_CONTROLLER_INFO));
                NetApiBufferFree(pDcInfo);
                return dcInfo.DomainControllerName;
            }
        }

        /// <summary>
        /// Standalone machines report their own name as the domain, joined machines their flat
        /// domain name, and a failed lookup an empty string.
        /// </summary>
        public static string GetMachineDomain() {
            DSROLE_PRIMARY_DOMAIN_INFO_BASIC info;
            try {
                info = GetPrimaryDomainInfo();
            }
            catch {
                return "";
            }
            if(info.MachineRole == BaseDomainObjectEnumerator.DsRole_RoleStandaloneWorkstation || 
               info.MachineRole == BaseDomainObjectEnumerator.DsRole_RoleStandaloneServer) {
                return Environment.MachineName;
            }
            else {
                return info.DomainNameFlat;
            }
        }

        [DllImport("netapi32.dll")]
        private static extern int DsRoleGetPrimaryDomainInformation(IntPtr Server, int InfoLevel, ref IntPtr Buffer);

        [DllImport("netapi32.dll")]
        private static extern void DsRoleFreeMemory(IntPtr Buffer);

        /// <summary>
        /// Trust filter bits; GetAllTrustedDomains combines the first two, 0x0001 | 0x0002 =
        /// 0x0003, to get in-forest and directly outbound-trusted domains.
        /// </summary>
        private const uint DS_DOMAIN_IN_FOREST = 0x0001;
        private const uint DS_DOMAIN_DIRECT_OUTBOUND = 0x0002;
        private const uint DS_DOMAIN_TREE_ROOT = 0x0004;
        private const uint DS_DOMAIN_PRIMARY = 0x0008;
        private const uint DS_DOMAIN_NATIVE_MODE = 0x0010;
        private const uint DS_DOMAIN_DIRECT_INBOUND = 0x0020;

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        protected struct DS_DOMAIN_TRUSTS {
            public string NetbiosDomainName;
            public string DnsDomainName;
            public uint Flags;
            public uint ParentIndex;
            public uint TrustType;
            public uint TrustAttributes;
            public IntPtr DomainSid;
            public Guid DomainGuid;
        }

        [DllImport("netapi32.dll", CharSet = CharSet.Unicode)]
        private static extern uint DsEnumerateDomainTrusts(string ServerName, uint dwFlags, out IntPtr Domains, 
                                                           out uint dwDomainCount);

        [DllImport("netapi32.dll")]
        protected static extern int NetApiBufferFree(IntPtr Buffer);

        /// <summary>
        /// The machine's domain is added first, so the list holds at least that entry whenever the
        /// native trust call returns; trusts are then appended by NetBIOS name and the whole list
        /// sorted.
        /// </summary>
        public static List<string> GetAllTrustedDomains() {
            List<string> domains = new List<string>();
            IntPtr pTrustDomains = IntPtr.Zero;
            try {
                // Get the names of the domains we consider ourselves in.
                string machineDomain = GetMachineDomain();
                domains.Add(machineDomain);
                
                // Call the domain trust function and grab the number of trusts.
                uint dwFlags = DS_DOMAIN_IN_FOREST | DS_DOMAIN_DIRECT_OUTBOUND;
                uint nrDomains;

                // Can pass null for the server name
                uint dwRetVal = DsEnumerateDomainTrusts(null, dwFlags, out pTrustDomains, out nrDomains);
                // A nonzero status or zero count leaves just the machine domain in the list.
                if (dwRetVal == 0 && nrDomains > 0) {

                    // The nrDomains variable should contain the actual number of trusts.
                    DS_DOMAIN_TRUSTS[] trustDomains = new DS_DOMAIN_TRUSTS[nrDomains];
                    IntPtr tmp = pTrustDomains;

                    for (int i = 0; i < nrDomains; i++) {
                        trustDomains[i] = (DS_DOMAIN_TRUSTS)Marshal.PtrToStructure(tmp, typeof(DS_DOMAIN_TRUSTS));
                        // The native result is a contiguous array, so each entry starts the
                        // managed struct size past the previous one.
                        tmp = (IntPtr)((long)tmp + Marshal.SizeOf(typeof(DS_DOMAIN_TRUSTS)));
                        
                        // Need to skip the domain we set in the beginning
                        if (String.Compare(trustDomains[i].NetbiosDomainName, machineDomain, true) != 0) {
                            domains.Add(trustDomains[i].NetbiosDomainName);
                        }
                    }
                }
                // Sorting uses the default string comparer, so the machine domain is not
                // guaranteed to stay first.
                domains.Sort();
            }
            finally {
                // Make sure that we free the memory.
                NetApiBufferFree(pTrustDomains);
            }

            // Well if we are standalone and cannot retrieve any more
            // then add ourselves to have at least one
            if (domains.Count == 0 && 
                 BaseDomainObjectEnumerator.IsStandaloneMachine()) {
               domains.Add(Environment.MachineName);
            }

            return domains;
        }
        
        // --------------------------------------------------------------------------------
        /// <summary>
        /// Retrieves primary domain information.
        /// </summary>
        /// <returns>A structure populated with domain information.</returns>
        // --------------------------------------------------------------------------------
        protected static DSROLE_PRIMARY_DOMAIN_INFO_BASIC GetPrimaryDomainInfo() {
            // Throws a plain Exception carrying the native code on any nonzero result; the public
            // callers catch it and substitute their own default values.
            IntPtr pDomainInfo = IntPtr.Zero;

            // Get the info.
            int hr = DsRoleGetPrimaryDomainInformation(IntPtr.Zero, BaseDomainObjectEnumerator.DsRolePrimaryDomainInfoBasic, ref pDomainInfo);

            if (hr != BaseDomainObjectEnumerator.ERROR_SUCCESS) {
                throw new Exception("Error getting domain info: " + hr.ToString());
            }

            // Marshal the data back to a DSROLE_PRIMARY_DOMAIN_INFO_BASIC struct and return it.
            DSROLE_PRIMARY_DOMAIN_INFO_BASIC info = (DSROLE_PRIMARY_DOMAIN_INFO_BASIC)
                                                     Marshal.PtrToStructure(pDomainInfo,
                                                                            typeof(DSROLE_PRIMARY_DOMAIN_INFO_BASIC));
            // Freed only on the success path, after the struct has been copied out.
            DsRoleFreeMemory(pDomainInfo);

            return info;
        }

        /// <summary>
        /// MAX_PREFERRED_LENGTH lets the API size its own buffer; ERROR_MORE_DATA (234) means
        /// entries remain, which the user enumerator handles by looping with each entry's NextIndex
        /// until the call returns ERROR_SUCCESS.
        /// </summary>
        protected const uint MAX_PREFERRED_LENGTH = 0xFFFFFFFF;
        protected const int ERROR_SUCCESS = 0;
        protected const int ERROR_MORE_DATA = 234;

        /// <summary>
        /// Derived enumerators call this with a server name from GetDomainController (null for the
        /// local machine) and must free SortedBuffer with NetApiBufferFree after reading
        /// ReturnedEntryCount entries.
        /// </summary>
        [DllImport("netapi32.dll", CharSet = CharSet.Unicode)]
        protected static extern int NetQueryDisplayInformation(String ServerName, int Level, int Index, int EntriesRequested, 
                                                               uint PreferredMaximumLength, ref int ReturnedEntryCount, 
                                                               ref IntPtr SortedBuffer );
    }
}
