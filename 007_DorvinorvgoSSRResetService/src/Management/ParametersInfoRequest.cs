namespace Dorvinor.vgoSSR.ResetService.Management
{
    /// <summary>
    /// Management request that returns the service parameters.
    /// </summary>
    public class ParametersInfoRequest : ManagementRequest
    {
        public override RequestResult Execute()
        {
            return new RequestResult(Service.getResetService().ServiceParameters);
        }
    }

    /// <summary>
    /// Which fields of the sent parameters a ModifyServiceParametersRequest applies.
    /// </summary>
    public enum ModifyServiceParametersFilter
    {
        /// <summary>
        /// The fields of the settings page: levels, lockout, enrolment deferrals, user e-mail,
        /// unlock option, temporary password mode and the excluded users.
        /// </summary>
        BasicParameters
    }

    /// <summary>
    /// Management request that applies the fields its filter selects to the stored service
    /// parameters, which the reset service uses from then on.
    /// </summary>
    public class ModifyServiceParametersRequest : ManagementRequest
    {
        private ResetServiceParameters m_oParameters;
        private ModifyServiceParametersFilter m_nParametersFilter = ModifyServiceParametersFilter.BasicParameters;

        public ResetServiceParameters Parameters
        {
            get { return m_oParameters; }
            set { m_oParameters = value; }
        }

        public ModifyServiceParametersFilter ParametersFilter
        {
            get { return m_nParametersFilter; }
            set { m_nParametersFilter = value; }
        }

        public override RequestResult Execute()
        {
            Service service = Service.getResetService();
            ResetServiceParameters parameters = service.ServiceParameters;
            if (m_nParametersFilter == ModifyServiceParametersFilter.BasicParameters)
            {
                parameters.AuthenticationSuccessLevel = m_oParameters.AuthenticationSuccessLevel;
                parameters.AuthenticationFailureLevel = m_oParameters.AuthenticationFailureLevel;
                parameters.UserLockoutCount = m_oParameters.UserLockoutCount;
                parameters.UserLockoutHours = m_oParameters.UserLockoutHours;
                parameters.ByPassForceEnrollmentCount = m_oParameters.ByPassForceEnrollmentCount;
                parameters.UserEmailRequired = m_oParameters.UserEmailRequired;
                parameters.UserEmailFormat = m_oParameters.UserEmailFormat;
                parameters.ShowUnlockOption = m_oParameters.ShowUnlockOption;
                parameters.EnableTempPasswordMode = m_oParameters.EnableTempPasswordMode;
                parameters.ExcludedUsersList = m_oParameters.ExcludedUsersList;
            }
            service.ServiceParameters = parameters;
            return new RequestResult();
        }
    }
}
