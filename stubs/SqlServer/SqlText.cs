// T-SQL text handling: splitting batches into statements and rewriting T-SQL syntax for PostgreSQL.
using System.Text;
using System.Text.RegularExpressions;

namespace SqlServerStandIn;

/// <summary>An EXEC statement: routine name and its arguments as written.</summary>
sealed record ExecStatement(string Name, List<ExecArg> Args);

/// <summary>One EXEC argument: optional @name =, the value text, and the OUTPUT keyword.</summary>
sealed record ExecArg(string? Name, string Value, bool Output);

static partial class SqlText
{
    /// <summary>Copy of the text with the insides of literals, quoted names and comments blanked, so
    /// keyword searches cannot match there.</summary>
    public static string Mask(string s)
    {
        var m = s.ToCharArray();
        int i = 0;
        while (i < s.Length)
        {
            char c = s[i];
            int end, from, to; // blank m[from..to)
            if (c == '\'' || c == '"') { end = Closing(s, i, c); from = i + 1; to = end - 1; }
            else if (c == '-' && At(s, i + 1) == '-')
            { end = s.IndexOf('\n', i); end = end < 0 ? s.Length : end; from = i; to = end; }
            else if (c == '/' && At(s, i + 1) == '*')
            { end = s.IndexOf("*/", i + 2, StringComparison.Ordinal); end = end < 0 ? s.Length : end + 2; from = i; to = end; }
            else if (c == '$' && DollarTag(s, i) is { } tag && (i == 0 || !IsWord(s[i - 1])))
            {
                end = s.IndexOf(tag, i + tag.Length, StringComparison.Ordinal);
                end = end < 0 ? s.Length : end + tag.Length;
                from = i + tag.Length; to = end - tag.Length;
            }
            else { i++; continue; }
            for (int k = from; k < to && k < m.Length; k++) m[k] = ' ';
            i = end;
        }
        return new string(m);
    }

    static char At(string s, int i) => i < s.Length ? s[i] : '\0';
    static bool IsWord(char c) => char.IsLetterOrDigit(c) || c == '_' || c == '$' || c == '#' || c == '@';

    static int Closing(string s, int i, char q)
    {
        for (int k = i + 1; k < s.Length; k++)
            if (s[k] == q) { if (At(s, k + 1) == q) k++; else return k + 1; }
        return s.Length;
    }

    static string? DollarTag(string s, int i)
    {
        var m = DollarRx().Match(s, i);
        return m.Success && m.Index == i ? m.Value : null;
    }

    [GeneratedRegex(@"\$[A-Za-z_]*\$")] private static partial Regex DollarRx();
    [GeneratedRegex(@"\bSET\s+(\w+)\s+(ON|OFF)\b", RegexOptions.IgnoreCase)] private static partial Regex SetRx();
    [GeneratedRegex(@"\bEXEC(UTE)?\b", RegexOptions.IgnoreCase)] private static partial Regex ExecRx();
    [GeneratedRegex(@"(\w+)\s*$")] private static partial Regex LastWordRx();

    /// <summary>Splits a batch into statements: at semicolons, and around T-SQL statements that need no
    /// separator (SET option ON|OFF, EXEC ...).</summary>
    public static List<string> Split(string batch)
    {
        string mask = Mask(batch);
        var cuts = new SortedSet<int> { 0, batch.Length };
        for (int i = 0; i < mask.Length; i++) if (mask[i] == ';') { cuts.Add(i); cuts.Add(i + 1); }
        foreach (Match m in SetRx().Matches(mask)) { cuts.Add(m.Index); cuts.Add(m.Index + m.Length); }
        foreach (Match m in ExecRx().Matches(mask))
        {
            if (m.Index > 0 && mask[m.Index - 1] is '.' or '@' or '_') continue;
            var prev = LastWordRx().Match(mask[..m.Index]);
            if (prev.Success && prev.Groups[1].Value.ToUpperInvariant() is "GRANT" or "REVOKE" or "ROW" or "STATEMENT" or "ON")
                continue;
            cuts.Add(m.Index);
        }
        var list = new List<string>();
        int start = -1;
        foreach (int c in cuts)
        {
            if (start >= 0)
            {
                var piece = batch[start..c].Trim();
                if (piece.Length > 0 && piece != ";") list.Add(piece.TrimEnd(';').Trim());
            }
            start = c;
        }
        list.RemoveAll(p => p.Length == 0);
        return list;
    }

    /// <summary>Recognizes "SET option ON|OFF".</summary>
    public static bool IsSetOption(string stmt, out string option, out bool on)
    {
        var m = SetRx().Match(stmt);
        bool ok = m.Success && m.Index == 0 && m.Length == stmt.Length;
        option = ok ? m.Groups[1].Value.ToUpperInvariant() : "";
        on = ok && m.Groups[2].Value.Equals("ON", StringComparison.OrdinalIgnoreCase);
        return ok;
    }

