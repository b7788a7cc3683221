using System.Xml.Serialization;
using SSPRHelper;

namespace Dorvinor.vgoSSR.ResetService.Reset
{
    /// <summary>
    /// Reference type to request the next question in the password reset quiz.
    /// </summary>
    [XmlType(TypeName = "ResetNextQuestionRequest")]
    public class ResetNextQuestionRequest : ResetRequest
    {
        #region Constructors

        /// <summary>
        /// Default constructor.
        /// </summary>
        public ResetNextQuestionRequest()
        {
        }

        #endregion Constructors
    } // end of class
}
