using System.Collections.Generic;

namespace Dorvinor.vgoSSR.Connectors
{
    /// <summary>
    /// A connector plug-in: an outside system that runs the reset interview.
    /// </summary>
    public interface ISSPRConnector
    {
        ISSPRPasswordReset CreatePasswordResetSession();

        /// <summary>
        /// Whether the user's name and password are right at the connector (the enrolment's
        /// credentials step).
        /// </summary>
        bool Authenticate(string username, string password);
    }

    /// <summary>
    /// A connector's reset session: it hands out the questions and scores the answers.
    /// </summary>
    public interface ISSPRPasswordReset
    {
        void Initialize(Dictionary<InitialParameters, string> parameters);
        Question GetNextQuestion();
        void AnswerQuestion(Question question, string answer);
        int GetCurrentScore();
        void CleanUp();
    }

    /// <summary>
    /// The values a connector's reset session starts with.
    /// </summary>
    public enum InitialParameters
    {
        Username,
        Language
    }

    /// <summary>
    /// A question of a connector.
    /// </summary>
    public class Question
    {
        private string m_szTag;
        private string m_szQuestionText;
        private int m_nCorrectResponseWeight;
        private int m_nWrongResponseWeight;
        private int m_nMinLength;
        private string m_szRegularExpression = string.Empty;

        public Question(string tag, string questionText)
        {
            m_szTag = tag;
            m_szQuestionText = questionText;
        }

        public string Tag
        {
            get { return m_szTag; }
        }

        public string QuestionText
        {
            get { return m_szQuestionText; }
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

        public string RegularExpression
        {
            get { return m_szRegularExpression; }
            set { m_szRegularExpression = value; }
        }
    }
}
