// One client connection: TDS login and requests, executed on its own PostgreSQL connection.
using System.Data;
using System.Globalization;
using System.Net.Sockets;
using Npgsql;
using Npgsql.PostgresTypes;
using Npgsql.Schema;
using NpgsqlTypes;

namespace SqlServerStandIn;

/// <summary>A value for an @name placeholder.</summary>
sealed record SqlArg(string Name, object? Value);

/// <summary>An RPC parameter as sent by the client.</summary>
sealed class Param
{
    public string Name = "";      // as sent, with its @
    public byte Status;
    public TdsType Type = null!;
    public object? Value;
    public int Ordinal;
    public object? OutValue;      // set when the call returns a value for it
    public bool HasOut;
    public bool Output => (Status & 0x01) != 0;   // fByRefValue
    public bool Default => (Status & 0x02) != 0;  // fDefaultValue: C# null, leave out so the default applies
    public string Key => Name.TrimStart('@');
}

sealed partial class Session(TcpClient client, string pgConnectionString)
{
    const byte MsgBatch = 0x01, MsgRpc = 0x03, MsgAttention = 0x06, MsgBulk = 0x07, MsgTransMgr = 0x0E, MsgLogin = 0x10, MsgPreLogin = 0x12, MsgReply = 0x04;

    TdsIO _io = null!;
    NpgsqlConnection? _pg;
    NpgsqlTransaction? _tx;       // the client's transaction, begun by a transaction manager request
    long _txId;
    int _packetSize = 4096;
    bool _fmtOnly, _browse;
    string? _bulkTable;
    bool _bulkKeepNulls;
    TokenWriter? _w;
    readonly System.Collections.Concurrent.BlockingCollection<(byte Type, byte Status, byte[] Data)> _queue = new();
    volatile bool _attention;
    volatile NpgsqlCommand? _current;  // the command running now, for cancellation
    int _attentionsAcked;

    NpgsqlConnection Pg => _pg ?? throw new InvalidOperationException("not logged in");

    public void Run()
    {
        try
        {
            using (client)
            {
                client.NoDelay = true;
                _io = new TdsIO(client.GetStream());
                var reader = new Thread(ReadLoop) { IsBackground = true };
                reader.Start();
                foreach (var msg in _queue.GetConsumingEnumerable()) Handle(msg.Type, msg.Status, msg.Data);
            }
        }
        catch (IOException) { }
        catch (SocketException) { }
        catch (Exception e) { Console.Error.WriteLine($"connection error: {e}"); }
        finally { _pg?.Dispose(); }
    }

    /// <summary>Reads requests on its own thread, so that an attention (cancel) can stop a running command.</summary>
    void ReadLoop()
    {
        try
        {
            while (_io.Read() is { } msg)
            {
                if (msg.Type == MsgAttention)
                {
                    _attention = true;
                    try { _current?.Cancel(); } catch (Exception) { }
                }
                _queue.Add(msg);
            }
        }
        catch (Exception) { }
        finally
        {
            _queue.CompleteAdding();
            try { _current?.Cancel(); } catch (Exception) { } // client gone: stop its query
        }
    }

    void Handle(byte type, byte status, byte[] data)
    {
        if (type == MsgAttention)
        {   // acknowledged already if it arrived while its request ran
            if (_attentionsAcked > 0) { _attentionsAcked--; return; }
            _attention = false;
            var ack = new TokenWriter();
            ack.DoneToken(TokenWriter.Done, TokenWriter.DoneAttn);
            _io.Send(MsgReply, ack.ToArray(), _packetSize);
            return;
        }
        if ((status & (TdsIO.StatusReset | TdsIO.StatusResetSkipTran)) != 0) Reset();
        if (type == MsgPreLogin) { _io.Send(MsgReply, PreLoginReply(), _packetSize); return; }
        var w = _w = new TokenWriter();
        switch (type)
        {
            case MsgLogin: Login(data, w); break;
            case MsgBatch: Guard(w, TokenWriter.Done, () => Batch(data, w)); break;
            case MsgRpc: Guard(w, TokenWriter.DoneProc, () => Rpc(data, w)); break;
            case MsgBulk: Guard(w, TokenWriter.Done, () => BulkLoad(data, w)); break;
            case MsgTransMgr: Guard(w, TokenWriter.Done, () => TransactionRequest(data, w)); break;
            default: Guard(w, TokenWriter.Done, () => throw new NotSupportedException($"TDS message type {type} is not supported")); break;
        }
        w.FinishDone();
        _w = null;
        _current = null;
        if (_attention)
        {   // cancelled while running: the reply is just the attention acknowledgement
            _attention = false;
            _attentionsAcked++;
            w = new TokenWriter();
            w.DoneToken(TokenWriter.Done, TokenWriter.DoneAttn);
        }
        _io.Send(MsgReply, w.ToArray(), _packetSize);
    }

