using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace Dorvinor.vgoSSR.SSPRResources
{
    /// <summary>
    /// Looks up the product's localized strings by their "Page~Key" names. The English strings
    /// ship inside this assembly as the resource file Strings.txt (English) (one "Page~Key=Text" a line).
    /// </summary>
    public static class LocalizationManager
    {
        private static readonly Dictionary<string, string> m_strings = Load();

        /// <summary>
        /// Returns the text stored under the key, or the key itself when no text is stored.
        /// </summary>
        public static string GetString(string szKey)
        {
            string szText;
            return m_strings.TryGetValue(szKey, out szText) ? szText : szKey;
        }

        private static Dictionary<string, string> Load()
        {
            Dictionary<string, string> strings = new Dictionary<string, string>();
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Strings.txt"))
            using (StreamReader reader = new StreamReader(stream))
            {
                string szLine;
                while ((szLine = reader.ReadLine()) != null)
                {
                    int nSplit = szLine.IndexOf('=');
                    if (nSplit > 0 && !szLine.StartsWith("#"))
                    {
                        strings[szLine.Substring(0, nSplit).Trim()] = szLine.Substring(nSplit + 1).Trim();
                    }
                }
            }
            return strings;
        }
    }
}
