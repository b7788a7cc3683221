using System;
using System.Xml;
using System.Xml.Serialization;
using SSPRHelper;
using Dorvinor.vgoSSR.ResetService.Management;

namespace Dorvinor.vgoSSR.ResetService.Reset
{
    /// <summary>
    /// New password reference type. Last step in password reset sequence.
    /// </summary>
    [XmlType(TypeName = "ResetFinishRequest")]
    public class ResetFinishRequest : ResetRequest
    {
        #region Data Members

        /// <summary>
        /// Stores the new password (if any).
        /// </summary>
        protected string newPassword;

        /// <summary>
        /// Indicates that the user just wants to unlock their account
        /// </summary>
        protected bool unlockAccountOnly;

        #endregion Data Members

        #region Constructors

        /// <summary>
        /// Default constructor.
        /// </summary>
        public ResetFinishRequest()
        {
        }

        /// <summary>
        /// Constructor for specifing new password.
        /// </summary>
        /// <param name="newPassword"></param>
        public ResetFinishRequest(string newPassword)
        {
            // Setting a password leaves UnlockAccountOnly false, so this request asks for a full
            // password reset.
            this.newPassword = newPassword;
        }

        /// <summary>
        /// Constructor for unlocking account
        /// </summary>
        /// <param name="unlockAccountOnly"></param>
        public ResetFinishRequest(Boolean unlockAccountOnly)
        {
            // When only an unlock is wanted, the new password is left null.
            this.unlockAccountOnly = unlockAccountOnly;
        }

        #endregion Constructors

        #region Properties

        /// <summary>
        /// The new password to be set.
        /// </summary>
        [XmlElement(ElementName = "NewPassword")]
        public string NewPassword
        {
            get { return newPassword; }
            set { newPassword = value; }
        }


        /// <summary>
        /// True if the user is only wanting to unlock their account
        /// </summary>
        [XmlElement(ElementName = "UnlockAccountOnly")]
        public bool UnlockAccountOnly
        {
            get { return unlockAccountOnly; }
            set { unlockAccountOnly = value; }
        }

        #endregion Properties

    } // end of class
}
