/*
 * Loads the user and administrator texts of one language by deserializing an XML file from a site
 * folder with XmlSerializer. GetInstance picks the file and returns a new UserText whose nested
 * EnrollmentText and EmailText objects hold the element values.
 */
using System.IO;
using System.Xml.Serialization;

namespace Dorvinor.vgoSSR.SSPRResources
{
    /// <summary>
    /// The texts shown or mailed to users and administrators, one XML file a language in a site's
    /// folder: UserText.xml holds the default language, UserText.{code}.xml each other language.
    /// </summary>
    public class UserText
    {
        public EnrollmentText Enrollment = new EnrollmentText();
        public EmailText AdminEmail = new EmailText();
        public EmailText UserEmail = new EmailText();

        /// <summary>
        /// The language file is used only when the code is non-empty and that file exists;
        /// otherwise UserText.xml is read. Example: code "de" with UserText.de.xml present reads
        /// that file, while code "fr" with no such file reads the default.
        /// </summary>
        public static UserText GetInstance(string szPath, string szLanguageCode)
        {
            string szFile = Path.Combine(szPath, "UserText.xml");
            if (!string.IsNullOrEmpty(szLanguageCode))
            {
                string szLanguageFile = Path.Combine(szPath, "UserText." + szLanguageCode + ".xml");
                if (File.Exists(szLanguageFile))
                {
                    szFile = szLanguageFile;
                }
            }
            using (StreamReader reader = new StreamReader(szFile))
            {
                return (UserText)new XmlSerializer(typeof(UserText)).Deserialize(reader);
            }
        }

        public class EnrollmentText
        {
            public string Greeting;
            public string GreetingTitle;
        }

        public class EmailText
        {
            public string LockedOut;
            public string LockedOutSubject;
            public string ResetSuccess;
            public string ResetSuccessSubject;
            public string UnlockSuccess;
            public string UnlockSuccessSubject;
            public string ResetFail;
            public string ResetFailSubject;
        }
    }
}
