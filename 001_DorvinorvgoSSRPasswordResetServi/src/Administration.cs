using System;
using System.Web.Services;
using Dorvinor.vgoSSR.ResetService.Management;

namespace Dorvinor.vgoSSR.PasswordResetService
{
    /// <summary>
    /// The Web Service which executes the management requests of the administration pages.
    /// </summary>
    [WebService(Namespace = "http://www.dorvinor.com/",
        Description = "The v-GO Self Service Password Reset, Administration Service Interface.")]
    public class Administration : System.Web.Services.WebService
    {
        /// <summary>
        /// Executes the management request and answers its result; a request that fails answers
        /// Succeeded false with the error's text.
        /// </summary>
        [WebMethod(Description = "Execute a management request.")]
        public RequestResult ExecuteRequest(ManagementRequest request)
        {
            try
            {
                return request.Execute();
            }
            catch (Exception exc)
            {
                return new RequestResult(exc.Message);
            }
        }
    }
}
