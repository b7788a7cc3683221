/*
 * Defines the contract of management requests and their answer. Each request type is named in the
 * XmlInclude list so that XmlSerializer can read and write it through the abstract base. Each
 * request does its work in Execute and returns a RequestResult. That result carries a success
 * flag, an error message and an untyped Item, whose possible types are likewise listed with
 * XmlInclude so the serializer can write them from an object-typed member.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

using Dorvinor.vgoSSR.ResetService.Enrollment;

namespace Dorvinor.vgoSSR.ResetService.Management
{
    /// <summary>
    /// Base type of the requests that the management interface executes.
    /// </summary>
    [XmlInclude(typeof(UsersInfoRequest))]
    [XmlInclude(typeof(ValidatorInfoRequest))]
    [XmlInclude(typeof(SystemConfigurationInfoRequest))]
    [XmlInclude(typeof(EnrollmentsInfoRequest))]
    [XmlInclude(typeof(ParametersInfoRequest))]
    [XmlInclude(typeof(ModifyServiceParametersRequest))]
    [XmlInclude(typeof(AclInfoRequest))]
    [XmlInclude(typeof(AddQuestionAclRequest))]
    [XmlInclude(typeof(QuestionsInfoRequest))]
    [XmlInclude(typeof(AddQuestionRequest))]
    [XmlInclude(typeof(ModifyQuestionRequest))]
    public abstract class ManagementRequest
    {
        /// <summary>
        /// A subclass may catch its own errors and return them as a failed RequestResult instead of
        /// throwing, as SystemConfigurationInfoRequest does.
        /// </summary>
        public abstract RequestResult Execute();
    }

    /// <summary>
    /// The answer of a management request: (object item) and () succeed, (string message) fails
    /// with ErrorMessage.
    /// </summary>
    [XmlInclude(typeof(List<User>))]
    [XmlInclude(typeof(List<string>))]
    [XmlInclude(typeof(List<EnrollmentSessionData>))]
    [XmlInclude(typeof(SystemConfiguration))]
    [XmlInclude(typeof(ResetServiceParameters))]
    [XmlInclude(typeof(List<SSPRAcl>))]
    [XmlInclude(typeof(List<SystemQuestion>))]
    public class RequestResult
    {
        /// <summary>
        /// These defaults make a result built with () a success with no item and an empty, non-null
        /// error message.
        /// </summary>
        private bool m_bSucceeded = true;
        private string m_szErrorMessage = string.Empty;
        private object m_oItem = null;

        public RequestResult()
        {
        }

        public RequestResult(object item)
        {
            m_oItem = item;
        }

        /// <summary>
        /// Only this constructor sets Succeeded to false. A string argument binds to this overload
        /// rather than to (object item), so a successful string item has to be set through Item.
        /// </summary>
        public RequestResult(string message)
        {
            m_bSucceeded = false;
            m_szErrorMessage = message;
        }

        public bool Succeeded
        {
            get { return m_bSucceeded; }
            set { m_bSucceeded = value; }
        }

        public string ErrorMessage
        {
            get { return m_szErrorMessage; }
            set { m_szErrorMessage = value; }
        }

        /// <summary>
        /// The setter lets XmlSerializer fill Item when reading. When writing, the runtime type
        /// must be one of the XmlInclude types above.
        /// </summary>
        public object Item
        {
            get { return m_oItem; }
            set { m_oItem = value; }
        }
    }
}
