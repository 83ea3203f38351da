// Stand-in for Microsoft SQL Server, which is not here: a small TDS 7.4 server on 127.0.0.1 that
// speaks as much of the protocol as Mono's SqlClient uses with Encrypt=false (PRELOGIN, LOGIN7,
// SQL batches, sp_executesql, attention) and hands the SQL on to SQLite (Mono.Data.Sqlite), one
// file <data folder>/<database>.db a database. It translates only what SQLite lacks in the
// statements that the service sends: TOP n and INFORMATION_SCHEMA.COLUMNS.
// Start: mono SqlServer.exe <port, 0 for a free one> <data folder> [<folder of <database>.sql scripts>]
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Mono.Data.Sqlite;

namespace SqlServerStandIn
{
    public class TdsServer : IDisposable
    {
        private const byte Done = 0xFD, DoneProc = 0xFE, DoneInProc = 0xFF;
        private const int DoneMore = 0x01, DoneError = 0x02, DoneCount = 0x10, DoneAttention = 0x20;
        private static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
        private readonly TcpListener _listener;
        private readonly string _dataFolder;

        public TdsServer(int port, string dataFolder)
        {
            _dataFolder = dataFolder;
            Directory.CreateDirectory(dataFolder);
            _listener = new TcpListener(IPAddress.Loopback, port);
            _listener.Start();
            Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
            new Thread(Accept) { IsBackground = true }.Start();
        }

        public int Port { get; }

        public static void Main(string[] args)
        {
            using (var server = new TdsServer(int.Parse(args[0]), args[1]))
            {
                if (args.Length > 2)
                    server.RunScripts(args[2]);
                Console.WriteLine($"SQL-Server-Ersatz wartet auf 127.0.0.1,{server.Port}");
                Thread.Sleep(Timeout.Infinite);
            }
        }

        /// <summary>
        /// Creates each database &lt;name&gt;.db afresh from the script &lt;name&gt;.sql in the folder.
        /// </summary>
        public void RunScripts(string scriptFolder)
        {
            foreach (var script in Directory.GetFiles(scriptFolder, "*.sql"))
            {
                var database = Path.GetFileNameWithoutExtension(script);
                foreach (var file in Directory.GetFiles(_dataFolder, database + ".db*"))
                    File.Delete(file);
                using (var connection = Open(database))
                using (var command = new SqliteCommand(File.ReadAllText(script), connection))
                    command.ExecuteNonQuery();
            }
        }

        public void Dispose() => _listener.Stop();

        private SqliteConnection Open(string database)
        {
            var connection = new SqliteConnection("Journal Mode=Wal;Data Source=" + Path.Combine(_dataFolder, database + ".db"));
            connection.Open();
            return connection;
        }

        private void Accept()
        {
            try
            {
                while (true)
                {
                    var client = _listener.AcceptTcpClient();
                    new Thread(() => Serve(client)) { IsBackground = true }.Start();
                }
            }
            catch (SocketException)
            {
                // the listener was stopped
            }
        }

