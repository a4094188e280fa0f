// Stand-in for SQL Server, for IRISBackupRestore's audit procedure, BACKUP and RESTORE: a TDS 7.4 listener on
// 127.0.0.1 without encryption (clients say Encrypt=False). A database is one file <name>.mdf in the data folder;
// master always exists. It answers what Microsoft.Data.SqlClient and SMO send for the library's jobs
// (shared/sqlserver-wire.md), and any other request with an error saying that it is not supported.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;

namespace SqlServerStandIn
{
    public sealed class TdsServer : IDisposable
    {
        // The stand-in's own description, reported in LOGINACK and to SMO's server-information query.
        const string Version = "16.0.1000.6", Edition = "SQL Server stand-in (IRISBackupRestore tests)", Platform = "Linux";
        const int EngineEdition = 2;
        static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 }; // SQL_Latin1_General_CP1_CI_AS
        static readonly Encoding VarChar = CodePagesEncodingProvider.Instance.GetEncoding(1252);
        const string Name = @"\[((?:[^\]]|\]\])+)\]", Disk = @"\s+DISK = N'((?:[^']|'')*)'";

        readonly string _dataFolder;
        readonly TcpListener _listener;
        readonly List<TcpClient> _clients = new List<TcpClient>();
        readonly object _files = new object();
        long _lastTransaction;

        static byte[] VersionBytes
        {
            get { var v = System.Version.Parse(Version); return new[] { (byte)v.Major, (byte)v.Minor, (byte)(v.Build >> 8), (byte)v.Build }; }
        }

        public TdsServer(string dataFolder, int port)
        {
            _dataFolder = dataFolder;
            _listener = new TcpListener(IPAddress.Loopback, port);
        }

        public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

