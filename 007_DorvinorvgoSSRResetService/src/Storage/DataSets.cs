/*
 * Defines the typed DataSets that CPresistenceStorage reads and writes, one per XML file, with the
 * DataSet name as the file name. Each constructor builds the full table and column schema up
 * front. Read loads with XmlReadMode.IgnoreSchema, so stored data only comes back into tables and
 * columns declared here. The question, enrolment-session and configuration tables get their
 * columns by reflection through CreateTable. Adding a stored read-write property to those classes
 * therefore adds a column with no change to this file.
 */
using System;
using System.Collections;
using System.Data;

using Dorvinor.vgoSSR.ResetService;
using Dorvinor.vgoSSR.ResetService.Enrollment;

namespace DataSets
{
    /// <summary>
    /// The users (UserInformation.xml): one UserInformation row a stored user, keyed by SID, and
    /// one UserAnswers row an enrolled answer (the answer's hash).
    /// </summary>
    public class UserInformationDataSet : DataSet
    {
        /// <summary>
        /// Built before the constructor body runs, so the constructor can add it to Tables, and the
        /// UserInformation property can hand out this typed instance.
        /// </summary>
        private UserInformationDataTable m_oUserInformation = new UserInformationDataTable();

        /// <summary>
        /// The base name becomes DataSetName, which the store turns into the file name
        /// UserInformation.xml; renaming it would point reads and writes at another file.
        /// </summary>
        public UserInformationDataSet()
            : base("UserInformation")
        {
            Tables.Add(m_oUserInformation);
            // UserAnswers has no key. A user's answers are found by selecting on strSid, and
            // StoreUser deletes them all and re-adds the current list.
            DataTable oAnswers = Tables.Add("UserAnswers");
            oAnswers.Columns.Add("strSid", typeof(string));
            oAnswers.Columns.Add("QuestionGUID", typeof(Guid));
            oAnswers.Columns.Add("Answer", typeof(string));
        }

        public UserInformationDataTable UserInformation
        {
            get { return m_oUserInformation; }
        }

        public DataTable UserAnswers
        {
            get { return Tables["UserAnswers"]; }
        }

        public class UserInformationDataTable : DataTable, IEnumerable
        {
            public UserInformationDataTable()
                : base("UserInformation")
            {
                Columns.Add("strSid", typeof(string));
                Columns.Add("strUserName", typeof(string));
                Columns.Add("bEnrolled", typeof(bool));
                Columns.Add("LockOutTime", typeof(DateTime));
                Columns.Add("LockoutCount", typeof(int));
                Columns.Add("Email", typeof(string));
                Columns.Add("Language", typeof(string));
                Columns.Add("ConnectorUsername", typeof(string));
                Columns.Add("ByPassCount", typeof(int));
                // The key makes Rows.Find work in FindBystrSid. Adding a second row with the same
                // SID throws a ConstraintException, which is why StoreUser looks the row up first.
                PrimaryKey = new DataColumn[] { Columns["strSid"] };
            }

            /// <summary>
            /// Returns null when no row has the SID; User.Load and StoreUser both branch on that.
            /// </summary>
            public UserInformationRow FindBystrSid(string strSid)
            {
                return (UserInformationRow)Rows.Find(strSid);
            }

            public IEnumerator GetEnumerator()
            {
                return Rows.GetEnumerator();
            }

            /// <summary>
            /// Together with NewRowFromBuilder, this makes NewRow and ReadXml create
            /// UserInformationRow objects, so the casts in FindBystrSid and StoreUser hold.
            /// </summary>
            protected override Type GetRowType()
            {
                return typeof(UserInformationRow);
            }

            protected override DataRow NewRowFromBuilder(DataRowBuilder builder)
            {
                return new UserInformationRow(builder);
            }
        }

        public class UserInformationRow : DataRow
        {
            internal UserInformationRow(DataRowBuilder builder)
                : base(builder)
            {
            }

            public string strSid
            {
                // Casts the raw value, so a null strSid throws InvalidCastException instead of
                // returning null.
                get { return (string)this["strSid"]; }
                set { this["strSid"] = value; }
            }

            public string strUserName
            {
                get { return (string)this["strUserName"]; }
                set { this["strUserName"] = value; }
            }

