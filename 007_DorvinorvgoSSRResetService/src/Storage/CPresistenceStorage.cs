using System;
using System.Data;
using System.IO;
using System.Reflection;

namespace StorageInterface
{
    /// <summary>
    /// The service's store: typed DataSets kept as XML files, one a DataSet, named after it
    /// (UserInformation.xml, Questions.xml, Events.xml, Configuration.xml). The files live in the
    /// web services site's App_Data, or in the folder the environment variable SSPR_STORE names.
    /// Every read and write holds one lock, so a read-modify-write (Update) is whole.
    /// </summary>
    public class CPresistenceStorage
    {
        private static readonly object m_oLock = new object();

        /// <summary>
        /// The folder of the store's files.
        /// </summary>
        public static string StoreFolder
        {
            get
            {
                string szFolder = Environment.GetEnvironmentVariable("SSPR_STORE");
                return string.IsNullOrEmpty(szFolder) ? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "App_Data") : szFolder;
            }
        }

        /// <summary>
        /// Fills the DataSet (which must be empty) from its file; a missing file leaves it empty.
        /// </summary>
        public void Read(DataSet oDataSet)
        {
            string szFile = Path.Combine(StoreFolder, oDataSet.DataSetName + ".xml");
            // Times are kept as written, without a time zone, so that any time reads back.
            foreach (DataTable oTable in oDataSet.Tables)
            {
                foreach (DataColumn oColumn in oTable.Columns)
                {
                    if (oColumn.DataType == typeof(DateTime))
                    {
                        oColumn.DateTimeMode = DataSetDateTime.Unspecified;
                    }
                }
            }
            lock (m_oLock)
            {
                if (File.Exists(szFile))
                {
                    oDataSet.ReadXml(szFile, XmlReadMode.IgnoreSchema);
                    oDataSet.AcceptChanges();
                }
            }
        }

        /// <summary>
        /// Writes the DataSet to its file.
        /// </summary>
        public void Write(DataSet oDataSet)
        {
            string szFile = Path.Combine(StoreFolder, oDataSet.DataSetName + ".xml");
            lock (m_oLock)
            {
                Directory.CreateDirectory(StoreFolder);
                oDataSet.AcceptChanges();
                oDataSet.WriteXml(szFile);
            }
        }

        /// <summary>
        /// Reads the DataSet, lets the caller change it, and writes it back, under the lock.
        /// </summary>
        public void Update<T>(Action<T> change) where T : DataSet, new()
        {
            lock (m_oLock)
            {
                T oDataSet = new T();
                Read(oDataSet);
                change(oDataSet);
                Write(oDataSet);
            }
        }

        /// <summary>
        /// Fills the DataSet with the stored users and their answers; a non-empty user name or SID
        /// keeps only that user.
        /// </summary>
        public void GetListOfUsers(ref DataSets.UserInformationDataSet oDataSet, string szUserName, string szSid)
        {
            Read(oDataSet);
            foreach (DataSets.UserInformationDataSet.UserInformationRow oRow in oDataSet.UserInformation.Select())
            {
                if ((szUserName != "" && string.Compare(oRow.strUserName, szUserName, true) != 0) ||
                    (szSid != "" && oRow.strSid != szSid))
                {
                    oRow.Delete();
                }
            }
            oDataSet.AcceptChanges();
        }

        /// <summary>
        /// Fills the setting object's properties from the configuration row named after its type.
        /// </summary>
        public void ReadSetting(object oSetting)
        {
            DataSets.ConfigurationDataSet oDataSet = new DataSets.ConfigurationDataSet();
            Read(oDataSet);
            DataTable oTable = oDataSet.Tables[oSetting.GetType().Name];
            if (oTable.Rows.Count > 0)
            {
                ReadObject(oTable.Rows[0], oSetting);
            }
        }

        /// <summary>
        /// Stores the setting object's properties as the configuration row named after its type.
        /// </summary>
        public void WriteSetting(object oSetting)
        {
            Update<DataSets.ConfigurationDataSet>(delegate(DataSets.ConfigurationDataSet oDataSet)
            {
                DataTable oTable = oDataSet.Tables[oSetting.GetType().Name];
                if (oTable.Rows.Count == 0)
                {
                    oTable.Rows.Add(oTable.NewRow());
                }
                WriteObject(oSetting, oTable.Rows[0]);
            });
        }

        /// <summary>
        /// Makes a table whose columns are the object type's simple read-write properties (enums
        /// are kept by name).
        /// </summary>
        public static DataTable CreateTable(string szName, Type oType)
        {
            DataTable oTable = new DataTable(szName);
            foreach (PropertyInfo oProperty in oType.GetProperties())
            {
                if (IsStored(oProperty))
                {
                    oTable.Columns.Add(oProperty.Name, oProperty.PropertyType.IsEnum ? typeof(string) : oProperty.PropertyType);
                }
            }
            return oTable;
        }

        /// <summary>
        /// Sets the object's properties from the row's columns of the same name that are not null.
        /// </summary>
        public static void ReadObject(DataRow oRow, object oObject)
        {
            foreach (PropertyInfo oProperty in oObject.GetType().GetProperties())
            {
                if (IsStored(oProperty) && oRow.Table.Columns.Contains(oProperty.Name) && !oRow.IsNull(oProperty.Name))
                {
                    object oValue = oRow[oProperty.Name];
                    if (oProperty.PropertyType.IsEnum)
                    {
                        oValue = Enum.Parse(oProperty.PropertyType, (string)oValue);
                    }
                    oProperty.SetValue(oObject, oValue, null);
                }
            }
        }

        /// <summary>
        /// Sets the row's columns from the object's properties of the same name.
        /// </summary>
        public static void WriteObject(object oObject, DataRow oRow)
        {
            foreach (PropertyInfo oProperty in oObject.GetType().GetProperties())
            {
                if (IsStored(oProperty) && oRow.Table.Columns.Contains(oProperty.Name))
                {
                    object oValue = oProperty.GetValue(oObject, null);
                    oRow[oProperty.Name] = oValue == null ? DBNull.Value : (oProperty.PropertyType.IsEnum ? oValue.ToString() : oValue);
                }
            }
        }

        private static bool IsStored(PropertyInfo oProperty)
        {
            Type oType = oProperty.PropertyType;
            return oProperty.CanRead && oProperty.CanWrite && oProperty.GetIndexParameters().Length == 0 &&
                (oType.IsPrimitive || oType.IsEnum || oType == typeof(string) || oType == typeof(DateTime) || oType == typeof(Guid));
        }
    }
}