        private void Serve(TcpClient client)
        {
            SqliteConnection database = null;
            try
            {
                using (client)
                {
                    var stream = client.GetStream();
                    byte[] message;
                    while ((message = ReadMessage(stream, out var type)) != null)
                    {
                        var response = new MemoryStream();
                        var writer = new BinaryWriter(response);
                        try
                        {
                            switch (type)
                            {
                                case 0x12:
                                    // PRELOGIN: version 15.0.2000, encryption not supported
                                    writer.Write(new byte[] { 0x00, 0, 11, 0, 6, 0x01, 0, 17, 0, 1, 0xFF, 15, 0, 0x07, 0xD0, 0, 0, 0x02 });
                                    break;
                                // Any login is accepted: the database named in the LOGIN7 record
                                // is opened and the user name and password are never checked,
                                // whereas SQL Server authenticates the login and rejects a wrong
                                // password.
                                case 0x10:
                                    var name = Encoding.Unicode.GetString(message, BitConverter.ToUInt16(message, 68), 2 * BitConverter.ToUInt16(message, 70));
                                    database = Open(name);
                                    WriteLoginAck(writer, name);
                                    break;
                                case 0x01:
                                    var headersLength = BitConverter.ToInt32(message, 0);
                                    Execute(writer, database, Encoding.Unicode.GetString(message, headersLength, message.Length - headersLength), new List<(string, object)>(), Done);
                                    break;
                                case 0x03:
                                    ExecuteRpc(writer, database, message);
                                    break;
                                // An attention only gets the acknowledging DONE. Messages are
                                // handled one after another, so no batch is still running to
                                // cancel, whereas SQL Server stops the running request.
                                case 0x06:
                                    WriteDone(writer, Done, DoneAttention, 0);
                                    break;
                            }
                        }
                        catch (Exception e)
                        {
                            // Every failure, SQLite's own included, is reported as error number
                            // 50000 with severity 16 and the exception text, while SQL Server
                            // sends the number and state of the particular error.
                            WriteError(writer, e.Message);
                            WriteDone(writer, Done, DoneError, 0);
                        }
                        Send(stream, response.ToArray());
                    }
                }
            }
            catch (IOException)
            {
                // the client went away
            }
            finally
            {
                database?.Dispose();
            }
        }

        private static byte[] ReadMessage(Stream stream, out byte type)
        {
            var message = new MemoryStream();
            var header = new byte[8];
            type = 0;
            do
            {
                if (!ReadExactly(stream, header))
                    return null;
                var body = new byte[(header[2] << 8 | header[3]) - 8];
                if (!ReadExactly(stream, body))
                    return null;
                message.Write(body, 0, body.Length);
            }
            while ((header[1] & 0x01) == 0);
            type = header[0];
            return message.ToArray();
        }

        private static bool ReadExactly(Stream stream, byte[] buffer)
        {
            for (int read = 0, count; read < buffer.Length; read += count)
            {
                if ((count = stream.Read(buffer, read, buffer.Length - read)) == 0)
                    return false;
            }
            return true;
        }

        private static void Send(Stream stream, byte[] data)
        {
            byte packetId = 1;
            var offset = 0;
            do
            {
                var length = Math.Min(4088, data.Length - offset);
                var packet = new byte[length + 8];
                packet[0] = 0x04;
                packet[1] = (byte)(offset + length == data.Length ? 0x01 : 0x00);
                packet[2] = (byte)((length + 8) >> 8);
                packet[3] = (byte)(length + 8);
                packet[6] = packetId++;
                Buffer.BlockCopy(data, offset, packet, 8, length);
                stream.Write(packet, 0, packet.Length);
                offset += length;
            }
            while (offset < data.Length);
        }

        private static void WriteLoginAck(BinaryWriter writer, string database)
        {
            // ENVCHANGE of the database and of the SQL collation, LOGINACK for TDS 7.4, DONE
            writer.Write((byte)0xE3);
            writer.Write((ushort)(3 + 2 * database.Length));
            writer.Write((byte)1);
            WriteBVarchar(writer, database);
            writer.Write((byte)0);
            writer.Write(new byte[] { 0xE3, 8, 0, 7, 5 });
            writer.Write(Collation);
            writer.Write((byte)0);
            writer.Write((byte)0xAD);
            writer.Write((ushort)(10 + 2 * "SQL Server".Length));
            writer.Write(new byte[] { 1, 0x74, 0, 0, 4 });
            WriteBVarchar(writer, "SQL Server");
            writer.Write(new byte[] { 15, 0, 0x07, 0xD0 });
            WriteDone(writer, Done, 0, 0);
        }

