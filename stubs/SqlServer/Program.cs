// SQL Server stand-in for the tests and the example of Retail.DataAccess (these machines have no
// SQL Server). A small TDS 7.4 server: it answers PRELOGIN without encryption, logs each LOGIN7 in
// to MariaDB with the same user, password and database, and runs every SQL batch and procedure
// call there through MySqlConnector, so the SQL it takes is MariaDB's dialect. Transaction
// manager requests (a TransactionScope's local transaction) begin, commit and roll back a MariaDB
// transaction of the same connection.
// Settings (environment): SQL_HOST, SQL_PORT (127.0.0.1, 1433) and MARIADB_SERVER (MariaDB's
// socket or host, /run/mysqld/mysqld.sock).
using System.Data;
using System.Net;
using System.Net.Sockets;
using System.Text;
using MySqlConnector;

namespace SqlServerStandIn;

static class Program
{
    static void Main()
    {
        string host = Environment.GetEnvironmentVariable("SQL_HOST") ?? "127.0.0.1";
        int port = int.Parse(Environment.GetEnvironmentVariable("SQL_PORT") ?? "1433");
        string mariaDb = Environment.GetEnvironmentVariable("MARIADB_SERVER") ?? "/run/mysqld/mysqld.sock";

        TcpListener listener = new TcpListener(IPAddress.Parse(host), port);
        listener.Start();
        Console.WriteLine($"SQL Server stand-in listening on {host}:{port}, MariaDB at {mariaDb}");
        while (true)
        {
            TcpClient client = listener.AcceptTcpClient();
            new Thread(() => new TdsSession(client, mariaDb).Run()) { IsBackground = true }.Start();
        }
    }
}

/// <summary>One TDS connection and its own MariaDB connection.</summary>
sealed class TdsSession(TcpClient client, string mariaDb)
{
    const byte SqlBatch = 1, Rpc = 3, Attention = 6, TransactionManager = 14, Login7 = 16, PreLogin = 18, Reply = 4;
    const byte TokenDone = 0xFD, TokenDoneProc = 0xFE, TokenDoneInProc = 0xFF;
    const ushort DoneMore = 0x1, DoneError = 0x2, DoneCount = 0x10, DoneAttention = 0x20;
    const ushort ProcIdExecuteSql = 10;
    const ushort TmBegin = 5, TmCommit = 7, TmRollback = 8;
    static readonly string[] IsolationLevels = { null, "READ UNCOMMITTED", "READ COMMITTED", "REPEATABLE READ", "SERIALIZABLE" };
    /// <summary>
    /// Replies are always cut into packets of this fixed size; the packet size a client asks for in
    /// LOGIN7 is ignored, whereas SQL Server uses the size it agrees on.
    /// </summary>
    const int PacketSize = 4096;

    readonly NetworkStream m_Stream = client.GetStream();
    MySqlConnection m_Db;
    long m_TransactionId;

    public void Run()
    {
        try
        {
            while (ReadMessage(out byte type, out byte[] body))
            {
                switch (type)
                {
                    case PreLogin: Send(PreLoginAnswer()); break;
                    case Login7: if (!Login(body)) return; break;
                    case SqlBatch: Send(Execute(body, false)); break;
                    case Rpc: Send(Execute(body, true)); break;
                    case TransactionManager: Send(Transact(body)); break;
                    case Attention: Send(new TdsWriter().Done(TokenDone, DoneAttention, 0, 0)); break;
                    // Other message types, bulk load among them, only get an error here, while SQL
                    // Server handles them.
                    default: Send(new TdsWriter().Error(50000, "Unsupported TDS message " + type).Done(TokenDone, DoneError, 0, 0)); break;
                }
            }
        }
        catch (IOException) { }
        catch (Exception e) { Console.Error.WriteLine(e); }
        finally
        {
            m_Db?.Dispose();
            client.Dispose();
        }
    }

    /// <summary>One message: packets up to the one with the end-of-message bit; other status bits
    /// (RESETCONNECTION of a pooled connection) are ignored.</summary>
    bool ReadMessage(out byte type, out byte[] body)
    {
        MemoryStream message = new MemoryStream();
        byte[] header = new byte[8];
        type = 0;
        while (true)
        {
            if (!ReadFully(header)) { body = null; return false; }
            type = header[0];
            byte[] payload = new byte[(header[2] << 8 | header[3]) - 8];
            if (!ReadFully(payload)) { body = null; return false; }
            message.Write(payload);
            if ((header[1] & 1) != 0) break;
        }
        body = message.ToArray();
        return true;
    }