    /// <summary>Pooled connection reuse: forget the session's modes.</summary>
    void Reset()
    {
        // Unlike SQL Server's connection reset, temporary tables and other SET options are kept.
        _fmtOnly = _browse = false;
        _bulkTable = null;
    }

    /// <summary>Begins, commits or rolls back the client's transaction, and tells the client its descriptor.
    /// A statement that fails inside it leaves it aborted, as XACT_ABORT would, until the client rolls back.</summary>
    void TransactionRequest(byte[] d, TokenWriter w)
    {
        var r = new TdsReader(d);
        r.SkipAllHeaders();
        ushort request = r.U16();
        if (request == 5) // TM_BEGIN_XACT
        {
            _tx = Pg.BeginTransaction();
            w.EnvBytes(8, BitConverter.GetBytes(++_txId), []);
            return;
        }
        // Only begin, commit and rollback are handled; SQL Server also handles save points and
        // distributed transaction requests, which throw here.
        if (request != 7 && request != 8) throw new NotSupportedException($"transaction request {request} is not supported");
        var tx = _tx ?? throw new InvalidOperationException("no transaction is open");
        _tx = null;
        using (tx)
        {
            if (request == 7) tx.Commit(); else tx.Rollback(); // TM_COMMIT_XACT, TM_ROLLBACK_XACT
        }
        w.EnvBytes((byte)(request == 7 ? 9 : 10), [], BitConverter.GetBytes(_txId));
    }

    /// <summary>Runs a request; an exception becomes an ERROR token and a DONE with the error flag.</summary>
    void Guard(TokenWriter w, byte doneToken, Action a)
    {
        try
        {
            a();
            if (!w.HasDone) w.DoneToken(doneToken, 0);
        }
        catch (Exception e) when (e is not IOException)
        {
            WriteError(w, e);
            w.DoneToken(doneToken, TokenWriter.DoneError);
        }
    }

    void WriteError(TokenWriter w, Exception e)
    {
        string msg = e is PostgresException pe ? pe.MessageText : e.Message;
        Console.Error.WriteLine($"error: {msg}");
        if (e is not (NpgsqlException or NotSupportedException or KeyNotFoundException or OperationCanceledException))
            Console.Error.WriteLine(e);
        // Every error goes out as number 50000, class 16, unlike SQL Server, which sends each
        // error's own number, state and severity.
        w.Message(TokenWriter.Error, 50000, 16, msg);
        if (_pg == null || _pg.State != ConnectionState.Open)
            try { Reconnect(); } catch (Exception re) { Console.Error.WriteLine($"reconnect failed: {re.Message}"); }
    }

    void Reconnect()
    {
        try { _pg?.Dispose(); } catch (Exception) { }
        _pg = new NpgsqlConnection(pgConnectionString);
        _pg.Notice += (_, e) => _w?.Message(TokenWriter.Info, 0, 0, e.Notice.MessageText);
        _pg.Open();
    }

    /// <summary>
    /// Encryption is always answered as not supported, unlike SQL Server, which can negotiate TLS.
    /// </summary>
    static byte[] PreLoginReply()
    {
        // option, offset and length (big-endian) for VERSION, ENCRYPTION, INSTOPT, MARS; then the data
        byte[][] data = { new byte[] { 13, 0, 0x07, 0xD0, 0, 0 }, new byte[] { 2 /* ENCRYPT_NOT_SUP */ }, new byte[] { 0 }, new byte[] { 0 } };
        byte[] ids = { 0, 1, 2, 4 };
        var ms = new MemoryStream();
        int offset = ids.Length * 5 + 1;
        for (int i = 0; i < ids.Length; i++)
        {
            ms.WriteByte(ids[i]);
            ms.WriteByte((byte)(offset >> 8)); ms.WriteByte((byte)offset);
            ms.WriteByte(0); ms.WriteByte((byte)data[i].Length);
            offset += data[i].Length;
        }
        ms.WriteByte(0xFF);
        foreach (var d in data) ms.Write(d);
        return ms.ToArray();
    }

