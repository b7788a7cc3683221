using System;
using System.Xml;
using System.Xml.Serialization;

namespace Dorvinor.vgoSSR.ResetService.Reset
{
    /// <summary>
    /// Base type for all password reset requests.
    /// </summary>
    public abstract class ResetRequest
    {
        #region Data Members

        /// <summary>
        /// The time the request was created.
        /// </summary>
        protected DateTime timeStamp;

        #endregion Data Members

        #region Constructors

        /// <summary>
        /// Default constructor.
        /// </summary>
        public ResetRequest()
        {
            // The timestamp is set when the request is built and again by XML deserialization if a
            // TimeStamp element is present, so a received request carries the client's time.
            timeStamp = DateTime.Now;
        }

        #endregion Constructors

        #region Properties

        /// <summary>
        /// The time the request was created.
        /// </summary>
        [XmlElement(ElementName = "TimeStamp")]
        public DateTime TimeStamp
        {
            get { return timeStamp; }
            set { timeStamp = value; }
        }

        #endregion Properties
    } // end of class
}
