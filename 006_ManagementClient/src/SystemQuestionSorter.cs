using System;
using System.Linq;
using System.Web;
using ManagementClient.AdminSvc;

namespace ManagementClient
{
    /// <summary>
    /// Sorts the question list by the column the administrator clicked last; the choice is kept in
    /// the session, so the list keeps its order for that user.
    /// </summary>
    public class SystemQuestionSorter
    {
        private const string SESSION_SORT_BY = "SystemQuestionSorter.SortBy";

        /// <summary>
        /// The sortable columns; the values are the column numbers of the clickable headers.
        /// </summary>
        public enum OrderBy
        {
            NOT_BY = -1,
            QUESTION_TEXT = 0,
            ENABLED = 1,
            REQUIRED = 2,
            WEIGHT = 3
        }

        private HttpContext m_oContext;

        public SystemQuestionSorter(HttpContext oContext)
        {
            m_oContext = oContext;
        }

        public OrderBy SortBy
        {
            get
            {
                object oSortBy = m_oContext.Session[SESSION_SORT_BY];
                return (oSortBy == null) ? OrderBy.NOT_BY : (OrderBy)oSortBy;
            }
            set { m_oContext.Session[SESSION_SORT_BY] = value; }
        }

        /// <summary>
        /// Returns the questions ordered by SortBy (unchanged when not sorted).
        /// </summary>
        public SystemQuestion[] Sort(SystemQuestion[] questions)
        {
            switch (SortBy)
            {
                case OrderBy.QUESTION_TEXT:
                    return questions.OrderBy(q => q.QuestionText, StringComparer.CurrentCultureIgnoreCase).ToArray();
                case OrderBy.ENABLED:
                    return questions.OrderByDescending(q => q.Status == QuestionStatus.Enabled).ToArray();
                case OrderBy.REQUIRED:
                    return questions.OrderByDescending(q => q.Required).ToArray();
                case OrderBy.WEIGHT:
                    return questions.OrderByDescending(q => q.CorrectResponseWeight).ToArray();
                default:
                    return questions;
            }
        }
    }
}