    void Login(byte[] d, TokenWriter w)
    {
        int size = BitConverter.ToInt32(d, 8);
        _packetSize = size is >= 512 and <= 32767 ? size : 4096;
        int dbOff = BitConverter.ToUInt16(d, 68), dbLen = BitConverter.ToUInt16(d, 70);
        // The requested database is only echoed back in the ENVCHANGE, and the PostgreSQL
        // connection stays on its connection string's database, unlike SQL Server, which switches
        // to it.
        string db = dbLen > 0 ? System.Text.Encoding.Unicode.GetString(d, dbOff, dbLen * 2) : "master";
        // The login's user name and password are not checked, so any login succeeds while
        // PostgreSQL can be reached, unlike SQL Server, which authenticates it.
        try { Reconnect(); }
        catch (Exception e)
        {
            Console.Error.WriteLine($"login: cannot open PostgreSQL: {e.Message}");
            w.Message(TokenWriter.Error, 18456, 14, "Login failed: PostgreSQL: " + e.Message);
            w.DoneToken(TokenWriter.Done, TokenWriter.DoneError);
            return;
        }
        w.EnvString(1, db, "master");
        w.EnvBytes(7, TdsType.DefaultCollation, Array.Empty<byte>());
        w.EnvString(2, "us_english", "");
        w.Sized(TokenWriter.LoginAck, () =>
        {
            w.U8(1);                                  // interface: T-SQL
            w.Bytes(new byte[] { 0x74, 0, 0, 0x04 }); // TDS 7.4
            w.BVarChar("Microsoft SQL Server");
            w.Bytes(new byte[] { 13, 0, 0x07, 0xD0 }); // 13.0.2000
        });
        w.EnvString(4, _packetSize.ToString(CultureInfo.InvariantCulture), "4096");
        w.DoneToken(TokenWriter.Done, 0);
    }

    void Batch(byte[] d, TokenWriter w)
    {
        var r = new TdsReader(d);
        r.SkipAllHeaders();
        RunText(r.Rest(), new Dictionary<string, Param>(StringComparer.OrdinalIgnoreCase), w, TokenWriter.Done);
    }

    /// <summary>Runs each statement of a T-SQL batch (or sp_executesql statement) with the given parameters.</summary>
    void RunText(string text, Dictionary<string, Param> prms, TokenWriter w, byte doneToken)
    {
        foreach (var stmt in SqlText.Split(text))
        {
            if (SqlText.IsSetOption(stmt, out var option, out bool on))
            {
                if (option == "FMTONLY") _fmtOnly = on;
                else if (option == "NO_BROWSETABLE") _browse = on;
                continue; // other T-SQL session options have no PostgreSQL meaning
            }
            if (SqlText.IsInsertBulk(stmt, out var table, out bool keepNulls))
            {
                _bulkTable = table; _bulkKeepNulls = keepNulls;
                w.DoneToken(doneToken, TokenWriter.DoneMore);
                continue;
            }
            if (stmt.StartsWith("exec", StringComparison.OrdinalIgnoreCase) && SqlText.ParseExec(stmt) is { } exec)
            {
                RunExec(exec, prms, w, doneToken);
                continue;
            }
            var sql = SqlText.Translate(stmt);
            var args = SqlText.ParamRefs(sql).Where(prms.ContainsKey).Select(n => new SqlArg(n, prms[n].Value));
            RunSql(sql, args.ToList(), w, doneToken);
        }
    }

    /// <summary>A parameter value as untyped text, so that PostgreSQL gives it the type of the column or
    /// argument it meets.</summary>
    static NpgsqlParameter PgParam(string name, object? value) =>
        new(name, NpgsqlDbType.Unknown) { Value = value is null ? DBNull.Value : Conv.ToText(value) };

