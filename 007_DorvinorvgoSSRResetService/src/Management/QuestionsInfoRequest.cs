using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Dorvinor.vgoSSR.ResetService.Management
{
    /// <summary>
    /// Management request that returns the system questions its criteria select.
    /// </summary>
    public class QuestionsInfoRequest : ManagementRequest
    {
        private QuestionSearchCriteria m_criteria;

        [XmlElement("SearchByRequired", typeof(QuestionSearchByRequired))]
        [XmlElement("SearchByGuid", typeof(QuestionSearchByGuid))]
        public QuestionSearchCriteria Criteria
        {
            get { return m_criteria; }
            set { m_criteria = value; }
        }

        public override RequestResult Execute()
        {
            return new RequestResult(m_criteria.search());
        }
    }

    /// <summary>
    /// Base type of the question searches of QuestionsInfoRequest.
    /// </summary>
    public abstract class QuestionSearchCriteria
    {
        public abstract List<SystemQuestion> search();
    }

    /// <summary>
    /// The neutral questions (every status) that are, or are not, required.
    /// </summary>
    public class QuestionSearchByRequired : QuestionSearchCriteria
    {
        private bool m_bRequired;

        public bool Required
        {
            get { return m_bRequired; }
            set { m_bRequired = value; }
        }

        public override List<SystemQuestion> search()
        {
            List<SystemQuestion> questions = new List<SystemQuestion>();
            foreach (SystemQuestion question in Service.getResetService().questionList)
            {
                if (question.Language == string.Empty && question.Required == m_bRequired)
                {
                    questions.Add(question);
                }
            }
            return questions;
        }
    }

    /// <summary>
    /// The question with the GUID, in every language.
    /// </summary>
    public class QuestionSearchByGuid : QuestionSearchCriteria
    {
        private Guid m_guid;

        public Guid GUID
        {
            get { return m_guid; }
            set { m_guid = value; }
        }

        public override List<SystemQuestion> search()
        {
            return Service.getResetService().questionList.FindAll(delegate(SystemQuestion question) { return question.GUID == m_guid; });
        }
    }
}
