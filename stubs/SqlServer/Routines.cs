// RPC requests, stored procedure calls (PostgreSQL functions and procedures) and bulk load.
using Npgsql;

namespace SqlServerStandIn;

/// <summary>One argument of a routine call: T-SQL name (null when positional), value or literal SQL.</summary>
sealed class CallArg
{
    public string? Name;
    public string? Literal;       // SQL text of a literal written in an EXEC statement
    public object? Value;
    public bool Default;          // leave out: the routine's default applies
    public Param? OutTarget;      // client parameter that receives an INOUT/OUT value
}

sealed partial class Session
{
    void Rpc(byte[] d, TokenWriter w)
    {
        var r = new TdsReader(d);
        r.SkipAllHeaders();
        while (!r.End)
        {
            string? name = null;
            int procId = 0, len = r.U16();
            if (len == 0xFFFF) procId = r.U16(); else name = r.Chars(len);
            r.U16(); // option flags
            var ps = new List<Param>();
            while (!r.End && r.Peek() is not (0xFF or 0xFE))
            {
                var p = new Param { Ordinal = ps.Count, Name = r.BVarChar(), Status = r.U8() };
                p.Type = r.TypeInfo(false);
                p.Value = r.Value(p.Type);
                ps.Add(p);
            }
            ushort more = 0;
            if (!r.End) { r.U8(); more = TokenWriter.DoneMore; }
            try
            {
                RunRpc(name, procId, ps, w);
                // The return status is always 0, unlike SQL Server, which sends the value the
                // procedure returns.
                w.U8(TokenWriter.ReturnStatus); w.I32(0);
                foreach (var p in ps.Where(p => p.Output))
                {
                    w.U8(TokenWriter.ReturnValue);
                    w.U16(p.Ordinal); w.BVarChar(p.Name); w.U8(1); w.I32(0); w.U16(0);
                    w.TypeInfo(p.Type);
                    w.Value(p.Type, p.HasOut ? p.OutValue : p.Value);
                }
                w.DoneToken(TokenWriter.DoneProc, more);
            }
            catch (Exception e) when (e is not IOException)
            {
                WriteError(w, e);
                w.DoneToken(TokenWriter.DoneProc, (ushort)(TokenWriter.DoneError | more));
            }
        }
    }

    void RunRpc(string? name, int procId, List<Param> ps, TokenWriter w)
    {
        // SET options inside sp_executesql last only for that call, as in SQL Server
        var modes = (_fmtOnly, _browse);
        try { RunRpcCall(name, procId, ps, w); }
        finally { (_fmtOnly, _browse) = modes; }
    }

    void RunRpcCall(string? name, int procId, List<Param> ps, TokenWriter w)
    {
        string proc = name == null ? "" : SqlText.NameParts(name)[^1].ToLowerInvariant();
        const byte inProc = TokenWriter.DoneInProc;
        // Only procedure id 10 (sp_executesql) is handled here; SQL Server also accepts other ids
        // such as sp_prepare and sp_execute, which throw here.
        if (procId == 10 || proc == "sp_executesql")
            RunText(Conv.ToText(ps[0].Value ?? ""), Named(ps.Skip(2)), w, inProc);
        else if (name == null)
            throw new NotSupportedException($"RPC procedure id {procId} is not supported");
        else
        {
            var args = ps.Select(p => new CallArg
            {
                Name = p.Key, Value = p.Value, Default = p.Default && !p.Output, OutTarget = p.Output ? p : null
            }).ToList();
            CallRoutine(name, args, w, inProc);
        }
    }

    static Dictionary<string, Param> Named(IEnumerable<Param> ps)
    {
        var d = new Dictionary<string, Param>(StringComparer.OrdinalIgnoreCase);
        foreach (var p in ps) d[p.Key] = p;
        return d;
    }

    /// <summary>EXEC name arg, ... inside a batch: the same call as an RPC, arguments by position or name.</summary>
    void RunExec(ExecStatement e, Dictionary<string, Param> prms, TokenWriter w, byte doneToken)
    {
        var args = new List<CallArg>();
        foreach (var a in e.Args)
        {
            var arg = new CallArg { Name = a.Name };
            if (a.Value.StartsWith('@') && prms.TryGetValue(a.Value[1..], out var p))
            {
                arg.Value = p.Value;
                if (a.Output && p.Output) arg.OutTarget = p;
            }
            else if (a.Value.Equals("DEFAULT", StringComparison.OrdinalIgnoreCase)) arg.Default = true;
            else if (a.Value.StartsWith('@')) throw new KeyNotFoundException($"Must declare the scalar variable \"{a.Value}\".");
            else arg.Literal = SqlText.Translate(a.Value);
            args.Add(arg);
        }
        CallRoutine(e.Name, args, w, doneToken);
    }

    sealed record Routine(string Kind, string[] ArgNames, string[] ArgModes);

