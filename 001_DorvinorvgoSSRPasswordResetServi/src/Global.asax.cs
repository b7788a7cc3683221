using System;
using System.Web;
using Dorvinor.vgoSSR.ResetService.Reset;


namespace Dorvinor.vgoSSR.PasswordResetService
{
    /// <summary>
    /// The web services application. A reset interview that is still in a session when the session
    /// ends is ended there, as PasswordReset.endResetInterview ends it, so that it is logged and stored.
    /// </summary>
    public class Global : HttpApplication
    {
        protected void Session_End(Object sender, EventArgs e)
        {
            ResetInterview ri = (ResetInterview)Session[PasswordReset.SESSION_KEY];
            if (ri != null)
            {
                ri.quitInterview();
            }
        }
    }
}
