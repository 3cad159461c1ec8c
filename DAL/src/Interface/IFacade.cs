/*
 * Declares the four database operations ClsSQLHelper implements, each taking the connection string
 * explicitly as its first argument.
 */
using System.Data;
using System.Data.SqlClient;

namespace DAL.Interface
{
    public interface IFacade
    {
        bool ExamineConnection(string strConnectionString);
        DataSet GetRecordSet(string strConnectionString, string strSQL);
        string GetScript(string strConnectionString, string strObject, int ObjType);
        string ExecuteScalar(string strConnectionSring, string strScript);
    }
 
}