        /// <summary>
        /// An RPC of sp_executesql: the statement, its declarations, then the values by name.
        /// </summary>
        private static void ExecuteRpc(BinaryWriter writer, SqliteConnection database, byte[] message)
        {
            var reader = new BinaryReader(new MemoryStream(message));
            reader.BaseStream.Position = BitConverter.ToInt32(message, 0);
            var procedureNameLength = reader.ReadUInt16();
            // The procedure name or id is read past and ignored, so every RPC runs as
            // sp_executesql; SQL Server runs the procedure it names.
            reader.ReadBytes(procedureNameLength == 0xFFFF ? 2 : 2 * procedureNameLength);
            reader.ReadUInt16();
            var parameters = new List<(string name, object value)>();
            while (reader.BaseStream.Position < message.Length)
            {
                var name = Encoding.Unicode.GetString(reader.ReadBytes(2 * reader.ReadByte()));
                reader.ReadByte();
                parameters.Add((name, ReadValue(reader)));
            }
            // The second parameter, the declaration list, is skipped and values are bound by name
            // only, so the declared types play no part, unlike in SQL Server.
            Execute(writer, database, (string)parameters[0].value, parameters.Skip(2).ToList(), DoneInProc);
            // The return status is always 0.
            writer.Write((byte)0x79);
            writer.Write(0);
            WriteDone(writer, DoneProc, 0, 0);
        }

        private static object ReadValue(BinaryReader reader)
        {
            switch (reader.ReadByte())
            {
                case 0x26: // INTN
                    reader.ReadByte();
                    switch (reader.ReadByte())
                    {
                        case 0: return DBNull.Value;
                        case 1: return (long)reader.ReadByte();
                        case 2: return (long)reader.ReadInt16();
                        case 4: return (long)reader.ReadInt32();
                        default: return reader.ReadInt64();
                    }
                case 0x6F: // DATETIMN: days since 1900-01-01, then 1/300 s since midnight
                    reader.ReadByte();
                    if (reader.ReadByte() == 0)
                        return DBNull.Value;
                    return new DateTime(1900, 1, 1).AddDays(reader.ReadInt32()).AddMilliseconds(reader.ReadUInt32() * 10 / 3.0);
                case 0xE7: // NVARCHAR, as PLP when its maximum length is 0xFFFF
                    var maxLength = reader.ReadUInt16();
                    reader.ReadBytes(5);
                    if (maxLength != 0xFFFF)
                    {
                        var length = reader.ReadUInt16();
                        return length == 0xFFFF ? (object)DBNull.Value : Encoding.Unicode.GetString(reader.ReadBytes(length));
                    }
                    if (reader.ReadUInt64() == ulong.MaxValue)
                        return DBNull.Value;
                    var text = new MemoryStream();
                    for (int chunk; (chunk = reader.ReadInt32()) != 0;)
                        text.Write(reader.ReadBytes(chunk), 0, chunk);
                    return Encoding.Unicode.GetString(text.ToArray());
                default:
                    // Only integer, datetime and nvarchar parameters are read; SQL Server accepts
                    // the other types that this throws on.
                    throw new NotSupportedException("Der SQL-Server-Ersatz kennt diesen Parametertyp nicht.");
            }
        }

        private static void Execute(BinaryWriter writer, SqliteConnection database, string sql, List<(string name, object value)> parameters, byte doneToken)
        {
            var more = doneToken == DoneInProc ? DoneMore : 0;
            using (var command = new SqliteCommand(Translate(sql), database))
            {
                foreach (Match match in Regex.Matches(command.CommandText, @"@\w+"))
                {
                    if (!command.Parameters.Contains(match.Value))
                        command.Parameters.AddWithValue(match.Value, parameters.First(p => string.Equals(p.name.TrimEnd(), match.Value, StringComparison.OrdinalIgnoreCase)).value);
                }
                using (var reader = command.ExecuteReader())
                {
                    do
                    {
                        if (reader.FieldCount > 0)
                            WriteResultSet(writer, reader, doneToken);
                    }
                    while (reader.NextResult());
                    var count = reader.RecordsAffected;
                    WriteDone(writer, doneToken, more | (count >= 0 ? DoneCount : 0), Math.Max(count, 0));
                }
            }
        }

