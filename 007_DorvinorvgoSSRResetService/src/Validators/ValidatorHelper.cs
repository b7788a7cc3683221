using System.Collections.Generic;
using System.IO;

namespace Dorvinor.vgoSSR.ResetService.Validators
{
    /// <summary>
    /// The external answer validators that are installed: the assemblies in the plug-in folder
    /// (ResetServiceParameters.PluginFolder) holding an IAnswerValidator, each known by its file
    /// name.
    /// </summary>
    public static class ValidatorHelper
    {
        private static readonly Dictionary<string, string> m_oValidatorNames = new Dictionary<string, string>();
        private static readonly Dictionary<string, IAnswerValidator> m_oValidators = new Dictionary<string, IAnswerValidator>();
        private static string m_szLoadedFolder = null;

        /// <summary>
        /// The installed validators: key and display name.
        /// </summary>
        public static Dictionary<string, string> ValidatorNames
        {
            get
            {
                Load();
                return m_oValidatorNames;
            }
        }

        /// <summary>
        /// The installed validator with the key, or null.
        /// </summary>
        public static IAnswerValidator GetValidator(string key)
        {
            IAnswerValidator validator = null;
            Load();
            m_oValidators.TryGetValue(key, out validator);
            return validator;
        }

        /// <summary>
        /// Loads the validators of the plug-in folder, when it is not the one loaded.
        /// </summary>
        private static void Load()
        {
            string szFolder = Service.getResetService().ServiceParameters.PluginPath(string.Empty);
            lock (m_oValidators)
            {
                if (szFolder == m_szLoadedFolder)
                {
                    return;
                }
                m_oValidators.Clear();
                m_oValidatorNames.Clear();
                if (Directory.Exists(szFolder))
                {
                    foreach (string szFile in Directory.GetFiles(szFolder, "*.dll"))
                    {
                        IAnswerValidator validator = (IAnswerValidator)Service.CreatePlugin(szFile, typeof(IAnswerValidator));
                        if (validator != null)
                        {
                            m_oValidators[Path.GetFileName(szFile)] = validator;
                            m_oValidatorNames[Path.GetFileName(szFile)] = validator.FriendlyName;
                        }
                    }
                }
                m_szLoadedFolder = szFolder;
            }
        }
    }
}
