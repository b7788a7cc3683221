namespace EnrollmentClient
{
	using System;
	using System.Web;

	using Dorvinor.vgoSSR.SSPRResources;

	using EnrollSvc;

	/// <summary>
	/// Helpers of the enrolment pages.
	/// </summary>
	public class Utility
	{
		/// <summary>
		/// The user texts of the given language, read from the site's folder (UserText.xml for the
		/// default language); null when they cannot be read.
		/// </summary>
		public static UserText GetUserTextObject(string szLanguageCode)
		{
			try
			{
				return UserText.GetInstance(HttpRuntime.AppDomainAppPath, szLanguageCode);
			}
			catch
			{
				return null;
			}
		}

		/// <summary>
		/// Whether this site may enrol an answer to the question. The service already leaves out
		/// the questions the user's ACL denies, and this site adds no rule of its own, so every
		/// question it is handed is allowed.
		/// </summary>
		public static bool SecurityAllowsQuestion(SystemQuestion oQuestion)
		{
			return true;
		}
	}
}