            public bool bEnrolled
            {
                // A null cell reads as false, for example a stored row with no bEnrolled element,
                // so an unknown state counts as not enrolled.
                get { return !IsNull("bEnrolled") && (bool)this["bEnrolled"]; }
                set { this["bEnrolled"] = value; }
            }

            public DateTime LockOutTime
            {
                // Throws on a null cell. Check IsLockOutTimeNull first, as User.Load does; the
                // same holds for LockoutCount and IsLockoutCountNull.
                get { return (DateTime)this["LockOutTime"]; }
                set { this["LockOutTime"] = value; }
            }

            public int LockoutCount
            {
                get { return (int)this["LockoutCount"]; }
                set { this["LockoutCount"] = value; }
            }

            public bool IsLockOutTimeNull()
            {
                return IsNull("LockOutTime");
            }

            public bool IsLockoutCountNull()
            {
                return IsNull("LockoutCount");
            }
        }
    }

    /// <summary>
    /// The system questions (Questions.xml): Questions holds each question's neutral row
    /// (Language "") and its translations (same GUID, own Language and QuestionText); QuestionAcl
    /// holds the allow and deny entries of each question by domain.
    /// </summary>
    public class QuestionsDataSet : DataSet
    {
        public QuestionsDataSet()
            : base("Questions")
        {
            // Columns are SystemQuestion's stored properties, with enums such as Status kept as
            // their names. The neutral row and its translations share a GUID, so GUID is not a
            // key.
            Tables.Add(StorageInterface.CPresistenceStorage.CreateTable("Questions", typeof(SystemQuestion)));
            DataTable oAcl = Tables.Add("QuestionAcl");
            oAcl.Columns.Add("GUID", typeof(Guid));
            oAcl.Columns.Add("Domain", typeof(string));
            oAcl.Columns.Add("Description", typeof(string));
            oAcl.Columns.Add("Sid", typeof(string));
            oAcl.Columns.Add("SecurityType", typeof(string));
            oAcl.Columns.Add("AceType", typeof(string));
        }

        public DataTable Questions
        {
            get { return Tables["Questions"]; }
        }

        public DataTable QuestionAcl
        {
            get { return Tables["QuestionAcl"]; }
        }
    }

    /// <summary>
    /// The session records (Events.xml): ResetEvents, one row a reset session, and
    /// EnrollmentSessions, one row an enrolment session.
    /// </summary>
    public class EventsDataSet : DataSet
    {
        public EventsDataSet()
            : base("Events")
        {
            DataTable oReset = Tables.Add("ResetEvents");
            oReset.Columns.Add("strSid", typeof(string));
            oReset.Columns.Add("strUserName", typeof(string));
            oReset.Columns.Add("SessionStart", typeof(DateTime));
            oReset.Columns.Add("SessionEnd", typeof(DateTime));
            oReset.Columns.Add("State", typeof(string));
            oReset.Columns.Add("ProgressWeight", typeof(int));
            oReset.Columns.Add("HostAddress", typeof(string));
            // Columns follow EnrollmentSessionData's stored properties, in the same way as
            // Questions.
            Tables.Add(StorageInterface.CPresistenceStorage.CreateTable("EnrollmentSessions", typeof(EnrollmentSessionData)));
        }

        public DataTable ResetEvents
        {
            get { return Tables["ResetEvents"]; }
        }

        public DataTable EnrollmentSessions
        {
            get { return Tables["EnrollmentSessions"]; }
        }
    }

    /// <summary>
    /// The settings (Configuration.xml): one row of ResetServiceParameters and one of EmailAlerts.
    /// </summary>
    public class ConfigurationDataSet : DataSet
    {
        public ConfigurationDataSet()
            : base("Configuration")
        {
            // The table names must equal the setting class names. ReadSetting and WriteSetting
            // look up Tables[GetType().Name], and a name with no table returns null, so their next
            // use of Rows throws.
            Tables.Add(StorageInterface.CPresistenceStorage.CreateTable("ResetServiceParameters", typeof(ResetServiceParameters)));
            Tables.Add(StorageInterface.CPresistenceStorage.CreateTable("EmailAlerts", typeof(EmailAlerts)));
        }
    }
}
