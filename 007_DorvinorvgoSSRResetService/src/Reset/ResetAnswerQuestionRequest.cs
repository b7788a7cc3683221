using System.Xml;
using System.Xml.Serialization;
using SSPRHelper;

namespace Dorvinor.vgoSSR.ResetService.Reset
{
    /// <summary>
    /// Carries either an answer or a skip for the pending question; when Skip is true, Answer is
    /// ignored.
    /// </summary>
    [XmlType(TypeName = "ResetAnswerQuestionRequest")]
    public class ResetAnswerQuestionRequest : ResetRequest
    {
        #region Data Members

        protected string answerText;
        protected bool skip;

        #endregion Data Members

        #region Constructors

        /// <summary>
        /// Default constructor.
        /// </summary>
        public ResetAnswerQuestionRequest()
        {
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="skip">True if question should be skipped.</param>
        /// <param name="answer">The answer.</param>
        public ResetAnswerQuestionRequest(bool skip, string answer)
        {
            // A skip does not count as right or wrong; the question stays in the pool for a later
            // turn.
            this.skip = skip;
            this.answerText = answer;
        }

        #endregion Constructors

        #region Properties

        /// <summary>
        /// The answer.
        /// </summary>
        [XmlElement(ElementName = "Answer")]
        public string Answer
        {
            get { return answerText; }
            set { answerText = value; }
        }


        /// <summary>
        /// True if question should be skipped.
        /// False if question is answered.
        /// </summary>
        [XmlElement(ElementName = "Skip")]
        public bool Skip
        {
            get { return skip; }
            set { skip = value; }
        }

        #endregion Properties
    } // end of class
}