    [GeneratedRegex(@"^\s*insert\s+bulk\s+(.+?)\s*\((.*)$", RegexOptions.IgnoreCase | RegexOptions.Singleline)]
    private static partial Regex InsertBulkRx();

    /// <summary>Recognizes "insert bulk table (...) [with (...)]".</summary>
    public static bool IsInsertBulk(string stmt, out string table, out bool keepNulls)
    {
        var m = InsertBulkRx().Match(stmt);
        table = m.Success ? Translate(m.Groups[1].Value) : "";
        keepNulls = m.Success && m.Groups[2].Value.Contains("KEEP_NULLS", StringComparison.OrdinalIgnoreCase);
        return m.Success;
    }

    /// <summary>Rewrites T-SQL syntax for PostgreSQL outside literals: [name] becomes name, N'x' becomes 'x',
    /// @@trancount 0 (asked by SqlBulkCopy, whose copies here run outside client transactions).</summary>
    public static string Translate(string s)
    {
        string mask = Mask(s);
        var sb = new StringBuilder(s.Length);
        for (int i = 0; i < s.Length;)
        {
            char c = mask[i];
            if ((c == '\'' || c == '"') && s[i] == c)
            {   // copy the literal or quoted name unchanged
                int end = Closing(s, i, c);
                sb.Append(s, i, end - i); i = end; continue;
            }
            if ((c == 'N' || c == 'n') && At(s, i + 1) == '\'' && (i == 0 || !IsWord(s[i - 1]))) { i++; continue; }
            if (c == '[')
            {
                int end = s.IndexOf(']', i);
                char before = i > 0 ? s[i - 1] : ' '; // x[1] is a subscript, not a name
                if (end > i && IdentRx().IsMatch(s[(i + 1)..end]) && !(IsWord(before) || before is ')' or ']'))
                { sb.Append(s, i + 1, end - i - 1); i = end + 1; continue; }
            }
            if (c == '@' && Word(mask, i, "@@trancount")) { sb.Append('0'); i += 11; continue; }
            // comments and dollar-quoted bodies are copied as they are
            sb.Append(s[i]); i++;
        }
        return sb.ToString();
    }

    [GeneratedRegex(@"^[A-Za-z_#@][\w$#@]*$")] private static partial Regex IdentRx();

    static bool Word(string mask, int i, string w) =>
        string.Compare(mask, i, w, 0, w.Length, StringComparison.OrdinalIgnoreCase) == 0
        && (i + w.Length >= mask.Length || !IsWord(mask[i + w.Length]));

    [GeneratedRegex(@"(?<![@\w])@(\w+)")] private static partial Regex ParamRx();

    /// <summary>The @name placeholders used in a statement (outside literals).</summary>
    public static HashSet<string> ParamRefs(string stmt) =>
        ParamRx().Matches(Mask(stmt)).Select(m => m.Groups[1].Value).ToHashSet(StringComparer.OrdinalIgnoreCase);

    [GeneratedRegex(@"^EXEC(?:UTE)?\s+(?:@\w+\s*=\s*)?((?:\[[^\]]*\]|[\w#$]+|\.)+)(.*)$", RegexOptions.IgnoreCase | RegexOptions.Singleline)]
    private static partial Regex ExecStmtRx();
    [GeneratedRegex(@"^(?:(@\w+)\s*=\s*)?(.*?)(?:\s+(OUT|OUTPUT))?$", RegexOptions.IgnoreCase | RegexOptions.Singleline)]
    private static partial Regex ExecArgRx();

    /// <summary>Parses "EXEC name arg, ..." where each arg is [@p =] value [OUTPUT].</summary>
    public static ExecStatement? ParseExec(string stmt)
    {
        var m = ExecStmtRx().Match(stmt.Trim());
        if (!m.Success) return null;
        var args = new List<ExecArg>();
        string rest = m.Groups[2].Value, mask = Mask(rest);
        int depth = 0, start = 0;
        for (int i = 0; i <= rest.Length; i++)
        {
            char c = i < rest.Length ? mask[i] : ',';
            if (c == '(') depth++;
            else if (c == ')') depth--;
            else if (c == ',' && depth == 0)
            {
                var piece = rest[start..i].Trim();
                start = i + 1;
                if (piece.Length == 0) continue;
                var a = ExecArgRx().Match(piece);
                args.Add(new ExecArg(a.Groups[1].Success ? a.Groups[1].Value[1..] : null, a.Groups[2].Value.Trim(), a.Groups[3].Success));
            }
        }
        return new ExecStatement(m.Groups[1].Value, args);
    }

    /// <summary>Splits a possibly bracketed multi-part name into its parts, brackets removed.</summary>
    public static string[] NameParts(string name) =>
        name.Split('.').Select(p => p.Trim().Trim('[', ']', '"')).ToArray();
}