    /// <summary>Runs one statement on PostgreSQL and writes its result sets and DONE tokens.</summary>
    void RunSql(string sql, IReadOnlyList<SqlArg> args, TokenWriter w, byte doneToken)
    {
        using var cmd = _current = new NpgsqlCommand(sql, Pg);
        foreach (var a in args) cmd.Parameters.Add(PgParam(a.Name, a.Value));
        var behavior = _fmtOnly ? CommandBehavior.SchemaOnly | CommandBehavior.KeyInfo
            : _browse ? CommandBehavior.KeyInfo : CommandBehavior.Default;
        Protected(w, () =>
        {
            bool sent = false;
            int affected;
            using (var r = cmd.ExecuteReader(behavior))
            {
                do { if (r.FieldCount > 0) sent |= SendResult(r, w, doneToken); } while (r.NextResult());
                r.Close();
                affected = r.RecordsAffected;
            }
            if (sent) return;
            ushort command = CommandOf(sql);
            if (!_fmtOnly && affected >= 0 && command != TokenWriter.CmdSelect)
                w.DoneToken(doneToken, TokenWriter.DoneMore | TokenWriter.DoneCount, command, affected);
            else w.DoneToken(doneToken, TokenWriter.DoneMore);
        });
    }

    static ushort CommandOf(string sql)
    {
        var word = new string(sql.TrimStart().TakeWhile(char.IsLetter).ToArray()).ToUpperInvariant();
        return word switch
        {
            "INSERT" or "COPY" => TokenWriter.CmdInsert, "UPDATE" or "MERGE" => TokenWriter.CmdUpdate,
            "DELETE" => TokenWriter.CmdDelete, _ => TokenWriter.CmdSelect
        };
    }

    /// <summary>Runs a; if it fails, its partial output is discarded.</summary>
    void Protected(TokenWriter w, Action a)
    {
        long mark = w.Length;
        try { a(); }
        catch { w.Truncate(mark); throw; }
    }

    sealed record OutCol(int Ordinal, NpgsqlDbColumn Schema, uint Oid);

    /// <summary>Writes one PostgreSQL result set (COLMETADATA, browse-mode TABNAME/COLINFO, ROWs, DONE).
    /// Returns false when it has no columns to show (a function returning void).</summary>
    bool SendResult(NpgsqlDataReader r, TokenWriter w, byte doneToken)
    {
        var schema = r.GetColumnSchema();
        var cols = new List<OutCol>();
        for (int i = 0; i < schema.Count; i++)
        {
            PostgresType? pt = schema[i].PostgresType;
            while (pt is PostgresDomainType dom) pt = dom.BaseType;
            uint oid = pt?.OID ?? schema[i].TypeOID;
            if (oid != 2278) cols.Add(new OutCol(i, schema[i], oid)); // 2278 = void
        }
        var rows = new List<object?[]>();
        while (r.Read())
        {
            var row = new object?[cols.Count];
            for (int c = 0; c < cols.Count; c++) row[c] = ReadValue(r, cols[c].Ordinal, cols[c].Oid);
            rows.Add(row);
        }
        if (cols.Count == 0) return false;

        bool keyInfo = _fmtOnly || _browse;
        var types = new TdsType[cols.Count];
        var flags = new ushort[cols.Count];
        for (int c = 0; c < cols.Count; c++)
        {
            var s = cols[c].Schema;
            bool nullable = !(keyInfo && s.AllowDBNull == false && rows.All(row => row[c] != null));
            var t = TypeFor(cols[c].Oid, s, rows, c);
            types[c] = nullable ? t : t.NotNull();
            // usUpdateable 2 ("unknown") is what SqlClient reads as writable (it masks the flags with 0x0B)
            int updatable = (keyInfo ? s.BaseTableName != null && s.IsReadOnly != true : s.TableOID != 0) ? 2 : 0;
            flags[c] = (ushort)((nullable ? 0x01 : 0) | updatable << 2 | (s.IsIdentity == true || s.IsAutoIncrement == true ? 0x10 : 0));
        }

        w.U8(TokenWriter.ColMetadata);
        w.U16(cols.Count);
        for (int c = 0; c < cols.Count; c++)
        {
            w.I32(0); w.U16(flags[c]); w.TypeInfo(types[c]);
            string name = r.GetName(cols[c].Ordinal);
            w.BVarChar(name is "?column?" ? "" : name);
        }
        if (_browse) WriteBrowseInfo(w, cols);
        foreach (var row in rows)
        {
            w.U8(TokenWriter.Row);
            for (int c = 0; c < cols.Count; c++) w.Value(types[c], row[c]);
        }
        ushort count = _fmtOnly ? (ushort)0 : TokenWriter.DoneCount;
        w.DoneToken(doneToken, (ushort)(TokenWriter.DoneMore | count), TokenWriter.CmdSelect, rows.Count);
        return true;
    }

