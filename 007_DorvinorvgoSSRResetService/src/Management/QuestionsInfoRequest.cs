using System;
using System.Collections.Generic;
using System.Data;
using System.Xml.Serialization;

namespace Dorvinor.vgoSSR.ResetService.Management
{
    /// <summary>
    /// Management request that returns the system questions its criteria select: each selected
    /// neutral question (Language "") and its translations, which carry the neutral one's fields.
    /// </summary>
    public class QuestionsInfoRequest : ManagementRequest
    {
        private QuestionSearchCriteria m_criteria;

        [XmlElement("SearchForAll", typeof(QuestionSearchForAll))]
        [XmlElement("SearchByGuid", typeof(QuestionSearchByGuid))]
        [XmlElement("SearchByRequired", typeof(QuestionSearchByRequired))]
        public QuestionSearchCriteria Criteria
        {
            get { return m_criteria; }
            set { m_criteria = value; }
        }

        public override RequestResult Execute()
        {
            SystemQuestionList questionList = Service.getResetService().questionList;
            List<SystemQuestion> questions = new List<SystemQuestion>();
            foreach (SystemQuestion neutral in questionList.FindAll(delegate(SystemQuestion q) { return q.Language == string.Empty && m_criteria.Matches(q); }))
            {
                questions.Add(neutral);
                foreach (SystemQuestion translation in questionList.FindAll(delegate(SystemQuestion q) { return q.GUID == neutral.GUID && q.Language != string.Empty; }))
                {
                    translation.UpdateFromNeutralQuestion(neutral);
                    questions.Add(translation);
                }
            }
            return new RequestResult(questions);
        }
    }

    /// <summary>
    /// Base type of the question searches: whether a neutral question is selected.
    /// </summary>
    public abstract class QuestionSearchCriteria
    {
        public abstract bool Matches(SystemQuestion question);
    }

    /// <summary>
    /// Every question.
    /// </summary>
    public class QuestionSearchForAll : QuestionSearchCriteria
    {
        public override bool Matches(SystemQuestion question)
        {
            return true;
        }
    }

    /// <summary>
    /// The question with the GUID.
    /// </summary>
    public class QuestionSearchByGuid : QuestionSearchCriteria
    {
        private Guid m_guid = Guid.Empty;

        public Guid GUID
        {
            get { return m_guid; }
            set { m_guid = value; }
        }

        public override bool Matches(SystemQuestion question)
        {
            return question.GUID == m_guid;
        }
    }

    /// <summary>
    /// The questions that are (or are not) required.
    /// </summary>
    public class QuestionSearchByRequired : QuestionSearchCriteria
    {
        private bool m_bRequired = true;

        public bool Required
        {
            get { return m_bRequired; }
            set { m_bRequired = value; }
        }

        public override bool Matches(SystemQuestion question)
        {
            return question.Required == m_bRequired;
        }
    }

    /// <summary>
    /// Management request that stores a question: a neutral one (Language "") or a translation
    /// of one (the GUID, the language and the text).
    /// </summary>
    public class AddQuestionRequest : ManagementRequest
    {
        private SystemQuestion m_oQuestion;

        public SystemQuestion Question
        {
            get { return m_oQuestion; }
            set { m_oQuestion = value; }
        }

        public override RequestResult Execute()
        {
            StoreQuestion(m_oQuestion, m_oQuestion.GUID);
            return new RequestResult();
        }

        /// <summary>
        /// Stores the question under the GUID, replacing the stored one of its language.
        /// </summary>
        internal static void StoreQuestion(SystemQuestion question, Guid guid)
        {
            new StorageInterface.CPresistenceStorage().Update<DataSets.QuestionsDataSet>(delegate(DataSets.QuestionsDataSet oDataSet)
            {
                DataRow oRow = FindRow(oDataSet.Questions, guid, question.Language);
                if (oRow == null)
                {
                    oRow = oDataSet.Questions.NewRow();
                    oDataSet.Questions.Rows.Add(oRow);
                }
                StorageInterface.CPresistenceStorage.WriteObject(question, oRow);
                oRow["GUID"] = guid;
            });
        }

        internal static DataRow FindRow(DataTable oTable, Guid guid, string language)
        {
            foreach (DataRow oRow in oTable.Rows)
            {
                if ((Guid)oRow["GUID"] == guid && string.Compare(oRow.IsNull("Language") ? string.Empty : (string)oRow["Language"], language, true) == 0)
                {
                    return oRow;
                }
            }
            return null;
        }
    }

    /// <summary>
    /// Management request that changes a stored question (neutral or translation). With Clone the
    /// change is stored as a copy under a new GUID, with the original's translations and ACL, and
    /// the original is kept; the result's Item is then the new GUID.
    /// </summary>
    public class ModifyQuestionRequest : ManagementRequest
    {
        private SystemQuestion m_oQuestion;
        private bool m_bClone = false;

        public SystemQuestion Question
        {
            get { return m_oQuestion; }
            set { m_oQuestion = value; }
        }

        public bool Clone
        {
            get { return m_bClone; }
            set { m_bClone = value; }
        }

        public override RequestResult Execute()
        {
            if (!m_bClone)
            {
                AddQuestionRequest.StoreQuestion(m_oQuestion, m_oQuestion.GUID);
                return new RequestResult();
            }

            Guid original = m_oQuestion.GUID;
            Guid guid = Guid.NewGuid();
            new StorageInterface.CPresistenceStorage().Update<DataSets.QuestionsDataSet>(delegate(DataSets.QuestionsDataSet oDataSet)
            {
                foreach (DataTable oTable in new DataTable[] { oDataSet.Questions, oDataSet.QuestionAcl })
                {
                    foreach (DataRow oRow in oTable.Select())
                    {
                        if ((Guid)oRow["GUID"] == original)
                        {
                            DataRow oCopy = oTable.Rows.Add(oRow.ItemArray);
                            oCopy["GUID"] = guid;
                        }
                    }
                }
            });
            AddQuestionRequest.StoreQuestion(m_oQuestion, guid);
            return new RequestResult(guid);
        }
    }
}
