using System;
using System.Collections.Generic;
using ManagementClient.AdminSvc;

namespace ManagementClient
{
    /// <summary>
    /// Sorts the question records the service returns into neutral questions (empty Language) and
    /// their translations (same GUID, a language code). The service (QuestionsInfoRequest) has
    /// already given each translation the other properties of its neutral question.
    /// </summary>
    public class SystemQuestionHelper
    {
        private SystemQuestion[] m_questions;
        private List<SystemQuestion> m_neutralQuestions = new List<SystemQuestion>();

        public SystemQuestionHelper(SystemQuestion[] questions)
        {
            m_questions = questions;
            foreach (SystemQuestion q in questions)
            {
                if (String.IsNullOrEmpty(q.Language))
                    m_neutralQuestions.Add(q);
            }
        }

        public SystemQuestion[] NeutralQuestions
        {
            get { return m_neutralQuestions.ToArray(); }
        }

        /// <summary>
        /// Returns each question in the language, or its neutral record (Language empty) when it
        /// has no translation.
        /// </summary>
        public SystemQuestion[] GetLocalizedQuestions(string szLanguage)
        {
            List<SystemQuestion> questions = new List<SystemQuestion>();
            foreach (SystemQuestion q in m_neutralQuestions)
            {
                questions.Add(GetLocalizedQuestion(q.GUID, szLanguage));
            }
            return questions.ToArray();
        }

        /// <summary>
        /// Returns the question's translation into the language, or the neutral record itself when
        /// there is no translation.
        /// </summary>
        public SystemQuestion GetLocalizedQuestion(Guid guid, string szLanguage)
        {
            SystemQuestion neutral = null;
            SystemQuestion localized = null;
            foreach (SystemQuestion q in m_questions)
            {
                if (q.GUID != guid)
                    continue;
                if (String.IsNullOrEmpty(q.Language))
                    neutral = q;
                else if (!String.IsNullOrEmpty(szLanguage) && q.Language == szLanguage)
                    localized = q;
            }
            return (localized == null || neutral == null) ? neutral : localized;
        }
    }
}
