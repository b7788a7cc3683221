/*
 * Runs the enrolment site's calls against one EnrollmentInterview per ASP.NET session, stored
 * under SESSION_KEY. StartEnrollment creates and stores the interview; the question, answer,
 * connector and status calls then read it from the session; FinishEnrollment or CancelEnrollment
 * removes it. Each of those later calls answers "No Enrollment Session Active" when the slot is
 * empty, so StartEnrollment must come first. Failures go back to the client as an
 * EnrollmentOperation or RequestResult carrying the error text, not as a thrown fault. Parameter
 * and question lookups are management requests run through ExecuteRequest, and they do not need an
 * interview.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Web.Services;
using Dorvinor.vgoSSR.ResetService;
using Dorvinor.vgoSSR.ResetService.Enrollment;
using Dorvinor.vgoSSR.ResetService.Management;


namespace Dorvinor.vgoSSR.PasswordResetService
{
    /// <summary>
    /// The Web Service through which the enrolment site enrols a user's answers. The enrolment
    /// interview is kept in the session between the calls, like the reset interview.
    /// </summary>
    [WebService(Namespace = "http://www.dorvinor.com/",
        Description = "The v-GO Self Service Password Reset, Enrollment Service Interface.")]
    public class Enrollment : System.Web.Services.WebService
    {
        /// <summary>
        /// The language of the neutral questions.
        /// </summary>
        private const string DEFAULT_LANGUAGE = "en-us";

        /// <summary>
        /// The name of the Session Key which references the currently active enrolment interview.
        /// </summary>
        private readonly String SESSION_KEY = "ENROLLMENT_SESSION";

        /// <summary>
        /// The current enrolment interview, or null when there is none.
        /// </summary>
        private EnrollmentInterview getEnrollmentInterview()
        {
            // The as cast gives null both when the key is missing and when the slot holds another
            // type, and every caller treats null as "no interview".
            return Session[SESSION_KEY] as EnrollmentInterview;
        }

        [WebMethod(Description = "Returns the service parameters.", EnableSession = true)]
        public RequestResult GetServiceParameters(ParametersInfoRequest request)
        {
            // Uses no interview, so it works before StartEnrollment; an exception from the request
            // comes back as a failed RequestResult.
            return ExecuteRequest(request);
        }

        /// <summary>
        /// The neutral questions a request selects: the enrolment site counts each question once,
        /// so the translations are left out.
        /// </summary>
        [WebMethod(Description = "Returns the system questions a request selects.", EnableSession = true)]
        public RequestResult SearchForQuestions(QuestionsInfoRequest request)
        {
            // The filter runs only on success, because a failed result carries no question list in
            // Item.
            RequestResult result = ExecuteRequest(request);
            if (result.Succeeded)
            {
                ((List<SystemQuestion>)result.Item).RemoveAll(delegate(SystemQuestion question) { return question.Language != string.Empty; });
            }
            // Only records whose Language is exactly the empty string remain; a null Language is
            // removed too. Example: 3 questions, each with a neutral record and a "de" record,
            // gives 6 records and keeps 3.
            return result;
        }

        [WebMethod(Description = "Returns whether a user is enrolled.", EnableSession = true)]
        public bool IsUserEnrolled(string user)
        {
            User usr = Service.getResetService().findUser(user);
            // An unknown user and a user who is found but not provisioned both answer false.
            return usr != null && usr.Provisioned;
        }

        /// <summary>
        /// Starts an enrolment interview for the user; a running one is cancelled first.
        /// </summary>
        [WebMethod(Description = "Start an enrollment session for the specified user.", EnableSession = true)]
        public EnrollmentOperation StartEnrollment(string user, EnrollmentActivity activity, string email, string language)
        {
            try
            {
                // A running interview is cancelled and the slot cleared before the user lookup, so
                // a second start in the same session never leaves the old interview behind.
                EnrollmentInterview ei = getEnrollmentInterview();
                if (ei != null)
                {
                    ei.Cancel();
                    Session[SESSION_KEY] = null;
                }
                User usr = Service.getResetService().findUser(user);
                if (usr == null)
                {
                    // Returned without an exception; the session now holds no interview.
                    return new EnrollmentOperation(string.Format("User '{0}' was not found.", user));
                }
                ei = new EnrollmentInterview(usr, activity, email, language);
                // Stored before the reply, because every later call finds the interview only
                // through the session.
                Session[SESSION_KEY] = ei;
                return new EnrollmentOperation(ei.SessionData);
            }
            catch (Exception exc)
            {
                return new EnrollmentOperation(exc.Message);
            }
        }

        [WebMethod(Description = "Obtain the status of the (current) enrollment session.", EnableSession = true)]
        public EnrollmentOperation GetEnrollmentSessionStatus()
        {
            EnrollmentInterview ei = getEnrollmentInterview();
            if (ei == null)
            {
                return new EnrollmentOperation("No Enrollment Session Active");
            }
            return new EnrollmentOperation(ei.SessionData);
        }

        [WebMethod(Description = "Obtain the question counts of the (current) enrollment session.", EnableSession = true)]
        public EnrollmentOperation GetInterviewParameters()
        {
            EnrollmentInterview ei = getEnrollmentInterview();
            if (ei == null)
            {
                return new EnrollmentOperation("No Enrollment Session Active");
            }
            return new EnrollmentOperation(ei.Parameters);
        }

        /// <summary>
        /// The languages a user can enrol in: the questions' neutral language and each language
        /// the questions are translated to.
        /// </summary>
        [WebMethod(Description = "Returns the languages a user can enroll in.", EnableSession = true)]
        public EnrollmentOperation GetAvailableLanguages()
        {
            try
            {
                List<string> codes = new List<string>();
                // Added first, so the default language always heads the list, even when no
                // question is translated.
                codes.Add(DEFAULT_LANGUAGE);
                foreach (SystemQuestion question in Service.getResetService().questionList)
                {
                    // Codes are lowercased before the duplicate test, and neutral records are
                    // skipped because the default entry already stands for them. Example: "",
                    // "de-DE", "DE-de", "fr" gives en-us, de-de, fr.
                    if (question.Language != string.Empty && !codes.Contains(question.Language.ToLower()))
                    {
                        codes.Add(question.Language.ToLower());
                    }
                }
                List<Language> languages = new List<Language>();
                foreach (string code in codes)
                {
                    string szText = code;
                    try
                    {
                        // An unknown code throws an ArgumentException (CultureNotFoundException
                        // derives from it), and the code itself is then shown as the text.
                        szText = CultureInfo.GetCultureInfo(code).NativeName;
                    }
                    catch (ArgumentException)
                    {
                    }
                    languages.Add(new Language(code, szText));
                }
                return new EnrollmentOperation(languages.ToArray());
            }
            catch (Exception exc)
            {
                return new EnrollmentOperation(exc.Message);
            }
        }

        [WebMethod(Description = "Leave a question out of the (current) enrollment session.", EnableSession = true)]
        public EnrollmentOperation RemoveQuestionForSecurity(SystemQuestion question)
        {
            EnrollmentInterview ei = getEnrollmentInterview();
            if (ei == null)
            {
                return new EnrollmentOperation("No Enrollment Session Active");
            }
            // Only the question's GUID is passed on; a success carries no data.
            ei.RemoveQuestion(question.GUID);
            return new EnrollmentOperation();
        }

        [WebMethod(Description = "Get the next (which may be the first) question of the enrollment session.", EnableSession = true)]
        public EnrollmentOperation GetNextQuestion()
        {
            EnrollmentInterview ei = getEnrollmentInterview();
            if (ei == null)
            {
                return new EnrollmentOperation("No Enrollment Session Active");
            }
            try
            {
                // An exception from the interview, for instance when no question is left, comes
                // back as its message.
                return new EnrollmentOperation(ei.NextQuestion());
            }
            catch (Exception exc)
            {
                return new EnrollmentOperation(exc.Message);
            }
        }

        [WebMethod(Description = "Answer or skip the current question of the enrollment session.", EnableSession = true)]
        public EnrollmentOperation AnswerQuestion(EnrollmentAnswer answer)
        {
            EnrollmentInterview ei = getEnrollmentInterview();
            if (ei == null)
            {
                return new EnrollmentOperation("No Enrollment Session Active");
            }
            try
            {
                // The answer either answers or skips the current question; the interview decides
                // which.
                ei.Answer(answer);
                return new EnrollmentOperation();
            }
            catch (Exception exc)
            {
                return new EnrollmentOperation(exc.Message);
            }
        }

        /// <summary>
        /// Stores the enrolment of a complete interview and ends the session.
        /// </summary>
        [WebMethod(Description = "Finish the enrollment session and store the answers.", EnableSession = true)]
        public EnrollmentOperation FinishEnrollment()
        {
            EnrollmentInterview ei = getEnrollmentInterview();
            if (ei == null)
            {
                return new EnrollmentOperation("No Enrollment Session Active");
            }
            try
            {
                // The slot is cleared only after Finish succeeds, so a failed finish leaves the
                // interview in the session for another attempt.
                ei.Finish();
                Session[SESSION_KEY] = null;
                // SessionData is read from the local reference after the slot is cleared, so the
                // reply still shows the final state.
                return new EnrollmentOperation(ei.SessionData);
            }
            catch (Exception exc)
            {
                return new EnrollmentOperation(exc.Message);
            }
        }

        [WebMethod(Description = "Cancel the (current) enrollment session.", EnableSession = true)]
        public EnrollmentOperation CancelEnrollment()
        {
            EnrollmentInterview ei = getEnrollmentInterview();
            if (ei == null)
            {
                return new EnrollmentOperation("No Enrollment Session Active");
            }
            // Cleared before Cancel runs, so the session holds no interview even if Cancel throws.
            Session[SESSION_KEY] = null;
            try
            {
                ei.Cancel();
                return new EnrollmentOperation(ei.SessionData);
            }
            catch (Exception exc)
            {
                return new EnrollmentOperation(exc.Message);
            }
        }

        /// <summary>
        /// Logs the user on to the configured connector (stage CheckCredentials). Right
        /// credentials keep the user's name at the connector (stored when the enrolment finishes)
        /// and let the questions follow; wrong ones answer INVALID_PASSWORD.
        /// </summary>
        [WebMethod(Description = "Log on to the configured connector.", EnableSession = true)]
        public EnrollmentOperation AuthenticateToConnector(string username, string password)
        {
            // The connector is checked before the interview, so a missing connector is reported
            // even when no session is active.
            if (Service.getResetService().Connector == null)
            {
                return new EnrollmentOperation("No connector is configured.");
            }
            EnrollmentInterview ei = getEnrollmentInterview();
            if (ei == null)
            {
                return new EnrollmentOperation("No Enrollment Session Active");
            }
            // The password goes only to the connector and is not kept; on refusal the stage stays
            // unchanged.
            if (!Service.getResetService().Connector.Authenticate(username, password))
            {
                return new EnrollmentOperation("The connector refused the credentials: INVALID_PASSWORD");
            }
            // The name is set on the interview's user object and is stored only when
            // FinishEnrollment runs.
            ei.User.ConnectorUsername = username;
            // Moving the stage to LowLevelAccess is what lets the interview go on to the
            // questions.
            ei.SessionData.SessionStage = EnrollmentStage.LowLevelAccess;
            return new EnrollmentOperation(ei.SessionData);
        }

        private RequestResult ExecuteRequest(ManagementRequest request)
        {
            try
            {
                // Same wrapping as the Administration service: any exception becomes a
                // RequestResult holding its message, with Succeeded false.
                return request.Execute();
            }
            catch (Exception exc)
            {
                return new RequestResult(exc.Message);
            }
        }
    }
}
