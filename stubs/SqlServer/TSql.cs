// T-SQL into SQLite for the SQL Server stand-in (see TdsServer.cs): tokens, statements of a batch (T-SQL needs
// no semicolons; IF/ELSE and BEGIN/END make blocks), and rewriting a statement into SQLite's dialect.
using System.Text;

namespace BrariVan.Stubs.SqlServer;

/// <summary>
/// Source text is lexed into tokens, Parse groups them into statements and nested IF and BEGIN
/// blocks, CreateTable reshapes a CREATE TABLE column list, and Translate writes one statement's
/// tokens as SQLite text while recording which declared parameters it read. Without semicolons,
/// Statement asks Ends whether a keyword starts a new statement, but only outside parentheses and
/// CASE ... END, so nested keywords never split a statement. Failures surface as SqlError carrying
/// SQL Server's error numbers 102, 105 and 137.
/// </summary>
enum TK { Word, Quoted, Str, Num, Param, Op }

sealed class Tok
{
    public readonly TK K;
    public readonly string T;
    public Tok(TK k, string t) { K = k; T = t; }
    public bool Is(string word) => K == TK.Word && string.Equals(T, word, StringComparison.OrdinalIgnoreCase);
    public bool IsOp(string op) => K == TK.Op && T == op;
    public bool IsName => K is TK.Word or TK.Quoted;
}

// A statement: simple (Toks), IF (Cond, Then, Else) or a BEGIN ... END Block.
sealed class Stmt
{
    public List<Tok> Toks, Cond;
    public Stmt Then, Else;
    public List<Stmt> Block;
}

static class TSql
{
    static readonly HashSet<string> CharTypes = new(StringComparer.OrdinalIgnoreCase)
        { "char", "varchar", "nchar", "nvarchar", "text", "ntext", "sysname", "xml", "uniqueidentifier", "character" };

    // Keywords that begin a statement (whether they do where they stand: see Ends).
    public static readonly HashSet<string> Starters = new(StringComparer.OrdinalIgnoreCase)
    {
        "SELECT", "INSERT", "UPDATE", "DELETE", "CREATE", "DROP", "ALTER", "IF", "ELSE", "BEGIN", "END", "USE", "SET",
        "EXEC", "EXECUTE", "DECLARE", "PRINT", "GRANT", "REVOKE", "DENY", "BACKUP", "RESTORE", "TRUNCATE", "RETURN",
        "COMMIT", "ROLLBACK", "WHILE", "RAISERROR", "DBCC", "MERGE", "GO",
    };

    public static string Norm(string param) => (param.StartsWith('@') ? param : "@" + param).ToLowerInvariant();

    static SqlError Syntax(string near) => new(102, $"Incorrect syntax near '{near}'.", 15);

