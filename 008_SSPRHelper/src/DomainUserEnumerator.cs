using System;
using System.Runtime.InteropServices;
using System.ComponentModel;

namespace SSPRHelper {
    /// <summary>
    /// Class that enumerates domain users.
    /// </summary>
    public class DomainUserEnumerator : BaseDomainObjectEnumerator {
        /// <summary>
        /// Information level 1 returns user entries in NET_DISPLAY_USER form; MAX_READ caps the
        /// entries requested per call.
        /// </summary>
        private const int DOMAIN_USERS = 1;
        private const int MAX_READ = 100;

        /// <summary>
        /// The size of this struct is the stride for walking the returned buffer, so its fields
        /// have to match the native level-1 entry.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct NET_DISPLAY_USER {
            public string Name;
            public string Comment;
            public int Flags;
            public string FullName;
            public int UserID;
            public int NextIndex;
        }

        /// <summary>
        /// A method that enumerates domain users..
        /// </summary>
        public static DomainUserCollection Enumerate() {
            return Enumerate(String.Empty);
        }

        /// <summary>
        /// A method that enumerates domain users on a given domain.
        /// </summary>
        /// <param name="domain">The target domain name, not including a domain controller.</param>
        /// <returns>A collection of enumerated users.</returns>
        public static DomainUserCollection Enumerate(string domain) {
            DomainUserCollection coll = new DomainUserCollection();
            string dcName = null;

            // Matching the machine name, case-sensitively, leaves dcName null, which queries this
            // computer. An empty domain goes through the lookup for the machine's own domain.
            if (domain != Environment.MachineName) {
                dcName = GetDomainController(domain);
                // When no controller is found, an empty collection is returned rather than an
                // exception.
                if (dcName == null) {
                    return coll;
                }
            }

            int prevIndex = 0;
            int entriesRead;
            IntPtr pSortedBuffer;
            int retVal;

            do {
                entriesRead = 0;
                pSortedBuffer = IntPtr.Zero;
                // prevIndex starts at 0 for the first batch and then resumes from the last entry
                // read.
                retVal = NetQueryDisplayInformation(dcName, DOMAIN_USERS, prevIndex, MAX_READ, MAX_PREFERRED_LENGTH,
                                                    ref entriesRead, ref pSortedBuffer);

                // If the call was successful, marshall the data and add it to the list.
                if (retVal == ERROR_SUCCESS || retVal == ERROR_MORE_DATA) {

                    IntPtr curPtr = pSortedBuffer;
                    for (int i = 0; i < entriesRead; i++) {
                        NET_DISPLAY_USER usr =
                            (NET_DISPLAY_USER)Marshal.PtrToStructure(curPtr, typeof(NET_DISPLAY_USER));

                        // Create a new domain object and fill it in with the domain information.
                        DomainUser obj = new DomainUser(usr.Name, usr.FullName);

                        // Add the domain object to the passed in collection.
                        coll.Add(obj);
                        // NextIndex of the last entry in a batch is where the next call continues.
                        prevIndex = usr.NextIndex;
                        curPtr = new IntPtr(curPtr.ToInt64() + Marshal.SizeOf(typeof(NET_DISPLAY_USER)));
                    }
                    // Freed once per batch, after every entry has been copied into managed
                    // objects.
                    NetApiBufferFree(pSortedBuffer);
                }
                else {
                    // Throw a Win32 exception if something bad happened.
                    throw new Win32Exception(retVal);
                }
            } while (retVal == ERROR_MORE_DATA);

            // Sorts by CompareTo, which is case-insensitive name order.
            coll.Sort();

            return coll;
        }
    }
}