        public void Start()
        {
            _listener.Start();
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        TcpClient client = _listener.AcceptTcpClient();
                        lock (_clients) _clients.Add(client);
                        new Thread(() => Serve(client)) { IsBackground = true }.Start();
                    }
                }
                catch (SocketException) { } // stopped
            }) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            _listener.Stop();
            lock (_clients) _clients.ForEach(c => c.Close());
        }

        sealed class SqlError : Exception
        {
            public readonly int Number;
            public SqlError(int number, string message) : base(message) { Number = number; }
        }

        // One connection's state: its login database, its current database and the rows of its open transaction.
        sealed class Session
        {
            public string LoginDatabase, Database;
            public List<(string Database, string Row)> Transaction;
            public byte[] Descriptor = new byte[8];
        }

        void Serve(TcpClient client)
        {
            var session = new Session();
            try
            {
                using NetworkStream stream = client.GetStream();
                while (true)
                {
                    (byte type, byte status, byte[] payload) = ReadMessage(stream);
                    if (payload == null) return;
                    if ((status & 0x08) != 0) { session.Database = session.LoginDatabase; session.Transaction = null; }
                    var reply = new BinaryWriter(new MemoryStream());
                    bool loggedIn = true;
                    try
                    {
                        switch (type)
                        {
                            case 0x12: PreLogin(reply); break;
                            case 0x10: loggedIn = Login(reply, payload, session); break;
                            case 0x0E: TransactionRequest(reply, SkipHeaders(payload), session); break;
                            case 0x01: Batch(reply, Encoding.Unicode.GetString(SkipHeaders(payload)).Trim(), session); break;
                            case 0x03: Rpc(reply, new BinaryReader(new MemoryStream(SkipHeaders(payload))), session); break;
                            default: throw new NotSupportedException(string.Format("TDS message type 0x{0:X2}", type));
                        }
                    }
                    catch (Exception e) when (e is SqlError || e is NotSupportedException || e is EndOfStreamException)
                    {
                        reply.BaseStream.SetLength(0);
                        Error(reply, e as SqlError ?? new SqlError(50000, "The SQL Server stand-in does not support this request: " + e.Message));
                    }
                    WriteMessage(stream, 0x04, ((MemoryStream)reply.BaseStream).ToArray());
                    if (!loggedIn) return;
                }
            }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException) { } // connection closed
            finally
            {
                client.Close();
                lock (_clients) _clients.Remove(client);
            }
        }

        static (byte, byte, byte[]) ReadMessage(Stream stream)
        {
            var payload = new MemoryStream();
            byte[] header = new byte[8];
            byte type = 0, status = 0;
            for (bool first = true; ; first = false)
            {
                if (!ReadAll(stream, header)) return (0, 0, null);
                if (first) { type = header[0]; status = header[1]; }
                byte[] body = new byte[(header[2] << 8 | header[3]) - 8];
                if (!ReadAll(stream, body)) return (0, 0, null);
                payload.Write(body);
                if ((header[1] & 0x01) != 0) return (type, status, payload.ToArray());
            }
        }

        static bool ReadAll(Stream stream, byte[] buffer)
        {
            try { stream.ReadExactly(buffer); return true; }
            catch (EndOfStreamException) { return false; }
        }

        // Replies are split into packets of the client's default size, 4096 bytes.
        static void WriteMessage(Stream stream, byte type, byte[] payload)
        {
            byte packetId = 1;
            for (int offset = 0; ; offset += 4088)
            {
                int length = Math.Min(4088, payload.Length - offset);
                bool last = offset + length == payload.Length;
                stream.Write(new byte[] { type, (byte)(last ? 1 : 0), (byte)((length + 8) >> 8), (byte)(length + 8), 0, 0, packetId++, 0 });
                stream.Write(payload, offset, length);
                if (last) return;
            }
        }

        static byte[] SkipHeaders(byte[] payload) => payload[BitConverter.ToInt32(payload, 0)..];

        static void PreLogin(BinaryWriter w)
        {
            // VERSION at offset 11 (6 bytes), ENCRYPTION at offset 17 (1 byte: NOT_SUP), terminator
            w.Write(new byte[] { 0x00, 0, 11, 0, 6, 0x01, 0, 17, 0, 1, 0xFF });
            w.Write(VersionBytes);
            w.Write(new byte[] { 0, 0, 0x02 });
        }

        bool Login(BinaryWriter w, byte[] login, Session session)
        {
            // Only the database name is taken from the login record. User name and password are
            // never read, so any credentials are accepted, whereas SQL Server authenticates the
            // login.
            string database = Encoding.Unicode.GetString(login, BitConverter.ToUInt16(login, 68), 2 * BitConverter.ToUInt16(login, 70));
            if (database.Length == 0) database = "master";
            if (!Exists(database))
            {
                Error(w, new SqlError(4060, string.Format("Cannot open database \"{0}\" requested by the login. The login failed.", database)));
                return false;
            }
            session.LoginDatabase = session.Database = database;
            EnvChange(w, 1, Chars(database), Chars("master"));
            EnvChange(w, 7, Bytes(Collation), Bytes());
            byte[] name = Chars("SQL Server stand-in");
            w.Write((byte)0xAD);
            w.Write((ushort)(1 + 4 + name.Length + 4));
            // The login acknowledgement always names TDS 7.4, whatever version the client's login
            // asked for; SQL Server answers with the version it agrees to.
            w.Write(new byte[] { 1, 0x74, 0x00, 0x00, 0x04 });
            w.Write(name);
            w.Write(VersionBytes);
            Done(w, 0xFD, 0x00, 0);
            return true;
        }

        void TransactionRequest(BinaryWriter w, byte[] request, Session session)
        {
            switch (BitConverter.ToUInt16(request, 0))
            {
                case 5: // BEGIN
                    session.Transaction = new List<(string, string)>();
                    session.Descriptor = BitConverter.GetBytes(Interlocked.Increment(ref _lastTransaction));
                    EnvChange(w, 8, Bytes(session.Descriptor), Bytes());
                    break;
                case 7: // COMMIT
                    foreach ((string database, string row) in session.Transaction ?? new List<(string, string)>())
                        AppendRow(database, row);
                    session.Transaction = null;
                    EnvChange(w, 9, Bytes(), Bytes(session.Descriptor));
                    break;
                case 8: // ROLLBACK
                    session.Transaction = null;
                    EnvChange(w, 10, Bytes(), Bytes(session.Descriptor));
                    break;
                default: throw new NotSupportedException("transaction manager request " + BitConverter.ToUInt16(request, 0));
            }
            Done(w, 0xFD, 0x00, 0);
        }

        void Batch(BinaryWriter w, string sql, Session session)
        {
            Match m;
            if (sql.StartsWith("DECLARE @edition sysname", StringComparison.Ordinal))
            {
                // The server-information batch is recognized by its opening text and answered with
                // these fixed values without being run, where SQL Server executes it.
                ResultSet(w, false, ("DatabaseEngineType", 1), ("Edition", Edition), ("EditionID", 0),
                    ("DatabaseEngineEdition", EngineEdition), ("ProductVersion", Version), ("IsFabricServer", 0),
                    ("Collation", "SQL_Latin1_General_CP1_CI_AS"));
                ResultSet(w, false, ("host_platform", Platform));
                ResultSet(w, true, ("ConnectionProtocol", "TCP"));
                return;
            }
            // Only USE, BACKUP DATABASE TO DISK and RESTORE DATABASE FROM DISK WITH REPLACE, with
            // bracketed names, are understood. Other T-SQL, which SQL Server would run, gets error
            // 50000.
            if ((m = Regex.Match(sql, "^use " + Name + "$", RegexOptions.IgnoreCase)).Success)
            {
                string database = NamedDatabase(m);
                EnvChange(w, 1, Chars(database), Chars(session.Database));
                session.Database = database;
            }
            else if ((m = Regex.Match(sql, "^BACKUP DATABASE " + Name + " TO " + Disk, RegexOptions.Singleline)).Success)
                CopyFile(DatabaseFile(NamedDatabase(m)), m.Groups[2].Value.Replace("''", "'"), true);
            else if ((m = Regex.Match(sql, "^RESTORE DATABASE " + Name + " FROM " + Disk + " WITH .*\\bREPLACE\\b", RegexOptions.Singleline)).Success)
                CopyFile(m.Groups[2].Value.Replace("''", "'"), DatabaseFile(NamedDatabase(m)), false);
            else
                throw new NotSupportedException(sql.Length > 200 ? sql.Substring(0, 200) + "..." : sql);
            Done(w, 0xFD, 0x00, 0);
        }

        void CopyFile(string from, string to, bool toDevice)
        {
            // BACKUP and RESTORE copy the database file as is, so a backup file is the .mdf itself
            // rather than SQL Server's backup format. Options after the disk name are not acted
            // on.
            try { lock (_files) File.Copy(from, to, true); }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                throw new SqlError(3201, string.Format("Cannot open backup device '{0}'.", toDevice ? to : from));
            }
        }

        void Rpc(BinaryWriter w, BinaryReader r, Session session)
        {
            string procedure = Encoding.Unicode.GetString(r.ReadBytes(2 * r.ReadUInt16()));
            r.ReadUInt16(); // option flags
            var parameters = new Dictionary<string, object>();
            while (r.BaseStream.Position < r.BaseStream.Length)
            {
                string name = Encoding.Unicode.GetString(r.ReadBytes(2 * r.ReadByte()));
                r.ReadByte(); // status flags
                parameters[name] = Value(r);
            }
            // Any database but master is taken to hold the audit procedure. The procedure records
            // its parameters as one JSON line in the database file and always returns status 0;
            // SQL Server would run the procedure's own code.
            if (session.Database == "master" || !procedure.Equals("app_leave_audit_trail", StringComparison.OrdinalIgnoreCase))
                throw new SqlError(2812, string.Format("Could not find stored procedure '{0}'.", procedure));
            string row = JsonSerializer.Serialize(new[] { "ProcName", "TimeStamp", "UserName", "Status", "TheDetails" }
                .ToDictionary(column => column, column => parameters.GetValueOrDefault("@" + column)));
            if (session.Transaction != null) session.Transaction.Add((session.Database, row));
            else AppendRow(session.Database, row);
            w.Write((byte)0x79); // RETURNSTATUS 0
            w.Write(0);
            Done(w, 0xFE, 0x00, 0);
        }

        static object Value(BinaryReader r)
        {
            // Parameters may only be 4-byte integers, DATETIMN or BIGVARCHAR; SQL Server takes
            // every TDS type.
            byte type = r.ReadByte();
            switch (type)
            {
                case 0x26: // INTN
                    r.ReadByte();
                    byte intLength = r.ReadByte();
                    return intLength == 0 ? null : intLength == 4 ? r.ReadInt32() : throw new NotSupportedException("integer of " + intLength + " bytes");
                case 0x6F: // DATETIMN
                    r.ReadByte();
                    if (r.ReadByte() == 0) return null;
                    return new DateTime(1900, 1, 1).AddDays(r.ReadInt32()).AddMilliseconds(r.ReadUInt32() * 10 / 3.0);
                case 0xA7: // BIGVARCHAR, over 8000 characters as PLP chunks
                    // The parameter's collation is skipped and the text is always decoded as code
                    // page 1252, where SQL Server uses the collation's code page.
                    ushort maxLength = r.ReadUInt16();
                    r.ReadBytes(5); // collation
                    if (maxLength != 0xFFFF)
                    {
                        ushort length = r.ReadUInt16();
                        return length == 0xFFFF ? null : VarChar.GetString(r.ReadBytes(length));
                    }
                    if (r.ReadUInt64() == ulong.MaxValue) return null;
                    var text = new MemoryStream();
                    for (uint chunk; (chunk = r.ReadUInt32()) != 0; ) text.Write(r.ReadBytes((int)chunk));
                    return VarChar.GetString(text.ToArray());
                default: throw new NotSupportedException(string.Format("parameter type 0x{0:X2}", type));
            }
        }

        // One result set of one row: int columns as INTN, the others as NVARCHAR.
        static void ResultSet(BinaryWriter w, bool last, params (string Name, object Value)[] columns)
        {
            w.Write((byte)0x81);
            w.Write((ushort)columns.Length);
            foreach ((string name, object value) in columns)
            {
                w.Write(0); // user type
                w.Write((ushort)0x0001); // nullable
                if (value is int) w.Write(new byte[] { 0x26, 4 });
                else { w.Write((byte)0xE7); w.Write((ushort)512); w.Write(Collation); }
                w.Write(Chars(name));
            }
            w.Write((byte)0xD1);
            foreach ((string _, object value) in columns)
            {
                if (value is int number) { w.Write((byte)4); w.Write(number); continue; }
                byte[] text = Encoding.Unicode.GetBytes((string)value);
                w.Write((ushort)text.Length);
                w.Write(text);
            }
            Done(w, 0xFD, (ushort)(last ? 0x10 : 0x11), 1);
        }

        static void Error(BinaryWriter w, SqlError error)
        {
            byte[] message = Encoding.Unicode.GetBytes(error.Message);
            w.Write((byte)0xAA);
            w.Write((ushort)(4 + 1 + 1 + 2 + message.Length + 1 + 1 + 4));
            w.Write(error.Number);
            w.Write((byte)1); // state
            w.Write((byte)16); // class
            w.Write((ushort)error.Message.Length);
            w.Write(message);
            w.Write((byte)0); // server name
            w.Write((byte)0); // procedure name
            w.Write(1); // line
            Done(w, 0xFD, 0x02, 0);
        }

        static void Done(BinaryWriter w, byte token, ushort status, long count)
        {
            w.Write(token);
            w.Write(status);
            w.Write((ushort)0);
            w.Write(count);
        }

        static void EnvChange(BinaryWriter w, byte type, byte[] newValue, byte[] oldValue)
        {
            w.Write((byte)0xE3);
            w.Write((ushort)(1 + newValue.Length + oldValue.Length));
            w.Write(type);
            w.Write(newValue);
            w.Write(oldValue);
        }

        static byte[] Chars(string text) => new[] { (byte)text.Length }.Concat(Encoding.Unicode.GetBytes(text)).ToArray();

        static byte[] Bytes(params byte[] value) => new[] { (byte)value.Length }.Concat(value).ToArray();

        void AppendRow(string database, string row)
        {
            lock (_files) File.AppendAllText(DatabaseFile(database), row + "\n");
        }

        // The existing database that a statement names in brackets.
        string NamedDatabase(Match m) => Existing(m.Groups[1].Value.Replace("]]", "]"));

        /// <summary>
        /// Only master is built in. tempdb, model and msdb, which SQL Server always has, exist here
        /// only if their files are in the data folder.
        /// </summary>
        bool Exists(string database) => database.Equals("master", StringComparison.OrdinalIgnoreCase) || File.Exists(DatabaseFile(database));

        string Existing(string database) => Exists(database) ? database : throw new SqlError(911, string.Format("Database '{0}' does not exist.", database));

        string DatabaseFile(string database) => Path.Combine(_dataFolder, database + ".mdf");
    }
}