    bool ReadFully(byte[] buffer)
    {
        int read = 0;
        while (read < buffer.Length)
        {
            int n = m_Stream.Read(buffer, read, buffer.Length - read);
            if (n == 0) return false;
            read += n;
        }
        return true;
    }

    void Send(TdsWriter reply)
    {
        byte[] data = reply.ToArray();
        int offset = 0;
        byte packetId = 1;
        do
        {
            int n = Math.Min(PacketSize - 8, data.Length - offset);
            bool last = offset + n == data.Length;
            m_Stream.Write([Reply, (byte)(last ? 1 : 0), (byte)((n + 8) >> 8), (byte)(n + 8), 0, 0, packetId++, 0]);
            m_Stream.Write(data, offset, n);
            offset += n;
        } while (offset < data.Length);
    }

    /// <summary>VERSION, ENCRYPTION = NOT_SUP (so the client logs in in clear), INSTOPT, MARS off.</summary>
    static TdsWriter PreLoginAnswer()
    {
        TdsWriter w = new TdsWriter();
        byte[][] options = { [11, 0, 0, 0, 0, 0], [2], [0], [0] };
        byte[] tokens = { 0, 1, 2, 4 };
        int offset = options.Length * 5 + 1;
        for (int i = 0; i < options.Length; i++)
        {
            w.Byte(tokens[i]).Byte((byte)(offset >> 8)).Byte((byte)offset).Byte(0).Byte((byte)options[i].Length);
            offset += options[i].Length;
        }
        w.Byte(0xFF);
        foreach (byte[] option in options) w.Bytes(option);
        return w;
    }

    /// <summary>LOGIN7: the same user, password and database log in to MariaDB, which accepts or refuses.</summary>
    bool Login(byte[] body)
    {
        string user = LoginText(body, 40), database = LoginText(body, 68);
        byte[] password = body.AsSpan(BitConverter.ToUInt16(body, 44), BitConverter.ToUInt16(body, 46) * 2).ToArray();
        for (int i = 0; i < password.Length; i++)
        {
            // TDS sends each password byte with its nibbles swapped and XOR 0xA5.
            byte b = (byte)(password[i] ^ 0xA5);
            password[i] = (byte)(b << 4 | b >> 4);
        }

        try
        {
            m_Db = new MySqlConnection(new MySqlConnectionStringBuilder
            {
                Server = mariaDb,
                UserID = user,
                Password = Encoding.Unicode.GetString(password),
                Database = database,
                AllowUserVariables = true,
                Pooling = false,
            }.ConnectionString);
            m_Db.Open();
        }
        catch (MySqlException e)
        {
            Send(new TdsWriter().Error(18456, $"Login failed for user '{user}'. {e.Message}", 14).Done(TokenDone, DoneError, 0, 0));
            return false;
        }

        TdsWriter w = new TdsWriter();
        byte[] dbName = Encoding.Unicode.GetBytes(database);
        // After a login this stub sends only the database and collation ENVCHANGEs and a LOGINACK;
        // SQL Server also sends others, such as the packet size.
        w.Byte(0xE3).UShort(3 + dbName.Length).Byte(1).Byte((byte)database.Length).Bytes(dbName).Byte(0);
        w.Byte(0xE3).UShort(8).Byte(7).Byte(5).Bytes(TdsType.DefaultCollation).Byte(0);
        const string name = "SQL Server stand-in";
        w.Byte(0xAD).UShort(1 + 4 + 1 + name.Length * 2 + 4).Byte(1).Bytes([0x74, 0, 0, 4]).BVarChar(name).Bytes([11, 0, 0, 0]);
        Send(w.Done(TokenDone, 0, 0, 0));
        return true;
    }

    static string LoginText(byte[] body, int at) =>
        Encoding.Unicode.GetString(body, BitConverter.ToUInt16(body, at), BitConverter.ToUInt16(body, at + 2) * 2);

    /// <summary>SQLBatch or RPC: run on MariaDB; results, output values and errors as TDS tokens.</summary>
    TdsWriter Execute(byte[] body, bool rpc)
    {
        TdsReader r = new TdsReader(body);
        r.Skip(BitConverter.ToInt32(body, 0)); // ALL_HEADERS
        try
        {
            return rpc ? ExecuteRpc(r) : Run(new MySqlCommand(r.Unicode(r.Remaining / 2), m_Db), TokenDone, TokenDone, null);
        }
        catch (Exception e)
        {
            return new TdsWriter().Error(50000, e.Message).Done(rpc ? TokenDoneProc : TokenDone, DoneError, 0, 0);
        }
    }

