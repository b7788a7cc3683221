/*
 * Checks the resource library: lookup of the shipped strings, the product-name token and the
 * per-language text files.
 */
using System.IO;
using Dorvinor.vgoSSR.SSPRResources;
using Xunit;

namespace Tests.Libraries
{
    public class ResourcesTests
    {
        [Fact]
        public void LocalizationManagerReadsTheShippedStringsAndFallsBackToTheKey()
        {
            Assert.Equal("Unknown user", LocalizationManager.GetString("Admin.EnrollAndResetLogs~UnknownUser"));
            // A key missing from Strings.txt comes back unchanged, so a missing string shows its
            // key instead of failing.
            Assert.Equal("Nope~Missing", LocalizationManager.GetString("Nope~Missing"));
        }

        [Fact]
        public void BrandNamesTheProduct()
        {
            Assert.Equal("Welcome to " + Branding.ProductName, Branding.Brand("Welcome to $PRODUCT"));
            Assert.False(string.IsNullOrEmpty(Branding.Version));
        }

        [Fact]
        public void UserTextReadsTheLanguageFileAndFallsBackToTheDefault()
        {
            string dir = Path.Combine(Path.GetTempPath(), "usertext-test");
            // The folder is kept between runs; CreateDirectory does nothing when it already
            // exists, and WriteAllText overwrites the files.
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "UserText.xml"), "<UserText><Enrollment><Greeting>Hello</Greeting></Enrollment></UserText>");
            File.WriteAllText(Path.Combine(dir, "UserText.de.xml"), "<UserText><Enrollment><Greeting>Hallo</Greeting></Enrollment></UserText>");
            Assert.Equal("Hallo", UserText.GetInstance(dir, "de").Enrollment.Greeting);
            // No UserText.fr.xml exists, and an empty code skips the language file altogether, so
            // both calls read the default.
            Assert.Equal("Hello", UserText.GetInstance(dir, "fr").Enrollment.Greeting);
            Assert.Equal("Hello", UserText.GetInstance(dir, "").Enrollment.Greeting);
        }
    }
}
