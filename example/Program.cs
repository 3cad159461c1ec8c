/*
 * Exercises the Tools and DAL facades against the server at address args[0] and port args[1]. It
 * pings the server, prints a new session ID and builds a connection string to database shop. It
 * then checks the connection, recreates and fills the Item table and prints its rows. Last, it
 * creates the view Cheap and prints the view's source through GetScript.
 */
using System;
using System.Data;
using DAL;
using Tools;

namespace Example
{
    /// <summary>
    /// Calls the two libraries as the database tool does; args: address port
    /// </summary>
    public class ClsProgram
    {
        public static void Main(string[] args)
        {
            Tools.IFacade ObjTools = new ClsTools();
            DAL.Interface.IFacade ObjDal = new ClsSQLHelper();
            Console.WriteLine("Ping " + args[0] + ": " + ObjTools.IsSqlSeverExist(args[0]));
            Console.WriteLine("Session ID: " + ObjTools.GenerateSessionID());
            string strConnectionString = ObjTools.FormatConnectionString(args[0], args[1], "shop", "sa", "secret");
            Console.WriteLine("Connected: " + ObjDal.ExamineConnection(strConnectionString));
            Console.WriteLine(ObjDal.ExecuteScalar(strConnectionString, "drop table if exists Item; create table Item (Name text, Price int)"));
            Console.WriteLine(ObjDal.ExecuteScalar(strConnectionString, "insert into Item values ('pen', 2), ('book', 12)"));
            foreach (DataRow ObjRow in ObjDal.GetRecordSet(strConnectionString, "select Name, Price from Item").Tables[0].Rows)
                Console.WriteLine(ObjRow["Name"] + " " + ObjRow["Price"]);
            Console.WriteLine(ObjDal.ExecuteScalar(strConnectionString, "drop view if exists Cheap; create view Cheap as\nselect Name\nfrom Item where Price < 5"));
            // Type 1 asks for the view's full source, while the tests expect null for type 0.
            Console.WriteLine(ObjDal.GetScript(strConnectionString, "Cheap", 1));
        }
    }
}
