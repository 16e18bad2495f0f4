// The session of one client of the SQL Server stand-in (see TdsServer.cs): one SQLite connection to its
// current database; runs batches and sp_executesql RPCs statement by statement, the few system procedures
// this project uses (sp_addlogin, sp_password, sp_addmessage), and turns SQLite's answers into result sets
// and SQLite's errors into SQL Server's.
using System.Globalization;
using System.Numerics;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace BrariVan.Stubs.SqlServer;

enum Kind { Int, BigInt, Bit, Float, DateTime, NVarChar, NVarCharMax, Binary }

sealed class Column
{
    public string Name, BaseTable, BaseColumn;
    public bool Nullable = true, Key, Identity;
    public Kind Kind;
}

sealed class ResultSet
{
    public readonly List<Column> Columns = new();
    public readonly List<object[]> Rows = new();
}

sealed class SqlSession : IDisposable
{
    const string DateFormat = "yyyy-MM-dd HH:mm:ss.fff";
    static readonly Encoding Ansi = Encoding.GetEncoding(1252);
    static readonly Regex DateText = new(@"^\d{4}-\d{2}-\d{2}[ T]\d{2}:\d{2}:\d{2}(\.\d+)?$");

    readonly TdsServer server;
    readonly string login, loginDatabase;
    readonly bool sysadmin;
    SqliteConnection db;
    Dictionary<string, object> prms = new();
    bool fmtOnly, browse, inProc;

    // Set by an attention from the client: what runs stops.
    public volatile bool Interrupted;

    public string Database { get; private set; }

    public SqlSession(TdsServer server, string login, bool sysadmin, string file)
    {
        this.server = server;
        this.login = login;
        this.sysadmin = sysadmin;
        Open(file);
        loginDatabase = Database;
    }

    public void Dispose() => db?.Dispose();

    public void Interrupt()
    {
        Interrupted = true;
        try { SQLitePCL.raw.sqlite3_interrupt(db.Handle); } catch (Exception) { }
    }

    void Open(string file)
    {
        var c = TdsServer.OpenSqlite(file);
        c.CreateFunction("getdate", () => OnGrid(DateTime.Now).ToString(DateFormat, CultureInfo.InvariantCulture));
        c.CreateFunction("getutcdate", () => OnGrid(DateTime.UtcNow).ToString(DateFormat, CultureInfo.InvariantCulture));
        c.CreateFunction("newid", () => Guid.NewGuid().ToString().ToUpperInvariant());
        // The role name is ignored in this stub: any role gives 1 for a sysadmin login and 0 for
        // others, unlike SQL Server's IS_SRVROLEMEMBER, which checks membership of the named role.
        c.CreateFunction("is_srvrolemember", (string role) => sysadmin ? 1 : 0);
        c.CreateFunction("db_name", () => Database);
        c.CreateFunction("suser_sname", () => login);
        // date columns compare as dates, whatever the text (and at datetime's 1/300 s), as SqlCommandBuilder's WHERE needs
        c.CreateCollation("SQLDATETIME", (x, y) => TryDate(x, out var a) && TryDate(y, out var b) ? OnGrid(a).CompareTo(OnGrid(b)) : string.CompareOrdinal(x, y));
        // the catalogue this project reads: sysobjects (U tables, V views) and information_schema.columns
        const string user = "m.type IN ('table','view') AND m.name NOT LIKE 'sqlite^_%' ESCAPE '^' AND m.name NOT LIKE '^_^_%' ESCAPE '^'";
        using (var cmd = c.CreateCommand())
        {
            // These catalogue views list only tables (type U) and views (type V) and each column's
            // declared type, while SQL Server's sysobjects also lists procedures, constraints and
            // other object types.
            cmd.CommandText = "CREATE TEMP VIEW sysobjects AS SELECT name COLLATE NOCASE AS name, (CASE type WHEN 'table' THEN 'U' ELSE 'V' END) COLLATE NOCASE AS type" +
                $" FROM main.sqlite_master m WHERE {user}; CREATE TEMP VIEW information_schema_columns AS SELECT m.name COLLATE NOCASE AS table_name," +
                $" p.name COLLATE NOCASE AS column_name, p.type AS data_type FROM main.sqlite_master m JOIN pragma_table_info(m.name) p WHERE {user}";
            cmd.ExecuteNonQuery();
        }
        db?.Dispose();
        db = c;
        string name = Path.GetFileNameWithoutExtension(file);
        Database = name.Equals("master", StringComparison.OrdinalIgnoreCase) ? "master" : name;
    }