    /// <summary>TM_BEGIN_XACT (with its isolation level), TM_COMMIT_XACT or TM_ROLLBACK_XACT on
    /// MariaDB, answered with the ENVCHANGE that carries the transaction's descriptor.</summary>
    TdsWriter Transact(byte[] body)
    {
        TdsReader r = new TdsReader(body);
        r.Skip(BitConverter.ToInt32(body, 0)); // ALL_HEADERS
        ushort request = r.UShort();
        TdsWriter w = new TdsWriter();
        try
        {
            if (request == TmBegin)
            {
                byte level = r.Byte();
                // Level 5, snapshot, is not in the table and leaves the session's level as it was,
                // where SQL Server would begin a snapshot transaction.
                if (level >= 1 && level < IsolationLevels.Length) Sql("SET SESSION TRANSACTION ISOLATION LEVEL " + IsolationLevels[level]);
                Sql("START TRANSACTION");
                w.Byte(0xE3).UShort(11).Byte(8).Byte(8).Long(++m_TransactionId).Byte(0);
            }
            else if (request == TmCommit || request == TmRollback)
            {
                Sql(request == TmCommit ? "COMMIT" : "ROLLBACK");
                w.Byte(0xE3).UShort(11).Byte((byte)(request == TmCommit ? 9 : 10)).Byte(0).Byte(8).Long(m_TransactionId);
            }
            else throw new NotSupportedException("Transaction manager request " + request);
            return w.Done(TokenDone, 0, 0, 0);
        }
        catch (Exception e)
        {
            return new TdsWriter().Error(50000, e.Message).Done(TokenDone, DoneError, 0, 0);
        }
    }

    void Sql(string text)
    {
        using MySqlCommand command = new MySqlCommand(text, m_Db);
        command.ExecuteNonQuery();
    }

    TdsWriter ExecuteRpc(TdsReader r)
    {
        int nameLength = r.UShort();
        int procId = nameLength == 0xFFFF ? r.UShort() : 0;
        string procName = procId == 0 ? r.Unicode(nameLength) : null;
        r.UShort(); // option flags
        List<RpcParameter> parameters = new List<RpcParameter>();
        while (r.Remaining > 0)
        {
            RpcParameter p = new RpcParameter { Name = r.Unicode(r.Byte()), Status = r.Byte() };
            p.Type = TdsType.Read(r);
            p.Value = p.Type.ReadValue(r);
            parameters.Add(p);
        }

        MySqlCommand command;
        if (procId == ProcIdExecuteSql)
        {
            // @stmt, @params (the declarations), then the values, named as they came.
            command = new MySqlCommand((string)parameters[0].Value, m_Db);
            foreach (RpcParameter p in parameters.Skip(2))
            {
                if ((p.Status & 2) != 0 && p.Value == DBNull.Value)
                    throw new InvalidOperationException($"The parameterized query '({parameters[1].Value}){parameters[0].Value}' expects the parameter '{p.Name}', which was not supplied.");
                command.Parameters.AddWithValue(p.Name, p.Value);
            }
            return Run(command, TokenDoneInProc, TokenDoneProc, null);
        }
        // Of the numbered system procedures only sp_executesql runs; SQL Server also takes others,
        // such as sp_prepare and sp_execute, which fail here.
        if (procId != 0) throw new NotSupportedException("Procedure id " + procId);

        command = new MySqlCommand(procName, m_Db) { CommandType = CommandType.StoredProcedure };
        foreach (RpcParameter p in parameters)
        {
            p.MySqlParameter = new MySqlParameter(p.Name.TrimStart('@'), p.Value)
            {
                Direction = (p.Status & 1) != 0 ? ParameterDirection.InputOutput : ParameterDirection.Input
            };
            command.Parameters.Add(p.MySqlParameter);
        }
        return Run(command, TokenDoneInProc, TokenDoneProc, parameters);
    }

