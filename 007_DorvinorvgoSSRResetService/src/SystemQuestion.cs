using System;
using System.Collections.Generic;
using System.Globalization;

namespace Dorvinor.vgoSSR.ResetService
{
    /// <summary>
    /// Whether a question is offered.
    /// </summary>
    public enum QuestionStatus
    {
        Enabled,
        Disabled,
        Denied
    }

    /// <summary>
    /// Where the answer to a question comes from.
    /// </summary>
    public enum AnswerSource
    {
        UserSupplied,
        ExternalValidator
    }

    /// <summary>
    /// Options of a question.
    /// </summary>
    [Flags]
    public enum QuestionOptions
    {
        None = 0,
        CaseSensitive = 1
    }

    /// <summary>
    /// A security question in one language. The neutral question (Language "") holds every field;
    /// a translation shares its GUID and holds its own text.
    /// </summary>
    public class SystemQuestion : ICloneable
    {
        private Guid m_guid = Guid.Empty;
        private string m_szLanguage = string.Empty;
        private string m_szQuestionText = string.Empty;
        private string m_szTag = string.Empty;
        private QuestionStatus m_nStatus = QuestionStatus.Enabled;
        private AnswerSource m_nAnswerSource = AnswerSource.UserSupplied;
        private string m_szExternalValidator = string.Empty;
        private QuestionOptions m_nOptions = QuestionOptions.None;
        private int m_nCorrectResponseWeight = 0;
        private int m_nWrongResponseWeight = 0;
        private int m_nMinLength = 0;
        private string m_szRegExp = string.Empty;
        private bool m_bRequired = false;

        public SystemQuestion()
        {
        }

        /// <summary>
        /// A question handed out by a connector.
        /// </summary>
        public SystemQuestion(Dorvinor.vgoSSR.Connectors.Question question)
        {
            m_guid = Guid.NewGuid();
            m_szTag = question.Tag;
            m_szQuestionText = question.QuestionText;
            m_nCorrectResponseWeight = question.CorrectResponseWeight;
            m_nWrongResponseWeight = question.WrongResponseWeight;
            m_nMinLength = question.MinLength;
            m_szRegExp = question.RegularExpression;
        }

        public Guid GUID
        {
            get { return m_guid; }
            set { m_guid = value; }
        }

        /// <summary>
        /// The language code of the text; "" for the neutral question.
        /// </summary>
        public string Language
        {
            get { return m_szLanguage; }
            set { m_szLanguage = value; }
        }

        public string QuestionText
        {
            get { return m_szQuestionText; }
            set { m_szQuestionText = value; }
        }

        public string Tag
        {
            get { return m_szTag; }
            set { m_szTag = value; }
        }

        public QuestionStatus Status
        {
            get { return m_nStatus; }
            set { m_nStatus = value; }
        }

        public AnswerSource AnswerSource
        {
            get { return m_nAnswerSource; }
            set { m_nAnswerSource = value; }
        }

        /// <summary>
        /// The validator's name when the answer source is an external validator.
        /// </summary>
        public string ExternalValidator
        {
            get { return m_szExternalValidator; }
            set { m_szExternalValidator = value; }
        }

        public QuestionOptions Options
        {
            get { return m_nOptions; }
            set { m_nOptions = value; }
        }

        public int CorrectResponseWeight
        {
            get { return m_nCorrectResponseWeight; }
            set { m_nCorrectResponseWeight = value; }
        }

        public int WrongResponseWeight
        {
            get { return m_nWrongResponseWeight; }
            set { m_nWrongResponseWeight = value; }
        }

        public int MinLength
        {
            get { return m_nMinLength; }
            set { m_nMinLength = value; }
        }

        /// <summary>
        /// The format the answer must match; "" for any.
        /// </summary>
        public string RegExp
        {
            get { return m_szRegExp; }
            set { m_szRegExp = value; }
        }

        public bool Required
        {
            get { return m_bRequired; }
            set { m_bRequired = value; }
        }

        public object Clone()
        {
            return this.MemberwiseClone();
        }

        /// <summary>
        /// Takes every field but the text and the language from the neutral question.
        /// </summary>
        public void UpdateFromNeutralQuestion(SystemQuestion neutral)
        {
            m_szTag = neutral.Tag;
            m_nStatus = neutral.Status;
            m_nAnswerSource = neutral.AnswerSource;
            m_szExternalValidator = neutral.ExternalValidator;
            m_nOptions = neutral.Options;
            m_nCorrectResponseWeight = neutral.CorrectResponseWeight;
            m_nWrongResponseWeight = neutral.WrongResponseWeight;
            m_nMinLength = neutral.MinLength;
            m_szRegExp = neutral.RegExp;
            m_bRequired = neutral.Required;
        }

        /// <summary>
        /// The answer as it is hashed: case folded unless the question is case sensitive.
        /// </summary>
        public string FoldAnswer(string answer)
        {
            if (answer == null || (m_nOptions & QuestionOptions.CaseSensitive) == QuestionOptions.CaseSensitive)
            {
                return answer;
            }
            return answer.ToLower(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Reads the question from a stored row.
        /// </summary>
        internal static SystemQuestion FromRow(System.Data.DataRow oRow)
        {
            SystemQuestion question = new SystemQuestion();
            StorageInterface.CPresistenceStorage.ReadObject(oRow, question);
            return question;
        }
    }

    /// <summary>
    /// The stored system questions of every language.
    /// </summary>
    public class SystemQuestionList : List<SystemQuestion>
    {
        /// <summary>
        /// Returns the question with the GUID in the language ("" for the neutral one), or null.
        /// </summary>
        public SystemQuestion find(Guid guid, string language)
        {
            return this.Find(delegate(SystemQuestion question)
            {
                return question.GUID == guid && string.Compare(question.Language, language, true) == 0;
            });
        }

        /// <summary>
        /// Reads the questions from the store.
        /// </summary>
        public static SystemQuestionList Load()
        {
            DataSets.QuestionsDataSet oDataSet = new DataSets.QuestionsDataSet();
            new StorageInterface.CPresistenceStorage().Read(oDataSet);
            SystemQuestionList list = new SystemQuestionList();
            foreach (System.Data.DataRow oRow in oDataSet.Questions.Rows)
            {
                list.Add(SystemQuestion.FromRow(oRow));
            }
            return list;
        }
    }
}