    public static List<Tok> Lex(string s)
    {
        var r = new List<Tok>();
        int i = 0;
        string Quoted(char close)
        {
            var sb = new StringBuilder();
            for (i++; ; i++)
            {
                if (i >= s.Length) throw new SqlError(105, $"Unclosed quotation mark after the character string '{sb}'.", 15);
                if (s[i] != close) sb.Append(s[i]);
                else if (i + 1 < s.Length && s[i + 1] == close) sb.Append(s[i++]);
                else { i++; return sb.ToString(); }
            }
        }
        while (i < s.Length)
        {
            char c = s[i], n = i + 1 < s.Length ? s[i + 1] : '\0';
            int start = i;
            if (char.IsWhiteSpace(c)) i++;
            else if (c == '-' && n == '-') while (i < s.Length && s[i] != '\n') i++;
            else if (c == '/' && n == '*')
            {
                for (int depth = 0; i < s.Length && (depth > 0 || i == start); )
                {
                    string two = i + 1 < s.Length ? s.Substring(i, 2) : "";
                    if (two == "/*") { depth++; i += 2; } else if (two == "*/") { depth--; i += 2; } else i++;
                }
            }
            else if (c == '\'' || (c is 'N' or 'n' && n == '\'')) { if (c != '\'') i++; r.Add(new Tok(TK.Str, Quoted('\''))); }
            else if (c == '[') r.Add(new Tok(TK.Quoted, Quoted(']')));
            else if (c == '"') r.Add(new Tok(TK.Quoted, Quoted('"')));
            else if (c == '@')
            {
                for (i++; i < s.Length && (char.IsLetterOrDigit(s[i]) || s[i] is '_' or '@' or '$' or '#'); i++) { }
                r.Add(new Tok(TK.Param, s[start..i]));
            }
            else if (char.IsDigit(c) || (c == '.' && char.IsDigit(n)))
            {
                if (c == '0' && n is 'x' or 'X') for (i += 2; i < s.Length && Uri.IsHexDigit(s[i]); i++) { }
                else
                {
                    while (i < s.Length && (char.IsDigit(s[i]) || s[i] == '.')) i++;
                    if (i < s.Length && s[i] is 'e' or 'E') { i++; if (i < s.Length && s[i] is '+' or '-') i++; while (i < s.Length && char.IsDigit(s[i])) i++; }
                }
                r.Add(new Tok(TK.Num, s[start..i]));
            }
            else if (char.IsLetter(c) || c is '_' or '#')
            {
                while (i < s.Length && (char.IsLetterOrDigit(s[i]) || s[i] is '_' or '#' or '$')) i++;
                r.Add(new Tok(TK.Word, s[start..i]));
            }
            else
            {
                string two = s.Substring(i, Math.Min(2, s.Length - i));
                string op = two is "<=" or ">=" or "<>" or "!=" or "!<" or "!>" or "||" ? two : c.ToString();
                r.Add(new Tok(TK.Op, op));
                i += op.Length;
            }
        }
        return r;
    }

    // Splits a batch's tokens into statements.
    public static List<Stmt> Parse(List<Tok> t)
    {
        int p = 0;
        var list = new List<Stmt>();
        while (p < t.Count) { if (t[p].IsOp(";")) p++; else list.Add(Statement(t, ref p)); }
        return list;
    }

    static Stmt Statement(List<Tok> t, ref int p)
    {
        if (p >= t.Count) throw Syntax("end of batch");
        var x = t[p];
        var next = p + 1 < t.Count ? t[p + 1] : null;
        bool simpleBegin = next != null && (next.Is("TRAN") || next.Is("TRANSACTION") || next.Is("DISTRIBUTED") || next.Is("TRY") || next.Is("CATCH"));
        if (x.Is("BEGIN") && !simpleBegin)
        {
            var block = new List<Stmt>();
            for (p++; p < t.Count && !t[p].Is("END");) { if (t[p].IsOp(";")) p++; else block.Add(Statement(t, ref p)); }
            if (p++ >= t.Count) throw Syntax("BEGIN");
            return new Stmt { Block = block };
        }
        if (x.Is("IF"))
        {
            var cond = new List<Tok>(); // up to the first statement keyword outside parentheses
            p++;
            for (int depth = 0; p < t.Count && !(depth == 0 && t[p].K == TK.Word && Starters.Contains(t[p].T)); p++)
            {
                depth += t[p].IsOp("(") ? 1 : t[p].IsOp(")") ? -1 : 0;
                cond.Add(t[p]);
            }
            if (cond.Count == 0) throw Syntax("IF");
            var s = new Stmt { Cond = cond, Then = Statement(t, ref p) };
            while (p < t.Count && t[p].IsOp(";")) p++;
            if (p < t.Count && t[p].Is("ELSE")) { p++; s.Else = Statement(t, ref p); }
            return s;
        }
        var list = new List<Tok> { t[p++] };
        string k = x.K == TK.Word ? x.T.ToUpperInvariant() : "";
        bool seenSelect = k == "SELECT", seenSet = false;
        for (int depth = 0, cases = 0; p < t.Count; p++)
        {
            var y = t[p];
            if (depth == 0 && cases == 0)
            {
                if (y.IsOp(";")) { p++; break; }
                if (y.K == TK.Word && Ends(k, y, list[^1], ref seenSelect, ref seenSet)) break;
            }
            if (y.IsOp("(")) depth++;
            else if (y.IsOp(")")) depth--;
            else if (y.Is("CASE")) cases++;
            else if (y.Is("END") && cases > 0) cases--;
            list.Add(y);
        }
        return new Stmt { Toks = list };
    }