    // A pooled connection is taken again: back to the login's database, options off.
    public void ResetConnection()
    {
        fmtOnly = browse = false;
        if (!Database.Equals(loginDatabase, StringComparison.OrdinalIgnoreCase) && server.DatabaseFile(loginDatabase) is { } file) Open(file);
    }

    // ---- batches and RPCs ----

    public void Batch(string text, TokenWriter w)
    {
        inProc = false;
        // Run sits inside a single Guard, so in this stub the first error ends the whole batch.
        // SQL Server goes on to the next statement after errors that end only the statement, such
        // as a key violation.
        if (!Guard(w, () => Run(text, new Dictionary<string, object>(), w))) w.Done(0xFD, 0x02, 0);
        else if (!w.HasPending) w.Done(0xFD, 0, 0);
    }

    public void Rpc(Reader r, TokenWriter w)
    {
        inProc = true;
        while (r.More)
        {
            bool ok = Guard(w, () =>
            {
                ushort len = r.U16();
                string name = len != 0xFFFF ? r.Unicode(len) : r.U16() == 10 ? "sp_executesql" : "(procedure id)";
                r.U16(); // option flags
                var args = new List<(string name, object value)>();
                while (r.More && r.Peek is not (0xFF or 0xFE))
                {
                    string pn = r.Unicode(r.U8());
                    r.U8(); // status flags
                    args.Add((pn, ReadValue(r)));
                }
                if (r.More) r.U8(); // next RPC follows
                name = name.Split('.').Last().Trim('[', ']');
                if (!name.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase)) { CallProc(name, args, w); return; }
                // @stmt, [@params declaration], then the parameters themselves
                var p = new Dictionary<string, object>();
                for (int i = 1; i < args.Count; i++)
                    if (args[i].name != "" && !(i == 1 && args[i].name.Equals("@params", StringComparison.OrdinalIgnoreCase))) p[TSql.Norm(args[i].name)] = args[i].value;
                Run(args.Count > 0 ? args[0].value as string ?? "" : "", p, w);
            });
            if (!ok) { w.Done(0xFE, 0x02, 0); return; }
            w.ReturnStatus(0);
            w.Done(0xFE, 0, 0);
        }
    }

    static bool Guard(TokenWriter w, Action work)
    {
        try { work(); return true; }
        catch (SqlError e) { w.Error(e.Number, e.Message, e.Class); }
        catch (SqliteException e) { var m = Map(e); w.Error(m.Number, m.Message, m.Class); }
        catch (Exception e) when (e is not IOException) { w.Error(50000, "SQL Server stand-in: " + e.Message); }
        return false;
    }

    void Run(string text, Dictionary<string, object> parameters, TokenWriter w)
    {
        prms = parameters;
        var stmts = TSql.Parse(TSql.Lex(text));
        for (int i = 0; i < stmts.Count; i++) Exec(stmts[i], w, i == 0);
    }

    void Done(TokenWriter w, bool count, long rows, ushort cmd = 0) => w.Done((byte)(inProc ? 0xFF : 0xFD), (ushort)(count ? 0x10 : 0), rows, cmd);

    SqliteCommand Command(List<Tok> t, string prefix = "", string suffix = "")
    {
        var cmd = db.CreateCommand();
        cmd.CommandText = prefix + TSql.Translate(t, prms, out var used) + suffix;
        foreach (var name in used) cmd.Parameters.AddWithValue(name, prms[name] switch
        {
            null => DBNull.Value,
            DateTime d => d.ToString(DateFormat, CultureInfo.InvariantCulture),
            var v => v,
        });
        return cmd;
    }

    void Exec(Stmt s, TokenWriter w, bool first)
    {
        if (Interrupted) throw new SqlError(3617, "The query was cancelled.", 11);
        if (s.Block != null) { foreach (var b in s.Block) Exec(b, w, false); return; }
        if (s.Cond != null)
        {
            using (var cond = Command(s.Cond, "SELECT CASE WHEN ", " THEN 1 ELSE 0 END"))
                s = Convert.ToInt64(cond.ExecuteScalar()) == 1 ? s.Then : s.Else;
            if (s != null) Exec(s, w, false);
            return;
        }
        var t = s.Toks;
        string k = t[0].K == TK.Word ? t[0].T.ToUpperInvariant() : "";
        switch (k)
        {
            case "USE": Use(t.Count > 1 ? t[1].T : "", w); return;
            case "SET":
                // Local variables, whether set here or declared, give error 50000 in this stub,
                // whereas T-SQL supports them.
                if (t.Count > 1 && t[1].K == TK.Param) throw new SqlError(50000, "Variables are not supported by the SQL Server stand-in.");
                if (t.Any(x => x.Is("FMTONLY"))) fmtOnly = t[^1].Is("ON"); // SqlClient's CommandBehavior.SchemaOnly
                if (t.Any(x => x.Is("NO_BROWSETABLE"))) browse = t[^1].Is("ON"); // and KeyInfo; other options do nothing here
                Done(w, false, 0);
                return;
            // Because nothing is done, a ROLLBACK here leaves in place every change made since
            // BEGIN TRAN, where SQL Server would undo them.
            case "COMMIT" or "ROLLBACK" or "GO": Done(w, false, 0); return; // transactions are not kept
            case "BEGIN" when t.Count > 1 && (t[1].Is("TRAN") || t[1].Is("TRANSACTION")): Done(w, false, 0); return;
            case "PRINT": w.Info(0, Convert.ToString(Literal(t.Skip(1).ToList()), CultureInfo.InvariantCulture) ?? ""); return;
            case "EXEC" or "EXECUTE": ProcStatement(t, 1, w); return;
            case "TRUNCATE" when t.Count > 2: t = new[] { new Tok(TK.Word, "DELETE"), new Tok(TK.Word, "FROM") }.Concat(t.Skip(2)).ToList(); k = "DELETE"; break;
            case "DECLARE": throw new SqlError(50000, "Variables (DECLARE) are not supported by the SQL Server stand-in.");
            case "CREATE" when t.Count > 2 && t[1].Is("DATABASE"):
                if (!server.CreateDatabase(t[2].T)) throw new SqlError(1801, $"Database '{t[2].T}' already exists. Choose a different database name.");
                Done(w, false, 0);
                return;
            case "CREATE" when t.Count > 2 && t[1].Is("TABLE"): t = TSql.CreateTable(t); break;
        }
        // a procedure name alone as the first statement of a batch is a call, as in T-SQL
        if (first && t[0].IsName && !TSql.Starters.Contains(t[0].T) && k != "WITH" || k.StartsWith("SP_") || k.StartsWith("XP_")) { ProcStatement(t, 0, w); return; }
        bool query = k is "SELECT" or "WITH" || t[0].IsOp("("), dml = k is "INSERT" or "UPDATE" or "DELETE";
        if (fmtOnly && !query) { Done(w, false, 0); return; }
        using var cmd = Command(t);
        using var r = cmd.ExecuteReader();
        if (r.FieldCount > 0)
        {
            var rs = ReadResult(r, fmtOnly);
            w.Result(rs, browse);
            Done(w, true, rs.Rows.Count, 0xC1);
        }
        else Done(w, dml, dml ? Math.Max(0, r.RecordsAffected) : 0, (ushort)(k == "INSERT" ? 0xC3 : k == "UPDATE" ? 0xC5 : k == "DELETE" ? 0xC4 : 0));
    }

    void Use(string name, TokenWriter w)
    {
        string file = server.DatabaseFile(name);
        if (file == null || !File.Exists(file)) throw new SqlError(911, $"Database '{name}' does not exist. Make sure that the name is entered correctly.");
        string old = Database;
        Open(file);
        w.EnvChange(1, Database, old); // SqlConnection.ChangeDatabase relies on it
        w.Info(5701, $"Changed database context to '{Database}'.");
        Done(w, false, 0);
    }

    // ---- system procedures ----

    void ProcStatement(List<Tok> t, int at, TokenWriter w)
    {
        if (at >= t.Count || !t[at].IsName) throw new SqlError(102, "Incorrect syntax near 'EXEC'.", 15);
        string name = t[at++].T;
        while (at + 1 < t.Count && t[at].IsOp(".")) if (t[++at].IsName) name = t[at++].T; // master.dbo.sp_x
        var args = new List<(string name, object value)>();
        foreach (var part in TSql.Split(t, at, t.Count))
        {
            var p = part.Where(x => !x.Is("OUTPUT") && !x.Is("OUT")).ToList();
            bool named = p.Count >= 2 && p[0].K == TK.Param && p[1].IsOp("=");
            args.Add(named ? (p[0].T, Literal(p.Skip(2).ToList())) : ("", Literal(p)));
        }
        CallProc(name, args, w);
    }

    // A procedure argument: a literal, NULL, a bare word (T-SQL takes it as text) or a parameter.
    object Literal(List<Tok> p)
    {
        if (p.Count == 2 && p[0].IsOp("-") && p[1].K == TK.Num) return Literal(p.Skip(1).ToList()) switch { long l => -l, double d => -d, var o => o };
        if (p.Count != 1) throw new SqlError(102, $"Incorrect syntax near '{(p.Count > 0 ? p[0].T : ",")}'.", 15);
        var x = p[0];
        return x.K switch
        {
            TK.Num => long.TryParse(x.T, NumberStyles.Integer, CultureInfo.InvariantCulture, out var l) ? l : double.Parse(x.T, CultureInfo.InvariantCulture),
            TK.Param => prms.TryGetValue(TSql.Norm(x.T), out var v) ? v : throw new SqlError(137, $"Must declare the scalar variable \"{x.T}\".", 15),
            _ when x.Is("NULL") || x.Is("DEFAULT") => null,
            _ => x.T,
        };
    }

    void CallProc(string name, List<(string name, object value)> args, TokenWriter w)
    {
        string Arg(int position, string argName)
        {
            object v = position < args.Count && args[position].name == "" ? args[position].value : null;
            foreach (var a in args) if (a.name.Equals(argName, StringComparison.OrdinalIgnoreCase)) v = a.value;
            return v == null ? null : Convert.ToString(v, CultureInfo.InvariantCulture);
        }
        string Need(int position, string argName) => Arg(position, argName) ??
            throw new SqlError(201, $"Procedure or function '{name}' expects parameter '{argName}', which was not supplied.");
        switch (name.ToLowerInvariant())
        {
            case "sp_addlogin":
            {
                string lg = Need(0, "@loginame");
                if (server.Master(c => TdsServer.Sql(c, "INSERT INTO __logins VALUES ($0, $1, $2) ON CONFLICT(name) DO NOTHING",
                        lg, Arg(1, "@passwd") ?? "", Arg(2, "@defdb") ?? "master").ExecuteNonQuery()) == 0)
                    throw new SqlError(15025, $"The server principal '{lg}' already exists.");
                break;
            }
            case "sp_password": // sp_password @old, @new, @loginame: sa changes any, a login its own (with the old one)
            {
                string lg = Arg(2, "@loginame") ?? login;
                if ((!sysadmin && !lg.Equals(login, StringComparison.OrdinalIgnoreCase)) ||
                    server.Master(c => TdsServer.Sql(c, "UPDATE __logins SET password = $1 WHERE name = $0 AND ($3 = 1 OR password = $2)",
                        lg, Need(1, "@new"), Arg(0, "@old"), sysadmin ? 1 : 0).ExecuteNonQuery()) == 0)
                    throw new SqlError(15151, $"Cannot alter the login '{lg}', because it does not exist or you do not have permission.");
                break;
            }
            case "sp_addmessage": // @msgnum, @severity, @msgtext, @lang, @with_log, @replace
            {
                long num = long.Parse(Need(0, "@msgnum"), CultureInfo.InvariantCulture), severity = long.Parse(Need(1, "@severity"), CultureInfo.InvariantCulture);
                string text = Need(2, "@msgtext"), lang = Arg(3, "@lang") ?? "us_english";
                bool replace = "replace".Equals(Arg(5, "@replace"), StringComparison.OrdinalIgnoreCase);
                if (!server.Master(c =>
                    {
                        if (!replace && Convert.ToInt64(TdsServer.Sql(c, "SELECT count(*) FROM __messages WHERE msgnum = $0 AND language = $1", num, lang).ExecuteScalar()) > 0) return false;
                        TdsServer.Sql(c, "INSERT OR REPLACE INTO __messages VALUES ($0, $1, $2, $3)", num, lang, severity, text).ExecuteNonQuery();
                        return true;
                    }))
                    throw new SqlError(15043, "You must specify 'REPLACE' to overwrite an existing message.");
                break;
            }
            default:
                // Only sp_addlogin, sp_password and sp_addmessage exist in this stub. Any other
                // procedure, a user's own stored procedures included, fails with error 2812, where
                // SQL Server would run it.
                throw new SqlError(2812, $"Could not find stored procedure '{name}'.");
        }
        Done(w, false, 0);
    }

    // ---- results ----

    static ResultSet ReadResult(SqliteDataReader r, bool metadataOnly)
    {
        var rs = new ResultSet();
        var schema = r.GetSchemaTable();
        var declared = new string[r.FieldCount];
        for (int i = 0; i < r.FieldCount; i++)
        {
            var row = schema.Rows[i];
            var c = new Column { Name = r.GetName(i) };
            if (row["BaseColumnName"] is string bc && bc != "" && row["BaseTableName"] is string bt && bt != "")
            {
                (c.BaseTable, c.BaseColumn, c.Key, c.Identity, c.Nullable) = (bt, bc, row["IsKey"] is true, row["IsAutoIncrement"] is true, row["AllowDBNull"] is not false);
                declared[i] = r.GetDataTypeName(i);
            }
            else if (c.Name.IndexOfAny("()'*+-/ ,".ToCharArray()) >= 0) c.Name = ""; // an expression without a name, as on SQL Server
            rs.Columns.Add(c);
        }
        while (!metadataOnly && r.Read())
        {
            var values = new object[r.FieldCount];
            r.GetValues(values);
            rs.Rows.Add(values);
        }
        for (int i = 0; i < rs.Columns.Count; i++) Decide(rs, i, declared[i]);
        return rs;
    }

    // A time as SQL Server's datetime holds it (in 1/300 s).
    static DateTime OnGrid(DateTime d) => d.Date.AddTicks((long)Math.Round(d.TimeOfDay.Ticks * 300.0 / TimeSpan.TicksPerSecond) * TimeSpan.TicksPerSecond / 300);

    static bool TryDate(object v, out DateTime d)
    {
        d = default;
        return v is string s && DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out d);
    }

    static string Text(object v) => v switch
    {
        string s => s,
        double d => d.ToString("R", CultureInfo.InvariantCulture),
        byte[] b => Convert.ToHexString(b),
        _ => Convert.ToString(v, CultureInfo.InvariantCulture),
    };

    // A column's type: from its declared type (int types go out as int), else from its values.
    static void Decide(ResultSet rs, int i, string decl)
    {
        var values = rs.Rows.Select(r => r[i]).Where(v => v is not DBNull).ToList();
        bool Ints() => values.All(v => v is long);
        bool Fits() => values.All(v => v is long and >= int.MinValue and <= int.MaxValue);
        bool Numbers() => values.All(v => v is long or double);
        string t = decl?.Split('(')[0].Trim().ToLowerInvariant() ?? "";
        // Unlike SQL Server, which sends each column as its declared type, this stub sends any
        // int-typed column whose values all fit in 32 bits as int, so a bigint column of small
        // values arrives as int. Decimal, numeric, money and smallmoney columns go out as float,
        // so they lose the exactness SQL Server keeps.
        Kind? k =
            t.Contains("int") ? (Fits() ? Kind.Int : Ints() ? Kind.BigInt : null)
            : t == "bit" ? (Ints() ? Kind.Bit : null)
            : t is "float" or "real" or "decimal" or "numeric" or "money" or "smallmoney" or "double" ? (Numbers() ? Kind.Float : null)
            : t.Contains("date") ? (values.All(v => TryDate(v, out _)) ? Kind.DateTime : null)
            : t.Contains("binary") || t is "image" or "blob" ? (values.All(v => v is byte[]) ? Kind.Binary : null)
            : t != "" && !values.Any(v => v is byte[]) ? (t is "text" or "ntext" or "xml" ? Kind.NVarCharMax : Kind.NVarChar)
            : null;
        k ??= values.Count == 0 ? Kind.NVarChar
            : Ints() ? (Fits() ? Kind.Int : Kind.BigInt)
            : Numbers() ? Kind.Float
            : decl == null && values.All(v => v is string s && DateText.IsMatch(s) && TryDate(s, out _)) ? Kind.DateTime // getdate()
            : values.All(v => v is byte[]) ? Kind.Binary
            : Kind.NVarChar;
        if (k == Kind.NVarChar && values.Any(v => Text(v).Length > 4000)) k = Kind.NVarCharMax;
        rs.Columns[i].Kind = k.Value;
        foreach (var row in rs.Rows)
            row[i] = row[i] is DBNull ? null
                : k == Kind.DateTime ? (TryDate(row[i], out var d) ? d : null)
                : k is Kind.NVarChar or Kind.NVarCharMax ? Text(row[i])
                : row[i];
    }

    static SqlError Map(SqliteException e)
    {
        string m = e.Message; // SQLite Error 1: 'no such table: x'.
        int a = m.IndexOf('\''), b = m.LastIndexOf('\'');
        string inner = a >= 0 && b > a ? m[(a + 1)..b] : m;
        string After(string prefix) => inner[(inner.IndexOf(prefix, StringComparison.Ordinal) + prefix.Length)..].Trim();
        Match x;
        // Only the SQLite errors tested below get SQL Server numbers; every other one comes out as
        // 50000, so a caller checking for other SQL Server error numbers never sees them from this
        // stub.
        if (inner.Contains("no such table: ")) return new SqlError(208, $"Invalid object name '{After("no such table: ")}'.");
        if (inner.Contains("no such column: ")) return new SqlError(207, $"Invalid column name '{After("no such column: ")}'.");
        if (inner.Contains("no such function: ")) return new SqlError(195, $"'{After("no such function: ")}' is not a recognized built-in function name.", 15);
        if ((x = Regex.Match(inner, @"^(?:table|view|index|trigger) ""?([^"" ]+)""? already exists")).Success)
            return new SqlError(2714, $"There is already an object named '{x.Groups[1].Value}' in the database.");
        if (inner.StartsWith("UNIQUE constraint failed")) return new SqlError(2627, $"Violation of PRIMARY KEY or UNIQUE KEY constraint. Cannot insert duplicate key ({inner}).", 14);
        if (inner.StartsWith("NOT NULL constraint failed: ")) return new SqlError(515, $"Cannot insert the value NULL into column '{After("failed: ")}'; column does not allow nulls.");
        if ((x = Regex.Match(inner, "near \"(.*)\": syntax error")).Success) return new SqlError(102, $"Incorrect syntax near '{x.Groups[1].Value}'.", 15);
        if (inner.Contains("syntax error") || inner.Contains("incomplete input")) return new SqlError(102, "Incorrect syntax near the end of the statement.", 15);
        if (inner.Contains("values were supplied")) return new SqlError(213, "Column name or number of supplied values does not match table definition.");
        return new SqlError(50000, "SQL Server stand-in (SQLite): " + inner);
    }

    // ---- RPC parameter values (MS-TDS TYPE_INFO and value) ----

    // fixed-length types read as their nullable kin: INT1/2/4/8, BIT, FLT4/8, DATETIM4, DATETIME, MONEY4, MONEY
    static readonly Dictionary<byte, (byte type, int len)> Fixed = new()
    {
        [0x30] = (0x26, 1), [0x34] = (0x26, 2), [0x38] = (0x26, 4), [0x7F] = (0x26, 8), [0x32] = (0x68, 1), [0x3B] = (0x6D, 4),
        [0x3E] = (0x6D, 8), [0x3A] = (0x6F, 4), [0x3D] = (0x6F, 8), [0x7A] = (0x6E, 4), [0x3C] = (0x6E, 8),
    };

    static object ReadValue(Reader r)
    {
        byte type = r.U8();
        int len;
        if (Fixed.TryGetValue(type, out var f)) (type, len) = f;
        else if (type is 0x26 or 0x68 or 0x6D or 0x6F or 0x6E or 0x24) { r.U8(); len = r.U8(); } // INTN BITN FLTN DATETIMN MONEYN GUID
        else return ReadOther(r, type);
        if (len == 0) return null;
        long Money() => len == 4 ? r.I32() : ((long)r.I32() << 32) | r.U32();
        // Money parameters become a double here (the scaled integer divided by 10000), not the
        // exact value SQL Server keeps.
        return type switch
        {
            0x26 => len switch { 1 => (long)r.U8(), 2 => (long)(short)r.U16(), 4 => (long)r.I32(), _ => r.I64() },
            0x68 => r.U8() != 0 ? 1L : 0L,
            0x6D => len == 4 ? BitConverter.Int32BitsToSingle(r.I32()) : BitConverter.Int64BitsToDouble(r.I64()),
            0x6F when len == 4 => new DateTime(1900, 1, 1).AddDays(r.U16()).AddMinutes(r.U16()),
            0x6F => new DateTime(1900, 1, 1).AddDays(r.I32()).AddTicks((long)Math.Round(r.U32() * (TimeSpan.TicksPerSecond / 300.0))),
            0x6E => Money() / 10000.0,
            _ => new Guid(r.Bytes(16)).ToString().ToUpperInvariant(),
        };
    }

    static object ReadOther(Reader r, byte type)
    {
        switch (type)
        {
            case 0x1F: return null;
            // The digits are divided out into a double, so values with more significant digits
            // than a double holds lose precision, unlike SQL Server's exact decimal.
            case 0x6A or 0x6C: // DECIMALN, NUMERICN: as float
            {
                r.U8(); r.U8();
                int scale = r.U8(), len = r.U8();
                if (len == 0) return null;
                bool positive = r.U8() == 1;
                double v = (double)new BigInteger(r.Bytes(len - 1), isUnsigned: true) / Math.Pow(10, scale);
                return positive ? v : -v;
            }
            case 0xA7 or 0xAF or 0xE7 or 0xEF or 0xA5 or 0xAD: // (N)VARCHAR, (N)CHAR, VARBINARY, BINARY; PLP when (max)
            {
                int max = r.U16();
                bool text = type is not (0xA5 or 0xAD);
                if (text) r.Bytes(5); // collation
                byte[] b = max == 0xFFFF ? r.Plp() : r.U16() is var n && n == 0xFFFF ? null : r.Bytes(n);
                return b == null ? null : !text ? b : type is 0xE7 or 0xEF ? Encoding.Unicode.GetString(b) : Ansi.GetString(b);
            }
            case 0x23 or 0x63 or 0x22: // TEXT, NTEXT, IMAGE
            {
                r.I32();
                if (type != 0x22) r.Bytes(5);
                int len = r.I32();
                if (len == -1) return null;
                var b = r.Bytes(len);
                return type == 0x22 ? b : type == 0x63 ? Encoding.Unicode.GetString(b) : Ansi.GetString(b);
            }
            default:
                // Parameter types not handled above, such as date, time, datetime2,
                // datetimeoffset, xml, sql_variant and table-valued parameters, are refused in
                // this stub, while SQL Server takes them.
                throw new SqlError(8016, $"The SQL Server stand-in does not take parameters of TDS type 0x{type:X2}.");
        }
    }
}
