using System.Collections.Generic;

namespace Dorvinor.vgoSSR.ResetService.Validators
{
    /// <summary>
    /// The external answer validators that are installed.
    /// </summary>
    public static class ValidatorHelper
    {
        private static readonly Dictionary<string, string> m_oValidatorNames = new Dictionary<string, string>();

        /// <summary>
        /// The installed validators: key and display name.
        /// </summary>
        public static Dictionary<string, string> ValidatorNames
        {
            get { return m_oValidatorNames; }
        }
    }
}
