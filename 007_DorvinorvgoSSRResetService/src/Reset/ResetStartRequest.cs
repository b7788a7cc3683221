using System.Xml.Serialization;

namespace Dorvinor.vgoSSR.ResetService.Reset
{
    /// <summary>
    /// The first step of a password reset: who resets, from where, in which language.
    /// </summary>
    [XmlType(TypeName = "ResetStartRequest")]
    public class ResetStartRequest : ResetRequest
    {
        #region Data Members

        protected string label;
        protected string ipAddress;
        protected string language;

        #endregion Data Members

        /// <summary>
        /// Default constructor.
        /// </summary>
        public ResetStartRequest()
        {
        }

        #region Properties

        /// <summary>
        /// The user: "DOMAIN\name", a UPN or a bare name.
        /// </summary>
        [XmlElement(ElementName = "Label")]
        public string Label
        {
            get { return label; }
            set { label = value; }
        }

        /// <summary>
        /// The address the reset comes from.
        /// </summary>
        [XmlElement(ElementName = "IPAddress")]
        public string IPAddress
        {
            get { return ipAddress; }
            set { ipAddress = value; }
        }

        /// <summary>
        /// The language code the client asks for.
        /// </summary>
        [XmlElement(ElementName = "Language")]
        public string Language
        {
            get { return language; }
            set { language = value; }
        }

        #endregion Properties
    } // end of class
}