    // Whether keyword x (outside parentheses) begins a new statement within one that began with k.
    static bool Ends(string k, Tok x, Tok prev, ref bool seenSelect, ref bool seenSet)
    {
        if (prev.IsOp(".") || !Starters.Contains(x.T)) return false;
        bool grant = k is "GRANT" or "REVOKE" or "DENY";
        switch (x.T.ToUpperInvariant())
        {
            case "SELECT":
                if (grant || prev.Is("UNION") || prev.Is("ALL") || prev.Is("EXCEPT") || prev.Is("INTERSECT")) return false;
                if (k is "INSERT" or "CREATE" or "ALTER" or "WITH" && !seenSelect) return !(seenSelect = true);
                return true;
            case "SET":
                if (k == "UPDATE" && !seenSet) return !(seenSet = true);
                return !(prev.Is("DELETE") || prev.Is("UPDATE") || k == "ALTER");
            case "INSERT": case "UPDATE": case "DELETE":
                return !(grant || prev.Is("ON") || prev.IsOp(",") || prev.Is("FOR") || prev.Is("AFTER") || prev.Is("OF"));
            case "CREATE": case "DROP": case "ALTER": return !(grant || k == "ALTER");
            case "EXEC": case "EXECUTE": return !(grant || k == "INSERT");
            case "IF": return k is not ("DROP" or "CREATE");
            default: return true;
        }
    }

    public static int Match(List<Tok> t, int open)
    {
        for (int i = open, depth = 0; i < t.Count; i++)
            if (t[i].IsOp("(")) depth++;
            else if (t[i].IsOp(")") && --depth == 0) return i;
        throw Syntax("(");
    }

    // Splits t[from..to) at commas outside parentheses.
    public static List<List<Tok>> Split(List<Tok> t, int from, int to)
    {
        var parts = new List<List<Tok>>();
        if (from >= to) return parts;
        parts.Add(new List<Tok>());
        for (int i = from, depth = 0; i < to; i++)
        {
            depth += t[i].IsOp("(") ? 1 : t[i].IsOp(")") ? -1 : 0;
            if (depth == 0 && t[i].IsOp(",")) parts.Add(new List<Tok>());
            else parts[^1].Add(t[i]);
        }
        return parts;
    }

    static Tok W(string word) => new(TK.Word, word);

