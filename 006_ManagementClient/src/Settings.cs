using System;
using System.Collections.ObjectModel;
using System.Configuration;
using System.Globalization;

namespace ManagementClient
{
    /// <summary>
    /// A language questions can be translated into. The default language has the empty code: its
    /// texts are the neutral question records.
    /// </summary>
    public class Language
    {
        private string m_szLanguageCode;
        private string m_szDisplayText;

        public Language(string szLanguageCode, string szDisplayText)
        {
            m_szLanguageCode = szLanguageCode;
            m_szDisplayText = szDisplayText;
        }

        public string LanguageCode
        {
            get { return m_szLanguageCode; }
        }

        public string DisplayText
        {
            get { return m_szDisplayText; }
        }
    }

    /// <summary>
    /// The admin site's settings: the languages, from the appSettings key "Languages" (culture
    /// codes separated by commas, the default language first).
    /// </summary>
    public class Settings
    {
        /// <summary>
        /// The languages by code; a code not in the list gives null.
        /// </summary>
        public class LanguageCollection : KeyedCollection<string, Language>
        {
            public new Language this[string szLanguageCode]
            {
                get { return Contains(szLanguageCode) ? base[szLanguageCode] : null; }
            }

            protected override string GetKeyForItem(Language item)
            {
                return item.LanguageCode;
            }
        }

        private LanguageCollection m_languages = new LanguageCollection();

        public Settings()
        {
            string szLanguages = ConfigurationManager.AppSettings["Languages"];
            if (String.IsNullOrEmpty(szLanguages))
                szLanguages = "en";

            foreach (string szCode in szLanguages.Split(','))
            {
                string szDisplayText = CultureInfo.GetCultureInfo(szCode.Trim()).DisplayName;
                m_languages.Add(new Language(m_languages.Count == 0 ? String.Empty : szCode.Trim(), szDisplayText));
            }
        }

        public LanguageCollection Languages
        {
            get { return m_languages; }
        }

        public Language DefaultLanguage
        {
            get { return m_languages[String.Empty]; }
        }
    }
}
