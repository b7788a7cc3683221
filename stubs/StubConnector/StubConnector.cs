// Stand-in for a connector plug-in (Dorvinor.vgoSSR.Connectors.ISSPRConnector) that a customer
// installs: an outside system holding its own users, passwords, questions and answers, which runs
// the reset interview in the service's place. This one reads them from StubConnector.txt beside
// its assembly and keeps a running score of the answers.
using System;
using System.Collections.Generic;
using System.IO;

using Dorvinor.vgoSSR.Connectors;

namespace Stubs
{
    /// <summary>
    /// The stand-in connector: its data file's users and questions.
    /// </summary>
    public class StubConnector : ISSPRConnector
    {
        private readonly Dictionary<string, string> m_oPasswords = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private readonly List<Question> m_oQuestions = new List<Question>();
        private readonly Dictionary<string, string> m_oAnswers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Reads the data file: "user|name|password", "question|tag|right weight|wrong weight|text"
        /// and "answer|user|tag|answer" lines; lines starting with '#' are comments.
        /// </summary>
        public StubConnector()
        {
            foreach (string szLine in File.ReadAllLines(Path.ChangeExtension(GetType().Assembly.Location, ".txt")))
            {
                string[] arrFields = szLine.Split('|');
                if (arrFields[0] == "user")
                {
                    m_oPasswords[arrFields[1]] = arrFields[2];
                }
                else if (arrFields[0] == "question")
                {
                    Question question = new Question(arrFields[1], arrFields[4]);
                    question.CorrectResponseWeight = int.Parse(arrFields[2]);
                    question.WrongResponseWeight = int.Parse(arrFields[3]);
                    m_oQuestions.Add(question);
                }
                else if (arrFields[0] == "answer")
                {
                    m_oAnswers[arrFields[1] + "|" + arrFields[2]] = arrFields[3];
                }
            }
        }

        public ISSPRPasswordReset CreatePasswordResetSession()
        {
            return new Session(this);
        }

        public bool Authenticate(string username, string password)
        {
            string szPassword;
            return m_oPasswords.TryGetValue(username, out szPassword) && szPassword == password;
        }

        /// <summary>
        /// A reset session: the questions the user has answers to, in the data file's order.
        /// </summary>
        private class Session : ISSPRPasswordReset
        {
            private readonly StubConnector m_oConnector;
            private string m_szUsername = string.Empty;
            private int m_nNext;
            private int m_nScore;

            public Session(StubConnector connector)
            {
                m_oConnector = connector;
            }

            public void Initialize(Dictionary<InitialParameters, string> parameters)
            {
                if (!parameters.TryGetValue(InitialParameters.Username, out m_szUsername))
                {
                    m_szUsername = string.Empty;
                }
                m_nNext = 0;
                m_nScore = 0;
            }

            public Question GetNextQuestion()
            {
                while (m_nNext < m_oConnector.m_oQuestions.Count)
                {
                    Question question = m_oConnector.m_oQuestions[m_nNext++];
                    if (m_oConnector.m_oAnswers.ContainsKey(m_szUsername + "|" + question.Tag))
                    {
                        return question;
                    }
                }
                return null;
            }

            public void AnswerQuestion(Question question, string answer)
            {
                string szAnswer;
                bool bRight = m_oConnector.m_oAnswers.TryGetValue(m_szUsername + "|" + question.Tag, out szAnswer) &&
                    string.Equals(szAnswer, answer, StringComparison.OrdinalIgnoreCase);
                m_nScore += bRight ? question.CorrectResponseWeight : question.WrongResponseWeight;
            }

            public int GetCurrentScore()
            {
                return m_nScore;
            }

            public void CleanUp()
            {
                m_szUsername = string.Empty;
            }
        }
    }
}