    // CREATE TABLE: an IDENTITY column becomes INTEGER PRIMARY KEY AUTOINCREMENT; text columns compare
    // without case (NOCASE) and date columns as dates (SQLDATETIME), as on SQL Server.
    public static List<Tok> CreateTable(List<Tok> t)
    {
        int open = t.FindIndex(x => x.IsOp("("));
        if (open < 0) return t;
        var items = Split(t, open + 1, Match(t, open));
        static bool IsConstraint(List<Tok> it) => it.Count > 0 && new[] { "CONSTRAINT", "PRIMARY", "UNIQUE", "FOREIGN", "CHECK", "INDEX" }.Any(it[0].Is);
        List<Tok> identity = null;
        foreach (var it in items.Where(i => i.Count > 1 && !IsConstraint(i)))
        {
            int id = it.FindIndex(x => x.Is("IDENTITY"));
            if (id > 0)
            {
                identity = it;
                it.RemoveRange(id, (id + 1 < it.Count && it[id + 1].IsOp("(") ? Match(it, id + 1) : id) - id + 1);
            }
            bool text = CharTypes.Contains(it[1].T), date = it[1].T.Contains("date", StringComparison.OrdinalIgnoreCase);
            if (it[1].IsName && (text || date) && !it.Any(x => x.Is("COLLATE")))
                it.InsertRange(it.Count > 2 && it[2].IsOp("(") ? Match(it, 2) + 1 : 2, new[] { W("COLLATE"), W(text ? "NOCASE" : "SQLDATETIME") });
            int df = it.FindIndex(x => x.Is("DEFAULT")); // DEFAULT getdate() needs parentheses in SQLite
            if (df >= 0 && df + 2 < it.Count && it[df + 1].K == TK.Word && it[df + 2].IsOp("("))
            {
                it.Insert(Match(it, df + 2) + 1, new Tok(TK.Op, ")"));
                it.Insert(df + 1, new Tok(TK.Op, "("));
            }
        }
        if (identity != null)
        {
            string name = identity[0].T;
            identity.RemoveRange(1, identity.Count - 1);
            identity.AddRange(new[] { W("INTEGER"), W("PRIMARY"), W("KEY"), W("AUTOINCREMENT") });
            foreach (var it in items.Where(i => i != identity).ToList())
            {
                int pk = it.FindIndex(x => x.Is("PRIMARY"));
                if (pk < 0 || pk + 1 >= it.Count || !it[pk + 1].Is("KEY")) continue;
                var cols = it.Skip(pk + 2).Where(x => x.IsName && !x.Is("ASC") && !x.Is("DESC") && !x.Is("CLUSTERED") && !x.Is("NONCLUSTERED")).ToList();
                if (IsConstraint(it) && cols.Count == 1 && cols[0].T.Equals(name, StringComparison.OrdinalIgnoreCase)) items.Remove(it);
                else { it[pk] = W("UNIQUE"); it.RemoveAt(pk + 1); } // the key stays unique; the identity is SQLite's key
            }
        }
        var result = t.Take(open + 1).ToList(); // what follows the column list (ON [PRIMARY] ...) is dropped
        for (int i = 0; i < items.Count; i++)
        {
            if (i > 0) result.Add(new Tok(TK.Op, ","));
            result.AddRange(items[i]);
        }
        result.Add(new Tok(TK.Op, ")"));
        return result;
    }