    Routine? LookupRoutine(string schema, string name)
    {
        using var cmd = new NpgsqlCommand(
            "SELECT p.prokind::text, coalesce(p.proargnames, '{}'::text[]), coalesce(p.proargmodes::text[], '{}'::text[]), p.pronargs " +
            "FROM pg_proc p JOIN pg_namespace n ON n.oid = p.pronamespace " +
            "WHERE n.nspname = @s AND p.proname = @n ORDER BY p.pronargs DESC LIMIT 1", Pg);
        cmd.Parameters.AddWithValue("s", schema);
        cmd.Parameters.AddWithValue("n", name);
        using var r = cmd.ExecuteReader();
        if (!r.Read()) return null;
        var names = r.GetFieldValue<string[]>(1);
        var modes = r.GetFieldValue<string[]>(2);
        int n = Math.Max(names.Length, r.GetInt16(3));
        if (modes.Length == 0) modes = Enumerable.Repeat("i", n).ToArray();
        if (names.Length < modes.Length) names = names.Concat(Enumerable.Repeat("", modes.Length - names.Length)).ToArray();
        return new Routine(r.GetString(0), names, modes);
    }

    /// <summary>Calls dbo.name (lower-cased) in PostgreSQL: a function as SELECT * FROM f(arg => value, ...),
    /// a procedure as CALL p(...) in a transaction, its refcursor results fetched as result sets and its
    /// other INOUT/OUT values handed back to the client's output parameters.</summary>
    void CallRoutine(string rawName, List<CallArg> args, TokenWriter w, byte doneToken)
    {
        var parts = SqlText.NameParts(rawName);
        string name = parts[^1].ToLowerInvariant();
        string schema = parts.Length >= 2 && parts[^2].Length > 0 ? parts[^2].ToLowerInvariant() : "dbo";
        if (name is "sp_tablecollations_100" or "sp_tablecollations_90") { TableCollations(args, w, doneToken); return; }

        var routine = LookupRoutine(schema, name)
            ?? throw new KeyNotFoundException($"Could not find stored procedure '{rawName}'.");
        bool isProc = routine.Kind == "p";
        // arguments a call passes: IN, INOUT, VARIADIC, and for procedures OUT as well
        var callable = Enumerable.Range(0, routine.ArgModes.Length)
            .Where(i => routine.ArgModes[i] is "i" or "b" or "v" || (isProc && routine.ArgModes[i] == "o")).ToList();
        bool named = callable.All(i => routine.ArgNames[i].Length > 0);

        var list = new List<string>();
        var ps = new List<SqlArg>();
        var given = new HashSet<int>();
        var outTargets = new Dictionary<string, Param>(StringComparer.OrdinalIgnoreCase);
        for (int k = 0; k < args.Count; k++)
        {
            var a = args[k];
            int idx = a.Name == null ? (k < callable.Count ? callable[k] : -1)
                : named ? callable.FirstOrDefault(i => Matches(routine.ArgNames[i], a.Name), -1) : (k < callable.Count ? callable[k] : -1);
            if (idx < 0)
            {
                if (a.Default || a.OutTarget != null) continue;
                throw new KeyNotFoundException($"Procedure or function '{rawName}' has no parameter named '@{a.Name ?? (k + 1).ToString()}'.");
            }
            if (a.OutTarget != null) outTargets[routine.ArgNames[idx]] = a.OutTarget;
            if (a.Default) continue;
            given.Add(idx);
            string value = a.Literal ?? "@p" + ps.Count;
            if (a.Literal == null) ps.Add(new SqlArg("p" + ps.Count, a.Value));
            list.Add(named ? $"{Quote(routine.ArgNames[idx])} => {value}" : value);
        }
        if (isProc && named) // every INOUT/OUT argument not sent gets NULL
            foreach (int i in callable.Where(i => routine.ArgModes[i] is "o" or "b" && !given.Contains(i)))
                list.Add($"{Quote(routine.ArgNames[i])} => NULL");
        else if (isProc) // by position: trailing INOUT/OUT arguments
            foreach (int i in callable.Skip(list.Count).TakeWhile(i => routine.ArgModes[i] is "o" or "b"))
                list.Add("NULL");

        string target = $"{Quote(schema)}.{Quote(name)}({string.Join(", ", list)})";
        if (!isProc) { RunSql("SELECT * FROM " + target, ps, w, doneToken); return; }
        if (_fmtOnly) return; // format-only: a procedure's results are unknown without running it
        InTransaction(w, () =>
        {
            var cursors = new List<string>();
            using (var cmd = _current = new NpgsqlCommand("CALL " + target, Pg))
            {
                foreach (var a in ps) cmd.Parameters.Add(PgParam(a.Name, a.Value));
                using var r = cmd.ExecuteReader();
                if (r.Read())
                    for (int i = 0; i < r.FieldCount; i++)
                    {
                        if (r.GetDataTypeName(i) == "refcursor") { if (!r.IsDBNull(i)) cursors.Add(r.GetString(i)); }
                        else if (outTargets.TryGetValue(r.GetName(i), out var p))
                        { p.OutValue = r.IsDBNull(i) ? null : r.GetValue(i); p.HasOut = true; }
                    }
            }
            foreach (var c in cursors) RunSql($"FETCH ALL FROM {Quote(c)}", [], w, doneToken);
        });
    }

