using System;
using System.Xml.Serialization;

using Dorvinor.vgoSSR.ResetService.Reset;

namespace Dorvinor.vgoSSR.ResetService.Enrollment
{
    /// <summary>
    /// What the user does at the enrolment site: enrol for the first time, or replace the answers
    /// of an earlier enrolment.
    /// </summary>
    public enum EnrollmentActivity
    {
        EnrollUser,
        ReenrollUser
    }

    /// <summary>
    /// The answer of an Enrollment web service call: its result (Succeeded and, if not, why in
    /// ResultInfo) and the item it returns. (object item) and () succeed, (string message) fails
    /// with the message as ResultInfo.
    /// </summary>
    [XmlInclude(typeof(EnrollmentSessionData))]
    [XmlInclude(typeof(EnrollmentInterviewParameters))]
    [XmlInclude(typeof(Language[]))]
    [XmlInclude(typeof(SystemQuestion))]
    public class EnrollmentOperation
    {
        private ResetOperationResult m_oResult = new ResetOperationResult();
        private object m_oItem = null;

        public EnrollmentOperation()
        {
        }

        public EnrollmentOperation(object oItem)
        {
            m_oItem = oItem;
        }

        public EnrollmentOperation(string szMessage)
        {
            m_oResult = new ResetOperationResult(szMessage);
        }

        public bool Succeeded
        {
            get { return m_oResult.Succeeded; }
            set { m_oResult.Succeeded = value; }
        }

        public ResetOperationResult Result
        {
            get { return m_oResult; }
            set { m_oResult = value; }
        }

        public object Item
        {
            get { return m_oItem; }
            set { m_oItem = value; }
        }
    }

    /// <summary>
    /// The user's answer to the current enrolment question. Skip leaves the question out;
    /// IsSystemQuestion tells that the question was one of the system's questions.
    /// </summary>
    public class EnrollmentAnswer
    {
        public Guid GUID;
        public bool Skip;
        public string Answer;
        public bool IsSystemQuestion;
    }

    /// <summary>
    /// The question counts of an enrolment interview and the connector it enrols against ("" for
    /// none).
    /// </summary>
    public class EnrollmentInterviewParameters
    {
        public string ConnectorName = string.Empty;
        public int TotalRequiredQuestions;
        public int MinRequiredQuestions;
        public int TotalOptionalQuestions;
        public int UserSuppliedRequiredQuestions;
        public int UserSuppliedOptionalQuestions;
    }

    /// <summary>
    /// A language a user can enrol in: its culture code and its name in that language.
    /// </summary>
    public class Language
    {
        public string LanguageCode;
        public string LocalizedText;

        public Language()
        {
        }

        public Language(string szLanguageCode, string szLocalizedText)
        {
            LanguageCode = szLanguageCode;
            LocalizedText = szLocalizedText;
        }
    }
}
