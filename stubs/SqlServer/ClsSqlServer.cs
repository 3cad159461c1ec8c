// Stand-in for SQL Server, not the real server: it speaks just enough of TDS 7.4 on 127.0.0.1
// for the DAL (prelogin, login, SQL batches, sp_helptext) and hands the SQL to SQLite.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Data.Sqlite;

namespace SqlServer
{
    /// <summary>
    /// SQL Server stand-in: one thread a connection, each database one SQLite file
    /// </summary>
    public class ClsSqlServer
    {
        #region Method
        /// <summary>
        /// Serves until stopped
        /// </summary>
        /// <param name="args">port, data folder</param>
        public static void Main(string[] args)
        {
            Console.WriteLine("Listening on 127.0.0.1," + Start(int.Parse(args[0]), args[1]));
            Thread.Sleep(Timeout.Infinite);
        }

        /// <summary>
        /// Starts listening on 127.0.0.1 in the background
        /// </summary>
        /// <param name="nPort">port, 0 for a free one</param>
        /// <param name="strDataFolder">folder of the database files</param>
        /// <returns>port taken</returns>
        public static int Start(int nPort, string strDataFolder)
        {
            Directory.CreateDirectory(strDataFolder);
            TcpListener ObjListener = new TcpListener(IPAddress.Loopback, nPort);
            ObjListener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    TcpClient ObjClient = ObjListener.AcceptTcpClient();
                    new Thread(() => Serve(ObjClient, strDataFolder)) { IsBackground = true }.Start();
                }
            }) { IsBackground = true }.Start();
            return ((IPEndPoint)ObjListener.LocalEndpoint).Port;
        }

        /// <summary>
        /// Answers one client's requests until it disconnects
        /// </summary>
        private static void Serve(TcpClient ObjClient, string strDataFolder)
        {
            string strDatabase = "";
            SqliteConnection ObjDb = null;
            byte nType;
            byte[] bufRequest;
            using (ObjClient)
            using (NetworkStream ObjStream = ObjClient.GetStream())
            {
                try
                {
                    while ((bufRequest = ReadRequest(ObjStream, out nType)) != null)
                    {
                        MemoryStream ObjReply = new MemoryStream();
                        BinaryWriter ObjOut = new BinaryWriter(ObjReply);
                        if (nType == 0x12)
                            // PRELOGIN: VERSION at 11, ENCRYPTION at 17 = NOT_SUP
                            ObjOut.Write(new byte[] { 0, 0, 11, 0, 6, 1, 0, 17, 0, 1, 0xFF, 10, 0, 0, 0, 0, 0, 2 });
                        else if (nType == 0x10)
                        {
                            // The login's user name and password are never read, so every login
                            // succeeds, and opening the SQLite file creates it when it is missing;
                            // SQL Server checks the credentials and refuses a database that does
                            // not exist.
                            strDatabase = Encoding.Unicode.GetString(bufRequest, BitConverter.ToUInt16(bufRequest, 68), BitConverter.ToUInt16(bufRequest, 70) * 2);
                            ObjDb = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = Path.Combine(strDataFolder, strDatabase + ".db") }.ToString());
                            ObjDb.Open();
                            // LOGINACK: interface 1, TDS 7.4, program name and version
                            ObjOut.Write((byte)0xAD);
                            string strProgram = "SQL Server stand-in";
                            ObjOut.Write((ushort)(1 + 4 + 1 + 2 * strProgram.Length + 4));
                            ObjOut.Write(new byte[] { 1, 0x74, 0, 0, 4 });
                            WriteText(ObjOut, strProgram, false);
                            ObjOut.Write(new byte[] { 10, 0, 0, 0 });
                            WriteDone(ObjOut, 0, 0);
                        }
                        else if (nType == 0x01)
                        {
                            int nHeaders = BitConverter.ToInt32(bufRequest, 0);
                            RunBatch(ObjOut, ObjDb, strDatabase, Encoding.Unicode.GetString(bufRequest, nHeaders, bufRequest.Length - nHeaders));
                        }
                        SendReply(ObjStream, ObjReply.ToArray());
                    }
                }
                catch (IOException)
                {
                }
                finally
                {
                    ObjDb?.Dispose();
                }
            }
        }

        /// <summary>
        /// Reads the packets of one request
        /// </summary>
        /// <returns>the request's data, null when the client is gone</returns>
        private static byte[] ReadRequest(Stream ObjStream, out byte nType)
        {
            MemoryStream ObjBody = new MemoryStream();
            byte[] bufHeader = new byte[8];
            nType = 0;
            do
            {
                if (ObjStream.ReadAtLeast(bufHeader, 8, false) < 8)
                    return null;
                byte[] bufData = new byte[(bufHeader[2] << 8 | bufHeader[3]) - 8];
                ObjStream.ReadExactly(bufData);
                ObjBody.Write(bufData);
            } while ((bufHeader[1] & 0x01) == 0);
            nType = bufHeader[0];
            return ObjBody.ToArray();
        }

        /// <summary>
        /// Sends a reply as packets of at most 4096 bytes
        /// </summary>
        private static void SendReply(Stream ObjStream, byte[] bufReply)
        {
            int nOffset = 0;
            byte nPacket = 1;
            do
            {
                int nLength = Math.Min(4096 - 8, bufReply.Length - nOffset);
                bool bolLast = nOffset + nLength == bufReply.Length;
                ObjStream.Write(new byte[] { 4, (byte)(bolLast ? 1 : 0), (byte)((nLength + 8) >> 8), (byte)(nLength + 8), 0, 0, nPacket++, 0 });
                ObjStream.Write(bufReply, nOffset, nLength);
                nOffset += nLength;
            } while (nOffset < bufReply.Length);
        }

        /// <summary>
        /// Runs a batch on SQLite, or sp_helptext on sqlite_master, and writes its results
        /// </summary>
        private static void RunBatch(BinaryWriter ObjOut, SqliteConnection ObjDb, string strDatabase, string strSQL)
        {
            // Only the exact form exec sp_helptext [name], with ] doubled inside the brackets, is
            // recognised, and only views and triggers are found; SQL Server's sp_helptext also
            // accepts other spellings of the name and modules such as procedures and functions.
            Match ObjHelp = Regex.Match(strSQL, @"^\s*exec\s+sp_helptext\s+\[((?:[^\]]|\]\])*)\]\s*$", RegexOptions.IgnoreCase);
            long nAffected = 0;
            try
            {
                if (ObjHelp.Success)
                {
                    string strName = ObjHelp.Groups[1].Value.Replace("]]", "]");
                    SqliteCommand ObjCommand = new SqliteCommand("select sql from sqlite_master where type in ('view', 'trigger') and name = $name", ObjDb);
                    ObjCommand.Parameters.AddWithValue("$name", strName);
                    string strText = ObjCommand.ExecuteScalar() as string;
                    if (strText == null)
                        throw new Exception("The object '" + strName + "' does not exist in database '" + strDatabase + "' or is invalid for this operation.");
                    List<object[]> ObjLines = new List<object[]>();
                    foreach (Match ObjLine in Regex.Matches(strText, @"[^\n]*\n|[^\n]+"))
                        ObjLines.Add(new object[] { ObjLine.Value });
                    WriteTable(ObjOut, new[] { "Text" }, ObjLines);
                }
                else
                {
                    // Any other batch goes to SQLite unchanged, so it follows SQLite's dialect and
                    // error messages, not T-SQL's.
                    using (SqliteDataReader ObjReader = new SqliteCommand(strSQL, ObjDb).ExecuteReader())
                    {
                        do
                        {
                            if (ObjReader.FieldCount == 0)
                                continue;
                            string[] strColumns = new string[ObjReader.FieldCount];
                            for (int i = 0; i < strColumns.Length; i++)
                                strColumns[i] = ObjReader.GetName(i);
                            List<object[]> ObjRows = new List<object[]>();
                            while (ObjReader.Read())
                            {
                                object[] ObjRow = new object[strColumns.Length];
                                ObjReader.GetValues(ObjRow);
                                ObjRows.Add(ObjRow);
                            }
                            WriteTable(ObjOut, strColumns, ObjRows);
                        } while (ObjReader.NextResult());
                        nAffected = Math.Max(ObjReader.RecordsAffected, 0);
                    }
                }
                WriteDone(ObjOut, 0x10, nAffected);
            }
            catch (Exception ex)
            {
                // ERROR: number, state, class 16, message, server, procedure, line
                ObjOut.Write((byte)0xAA);
                ObjOut.Write((ushort)(4 + 1 + 1 + 2 + 2 * ex.Message.Length + 1 + 1 + 4));
                // Every error goes out as number 50000, state 1, class 16 with SQLite's message,
                // where SQL Server sends the number and severity of the actual error.
                ObjOut.Write(50000);
                ObjOut.Write(new byte[] { 1, 16 });
                WriteText(ObjOut, ex.Message, true);
                ObjOut.Write(new byte[] { 0, 0, 1, 0, 0, 0 });
                WriteDone(ObjOut, 0x02, 0);
            }
        }

        /// <summary>
        /// Writes one result set, every column NVARCHAR
        /// </summary>
        private static void WriteTable(BinaryWriter ObjOut, string[] strColumns, List<object[]> ObjRows)
        {
            ObjOut.Write((byte)0x81);
            ObjOut.Write((ushort)strColumns.Length);
            foreach (string strColumn in strColumns)
            {
                // user type, nullable, NVARCHAR(4000), collation
                ObjOut.Write(new byte[] { 0, 0, 0, 0, 1, 0, 0xE7, 0x40, 0x1F, 0x09, 0x04, 0xD0, 0x00, 0x34 });
                WriteText(ObjOut, strColumn, false);
            }
            foreach (object[] ObjRow in ObjRows)
            {
                ObjOut.Write((byte)0xD1);
                foreach (object ObjValue in ObjRow)
                {
                    // Every value is sent as text, so an integer column such as Price reaches the
                    // client as a string, while SQL Server sends each column in its own type.
                    byte[] bufValue = ObjValue is DBNull ? null : Encoding.Unicode.GetBytes(Convert.ToString(ObjValue, CultureInfo.InvariantCulture));
                    ObjOut.Write((ushort)(bufValue == null ? 0xFFFF : bufValue.Length));
                    ObjOut.Write(bufValue ?? new byte[0]);
                }
            }
            WriteDone(ObjOut, 0x11, ObjRows.Count);
        }

        /// <summary>
        /// Writes a text behind its length in characters, one byte or two
        /// </summary>
        private static void WriteText(BinaryWriter ObjOut, string strText, bool bolLong)
        {
            if (bolLong)
                ObjOut.Write((ushort)strText.Length);
            else
                ObjOut.Write((byte)strText.Length);
            ObjOut.Write(Encoding.Unicode.GetBytes(strText));
        }

        /// <summary>
        /// Writes DONE: status, command, 8-byte row count
        /// </summary>
        private static void WriteDone(BinaryWriter ObjOut, ushort nStatus, long nCount)
        {
            ObjOut.Write((byte)0xFD);
            ObjOut.Write(nStatus);
            ObjOut.Write((ushort)0);
            ObjOut.Write(nCount);
        }
        #endregion Method
    }
}
