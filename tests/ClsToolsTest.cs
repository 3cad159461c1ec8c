/*
 * Checks ClsTools through Tools.IFacade: the reachability test on an address, the shape and
 * variation of session IDs, and both connection string builders. Parsing the results back with
 * DbConnectionStringBuilder shows whether values holding ; or key=value text stay single values.
 */
using System.Data.Common;
using System.Text.RegularExpressions;
using Tools;
using Xunit;

namespace BackEnd.Tests
{
    /// <summary>
    /// The Tools jobs, called through Tools.IFacade as the database tool calls them
    /// </summary>
    public class ClsToolsTest
    {
        private readonly IFacade ObjTools = new ClsTools();

        [Fact]
        public void IsSqlSeverExist_TrueForLoopback_FalseForEmptyOrNull()
        {
            Assert.True(ObjTools.IsSqlSeverExist("127.0.0.1"));
            Assert.False(ObjTools.IsSqlSeverExist(""));
            Assert.False(ObjTools.IsSqlSeverExist(null));
        }

        [Fact]
        public void GenerateSessionID_IsShaped8642_AndRandom()
        {
            string strFirst = ObjTools.GenerateSessionID();
            Assert.Matches(new Regex(@"^\d{8}-\d{6}-\d{4}-\d{2}$"), strFirst);
            // Two IDs generated one after the other must differ.
            Assert.NotEqual(strFirst, ObjTools.GenerateSessionID());
        }

        [Fact]
        public void FormatConnectionString_WithAndWithoutPort()
        {
            Assert.Equal("Data Source=ip,port;Initial Catalog=db;User ID=u;Password=p;", ObjTools.FormatConnectionString("ip", "port", "db", "u", "p"));
            Assert.Equal("Data Source=ip;Initial Catalog=db;User ID=u;Password=p;", ObjTools.FormatConnectionString("ip", "", "db", "u", "p"));
            // Written unquoted, the ; would end each value and the password's Initial Catalog=x
            // would turn up as a key of its own; the parse checks that neither happens.
            DbConnectionStringBuilder ObjParsed = new DbConnectionStringBuilder { ConnectionString = ObjTools.FormatConnectionString("ip", "1", "d;b", "u", "p;Initial Catalog=x") };
            Assert.Equal("d;b", ObjParsed["Initial Catalog"]);
            Assert.Equal("p;Initial Catalog=x", ObjParsed["Password"]);
        }

        [Fact]
        public void DefaultConnectionString_EmptyPortBecomes1433_OnMaster()
        {
            // An empty port is replaced by 1433 and the catalog is master, whereas
            // FormatConnectionString with an empty port drops the comma and port altogether.
            Assert.Equal("Data Source=ip,1433;Initial Catalog=master;User ID=u;Password=p;", ObjTools.DefaultConnectionString("ip", "", "u", "p"));
            DbConnectionStringBuilder ObjParsed = new DbConnectionStringBuilder { ConnectionString = ObjTools.DefaultConnectionString("ip", "", "u;Initial Catalog=x", "p") };
            Assert.Equal("master", ObjParsed["Initial Catalog"]);
            Assert.Equal("u;Initial Catalog=x", ObjParsed["User ID"]);
        }
    }
}
