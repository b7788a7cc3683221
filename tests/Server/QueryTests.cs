/*
 * Checks the PasswordReset service's lookups: enrolment and exclusion by user, the trusted domain
 * list, whether the NT service runs, and bypass counts. Each test uses a plain client from
 * Server.Client. Two tests change files behind the service. The NT service test restores the
 * domain data file in a finally block; the bypass test leaves UserInformation.xml holding the
 * changed count.
 */
using System;
using System.IO;
using Tests.ResetSvc;
using Xunit;

namespace Tests.Server
{
    /// <summary>
    /// The PasswordReset web service's questions about users, domains and the NT service.
    /// </summary>
    public class QueryTests
    {
        [Fact]
        public void IsEnrolledAnswersForEnrolledUnenrolledUnknownAndUntrustedUsers()
        {
            PasswordReset client = Server.Client();
            Assert.True(client.IsEnrolled(@"CORP\bob"));
            Assert.True(client.IsEnrolled("dave@sales.example.com"));
            Assert.False(client.IsEnrolled(@"CORP\user04"));
            Assert.False(client.IsEnrolled(@"CORP\nobody"));
            // A domain that is not trusted is not asked about.
            Assert.True(client.IsEnrolled(@"OTHER\someone"));
        }

        [Fact]
        public void IsExcludedMatchesUserAndGroupEntries()
        {
            PasswordReset client = Server.Client();
            Assert.True(client.IsExcluded(@"CORP\alice"));
            Assert.True(client.IsExcluded(@"SALES\dave"));
            Assert.False(client.IsExcluded(@"SALES\erin"));
            Assert.False(client.IsExcluded(@"CORP\bob"));
        }

        [Fact]
        public void TrustedDomainsAndNTService()
        {
            PasswordReset client = Server.Client();
            // Assert.Equal compares the arrays element by element, so the domains must come back
            // in this order.
            Assert.Equal(new[] { "CORP", "SALES" }, client.GetTrustedDomains());
            Assert.True(client.IsNTServiceRunning());

            // The stand-in's service table says stopped (1) instead of running (4).
            string file = Environment.GetEnvironmentVariable("SSPR_DOMAIN_DATA");
            string data = File.ReadAllText(file);
            // If the tab-separated entry is not in the file, Replace leaves the data unchanged and
            // the next assertion fails.
            File.WriteAllText(file, data.Replace("SSPRChangePasswordSvc\t4", "SSPRChangePasswordSvc\t1"));
            try
            {
                Assert.False(client.IsNTServiceRunning());
            }
            finally
            {
                // Restoring in finally keeps a failed assertion from leaving the service reported
                // as stopped for other tests.
                File.WriteAllText(file, data);
            }
        }

        [Fact]
        public void ByPassCountIsCountedStoredAndCached()
        {
            PasswordReset client = Server.Client();
            // The forced count is a single value for the service. The per-user count starts at 0
            // and rises by one with each UpdateByPassCount.
            Assert.Equal(2, client.GetForceByPassCount());
            Assert.Equal(0, client.GetUserByPassCount(@"CORP\user05"));
            client.UpdateByPassCount(@"CORP\user05");
            Assert.Equal(1, client.GetUserByPassCount(@"CORP\user05"));

            // A change made to the store behind the service shows only once the user leaves the cache.
            string file = Server.StoreFile("UserInformation.xml");
            File.WriteAllText(file, File.ReadAllText(file).Replace("<ByPassCount>1</ByPassCount>", "<ByPassCount>7</ByPassCount>"));
            // Still 1, because the service answers from its cache. After RemoveUserFromCache it
            // reads the store again and returns 7.
            Assert.Equal(1, client.GetUserByPassCount(@"CORP\user05"));
            client.RemoveUserFromCache(@"CORP\user05");
            Assert.Equal(7, client.GetUserByPassCount(@"CORP\user05"));
        }
    }
}