    /// <summary>TABNAME and COLINFO: base table, base column, key and expression flags (browse mode).</summary>
    static void WriteBrowseInfo(TokenWriter w, List<OutCol> cols)
    {
        var tables = cols.Where(c => c.Schema.BaseTableName != null)
            .Select(c => (c.Schema.BaseSchemaName ?? "", c.Schema.BaseTableName!)).Distinct().ToList();
        w.Sized(TokenWriter.TabName, () =>
        {
            foreach (var (schema, table) in tables) { w.U8(2); w.UsVarChar(schema); w.UsVarChar(table); }
        });
        w.Sized(TokenWriter.ColInfo, () =>
        {
            for (int c = 0; c < cols.Count; c++)
            {
                var s = cols[c].Schema;
                int table = s.BaseTableName == null ? 0 : tables.IndexOf((s.BaseSchemaName ?? "", s.BaseTableName)) + 1;
                bool different = s.BaseColumnName != null && s.BaseColumnName != s.ColumnName;
                w.U8(c + 1); w.U8(table);
                w.U8((table == 0 ? 0x04 : 0) | (s.IsKey == true ? 0x08 : 0) | (different ? 0x20 : 0));
                if (different) w.BVarChar(s.BaseColumnName!);
            }
        });
    }

    static object? ReadValue(NpgsqlDataReader r, int i, uint oid)
    {
        if (r.IsDBNull(i)) return null;
        var v = r.GetValue(i);
        if (oid == 1184 && v is DateTime dt) return dt.ToLocalTime(); // timestamptz
        return v;
    }

    /// <summary>The TDS type for a PostgreSQL column.</summary>
    static TdsType TypeFor(uint oid, NpgsqlDbColumn s, List<object?[]> rows, int c)
    {
        switch (oid)
        {
            case 16: return new TdsType { Type = T.BitN, Len = 1 };
            case 21: return TdsType.IntN(2);
            case 23: return TdsType.IntN(4);
            case 20 or 26: return TdsType.IntN(8);
            case 700: return new TdsType { Type = T.FltN, Len = 4 };
            case 701: return new TdsType { Type = T.FltN, Len = 8 };
            case 790: return new TdsType { Type = T.DecimalN, Len = 17, Precision = 38, Scale = 4 }; // money
            case 1700:
                int scale = s.NumericScale is int sc and >= 0 ? sc
                    : rows.Count == 0 ? 18
                    : rows.Select(row => row[c] is decimal d ? (decimal.GetBits(d)[3] >> 16) & 0xFF : 0).DefaultIfEmpty(0).Max();
                return new TdsType { Type = T.DecimalN, Len = 17, Precision = 38, Scale = (byte)Math.Min(scale, 38) };
            case 1082: return new TdsType { Type = T.Date, Len = 3 };
            case 1083: return new TdsType { Type = T.Time, Scale = 7 };
            case 1114 or 1184: return new TdsType { Type = T.DateTime2, Scale = 7 };
            case 2950: return new TdsType { Type = T.Guid, Len = 16 };
            case 17: return new TdsType { Type = T.BigVarBinary, Len = 0xFFFF };
            case 19: return TdsType.NVarChar(64);
            case 1043 or 1042 when s.ColumnSize is int n and > 0 and <= 4000: return TdsType.NVarChar(n);
            default: return TdsType.NVarChar(int.MaxValue); // text and anything else: nvarchar(max)
        }
    }
}