    // Writes a statement as SQLite SQL and collects the parameters it uses.
    public static string Translate(List<Tok> t, IDictionary<string, object> prms, out HashSet<string> used)
    {
        var u = used = new HashSet<string>();
        var sb = new StringBuilder();
        void Emit(string s) => (sb.Length > 0 ? sb.Append(' ') : sb).Append(s);
        string Param(Tok x)
        {
            string n = Norm(x.T);
            if (!prms.ContainsKey(n)) throw new SqlError(137, $"Must declare the scalar variable \"{x.T}\".", 15);
            u.Add(n);
            return n;
        }
        var limits = new Stack<(int depth, string count)>(); // SELECT TOP n becomes LIMIT n at the end of its SELECT
        int depth = 0, colStart = -1, colEnd = -1;
        if (t[0].Is("INSERT"))
        {
            int j = t.Count > 1 && t[1].Is("INTO") ? 2 : 1;
            while (j < t.Count && (t[j].IsName || t[j].IsOp("."))) j++;
            if (j < t.Count && t[j].IsOp("(")) (colStart, colEnd) = (j, Match(t, j));
        }
        for (int i = 0; i < t.Count; i++)
        {
            var x = t[i];
            var next = i + 1 < t.Count ? t[i + 1] : null;
            bool dotNext = next?.IsOp(".") == true;
            if (i > colStart && i < colEnd && x.IsName && dotNext) { i++; continue; } // INSERT INTO t (s.col): the s. is ignored
            if (x.IsName && x.T.Equals("dbo", StringComparison.OrdinalIgnoreCase) && dotNext) { i++; continue; }
            if (x.Is("information_schema") && dotNext && i + 2 < t.Count) { Emit("information_schema_" + t[i += 2].T.ToLowerInvariant()); continue; }
            if (x.Is("CLUSTERED") || x.Is("NONCLUSTERED")) continue;
            if (x.Is("ON") && next != null && next.IsName && next.T.Equals("PRIMARY", StringComparison.OrdinalIgnoreCase) && !(i + 2 < t.Count && t[i + 2].Is("KEY"))) { i++; continue; }
            if (x.Is("TEXTIMAGE_ON")) { i++; continue; }
            if (x.Is("WITH") && next?.IsOp("(") == true) { i = Match(t, i + 1); continue; } // table hints, index options
            // Any collation name other than SQLDATETIME becomes NOCASE here, unlike SQL Server,
            // which applies the named collation, so a case-sensitive collation still compares
            // without case.
            if (x.Is("COLLATE") && next != null) { Emit("COLLATE " + (next.Is("SQLDATETIME") ? "SQLDATETIME" : "NOCASE")); i++; continue; }
            if (x.IsOp("(") && next?.Is("max") == true && i + 2 < t.Count && t[i + 2].IsOp(")")) { i += 2; continue; } // varchar(max)
            if (x.Is("SELECT"))
            {
                Emit("SELECT");
                if (next != null && (next.Is("DISTINCT") || next.Is("ALL"))) { Emit(next.T); next = ++i + 1 < t.Count ? t[i + 1] : null; }
                if (next?.Is("TOP") != true || i + 2 >= t.Count) continue;
                int j = i + 2, end = t[j].IsOp("(") ? Match(t, j) : j;
                string count = string.Join(" ", t.GetRange(j, end - j + 1).Select(v => v.K == TK.Param ? Param(v) : v.T));
                // TOP n PERCENT emits no LIMIT, so every row comes back, unlike SQL Server, which
                // returns that share of the rows; WITH TIES is dropped too, so rows tied with the
                // last one are cut off, unlike SQL Server, which includes them.
                bool percent = end + 1 < t.Count && t[end + 1].Is("PERCENT");
                if (percent) end++;
                if (end + 2 < t.Count && t[end + 1].Is("WITH") && t[end + 2].Is("TIES")) end += 2;
                if (!percent) limits.Push((depth, count));
                i = end;
                continue;
            }
            if (x.IsOp("(")) depth++;
            if (x.IsOp(")"))
            {
                while (limits.Count > 0 && limits.Peek().depth == depth) Emit("LIMIT " + limits.Pop().count);
                depth--;
            }
            // @@TRANCOUNT is always 0 here, unlike SQL Server, which reports the open transaction
            // count. @@ROWCOUNT becomes changes(), which counts only rows changed by the last
            // INSERT, UPDATE or DELETE, unlike SQL Server, which also counts rows a SELECT
            // returned.
            Emit(x.K switch
            {
                TK.Str => "'" + x.T.Replace("'", "''") + "'",
                TK.Quoted => "\"" + x.T.Replace("\"", "\"\"") + "\"",
                TK.Param when x.T.StartsWith("@@") => x.T.ToUpperInvariant() switch
                {
                    "@@IDENTITY" => "last_insert_rowid()",
                    "@@ROWCOUNT" => "changes()",
                    "@@TRANCOUNT" => "0",
                    _ => throw new SqlError(137, $"Must declare the scalar variable \"{x.T}\".", 15),
                },
                TK.Param => Param(x),
                TK.Word when x.Is("ISNULL") => "IFNULL",
                TK.Word when x.Is("LEN") => "LENGTH",
                TK.Word when x.Is("SCOPE_IDENTITY") => "last_insert_rowid",
                _ => x.T,
            });
        }
        while (limits.Count > 0) Emit("LIMIT " + limits.Pop().count);
        return sb.ToString();
    }
}
