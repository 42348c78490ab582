// Plain stand-in for SQL Server, not SQL Server itself. It listens on TCP (localhost, port 1433
// unless given another as its one argument) and speaks just enough TDS 7.4 for Mono's
// System.Data.SqlClient with SQL authentication: pre-login without encryption, login, SQL batches
// and RPC calls (sp_executesql and the stored procedures it keeps). Table work is handed to SQLite
// through Mono.Data.Sqlite, one in-memory store per database, kept while the process runs. Server
// administration (logins, users, database options, IDENTITY_INSERT) is acknowledged without effect;
// a kept procedure runs only the OPENXML insert that the XML loaders use. What it cannot run is
// answered with an error.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml;
using Mono.Data.Sqlite;

namespace SqlServerStandIn
{
    public class Server
    {
        private readonly TcpListener _listener;
        internal readonly Dictionary<string, Database> Databases =
            new Dictionary<string, Database>(StringComparer.OrdinalIgnoreCase) { { "master", new Database() } };

        public Server(int port)
        {
            // This stub binds only the loopback address, so it takes no connections from other
            // hosts, unlike SQL Server.
            _listener = new TcpListener(IPAddress.Loopback, port);
        }

        static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 1433;
            new Server(port).Start();
            Console.WriteLine("SQL Server stand-in listening on localhost:{0}", port);
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start()
        {
            _listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    TcpClient client;
                    try { client = _listener.AcceptTcpClient(); }
                    catch (Exception) { return; }
                    new Thread(() => new Session(this, client).Run()) { IsBackground = true }.Start();
                }
            }) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            _listener.Stop();
        }

        internal Database Find(string name)
        {
            lock (Databases)
            {
                Database db;
                return Databases.TryGetValue(name, out db) ? db : null;
            }
        }
    }

    internal class Database
    {
        /// <summary>
        /// Every session that has logged into this database shares this one SQLite connection.
        /// </summary>
        public readonly SqliteConnection Connection = new SqliteConnection("Data Source=:memory:");
        public readonly Dictionary<string, string> Procedures = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public Database()
        {
            Connection.Open();
        }
    }

    internal class Session
    {
        private static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
        private const RegexOptions Options = RegexOptions.IgnoreCase | RegexOptions.Singleline;
        private readonly Server _server;
        private readonly TcpClient _client;
        private readonly Stream _stream;
        private Database _database;

        public Session(Server server, TcpClient client)
        {
            _server = server;
            _client = client;
            _stream = client.GetStream();
        }

        public void Run()
        {
            try
            {
                byte type;
                byte[] message;
                while ((message = ReadMessage(out type)) != null)
                {
                    var output = new MemoryStream();
                    var w = new BinaryWriter(output, Encoding.Unicode);
                    switch (type)
                    {
                        case 0x12: WritePreLoginResponse(w); break;
                        case 0x10: Login(message, w); break;
                        case 0x01: Execute(Batch(message), new List<KeyValuePair<string, object>>(), w); break;
                        case 0x03: Rpc(message, w); break;
                        case 0x06: Done(w, 0x20, 0); break;
                        default: Done(w, 0, 0); break;
                    }
                    Send(output.ToArray());
                }
            }
            catch (IOException)
            {
            }
            finally
            {
                _client.Close();
            }
        }

        private byte[] ReadMessage(out byte type)
        {
            var message = new MemoryStream();
            var header = new byte[8];
            do
            {
                if (!ReadFull(header))
                {
                    type = 0;
                    return null;
                }
                type = header[0];
                var body = new byte[(header[2] << 8 | header[3]) - 8];
                if (!ReadFull(body))
                    return null;
                message.Write(body, 0, body.Length);
            } while ((header[1] & 0x01) == 0);
            return message.ToArray();
        }

        private bool ReadFull(byte[] buffer)
        {
            for (int read = 0, n; read < buffer.Length; read += n)
                if ((n = _stream.Read(buffer, read, buffer.Length - read)) == 0)
                    return false;
            return true;
        }

        private void Send(byte[] payload)
        {
            const int max = 4096 - 8;
            byte packetId = 1;
            for (int offset = 0; ; offset += max)
            {
                int length = Math.Min(max, payload.Length - offset);
                bool last = offset + length >= payload.Length;
                var header = new byte[] { 0x04, (byte)(last ? 1 : 0), (byte)((length + 8) >> 8), (byte)(length + 8), 0, 0, packetId++, 0 };
                _stream.Write(header, 0, 8);
                _stream.Write(payload, offset, length);
                if (last)
                    return;
            }
        }

        private static int Headers(byte[] message)
        {
            return BitConverter.ToInt32(message, 0);
        }

        private static string Batch(byte[] message)
        {
            int start = Headers(message);
            return Encoding.Unicode.GetString(message, start, message.Length - start);
        }

        private static void WritePreLoginResponse(BinaryWriter w)
        {
            // VERSION (6 bytes at offset 11), ENCRYPTION = NOT_SUP (1 byte at offset 17), terminator.
            w.Write(new byte[] { 0x00, 0, 11, 0, 6, 0x01, 0, 17, 0, 1, 0xFF, 15, 0, 0, 0, 0, 0, 2 });
        }

        private void Login(byte[] m, BinaryWriter w)
        {
            // Only the database name is read from the login record. User name and password are
            // never checked here, unlike SQL Server authentication, which refuses a wrong pair.
            string name = Encoding.Unicode.GetString(m, BitConverter.ToUInt16(m, 68), BitConverter.ToUInt16(m, 70) * 2);
            if (name.Length == 0)
                name = "master";
            _database = _server.Find(name);
            if (_database == null)
            {
                Error(w, 4060, "Cannot open database \"" + name + "\" requested by the login. The login failed.");
                return;
            }
            Token(w, 0xE3, b => { b.Write((byte)1); VarChar(b, name); VarChar(b, "master"); });
            Token(w, 0xE3, b => { b.Write((byte)7); b.Write((byte)5); b.Write(Collation); b.Write((byte)0); });
            Token(w, 0xAD, b => { b.Write((byte)1); b.Write(new byte[] { 0x74, 0, 0, 0x04 }); VarChar(b, "SqlServerStandIn"); b.Write(new byte[] { 15, 0, 0, 0 }); });
            Done(w, 0, 0);
        }

        private void Rpc(byte[] m, BinaryWriter w)
        {
            int p = Headers(m);
            int nameLength = BitConverter.ToUInt16(m, p);
            string procedure = nameLength == 0xFFFF ? null : Encoding.Unicode.GetString(m, p + 2, nameLength * 2);
            int procedureId = nameLength == 0xFFFF ? BitConverter.ToUInt16(m, p + 2) : 0;
            p += nameLength == 0xFFFF ? 6 : 4 + nameLength * 2;
            var parameters = new List<KeyValuePair<string, object>>();
            while (p < m.Length)
            {
                string name = Encoding.Unicode.GetString(m, p + 1, m[p] * 2);
                p += 1 + m[p] * 2 + 1;
                object value;
                // Only three parameter type codes are read. Any other ends the call with error
                // 8016 and no execution, whereas SQL Server accepts every TDS parameter type.
                switch (m[p++])
                {
                    case 0xE7:
                        bool plp = BitConverter.ToUInt16(m, p) == 0xFFFF;
                        p += 7;
                        int length = BitConverter.ToUInt16(m, p);
                        value = plp ? ReadPlp(m, ref p) : ReadText(m, ref p, length == 0xFFFF ? -1 : length, 2);
                        break;
                    case 0x63:
                        p += 9;
                        value = ReadText(m, ref p, BitConverter.ToInt32(m, p), 4);
                        break;
                    case 0x26:
                        int size = m[p + 1];
                        value = size == 0 ? null : (object)(size == 8 ? BitConverter.ToInt64(m, p + 2) : BitConverter.ToInt32(m, p + 2));
                        p += 2 + size;
                        break;
                    default:
                        Error(w, 8016, "The stand-in does not take parameter type 0x" + m[p - 1].ToString("X2") + ".");
                        return;
                }
                parameters.Add(new KeyValuePair<string, object>(name, value));
            }

            if (procedure == null && procedureId != 10)
            {
                Error(w, 2812, "The stand-in runs no system procedure but sp_executesql.");
                return;
            }
            if (procedure == null)
            {
                // Skips the parameter-declaration string, so values are bound as sent and never
                // converted to their declared types, unlike SQL Server's sp_executesql.
                Execute((string)parameters[0].Value, parameters.GetRange(2, parameters.Count - 2), w);
                return;
            }
            string text;
            lock (_database)
                _database.Procedures.TryGetValue(Unquote(procedure), out text);
            if (text == null)
                Error(w, 2812, "Could not find stored procedure '" + procedure + "'.");
            else
                RunProcedure(text, parameters, w);
        }

        private static string ReadText(byte[] m, ref int p, int length, int lengthSize)
        {
            p += lengthSize;
            if (length < 0)
                return null;
            p += length;
            return Encoding.Unicode.GetString(m, p - length, length);
        }

        private static string ReadPlp(byte[] m, ref int p)
        {
            ulong total = BitConverter.ToUInt64(m, p);
            p += 8;
            if (total == ulong.MaxValue)
                return null;
            var text = new StringBuilder();
            for (int chunk; (chunk = BitConverter.ToInt32(m, p)) != 0; p += chunk)
            {
                p += 4;
                text.Append(Encoding.Unicode.GetString(m, p, chunk));
            }
            p += 4;
            return text.ToString();
        }

        private void Execute(string sql, List<KeyValuePair<string, object>> parameters, BinaryWriter w)
        {
            Match match;
            if (Regex.IsMatch(sql, @"^\s*(IF\b.*\b(FULLTEXTSERVICEPROPERTY|sys\.\w*principals)\b|ALTER\s+DATABASE\b|CREATE\s+(LOGIN|USER)\b|EXEC\s+sp_addrolemember\b|SET\s+IDENTITY_INSERT\b)", Options))
            {
                Done(w, 0, 0);
            }
            else if ((match = Regex.Match(sql, @"\b(DROP|CREATE)\s+DATABASE\s+\[?(\w+)\]?", Options)).Success)
            {
                // CREATE DATABASE on an existing name silently replaces it with an empty store,
                // where SQL Server would report an error. DROP on a missing name is acknowledged
                // rather than failing.
                lock (_server.Databases)
                {
                    Database old;
                    if (_server.Databases.TryGetValue(match.Groups[2].Value, out old))
                        lock (old)
                            old.Connection.Dispose();
                    _server.Databases.Remove(match.Groups[2].Value);
                    if (match.Groups[1].Value.ToUpperInvariant() == "CREATE")
                        _server.Databases[match.Groups[2].Value] = new Database();
                }
                Done(w, 0, 0);
            }
            else if ((match = Regex.Match(sql, @"^\s*CREATE\s+PROC(EDURE)?\s+([\[\]\w.]+)", Options)).Success)
            {
                lock (_database)
                    _database.Procedures[Unquote(match.Groups[2].Value)] = sql;
                Done(w, 0, 0);
            }
            else
            {
                // Strips dbo prefixes and the N of Unicode literals, then hands the rest to SQLite
                // as is, so syntax that only T-SQL has fails instead of running as it would on SQL
                // Server.
                RunSqlite(Regex.Replace(Regex.Replace(sql, @"(\[dbo\]|\bdbo)\.", "", Options), @"\bN'", "'"), parameters, w);
            }
        }

        private void RunSqlite(string sql, List<KeyValuePair<string, object>> parameters, BinaryWriter w)
        {
            try
            {
                // Every command holds its database's lock, so sessions on one database run one
                // command at a time, unlike SQL Server's concurrent execution.
                lock (_database)
                    using (var command = _database.Connection.CreateCommand())
                    {
                        command.CommandText = sql;
                        foreach (var parameter in parameters)
                            command.Parameters.AddWithValue(parameter.Key, parameter.Value);
                        using (var reader = command.ExecuteReader())
                        {
                            do
                            {
                                if (reader.FieldCount > 0)
                                    WriteResult(reader, w);
                            } while (reader.NextResult());
                            Done(w, 0x10, Math.Max(reader.RecordsAffected, 0));
                        }
                    }
            }
            catch (Exception e)
            {
                // Every SQLite failure is reported as error 50000 with SQLite's own message, not
                // the specific error numbers SQL Server uses.
                Error(w, 50000, e.Message);
            }
        }

        private void RunProcedure(string text, List<KeyValuePair<string, object>> parameters, BinaryWriter w)
        {
            var match = Regex.Match(text, @"INSERT\s+INTO\s+([\[\]\w.]+)\s*(\(([^)]*)\))?\s*SELECT\s.*?\sFROM\s+OPENXML\s*\(\s*@\w+\s*,\s*'([^']*)'\s*,\s*1\s*\)\s*WITH\s+([\[\]\w.]+)", Options);
            if (!match.Success || parameters.Count == 0)
            {
                Error(w, 50000, "The stand-in runs only INSERT ... SELECT ... FROM OPENXML(@h, 'path', 1) WITH table procedures.");
                return;
            }
            // Unlike OPENXML, which takes the column schema from the WITH table, this takes the
            // columns from the INSERT list or else the target table. The first parameter is parsed
            // as the XML text itself, whatever its name.
            string table = Unquote(match.Groups[1].Value);
            var columns = new List<string>();
            try
            {
                lock (_database)
                {
                    if (match.Groups[2].Success)
                    {
                        foreach (string column in match.Groups[3].Value.Split(','))
                            columns.Add(Unquote(column.Trim()));
                    }
                    else
                    {
                        using (var info = new SqliteCommand("PRAGMA table_info([" + table + "])", _database.Connection))
                        using (var reader = info.ExecuteReader())
                            while (reader.Read())
                                columns.Add(reader.GetString(1));
                    }
                    var document = new XmlDocument();
                    document.LoadXml((string)parameters[0].Value);
                    int count = 0;
                    using (var transaction = _database.Connection.BeginTransaction())
                    {
                        foreach (XmlElement element in document.SelectNodes(match.Groups[4].Value))
                        {
                            using (var insert = new SqliteCommand("INSERT INTO [" + table + "] ([" + string.Join("], [", columns) + "]) VALUES (@p" + string.Join(", @p", Indexes(columns.Count)) + ")", _database.Connection, transaction))
                            {
                                for (int i = 0; i < columns.Count; i++)
                                    insert.Parameters.AddWithValue("@p" + i, element.HasAttribute(columns[i]) ? element.GetAttribute(columns[i]) : null);
                                count += insert.ExecuteNonQuery();
                            }
                        }
                        transaction.Commit();
                    }
                    Done(w, 0x10, count);
                }
            }
            catch (Exception e)
            {
                Error(w, 50000, e.Message);
            }
        }

        private static IEnumerable<string> Indexes(int count)
        {
            for (int i = 0; i < count; i++)
                yield return i.ToString(CultureInfo.InvariantCulture);
        }

        private static string Unquote(string name)
        {
            return Regex.Replace(name, @"^(\[?dbo\]?\.)|[\[\]]", "", RegexOptions.IgnoreCase);
        }

        private static void WriteResult(SqliteDataReader reader, BinaryWriter w)
        {
            var rows = new List<object[]>();
            while (reader.Read())
            {
                var row = new object[reader.FieldCount];
                reader.GetValues(row);
                rows.Add(row);
            }
            // Each column is sent as bigint, float or nvarchar, after its first value that is not null.
            var kinds = new byte[reader.FieldCount];
            // Dates are sent as their invariant-culture text, and a column that holds only nulls
            // is sent as nvarchar, whereas SQL Server sends each column's declared type.
            for (int i = 0; i < kinds.Length; i++)
            {
                kinds[i] = 0xE7;
                foreach (var row in rows)
                    if (!(row[i] is DBNull))
                    {
                        kinds[i] = row[i] is double || row[i] is float || row[i] is decimal ? (byte)0x6D : row[i] is string || row[i] is DateTime || row[i] is byte[] ? (byte)0xE7 : (byte)0x26;
                        break;
                    }
            }

            w.Write((byte)0x81);
            w.Write((ushort)kinds.Length);
            for (int i = 0; i < kinds.Length; i++)
            {
                w.Write(0);
                w.Write((ushort)1);
                w.Write(kinds[i]);
                if (kinds[i] == 0xE7)
                {
                    w.Write((ushort)8000);
                    w.Write(Collation);
                }
                else
                {
                    w.Write((byte)8);
                }
                VarChar(w, reader.GetName(i));
            }
            foreach (var row in rows)
            {
                w.Write((byte)0xD1);
                for (int i = 0; i < kinds.Length; i++)
                {
                    object value = row[i];
                    if (kinds[i] == 0xE7)
                    {
                        byte[] text = value is DBNull ? null : Encoding.Unicode.GetBytes(Convert.ToString(value, CultureInfo.InvariantCulture));
                        w.Write(text == null ? (ushort)0xFFFF : (ushort)text.Length);
                        if (text != null)
                            w.Write(text);
                    }
                    else if (value is DBNull)
                    {
                        w.Write((byte)0);
                    }
                    else
                    {
                        w.Write((byte)8);
                        if (kinds[i] == 0x6D)
                            w.Write(Convert.ToDouble(value, CultureInfo.InvariantCulture));
                        else
                            w.Write(Convert.ToInt64(value, CultureInfo.InvariantCulture));
                    }
                }
            }
            Done(w, 0x11, rows.Count);
        }

        private static void Token(BinaryWriter w, byte type, Action<BinaryWriter> body)
        {
            var buffer = new MemoryStream();
            body(new BinaryWriter(buffer, Encoding.Unicode));
            w.Write(type);
            w.Write((ushort)buffer.Length);
            w.Write(buffer.ToArray());
        }

        private static void VarChar(BinaryWriter w, string text)
        {
            w.Write((byte)text.Length);
            w.Write(Encoding.Unicode.GetBytes(text));
        }

        private static void Error(BinaryWriter w, int number, string message)
        {
            Token(w, 0xAA, b =>
            {
                b.Write(number);
                // Every error goes out with state 1 and severity 16, whatever its cause, while SQL
                // Server varies both.
                b.Write((byte)1);
                b.Write((byte)16);
                b.Write((ushort)message.Length);
                b.Write(Encoding.Unicode.GetBytes(message));
                VarChar(b, "SqlServerStandIn");
                VarChar(b, "");
                b.Write(1);
            });
            Done(w, 0x02, 0);
        }

        private static void Done(BinaryWriter w, ushort status, long count)
        {
            w.Write((byte)0xFD);
            w.Write(status);
            w.Write((ushort)0);
            w.Write(count);
        }
    }
}
