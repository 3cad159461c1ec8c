using System;
using System.Data.Common;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;

namespace Tools
{
    /// <summary>
    /// Tool class for server checks, session IDs and connection strings
    /// </summary>
    public class ClsTools :IFacade
    {
        /// <summary>
        /// Determine whether server is alive, by using ping feature
        /// </summary>
        /// <param name="strServerIP">the network address of the server</param>
        /// <returns>Ture if server is alived, False if server is not connected or invalid IP</returns>
        public bool IsSqlSeverExist(string strServerIP)
        {
            bool bolResult = false;

            try
            {
                // An empty address skips the ping and returns false; a null address still goes to
                // Send.
                if (strServerIP != "")
                {
                    using var ping = new Ping();
                    PingOptions pingOption = new PingOptions();

                    string strData = "Test";
                    byte[] bufData = Encoding.ASCII.GetBytes(strData);
                    // Timeout is in milliseconds, so a slow but reachable host can still report
                    // failure.
                    int nTimeOut = 60;

                    // DontFragment with a small payload keeps the probe to one unfragmented
                    // packet.
                    pingOption.DontFragment = true;

                    PingReply reply = ping.Send(strServerIP, nTimeOut, bufData, pingOption);
                    if (reply.Status.Equals(IPStatus.Success))
                        bolResult = true;
                    else
                        bolResult = false;
                }
            }
            catch (System.Exception ex)
            {
                bolResult = false;
            }

            return bolResult;
        }

        /// <summary>
        /// Generate session ID by randoming
        /// </summary>
        /// <returns>Session ID</returns>
        public string GenerateSessionID()
        {
            string strResult = "";

            // The generator is disposed after the four draws; NextSecure only borrows it.
            using (RandomNumberGenerator rnd = new RNGCryptoServiceProvider())
            {
                // Each part keeps a fixed width because its bounds share a digit count, giving the
                // shape 8-6-4-2 digits.
                strResult = NextSecure(rnd, 10000000, 99999999) + "-" + NextSecure(rnd, 100000, 999999) + "-" + NextSecure(rnd, 1000, 9999) + "-" + NextSecure(rnd, 10, 99);
            }

            return strResult;
        }

        /// <summary>
        /// Returns a cryptographically random number in [minValue, maxValue)
        /// </summary>
        private static int NextSecure(RandomNumberGenerator rng, int minValue, int maxValue)
        {
            // Draws a uniform int in [minValue, maxValue); maxValue is never produced, so 99999999
            // as the top bound yields at most 99999998.
            byte[] buf = new byte[4];
            uint range = (uint)(maxValue - minValue);
            // Values at or above limit are redrawn so every residue of range is equally likely;
            // for range 89999999, limit is the largest multiple of it not above uint.MaxValue.
            uint limit = uint.MaxValue - (uint.MaxValue % range);
            uint value;
            do
            {
                rng.GetBytes(buf);
                value = BitConverter.ToUInt32(buf, 0);
            } while (value >= limit);
            // For (10, 99) the result is 10 plus value % 89, so always two digits.
            return (int)(minValue + value % range);
        }

        /// <summary>
        /// Format connection string following SQLClient protocol
        /// </summary>
        /// <param name="strIP">IP address - string</param>
        /// <param name="strPort">Port address - string</param>
        /// <param name="strDatabase">Database name - string</param>
        /// <param name="strLoginID">Login user ID - string</param>
        /// <param name="strPassword">Password - string</param>
        /// <returns>Connection string - string</returns>
        public string FormatConnectionString(string strIP, string strPort, string strDatabase, string strLoginID, string strPassword)
        {
            string strConnectionString = "";

            // Without a port the data source is the bare address, leaving the port to the client
            // defaults.
            if (strPort != "")
            {
                // Each value is quoted where it needs it, so a semicolon in an argument stays part
                // of that value.
                strConnectionString = "Data Source=" + QuoteValue(strIP + "," + strPort)
                              + ";Initial Catalog=" + QuoteValue(strDatabase) + ";User ID=" + QuoteValue(strLoginID) + ";Password=" + QuoteValue(strPassword) + ";";
            }
            else
            {
                strConnectionString = "Data Source=" + QuoteValue(strIP)
                                + ";Initial Catalog=" + QuoteValue(strDatabase) + ";User ID=" + QuoteValue(strLoginID) + ";Password=" + QuoteValue(strPassword) + ";";

            }

            return strConnectionString;
        }

        /// <summary>
        /// Format connection string to default database using SQLClient protocol
        /// </summary>
        /// <param name="strIP">IP address - string</param>
        /// <param name="strPort">Port address - string</param>
        /// <param name="strLoginID">Login user ID - string</param>
        /// <param name="strPassword">Password - string</param>
        /// <returns>Default connection string - string</returns>
        public string DefaultConnectionString(string strIP, string strPort, string strLoginID, string strPassword)
        {
            // Only an empty port becomes 1433; null is appended as an empty port.
            if (strPort == "")
                strPort = "1433";

            return "Data Source=" + QuoteValue(strIP + "," + strPort)
                                        + ";Initial Catalog=master;User ID=" + QuoteValue(strLoginID) + ";Password=" + QuoteValue(strPassword) + ";";
        }

        /// <summary>
        /// Quotes a connection string value where the rules ask for it, so a ";", "=" or quote in
        /// it stays part of the value; a plain value is returned as it is
        /// </summary>
        private static string QuoteValue(string strValue)
        {
            StringBuilder sbPair = new StringBuilder();
            DbConnectionStringBuilder.AppendKeyValuePair(sbPair, "x", strValue);
            // Drops the "x=" that AppendKeyValuePair writes before the value
            return sbPair.ToString().Substring(2);
        }
    }

    /// <summary>
    /// IFacade
    /// </summary>
    public interface IFacade
    {
        bool IsSqlSeverExist(string strServerIP);
        string GenerateSessionID();
        string FormatConnectionString(string strIP, string strPort, string strDatabase, string strLoginID, string strPassword);
        string DefaultConnectionString(string strIP, string strPort, string strLoginID, string strPassword);
    }
}
