using System;
using System.Data;
using System.IO;
using System.Net;
using System.Net.Sockets;
using DAL;
using SqlServer;
using Tools;
using Xunit;

namespace BackEnd.Tests
{
    /// <summary>
    /// The DAL jobs, called through DAL.Interface.IFacade against the SQL Server stand-in, with
    /// connection strings built by ClsTools as the database tool builds them
    /// </summary>
    public class ClsSQLHelperTest
    {
        /// <summary>
        /// Being static, the server starts once for the class; port 0 lets the system pick a free
        /// port, and the new folder means the shop database starts empty on every run.
        /// </summary>
        private static readonly string strPort = ClsSqlServer.Start(0, Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).ToString();
        private readonly DAL.Interface.IFacade ObjDal = new ClsSQLHelper();
        private readonly string strConnectionString = new ClsTools().FormatConnectionString("127.0.0.1", strPort, "shop", "sa", "secret");

        [Fact]
        public void ExamineConnection_TrueAgainstServer_FalseWhereNothingListens()
        {
            // Binding port 0 and stopping again yields a port that was free a moment ago, so
            // nothing should be listening there when ExamineConnection tries it.
            TcpListener ObjListener = new TcpListener(IPAddress.Loopback, 0);
            ObjListener.Start();
            string strFreePort = ((IPEndPoint)ObjListener.LocalEndpoint).Port.ToString();
            ObjListener.Stop();
            Assert.True(ObjDal.ExamineConnection(strConnectionString));
            Assert.False(ObjDal.ExamineConnection(new ClsTools().FormatConnectionString("127.0.0.1", strFreePort, "shop", "sa", "secret")));
        }

        [Fact]
        public void ExecuteScalar_SuccesOrServerMessage()
        {
            Assert.Equal("Succes", ObjDal.ExecuteScalar(strConnectionString, "create table Pen (Name text); insert into Pen values ('red')"));
            Assert.Contains("syntax error", ObjDal.ExecuteScalar(strConnectionString, "insrt into Pen values ('green')"));
        }

        [Fact]
        public void GetRecordSet_RowsOrEmptyDataSet()
        {
            ObjDal.ExecuteScalar(strConnectionString, "create table Book (Title text, Price int); insert into Book values ('A', 1), ('B', 2)");
            DataTable ObjTable = ObjDal.GetRecordSet(strConnectionString, "select Title, Price from Book order by Title").Tables[0];
            Assert.Equal(2, ObjTable.Rows.Count);
            Assert.Equal("A", ObjTable.Rows[0]["Title"]);
            Assert.Empty(ObjDal.GetRecordSet(strConnectionString, "select * from Missing").Tables);
        }

        [Fact]
        public void GetScript_SourceWhole_NullForType0_MessageForMissing()
        {
            string strView = "CREATE VIEW Cheap AS\nselect name\nfrom sqlite_master";
            ObjDal.ExecuteScalar(strConnectionString, strView);
            Assert.Equal(strView, ObjDal.GetScript(strConnectionString, "Cheap", 1));
            Assert.Null(ObjDal.GetScript(strConnectionString, "Cheap", 0));
            Assert.Equal("The object 'No]ne' does not exist in database 'shop' or is invalid for this operation.", ObjDal.GetScript(strConnectionString, "No]ne", 1));
        }
    }
}