    /// <summary>Every result set as COLMETADATA, ROWs and a DONE with its count; then, for a
    /// procedure, RETURNSTATUS and a RETURNVALUE for each output parameter; last the final DONE.</summary>
    static TdsWriter Run(MySqlCommand command, byte statementDone, byte finalDone, List<RpcParameter> procedureParameters)
    {
        TdsWriter w = new TdsWriter();
        int affected;
        using (command)
        using (MySqlDataReader reader = command.ExecuteReader())
        {
            do
            {
                if (reader.FieldCount == 0) continue;
                var schema = reader.GetColumnSchema();
                TdsType[] types = new TdsType[reader.FieldCount];
                w.Byte(0x81).UShort(types.Length);
                for (int i = 0; i < types.Length; i++)
                {
                    types[i] = TdsType.ForColumn(reader.GetFieldType(i), schema[i].DataTypeName, schema[i].ColumnSize, schema[i].NumericScale);
                    // Every column is described as nullable with user type 0, whatever the MariaDB
                    // column is, whereas SQL Server reports each column's real nullability.
                    w.Int(0).UShort(1); // user type; flags: nullable
                    types[i].WriteInfo(w);
                    w.BVarChar(reader.GetName(i));
                }
                long rows = 0;
                while (reader.Read())
                {
                    w.Byte(0xD1);
                    for (int i = 0; i < types.Length; i++) types[i].WriteValue(w, reader.GetValue(i));
                    rows++;
                }
                w.Done(statementDone, DoneMore | DoneCount, 0xC1, rows);
            } while (reader.NextResult());
            affected = reader.RecordsAffected;
        }

        if (procedureParameters != null)
        {
            // The return status is always 0, whereas SQL Server sends the value the procedure
            // returns.
            w.Byte(0x79).Int(0);
            for (int i = 0; i < procedureParameters.Count; i++)
            {
                RpcParameter p = procedureParameters[i];
                if ((p.Status & 1) == 0) continue;
                w.Byte(0xAC).UShort(i).BVarChar(p.Name).Byte(1).Int(0).UShort(1);
                p.Type.WriteInfo(w);
                p.Type.WriteValue(w, p.MySqlParameter.Value);
            }
        }
        return w.Done(finalDone, affected >= 0 ? DoneCount : (ushort)0, 0, Math.Max(affected, 0));
    }

    sealed class RpcParameter
    {
        public string Name;
        public byte Status;
        public TdsType Type;
        public object Value;
        public MySqlParameter MySqlParameter;
    }
}

/// <summary>Little-endian reader over a TDS message.</summary>
sealed class TdsReader(byte[] data)
{
    int m_Position;

    public int Remaining => data.Length - m_Position;
    public void Skip(int n) => m_Position += n;
    public byte Byte() => data[m_Position++];
    public ushort UShort() { ushort v = BitConverter.ToUInt16(data, m_Position); m_Position += 2; return v; }
    public byte[] Bytes(int n) { byte[] v = data.AsSpan(m_Position, n).ToArray(); m_Position += n; return v; }
    public string Unicode(int chars) => Encoding.Unicode.GetString(Bytes(chars * 2));

    /// <summary>A partially length-prefixed value: total length, then chunks up to a zero one.</summary>
    public byte[] Plp()
    {
        long total = BitConverter.ToInt64(Bytes(8));
        if (total == -1) return null;
        MemoryStream value = new MemoryStream();
        for (int n = BitConverter.ToInt32(Bytes(4)); n != 0; n = BitConverter.ToInt32(Bytes(4)))
            value.Write(Bytes(n));
        return value.ToArray();
    }
}

/// <summary>Little-endian writer of TDS tokens.</summary>
sealed class TdsWriter
{
    readonly MemoryStream m_Data = new MemoryStream();

    public TdsWriter Byte(byte v) { m_Data.WriteByte(v); return this; }
    public TdsWriter Bytes(byte[] v) { m_Data.Write(v); return this; }
    public TdsWriter UShort(int v) => Bytes(BitConverter.GetBytes((ushort)v));
    public TdsWriter Int(int v) => Bytes(BitConverter.GetBytes(v));
    public TdsWriter Long(long v) => Bytes(BitConverter.GetBytes(v));
    public TdsWriter BVarChar(string v) => Byte((byte)v.Length).Bytes(Encoding.Unicode.GetBytes(v));
    public byte[] ToArray() => m_Data.ToArray();

    public TdsWriter Done(byte token, ushort status, ushort command, long count) => Byte(token).UShort(status).UShort(command).Long(count);

    public TdsWriter Error(int number, string message, byte severity = 16)
    {
        const string server = "SQL Server stand-in";
        Byte(0xAA).UShort(4 + 1 + 1 + 2 + message.Length * 2 + 1 + server.Length * 2 + 1 + 4);
        Int(number).Byte(1).Byte(severity).UShort(message.Length).Bytes(Encoding.Unicode.GetBytes(message));
        return BVarChar(server).Byte(0).Int(1);
    }
}
