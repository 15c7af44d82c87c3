using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data.Common;
using System.Data.SqlClient;
using System.Windows.Forms;
using MySqlConnector;

namespace EposDatabase
{
    /// <summary>
    /// A forward-only recordset: Open runs a query, a field is read by its column name, MoveNext
    /// steps on until EOF. Each recordset has its own pooled connection, so threads never share
    /// one. Only this class knows the provider; the rest sees System.Data.Common types.
    /// </summary>
    public class cRecordset
    {
        public enum eDatabase
        {
            SQLExress,
            MariaDB
        }

        public class cConnectionResult
        {
            public bool m_bOK;
            public string m_szError = string.Empty;
        }

        // Read once from App.config: SQL Express only when named, else MariaDB.
        public static eDatabase DatabaseType { get; } = ConfigurationManager.AppSettings["DatabaseType"] == eDatabase.SQLExress.ToString() ? eDatabase.SQLExress : eDatabase.MariaDB;

        private DbConnection m_objConn;
        private DbDataReader m_objReader;
        private bool m_bEOF = true;
        private readonly Dictionary<string, object> m_objParameters = new Dictionary<string, object>();

        private static DbConnection OpenConnection()
        {
            DbProviderFactory objFactory = DatabaseType == eDatabase.SQLExress ? SqlClientFactory.Instance : MySqlConnectorFactory.Instance;
            DbConnection objConn = objFactory.CreateConnection();
            objConn.ConnectionString = ConfigurationManager.ConnectionStrings["EposDatabase"].ConnectionString;
            objConn.Open();
            return objConn;
        }

        /// <summary>
        /// Opens and closes one connection; the error, if any, is also shown on the label when
        /// one is given.
        /// </summary>
        public cConnectionResult VaildSqlConnection(string szAppPath, ref Label lblReturn)
        {
            var objResult = new cConnectionResult();
            try
            {
                using (OpenConnection())
                {
                    objResult.m_bOK = true;
                }
            }
            catch (Exception Ex)
            {
                objResult.m_szError = Ex.Message;
                cLog.Log(szAppPath, cLog.eLogType.TRACE, "VaildSqlConnection: " + Ex.Message);
            }

            if (lblReturn != null)
                lblReturn.Text = objResult.m_bOK ? "SQL Connection OK" : objResult.m_szError;
            return objResult;
        }

        /// <summary>
        /// A value for a named parameter (such as @EcrNo) of the next Open.
        /// </summary>
        public void AddParameter(string szName, object objValue)
        {
            m_objParameters[szName] = objValue;
        }

        /// <summary>
        /// Runs the query and stands on its first row. A failure returns false, and is written to
        /// the trace log when bLogError is set.
        /// </summary>
        public bool Open(string szSQL, bool bLogError)
        {
            Close();
            try
            {
                m_objConn = OpenConnection();
                DbCommand objCmd = m_objConn.CreateCommand();
                objCmd.CommandText = szSQL;
                foreach (KeyValuePair<string, object> objPair in m_objParameters)
                {
                    DbParameter objParam = objCmd.CreateParameter();
                    objParam.ParameterName = objPair.Key;
                    objParam.Value = objPair.Value;
                    objCmd.Parameters.Add(objParam);
                }

                m_objReader = objCmd.ExecuteReader();
                m_bEOF = !m_objReader.Read();
                return true;
            }
            catch (Exception Ex)
            {
                if (bLogError)
                    cLog.Log(cUtilities.CurrentDirectory(), cLog.eLogType.TRACE, "Open " + szSQL + ": " + Ex.Message);
                Close();
                return false;
            }
        }

        public bool EOF => m_bEOF;

        public object this[string szField] => m_objReader[szField];

        public void MoveNext()
        {
            m_bEOF = !m_objReader.Read();
        }

        public void Close()
        {
            m_objReader?.Dispose();
            m_objConn?.Dispose();
            m_objReader = null;
            m_objConn = null;
            m_bEOF = true;
        }

        /// <summary>
        /// Closes the pooled connections as the program ends; bLog writes that to the trace log.
        /// </summary>
        public static void CloseDatabase(bool bLog, string szAppPath)
        {
            try
            {
                if (DatabaseType == eDatabase.SQLExress)
                    SqlConnection.ClearAllPools();
                else
                    MySqlConnection.ClearAllPools();
                if (bLog)
                    cLog.Log(szAppPath, cLog.eLogType.TRACE, "Database Closed");
            }
            catch (Exception)
            {
            }
        }
    }
}
