// Stand-in for Microsoft SQL Server: a small TDS 7.4 server on 127.0.0.1 that accepts one SQL
// login and runs the project's T-SQL on SQLite, one file <folder>/<database>.db per database.
// It speaks only what the project's SqlClient calls send: PRELOGIN (no encryption), LOGIN7,
// SQL batches, sp_executesql RPC calls and transaction manager requests.
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace SqlServerStub
{
    public class TdsServer
    {
        // Latin1_General_CI_AS (code page 1252), the collation of every database and text column.
        private static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
        private static readonly Encoding Latin1 = Encoding.GetEncoding(1252);
        private readonly TcpListener listener;
        private readonly string folder;
        private readonly string login;
        private readonly string password;

        public TdsServer(int port, string folder, string login, string password)
        {
            // Listens on the loopback address only, unlike SQL Server, which can accept
            // connections from other machines.
            listener = new TcpListener(IPAddress.Loopback, port);
            this.folder = folder;
            this.login = login;
            this.password = password;
        }

        public int Port { get { return ((IPEndPoint)listener.LocalEndpoint).Port; } }

        public void Start()
        {
            listener.Start();
            new Thread(AcceptLoop) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            listener.Stop();
        }

        private void AcceptLoop()
        {
            try
            {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    new Thread(() => new Session(this, client).Run()) { IsBackground = true }.Start();
                }
            }
            catch (SocketException)
            {
            }
            catch (ObjectDisposedException)
            {
            }
        }

        /// <summary>
        /// One client connection and its SQLite connection.
        /// </summary>
        private class Session
        {
            private const byte Prelogin = 0x12, Login7 = 0x10, SqlBatch = 0x01, Rpc = 0x03, Attention = 0x06, TransactionManager = 0x0E;
            private const ushort DoneMore = 0x01, DoneError = 0x02, DoneCount = 0x10, DoneAttention = 0x20;
            private static readonly byte[] TransactionDescriptor = { 1, 0, 0, 0, 0, 0, 0, 0 };

            private readonly TdsServer server;
            private readonly TcpClient client;
            private readonly NetworkStream stream;
            private int packetSize = 4096;
            private SQLiteConnection db;
            private SQLiteTransaction transaction;

            public Session(TdsServer server, TcpClient client)
            {
                this.server = server;
                this.client = client;
                stream = client.GetStream();
            }

            public void Run()
            {
                try
                {
                    byte type, status;
                    byte[] message;
                    while ((message = ReadMessage(out type, out status)) != null)
                    {
                        // Only the open transaction is rolled back. SQL Server resets the whole
                        // session on this flag, including SET options and temporary tables.
                        if ((status & 0x08) != 0 && transaction != null)
                        {
                            // A pooled connection handed out again: the client asks for a reset.
                            transaction.Rollback();
                            transaction = null;
                        }
                        TdsWriter w = new TdsWriter();
                        switch (type)
                        {
                            case Prelogin: WritePrelogin(w); break;
                            case Login7: if (!DoLogin(message, w)) { Send(w); return; } break;
                            case SqlBatch: Execute(Encoding.Unicode.GetString(message, SkipHeaders(message), message.Length - SkipHeaders(message)), null, w, 0xFD); break;
                            case Rpc: DoRpc(message, w); break;
                            case TransactionManager: DoTransaction(message, w); break;
                            // An attention is only acknowledged, because each request has already
                            // run to its end before the next message is read; SQL Server cancels
                            // the request still running.
                            case Attention: w.Done(0xFD, DoneAttention, 0); break;
                            default: Error(w, 0xFD, 50000, "Unsupported request"); break;
                        }
                        Send(w);
                    }
                }
                catch (IOException)
                {
                }
                finally
                {
                    if (db != null) db.Dispose();
                    client.Close();
                }
            }

            private byte[] ReadMessage(out byte type, out byte status)
            {
                MemoryStream ms = new MemoryStream();
                byte[] header = new byte[8];
                type = 0;
                status = 0;
                bool first = true;
                while (true)
                {
                    if (!ReadExact(header, 8)) return null;
                    if (first) { type = header[0]; status = header[1]; first = false; }
                    byte[] body = new byte[((header[2] << 8) | header[3]) - 8];
                    if (!ReadExact(body, body.Length)) return null;
                    ms.Write(body, 0, body.Length);
                    if ((header[1] & 0x01) != 0) return ms.ToArray();
                }
            }

            private bool ReadExact(byte[] buffer, int count)
            {
                int read = 0;
                while (read < count)
                {
                    int n = stream.Read(buffer, read, count - read);
                    if (n <= 0) return false;
                    read += n;
                }
                return true;
            }

            private void Send(TdsWriter w)
            {
                byte[] data = w.ToArray();
                int offset = 0;
                byte packetId = 1;
                do
                {
                    int len = Math.Min(packetSize - 8, data.Length - offset);
                    bool last = offset + len >= data.Length;
                    // The SPID field of every packet is 0, where SQL Server puts the session's id.
                    byte[] header = { 0x04, (byte)(last ? 1 : 0), (byte)((len + 8) >> 8), (byte)(len + 8), 0, 0, packetId++, 0 };
                    stream.Write(header, 0, 8);
                    stream.Write(data, offset, len);
                    offset += len;
                } while (offset < data.Length);
            }

            private static void WritePrelogin(TdsWriter w)
            {
                // VERSION, ENCRYPTION (not supported), INSTOPT and MARS (off), then the terminator.
                byte[][] options = { new byte[] { 15, 0, 0x07, 0xD0, 0, 0 }, new byte[] { 2 }, new byte[] { 0 }, new byte[] { 0 } };
                byte[] tokens = { 0, 1, 2, 4 };
                int offset = options.Length * 5 + 1;
                for (int i = 0; i < options.Length; i++)
                {
                    w.Byte(tokens[i]);
                    w.UInt16BE(offset);
                    w.UInt16BE(options[i].Length);
                    offset += options[i].Length;
                }
                w.Byte(0xFF);
                foreach (byte[] o in options) w.Bytes(o);
            }

            private bool DoLogin(byte[] m, TdsWriter w)
            {
                packetSize = BitConverter.ToInt32(m, 8);
                string user = LoginString(m, 40);
                string database = LoginString(m, 68);
                byte[] pwd = new byte[BitConverter.ToUInt16(m, 46) * 2];
                Array.Copy(m, BitConverter.ToUInt16(m, 44), pwd, 0, pwd.Length);
                for (int i = 0; i < pwd.Length; i++)
                {
                    int b = pwd[i] ^ 0xA5;
                    pwd[i] = (byte)(((b & 0x0F) << 4) | (b >> 4));
                }
                string file = Path.Combine(server.folder, database + ".db");
                // User name and password are compared exactly, with case, whereas SQL Server
                // compares login names by the server collation, which may ignore case.
                if (user != server.login || Encoding.Unicode.GetString(pwd) != server.password)
                {
                    Error(w, 0xFD, 18456, string.Format("Login failed for user '{0}'.", user), 14);
                    return false;
                }
                // A login that names no database fails here, where SQL Server opens the login's
                // default database.
                if (database.Length == 0 || !File.Exists(file))
                {
                    Error(w, 0xFD, 4060, string.Format("Cannot open database \"{0}\" requested by the login. The login failed.", database), 11);
                    return false;
                }
                db = new SQLiteConnection("Data Source=" + file);
                db.Open();
                // SQLite locks the whole database file, so a session waits at most 10 seconds for
                // another's write and then fails. SQL Server locks finer and, by default, waits
                // with no limit.
                new SQLiteCommand("PRAGMA busy_timeout=10000", db).ExecuteNonQuery();

                EnvChange(w, 1, database, "master");
                w.Byte(0xE3); w.UInt16(3 + Collation.Length); w.Byte(7); w.Byte((byte)Collation.Length); w.Bytes(Collation); w.Byte(0);
                EnvChange(w, 4, packetSize.ToString(), packetSize.ToString());
                // LOGINACK: SQL interface, TDS 7.4, program name and version.
                w.Byte(0xAD); w.UInt16(1 + 4 + 1 + 2 * "SQL Server".Length + 4); w.Byte(1);
                w.Bytes(new byte[] { 0x74, 0, 0, 0x04 });
                w.BVarChar("SQL Server");
                w.Bytes(new byte[] { 15, 0, 0x07, 0xD0 });
                w.Done(0xFD, 0, 0);
                return true;
            }

            private static string LoginString(byte[] m, int at)
            {
                return Encoding.Unicode.GetString(m, BitConverter.ToUInt16(m, at), BitConverter.ToUInt16(m, at + 2) * 2);
            }

            private static void EnvChange(TdsWriter w, byte type, string newValue, string oldValue)
            {
                w.Byte(0xE3); w.UInt16(3 + 2 * (newValue.Length + oldValue.Length)); w.Byte(type);
                w.BVarChar(newValue); w.BVarChar(oldValue);
            }

            private static int SkipHeaders(byte[] m)
            {
                return BitConverter.ToInt32(m, 0);
            }

            private void DoTransaction(byte[] m, TdsWriter w)
            {
                int request = BitConverter.ToUInt16(m, SkipHeaders(m));
                byte envType;
                if (request == 5)
                {
                    // The isolation level and name in the begin request are not read, and every
                    // transaction gets the same descriptor; SQL Server honours the level and gives
                    // each transaction its own descriptor.
                    transaction = db.BeginTransaction();
                    envType = 8;
                }
                else if (request == 7 || request == 8)
                {
                    if (transaction != null)
                    {
                        if (request == 7) transaction.Commit(); else transaction.Rollback();
                        transaction = null;
                    }
                    envType = (byte)(request == 7 ? 9 : 10);
                }
                else
                {
                    // Other requests, such as save points, end in an error here, while SQL Server
                    // carries them out.
                    Error(w, 0xFD, 50000, "Unsupported transaction request");
                    return;
                }
                // BEGIN gives the descriptor as the new value; COMMIT and ROLLBACK as the old one.
                w.Byte(0xE3); w.UInt16(3 + 8); w.Byte(envType);
                if (envType == 8) { w.Byte(8); w.Bytes(TransactionDescriptor); w.Byte(0); }
                else { w.Byte(0); w.Byte(8); w.Bytes(TransactionDescriptor); }
                w.Done(0xFD, 0, 0);
            }

            private void DoRpc(byte[] m, TdsWriter w)
            {
                TdsReader r = new TdsReader(m, SkipHeaders(m));
                int nameLength = r.UInt16();
                int procId = nameLength == 0xFFFF ? r.UInt16() : -1;
                string procName = procId < 0 ? r.Unicode(nameLength) : "";
                r.UInt16();
                // Only sp_executesql runs; any other procedure gets error 2812, where SQL Server
                // runs any stored procedure that exists.
                if (procId != 10 && !procName.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase))
                {
                    Error(w, 0xFE, 2812, string.Format("Could not find stored procedure '{0}'.", procName));
                    return;
                }
                List<KeyValuePair<string, object>> parameters = new List<KeyValuePair<string, object>>();
                try
                {
                    while (r.More)
                    {
                        string name = r.Unicode(r.Byte());
                        // The parameter's status flags are skipped, so output parameters are never
                        // sent back, unlike SQL Server.
                        r.Byte();
                        parameters.Add(new KeyValuePair<string, object>(name, r.Value()));
                    }
                }
                catch (NotSupportedException ex)
                {
                    Error(w, 0xFE, 50000, ex.Message);
                    return;
                }
                string sql = (string)parameters[0].Value;
                // The declarations parameter is skipped, so values bind with the types they
                // arrived in, where SQL Server converts each value to its declared type.
                Execute(sql, parameters.GetRange(Math.Min(2, parameters.Count), Math.Max(0, parameters.Count - 2)), w, 0xFF);
            }

            /// <summary>
            /// Runs a statement on SQLite and writes its result sets; doneToken is DONE (0xFD) for
            /// a batch and DONEINPROC (0xFF) inside sp_executesql, which then ends with DONEPROC.
            /// </summary>
            private void Execute(string sql, List<KeyValuePair<string, object>> parameters, TdsWriter w, byte doneToken)
            {
                byte endToken = doneToken == 0xFF ? (byte)0xFE : (byte)0xFD;
                try
                {
                    using (SQLiteCommand cmd = new SQLiteCommand(Rewrite(sql), db, transaction))
                    {
                        if (parameters != null)
                        {
                            foreach (KeyValuePair<string, object> p in parameters) cmd.Parameters.AddWithValue(p.Key.ToLowerInvariant(), p.Value);
                        }
                        bool results = false;
                        using (SQLiteDataReader reader = cmd.ExecuteReader())
                        {
                            do
                            {
                                if (reader.FieldCount == 0) continue;
                                results = true;
                                WriteResults(reader, w, doneToken);
                            } while (reader.NextResult());
                            reader.Close();
                            if (!results || reader.RecordsAffected > 0) w.Done(doneToken, DoneMore | DoneCount, Math.Max(0, reader.RecordsAffected));
                        }
                    }
                }
                catch (SQLiteException ex)
                {
                    Error(w, endToken, ex);
                    return;
                }
                if (endToken == 0xFE)
                {
                    w.Byte(0x79); w.Int32(0);
                }
                w.Done(endToken, 0, 0);
            }

            private static string Rewrite(string sql)
            {
                // Only the first SELECT TOP n is rewritten, and its LIMIT goes at the end of the
                // whole text, so it matches SQL Server's TOP only in a single outer query.
                Match top = Regex.Match(sql, @"\bselect\s+top\s+(\d+)\s+", RegexOptions.IgnoreCase);
                if (top.Success)
                {
                    sql = sql.Remove(top.Index, top.Length).Insert(top.Index, "select ").TrimEnd().TrimEnd(';') + " LIMIT " + top.Groups[1].Value;
                }
                sql = Regex.Replace(sql, @"\bgetdate\s*\(\s*\)", "datetime('now','localtime')", RegexOptions.IgnoreCase);
                sql = Regex.Replace(sql, @"\bisnull\s*\(", "ifnull(", RegexOptions.IgnoreCase);
                // Parameter names match without regard to case, as on SQL Server.
                sql = Regex.Replace(sql, @"@\w+", m => m.Value.ToLowerInvariant());
                // Seed and increment are dropped: SQLite numbers each new row one above the
                // highest number used, whatever identity(seed, increment) would do on SQL Server.
                return Regex.Replace(sql, @"\bint\s+identity\s*\(\s*\d+\s*,\s*\d+\s*\)(\s+not\s+null)?\s+primary\s+key", "integer primary key autoincrement", RegexOptions.IgnoreCase);
            }

            private static void WriteResults(SQLiteDataReader reader, TdsWriter w, byte doneToken)
            {
                List<object[]> rows = new List<object[]>();
                while (reader.Read())
                {
                    object[] row = new object[reader.FieldCount];
                    reader.GetValues(row);
                    rows.Add(row);
                }
                // Each column's TDS type follows the values it holds; mixed values go as text.
                Type[] types = new Type[reader.FieldCount];
                foreach (object[] row in rows)
                {
                    for (int i = 0; i < row.Length; i++)
                    {
                        if (row[i] == DBNull.Value) continue;
                        Type t = row[i].GetType();
                        types[i] = types[i] == null || types[i] == t ? t : typeof(string);
                    }
                }
                w.Byte(0x81); w.UInt16(types.Length);
                for (int i = 0; i < types.Length; i++)
                {
                    // SQL Server sends each column's declared type; here a column with no non-null
                    // value, or a result with no rows, goes as nvarchar(max).
                    types[i] = types[i] ?? typeof(string);
                    // Every column is flagged nullable whatever its definition, unlike SQL Server.
                    w.Int32(0); w.UInt16(0x0001);
                    w.TypeInfo(types[i]);
                    w.BVarChar(reader.GetName(i));
                }
                foreach (object[] row in rows)
                {
                    w.Byte(0xD1);
                    for (int i = 0; i < row.Length; i++) w.Value(types[i], row[i]);
                }
                w.Done(doneToken, DoneMore | DoneCount, rows.Count);
            }

            private static void Error(TdsWriter w, byte endToken, SQLiteException ex)
            {
                string message = ex.Message;
                Match m;
                // Only these SQLite messages get SQL Server numbers, among them the 2714, 2705 and
                // 1913 that MainMod's schema helpers pass over. Any other SQLite error goes as
                // 50000 with SQLite's text.
                if ((m = Regex.Match(message, @"table (\S+) already exists")).Success)
                    Error(w, endToken, 2714, string.Format("There is already an object named '{0}' in the database.", m.Groups[1].Value.Trim('"', '[', ']')));
                else if ((m = Regex.Match(message, @"duplicate column name: (\S+)")).Success)
                    Error(w, endToken, 2705, string.Format("Column names in each table must be unique. Column name '{0}' is specified more than once.", m.Groups[1].Value));
                else if ((m = Regex.Match(message, @"index (\S+) already exists")).Success)
                    Error(w, endToken, 1913, string.Format("The operation failed because an index or statistics with name '{0}' already exists.", m.Groups[1].Value.Trim('"', '[', ']')));
                else if ((m = Regex.Match(message, @"no such table: (\S+)")).Success)
                    Error(w, endToken, 208, string.Format("Invalid object name '{0}'.", m.Groups[1].Value));
                else if ((m = Regex.Match(message, @"no such column: (\S+)")).Success)
                    Error(w, endToken, 207, string.Format("Invalid column name '{0}'.", m.Groups[1].Value));
                else if (message.Contains("syntax error"))
                    Error(w, endToken, 102, message);
                else
                    Error(w, endToken, 50000, message);
            }

            private static void Error(TdsWriter w, byte endToken, int number, string message, byte severity = 16)
            {
                TdsWriter token = new TdsWriter();
                token.Int32(number); token.Byte(1); token.Byte(severity);
                token.UInt16(message.Length); token.Bytes(Encoding.Unicode.GetBytes(message));
                token.BVarChar("SQLSTUB"); token.BVarChar(""); token.Int32(1);
                byte[] body = token.ToArray();
                w.Byte(0xAA); w.UInt16(body.Length); w.Bytes(body);
                w.Done(endToken, DoneError, 0);
            }
        }

        /// <summary>
        /// Reads the values of RPC parameters.
        /// </summary>
        private class TdsReader
        {
            private readonly byte[] m;
            private int pos;

            public TdsReader(byte[] m, int pos)
            {
                this.m = m;
                this.pos = pos;
            }

            public bool More { get { return pos < m.Length; } }
            public byte Byte() { return m[pos++]; }
            public int UInt16() { pos += 2; return BitConverter.ToUInt16(m, pos - 2); }
            public int Int32() { pos += 4; return BitConverter.ToInt32(m, pos - 4); }
            public byte[] Bytes(int n) { byte[] b = new byte[n]; Array.Copy(m, pos, b, 0, n); pos += n; return b; }
            public string Unicode(int chars) { return Encoding.Unicode.GetString(Bytes(chars * 2)); }

            /// <summary>
            /// One TYPE_INFO and the value that follows it.
            /// </summary>
            public object Value()
            {
                byte type = Byte();
                switch (type)
                {
                    case 0x26: case 0x68: case 0x6D: case 0x6E: case 0x6F:
                        {
                            Byte();
                            int len = Byte();
                            if (len == 0) return DBNull.Value;
                            byte[] b = Bytes(len);
                            if (type == 0x68) return b[0] != 0;
                            if (type == 0x6D) return len == 4 ? BitConverter.ToSingle(b, 0) : BitConverter.ToDouble(b, 0);
                            if (type == 0x6E) return len == 4 ? BitConverter.ToInt32(b, 0) / 10000m : ((long)BitConverter.ToInt32(b, 0) << 32 | BitConverter.ToUInt32(b, 4)) / 10000m;
                            if (type == 0x6F) return new DateTime(1900, 1, 1).AddDays(BitConverter.ToInt32(b, 0)).AddMilliseconds(Math.Round(BitConverter.ToUInt32(b, 4) / 0.3));
                            return len == 1 ? b[0] : len == 2 ? BitConverter.ToInt16(b, 0) : len == 4 ? BitConverter.ToInt32(b, 0) : (object)BitConverter.ToInt64(b, 0);
                        }
                    case 0xE7: case 0xEF: case 0xA7: case 0xAF: case 0xA5: case 0xAD:
                        {
                            bool unicode = type == 0xE7 || type == 0xEF, binary = type == 0xA5 || type == 0xAD;
                            int max = UInt16();
                            // The parameter's collation is skipped and non-Unicode text is read as
                            // code page 1252, where SQL Server uses the collation sent with it.
                            if (!binary) Bytes(5);
                            byte[] b;
                            if (max == 0xFFFF)
                            {
                                b = Plp();
                            }
                            else
                            {
                                int len = UInt16();
                                b = len == 0xFFFF ? null : Bytes(len);
                            }
                            if (b == null) return DBNull.Value;
                            return binary ? b : (object)(unicode ? Encoding.Unicode : Latin1).GetString(b);
                        }
                    case 0x23: case 0x63:
                        {
                            Int32();
                            Bytes(5);
                            int len = Int32();
                            if (len == -1) return DBNull.Value;
                            return (type == 0x63 ? Encoding.Unicode : Latin1).GetString(Bytes(len));
                        }
                    default:
                        // Types not listed here, such as decimal, datetime2 or uniqueidentifier,
                        // end the call with error 50000, whereas SQL Server accepts them.
                        throw new NotSupportedException(string.Format("Parameter type 0x{0:X2} is not supported", type));
                }
            }

            private byte[] Plp()
            {
                pos += 8;
                if (BitConverter.ToUInt64(m, pos - 8) == ulong.MaxValue) return null;
                MemoryStream ms = new MemoryStream();
                int chunk;
                while ((chunk = Int32()) > 0) ms.Write(Bytes(chunk), 0, chunk);
                return ms.ToArray();
            }
        }

        /// <summary>
        /// Builds the tokens of one response.
        /// </summary>
        private class TdsWriter
        {
            private readonly MemoryStream ms = new MemoryStream();

            public byte[] ToArray() { return ms.ToArray(); }
            public void Byte(byte b) { ms.WriteByte(b); }
            public void Bytes(byte[] b) { ms.Write(b, 0, b.Length); }
            public void UInt16(int v) { Bytes(BitConverter.GetBytes((ushort)v)); }
            public void UInt16BE(int v) { Byte((byte)(v >> 8)); Byte((byte)v); }
            public void Int32(int v) { Bytes(BitConverter.GetBytes(v)); }
            public void BVarChar(string s) { Byte((byte)s.Length); Bytes(Encoding.Unicode.GetBytes(s)); }

            public void Done(byte token, ushort status, long rows)
            {
                Byte(token); UInt16(status); UInt16(0xC1); Bytes(BitConverter.GetBytes(rows));
            }

            /// <summary>
            /// Integers as INTN, double as FLTN, decimal as MONEYN, DateTime as DATETIMN, bool as
            /// BITN, byte[] as varbinary(max) and the rest as nvarchar(max).
            /// </summary>
            public void TypeInfo(Type t)
            {
                if (IsInteger(t)) { Byte(0x26); Byte((byte)IntSize(t)); }
                else if (t == typeof(double) || t == typeof(float)) { Byte(0x6D); Byte(8); }
                else if (t == typeof(decimal)) { Byte(0x6E); Byte(8); }
                else if (t == typeof(DateTime)) { Byte(0x6F); Byte(8); }
                else if (t == typeof(bool)) { Byte(0x68); Byte(1); }
                else if (t == typeof(byte[])) { Byte(0xA5); UInt16(0xFFFF); }
                else { Byte(0xE7); UInt16(0xFFFF); Bytes(Collation); }
            }

            private static bool IsInteger(Type t)
            {
                return t == typeof(short) || t == typeof(int) || t == typeof(long) || t == typeof(byte);
            }

            private static int IntSize(Type t)
            {
                return t == typeof(byte) ? 1 : t == typeof(short) ? 2 : t == typeof(int) ? 4 : 8;
            }

            /// <summary>
            /// nvarchar(max) and varbinary(max) go as PLP, the other types with a length byte.
            /// </summary>
            private static bool IsPlp(Type t)
            {
                return !(IsInteger(t) || t == typeof(double) || t == typeof(float) || t == typeof(decimal) || t == typeof(DateTime) || t == typeof(bool));
            }

            public void Value(Type t, object v)
            {
                if (v == DBNull.Value)
                {
                    if (IsPlp(t)) Bytes(BitConverter.GetBytes(ulong.MaxValue)); else Byte(0);
                }
                else if (IsInteger(t))
                {
                    int size = IntSize(t);
                    Byte((byte)size);
                    Bytes(BitConverter.GetBytes(Convert.ToInt64(v)), size);
                }
                else if (t == typeof(double) || t == typeof(float))
                {
                    Byte(8); Bytes(BitConverter.GetBytes(Convert.ToDouble(v)));
                }
                else if (t == typeof(decimal))
                {
                    // A decimal goes as money, rounded to four places (1.23456 goes as 12346
                    // ten-thousandths), where SQL Server sends a decimal column with its declared
                    // precision and scale.
                    long money = (long)Math.Round((decimal)v * 10000m);
                    Byte(8); Int32((int)(money >> 32)); Int32((int)money);
                }
                else if (t == typeof(DateTime))
                {
                    DateTime d = (DateTime)v;
                    Byte(8); Int32((d.Date - new DateTime(1900, 1, 1)).Days); Int32((int)Math.Round(d.TimeOfDay.TotalMilliseconds * 0.3));
                }
                else if (t == typeof(bool))
                {
                    Byte(1); Byte((byte)((bool)v ? 1 : 0));
                }
                else
                {
                    // PLP: total length, one chunk, terminator.
                    byte[] b = v is byte[] ? (byte[])v : Encoding.Unicode.GetBytes(Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture));
                    Bytes(BitConverter.GetBytes((long)b.Length));
                    if (b.Length > 0) { Int32(b.Length); Bytes(b); }
                    Int32(0);
                }
            }

            private void Bytes(byte[] b, int count) { ms.Write(b, 0, count); }
        }
    }
}
