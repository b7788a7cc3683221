// Stand-in for an external answer validator plug-in
// (Dorvinor.vgoSSR.ResetService.Validators.IAnswerValidator) that a customer installs: an outside
// system that holds the true answer for each user, e.g. the HR system's employee number. This one
// reads "DOMAIN\account|value" lines from StubValidator.txt beside its assembly.
using System;
using System.Collections.Generic;
using System.IO;

using Dorvinor.vgoSSR.ResetService;
using Dorvinor.vgoSSR.ResetService.Validators;

namespace Stubs
{
    /// <summary>
    /// The stand-in validator: an answer is right when it is the value its data file holds for
    /// the user.
    /// </summary>
    public class StubValidator : IAnswerValidator
    {
        private readonly Dictionary<string, string> m_oValues = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public StubValidator()
        {
            foreach (string szLine in File.ReadAllLines(Path.ChangeExtension(GetType().Assembly.Location, ".txt")))
            {
                string[] arrFields = szLine.Split('|');
                if (!szLine.StartsWith("#") && arrFields.Length == 2)
                {
                    m_oValues[arrFields[0]] = arrFields[1];
                }
            }
        }

        public string FriendlyName
        {
            get { return "Employee number (HR system)"; }
        }

        public bool IsValidAnswer(User user, string answer)
        {
            string szValue;
            return m_oValues.TryGetValue(user.Label, out szValue) && szValue == answer;
        }
    }
}