    static bool Matches(string pgName, string tsqlName)
    {
        string n = tsqlName.ToLowerInvariant();
        return pgName == n || pgName == "p_" + n || pgName == "_" + n;
    }

    static string Quote(string ident) => "\"" + ident.Replace("\"", "\"\"") + "\"";

    /// <summary>Runs a in a transaction of its own, or in the client's where one is open; if it fails, its
    /// partial output is discarded.</summary>
    void InTransaction(TokenWriter w, Action a)
    {
        long mark = w.Length;
        using var tx = _tx == null ? Pg.BeginTransaction() : null;
        try { a(); tx?.Commit(); }
        catch
        {
            w.Truncate(mark);
            try { tx?.Rollback(); } catch (Exception) { }
            throw;
        }
    }

    /// <summary>sp_tablecollations_100 N'schema.table' (asked by SqlBulkCopy): the table's columns from the
    /// catalog; collations are left NULL.</summary>
    void TableCollations(List<CallArg> args, TokenWriter w, byte doneToken)
    {
        string arg = args.Count == 0 ? "" : args[0].Literal != null ? args[0].Literal!.Trim().Trim('\'') : Conv.ToText(args[0].Value ?? "");
        string table = string.Join(".", SqlText.NameParts(arg.Replace("''", "'")).Where(p => p.Length > 0));
        RunSql("SELECT a.attnum::int AS colid, a.attname::text AS name, NULL::text AS tds_collation_100, NULL::text AS collation_name " +
               "FROM pg_attribute a WHERE a.attrelid = to_regclass(@t) AND a.attnum > 0 AND NOT a.attisdropped ORDER BY a.attnum",
            [new SqlArg("t", table)], w, doneToken);
    }

    /// <summary>BULK LOAD message after "insert bulk": COLMETADATA, ROWs and DONE; the rows go into the table
    /// with parameterized INSERTs in one transaction.</summary>
    void BulkLoad(byte[] d, TokenWriter w)
    {
        string table = _bulkTable ?? throw new InvalidOperationException("bulk load without insert bulk");
        var r = new TdsReader(d);
        var names = new List<string>();
        var types = new List<TdsType>();
        bool identity = false; // KeepIdentity: the client sends the identity column too
        var rows = new List<object?[]>();
        while (!r.End)
        {
            byte token = r.U8();
            if (token == TokenWriter.ColMetadata)
            {
                int n = r.U16();
                if (n == 0xFFFF) continue;
                for (int i = 0; i < n; i++)
                {
                    r.U32();
                    identity |= (r.U16() & 0x10) != 0;
                    types.Add(r.TypeInfo(true));
                    names.Add(r.BVarChar());
                }
            }
            else if (token == TokenWriter.Row)
            {
                var row = new object?[types.Count];
                for (int i = 0; i < row.Length; i++) row[i] = r.Value(types[i], bulkRow: true);
                rows.Add(row);
            }
            else if (token == TokenWriter.Done) r.Pos += 12;
            else throw new NotSupportedException($"unexpected token 0x{token:X2} in bulk load");
        }
        if (rows.Count > 0 && names.Count > 0)
            InTransaction(w, () =>
            {
                string columns = string.Join(", ", names.Select(Quote));
                int perStatement = Math.Max(1, Math.Min(1000, 30000 / names.Count));
                for (int start = 0; start < rows.Count; start += perStatement)
                {
                    using var cmd = new NpgsqlCommand { Connection = Pg };
                    var values = new List<string>();
                    foreach (var row in rows.Skip(start).Take(perStatement))
                    {
                        var cells = new List<string>();
                        foreach (var v in row)
                        {
                            if (v == null && !_bulkKeepNulls) { cells.Add("DEFAULT"); continue; }
                            cells.Add("@b" + cmd.Parameters.Count);
                            cmd.Parameters.Add(PgParam("b" + cmd.Parameters.Count, v));
                        }
                        values.Add("(" + string.Join(", ", cells) + ")");
                    }
                    cmd.CommandText = $"INSERT INTO {table} ({columns}) {(identity ? "OVERRIDING SYSTEM VALUE " : "")}VALUES {string.Join(", ", values)}";
                    cmd.ExecuteNonQuery();
                }
            });
        w.DoneToken(TokenWriter.Done, TokenWriter.DoneCount, TokenWriter.CmdInsert, rows.Count);
    }

}
