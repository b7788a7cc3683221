/*
 * Checks domain lookups, user enumeration, SID and name translation, full-name lookup,
 * service-account calls and group membership against a directory on the local machine. The tests
 * expect fixed counts and names, and the service-account test changes shared state and then puts
 * it back.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using SSPRHelper;
using UnManagedWindowsSDK;
using Xunit;

namespace Tests.Libraries
{
    /// <summary>
    /// The domain and account calls of SSPRHelper and UnManagedWindowsSDK, answered by the stand-in
    /// domain of stubs/ (run/domain.txt and slapd, started by scripts/start).
    /// </summary>
    public class DomainTests
    {
        /// <summary>
        /// The controller's name carries the port one above SSPR_PORT_BASE; with the variable
        /// unset, that is 8080 + 1 = 8081.
        /// </summary>
        static readonly string Controller = @"\\127.0.0.1:" +
            (int.Parse(Environment.GetEnvironmentVariable("SSPR_PORT_BASE") ?? "8080") + 1);

        [Fact]
        public void MachineDomainItsTrustsAndTheirControllers()
        {
            Assert.Equal("CORP", BaseDomainObjectEnumerator.GetMachineDomain());
            Assert.Equal(new List<string> { "CORP", "SALES" }, BaseDomainObjectEnumerator.GetAllTrustedDomains());
            Assert.Equal(Controller, BaseDomainObjectEnumerator.GetDomainController("CORP"));
            Assert.Equal(Controller, BaseDomainObjectEnumerator.GetDomainController("SALES"));
            Assert.Equal(Controller, BaseDomainObjectEnumerator.GetDomainController());
            // A domain that is not trusted yields null rather than a controller.
            Assert.Null(BaseDomainObjectEnumerator.GetDomainController("OTHER"));
        }

        [Fact]
        public void EnumerateReadsEveryPageOfTheDomainsUsers()
        {
            // Without an argument the machine's domain is enumerated; the collection is keyed by
            // account name, so the indexer and Contains take names.
            DomainUserCollection corp = DomainUserEnumerator.Enumerate();
            Assert.Equal(35, corp.Count);
            Assert.Equal("Alice Smith", corp["alice"].FullName);
            Assert.True(corp.Contains("user30"));
            Assert.False(corp.Contains("dave"));

            // Removing a missing name does nothing; a name taken out by RemoveAt or Clear can be
            // added again.
            DomainUser alice = corp["alice"];
            // Removing a name that is not in the collection must not throw, and RemoveAt and Clear
            // must also drop the name index, or the later Add and Contains checks fail.
            corp.Remove("dave");
            corp.RemoveAt(corp.IndexOf(alice));
            corp.Add(alice);
            Assert.Contains(alice, corp);
            corp.Clear();
            Assert.False(corp.Contains("alice"));

            DomainUserCollection sales = DomainUserEnumerator.Enumerate("SALES");
            Assert.Equal(2, sales.Count);
            Assert.Equal("Erin Green", sales["erin"].FullName);
        }

        [Fact]
        public void AccountSidAndNameTranslateBothWays()
        {
            // The DOMAIN\account form and the principal-name form must map to the same SID, and
            // that SID maps back to the DOMAIN\account form.
            string sid = UnManagedWindowsFunctions.GetAccountSid(@"CORP\alice");
            Assert.StartsWith("S-1-5-21-", sid);
            Assert.Equal(sid, UnManagedWindowsFunctions.GetAccountSid("alice@corp.example.com"));
            Assert.Equal(@"CORP\alice", UnManagedWindowsFunctions.GetAccountName(sid));

            string dave = UnManagedWindowsFunctions.GetAccountSid("dave@sales.example.com");
            Assert.Equal(@"SALES\dave", UnManagedWindowsFunctions.GetAccountName(dave));
            // Appending a digit gives a SID with no account, which comes back as the text "Unknown
            // user" rather than null or an exception.
            Assert.Equal("Unknown user", UnManagedWindowsFunctions.GetAccountName(sid + "9"));
        }

        [Fact]
        public void FullUserNameIsReadFromTheUsersDomain()
        {
            Assert.Equal("Alice Smith", UnManagedWindowsFunctions.GetFullUserName(@"CORP\alice"));
            Assert.Equal("Dave Brown", UnManagedWindowsFunctions.GetFullUserName(@"SALES\dave"));
            // An untrusted domain gives null.
            Assert.Null(UnManagedWindowsFunctions.GetFullUserName(@"OTHER\alice"));
        }

        [Fact]
        public void ServiceAccountIsChangedAndTheServiceRestarted()
        {
            // Other tests share the service; its account is restored to what it was.
            string account = UnManagedWindowsFunctions.GetNTServiceAccount();
            try
            {
                Assert.True(UnManagedWindowsFunctions.SetNTServiceAccount(@"CORP\bob", "Bob#2024"));
                Assert.Equal(@"CORP\bob", UnManagedWindowsFunctions.GetNTServiceAccount());
                Assert.True(UnManagedWindowsFunctions.RestartNTService());
            }
            finally
            {
                // This runs even when an assertion above fails, so later tests see the original
                // account; the restore is checked after the finally block.
                UnManagedWindowsFunctions.SetNTServiceAccount(account, "Svc#2024");
            }
            Assert.Equal(account, UnManagedWindowsFunctions.GetNTServiceAccount());
        }

        [Fact]
        public void GroupsComeFromMemberOfAsIsExcludedReadsThem()
        {
            Assert.Equal(new[] { "Helpdesk", "Staff" }, GroupsOf("CORP", "Bob Jones"));
            Assert.Equal(new[] { "Sales Team" }, GroupsOf("SALES", "Dave Brown"));
        }

        static string[] GroupsOf(string domain, string fullName)
        {
            string dc = BaseDomainObjectEnumerator.GetDomainController(domain);
            // The controller string has the form \\host:port, and the text after the last
            // backslash becomes the server part of the LDAP path.
            DirectorySearcher searcher = new DirectorySearcher(new DirectoryEntry("LDAP://" + dc.Substring(dc.LastIndexOf("\\") + 1)));
            searcher.Filter = "(cn=" + fullName + ")";
            searcher.PropertiesToLoad.Add("memberOf");
            SearchResult result = searcher.FindOne();
            List<string> groups = new List<string>();
            foreach (string dn in result.Properties["memberOf"])
                groups.Add(dn.Split(',')[0].Substring(3));
            // Sorting makes the comparison independent of the order in which the directory returns
            // values.
            groups.Sort();
            return groups.ToArray();
        }
    }
}
