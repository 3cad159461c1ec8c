/*
 * Wraps ADO.NET calls against SQL Server behind IFacade: each public method takes a connection
 * string, builds its own connection and command, and reports failures through its return value
 * instead of throwing. GetRecordSet and GetScript fill a DataSet through a SqlDataAdapter,
 * ExamineConnection only opens and closes, and ExecuteScalar runs a statement on a connection it
 * opens itself. The instance fields are rebuilt at the start of each call, so nothing carries over
 * from one call to the next.
 */
using System;
using DAL.Interface;
using System.Data;
using System.Data.SqlClient;

namespace DAL
{
    public class ClsSQLHelper : IFacade
    {
        #region Method
        /// <summary>
        /// Shared by GetRecordSet, GetScript and ExamineConnection. Each call assigns them again
        /// before use.
        /// </summary>
        private SqlConnection ObjSqlConnection;
        private SqlCommand ObjSqlCommand;
        private SqlDataAdapter ObjSqlDataAdapter;
        private DataSet ObjDataSet;

        /// <summary>
        /// Method getting tables from database
        /// </summary>
        /// <param name="strConnectionString">connection string of selecting database</param>
        /// <param name="strSQL">SQL statement for selecting data from tables</param>
        /// <returns>DataSet Object</returns>
        public DataSet GetRecordSet(string strConnectionString, string strSQL)
        {
            // Trim runs before the try block, so a null connection string throws to the caller
            // rather than being caught.
            ObjSqlConnection = new SqlConnection(strConnectionString.Trim());
            ObjDataSet = new DataSet();
            try
            {
                ObjSqlCommand = new SqlCommand(strSQL, ObjSqlConnection);
                ObjSqlDataAdapter = new SqlDataAdapter();
                ObjSqlDataAdapter.SelectCommand = ObjSqlCommand;
                // Fill opens and closes the connection itself. Each result set the statement
                // returns becomes one table in the DataSet.
                ObjSqlDataAdapter.Fill(ObjDataSet);
            }
            catch (Exception ex)
            {

            }
            finally
            {
                ObjSqlDataAdapter = null;
                ObjSqlCommand = null;
                ObjSqlConnection = null;
                strSQL = null;
            }
            return ObjDataSet;
        }

        /// <summary>
        /// Method getting text source code from sp,trigger
        /// </summary>
        /// <param name="strConnectionString">connection string of selecting database</param>
        /// <param name="strObject">database object name</param>
        /// <param name="ObjType">database object type</param>
        /// <returns>source code</returns>
        public string GetScript(string strConnectionString, string strObject, int ObjType)
        { 
            string strScriptCode= null;
            // For an ObjType of 0 no query runs and the method returns null.
            if (ObjType != 0)
            {
                ObjSqlConnection = new SqlConnection(strConnectionString.Trim());
                try
                {
                    ObjDataSet = new DataSet();
                    // The name is bracket-quoted with every ']' doubled, so "a]b" becomes
                    // "[a]]b]". A null name becomes "[]".
                    ObjSqlCommand = new SqlCommand("exec sp_helptext [" + (strObject ?? string.Empty).Replace("]", "]]") + "]", ObjSqlConnection);
                    ObjSqlDataAdapter = new SqlDataAdapter();
                    ObjSqlDataAdapter.SelectCommand = ObjSqlCommand;
                    ObjSqlDataAdapter.Fill(ObjDataSet);

                    foreach (DataRow rw in ObjDataSet.Tables[0].Rows)
                    { 
                        // sp_helptext returns the source as one row per text line. Appending to
                        // the null start value treats it as empty, and with no rows the method
                        // returns null.
                        strScriptCode += Convert.ToString(rw[0]);
                    }
                }
                catch (Exception ex)
                {
                    // On failure the exception message is returned in place of the script text.
                    strScriptCode = ex.Message;
                }
                finally
                {
                    ObjSqlDataAdapter = null;
                    ObjSqlCommand = null;
                    ObjSqlConnection = null;
                }
            }
            return strScriptCode;
        }
        
        /// <summary>
        /// Method examines connection string 
        /// </summary>
        /// <param name="strConnectionString">connection string of selecting database</param>
        /// <returns>connection,If connection set to true else set to false</returns>
        public bool ExamineConnection(string strConnectionString)
        {
            bool bConnect = false;
            try
            {
                ObjSqlConnection = new SqlConnection(strConnectionString.Trim());
                ObjSqlConnection.Open();
                // True only when Open succeeds and leaves the connection in the Open state. Any
                // exception, including a null connection string at Trim, gives false.
                if (ObjSqlConnection.State == System.Data.ConnectionState.Open)
                {
                    ObjSqlConnection.Close();
                    bConnect = true;
                }
            }
            catch
            {
                bConnect = false;
            }
            return bConnect;
        }

        /// <summary>
        /// method execute insert,update,delete statement to the table
        /// </summary>
        /// <param name="strConnectionSring">connection string of selecting database</param>
        /// <param name="strScript">SQL Statement to execute </param>
        /// <returns>string message</returns>

        public string ExecuteScalar(string strConnectionSring, string strScript)
        {
            SqlConnection objconn = null;
            SqlCommand objcmd = null;
            // Unlike the other methods, this connection string is not trimmed.
            objconn = new SqlConnection(strConnectionSring);
            string strResult = null;
            try
            {
                objcmd = new SqlCommand(strScript, objconn);
                objconn.Open();
                // The scalar value is discarded. Only success or failure matters here.
                objcmd.ExecuteScalar();
                // This exact literal is the success marker. Any other return value is an exception
                // message.
                strResult = "Succes";
            }
            catch (Exception ex)
            {
                strResult = ex.Message;
            }
            finally
            {
                // Runs even when Open failed. Closing a connection that never opened does not
                // throw.
                objconn.Close();
                objcmd = null;
                objconn = null;
                strScript = null;
            }
            return strResult;
        }


        #endregion Method


    }

}