        private static string Translate(string sql)
        {
            sql = sql.Trim().TrimEnd(';');
            // Only a TOP n right after the leading select is rewritten, so select top 5 Id from T
            // becomes select Id from T limit 5. TOP in a subquery, TOP (n) or TOP n PERCENT reach
            // SQLite unchanged, though SQL Server accepts them.
            var top = Regex.Match(sql, @"^select\s+top\s+(\d+)\s", RegexOptions.IgnoreCase);
            if (top.Success)
                sql = "select " + sql.Substring(top.Length) + " limit " + top.Groups[1].Value;
            return Regex.Replace(sql, @"INFORMATION_SCHEMA\.COLUMNS",
                "(select t.name as TABLE_NAME, c.name as COLUMN_NAME from sqlite_master t, pragma_table_info(t.name) c where t.type = 'table')",
                RegexOptions.IgnoreCase);
        }

        /// <summary>
        /// Integer columns go as INT4, all others as NVARCHAR(max) in PLP form.
        /// </summary>
        private static void WriteResultSet(BinaryWriter writer, SqliteDataReader reader, byte doneToken)
        {
            var rows = new List<object[]>();
            while (reader.Read())
            {
                var row = new object[reader.FieldCount];
                reader.GetValues(row);
                rows.Add(row);
            }
            // Column types come from the values, not from the table. A column goes as INT4 only
            // when there are rows and every value is an integer, so an empty result, a single null
            // or a date makes it NVARCHAR(max) text, whereas SQL Server describes each column by
            // its declared type.
            var isInt = Enumerable.Range(0, reader.FieldCount)
                .Select(i => rows.Count > 0 && rows.All(row => row[i] is long || row[i] is int))
                .ToArray();
            writer.Write((byte)0x81);
            writer.Write((ushort)reader.FieldCount);
            for (var i = 0; i < reader.FieldCount; i++)
            {
                writer.Write(0);
                writer.Write((ushort)(isInt[i] ? 0 : 1));
                if (isInt[i])
                {
                    writer.Write((byte)0x38);
                }
                else
                {
                    writer.Write(new byte[] { 0xE7, 0xFF, 0xFF });
                    writer.Write(Collation);
                }
                WriteBVarchar(writer, reader.GetName(i));
            }
            foreach (var row in rows)
            {
                writer.Write((byte)0xD1);
                for (var i = 0; i < row.Length; i++)
                {
                    if (isInt[i])
                    {
                        // An integer beyond 32 bits makes Convert.ToInt32 throw, whereas SQL
                        // Server would send a bigint column as such.
                        writer.Write(Convert.ToInt32(row[i]));
                    }
                    else if (row[i] is DBNull)
                    {
                        writer.Write(ulong.MaxValue);
                    }
                    else
                    {
                        var bytes = Encoding.Unicode.GetBytes(Convert.ToString(row[i], CultureInfo.InvariantCulture));
                        writer.Write((ulong)bytes.Length);
                        if (bytes.Length > 0)
                        {
                            writer.Write(bytes.Length);
                            writer.Write(bytes);
                        }
                        writer.Write(0);
                    }
                }
            }
            WriteDone(writer, doneToken, DoneMore | DoneCount, rows.Count);
        }

        private static void WriteError(BinaryWriter writer, string message)
        {
            writer.Write((byte)0xAA);
            writer.Write((ushort)(14 + 2 * message.Length));
            writer.Write(50000);
            writer.Write((byte)1);
            writer.Write((byte)16);
            writer.Write((ushort)message.Length);
            writer.Write(Encoding.Unicode.GetBytes(message));
            writer.Write((ushort)0);
            writer.Write(0);
        }

        private static void WriteDone(BinaryWriter writer, byte token, int status, long count)
        {
            writer.Write(token);
            writer.Write((ushort)status);
            writer.Write((ushort)0);
            writer.Write(count);
        }

        private static void WriteBVarchar(BinaryWriter writer, string text)
        {
            writer.Write((byte)text.Length);
            writer.Write(Encoding.Unicode.GetBytes(text));
        }
    }
}
