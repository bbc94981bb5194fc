// Part of the SQL Server stand-in (see Program.cs): runs T-SQL on in-memory SQLite after rewriting
// it. Each database is an attached SQLite database (master is main) whose tables are named
// "schema.name"; its catalog views are views over SQLite's own, and change data capture is done by
// triggers that write cdc.<capture instance>_CT and cdc.lsn_time_mapping. SQLite attaches at most
// ten databases, so the server holds master and ten more.
using System.Buffers.Binary;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

class SqlError(string message) : Exception(message);

/// <summary>What one statement gives back: rows, a row count, or a new current database.</summary>
class Result
{
    public string[] Names;
    public Type[] Types;
    public List<object[]> Rows;
    public int Count = -1;
    public string Database;
}

class Engine
{
    const string TimeFormat = "yyyy-MM-dd HH:mm:ss.fff";
    const string Part = @"(?:\[(?:[^\]]|\]\])*\]|""[^""]*""|[\w@#$]+)";
    const string Name = Part + @"(?:\s*\.\s*" + Part + "){0,2}";
    const RegexOptions Options = RegexOptions.IgnoreCase | RegexOptions.Singleline;
    static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;
    readonly SqliteConnection db = new("Data Source=:memory:");
    long lsn;

    public Engine(string edition, string instance)
    {
        bool express = string.Equals(edition, "Express", StringComparison.OrdinalIgnoreCase);
        db.Open();
        db.CreateFunction("next_lsn", () =>
        {
            byte[] value = new byte[10];
            BinaryPrimitives.WriteInt64BigEndian(value.AsSpan(2), ++lsn);
            return value;
        });
        db.CreateFunction("now_local", () => DateTime.Now.ToString(TimeFormat, Invariant));
        db.CreateFunction("serverproperty", (string property) => property?.ToLowerInvariant() switch
        {
            "productversion" => "15.0.2000.5",
            "engineedition" => express ? 4L : 3L,
            "machinename" => Environment.MachineName,
            "instancename" => instance,
            _ => (object)null
        });
        Run(@"create table ""sys.databases""(name nvarchar(128) unique collate nocase, database_id integer primary key, is_cdc_enabled int default 0);
            create table ""sys.dm_exec_sessions""(session_id int, program_name nvarchar(128));
            insert into ""sys.databases""(name) values('master')");
        Catalog("main");
        if (!express) Run("insert into \"sys.dm_exec_sessions\" values(0, 'SQLAgent - Generic Refresher')");
    }

    static string Q(string identifier) => "\"" + identifier.Replace("\"", "\"\"") + "\"";
    static string Unquote(string part) => part.StartsWith('[') ? part[1..^1].Replace("]]", "]") : part.Trim('"');
    static List<string> Parts(string name) => Regex.Matches(name, Part).Select(m => Unquote(m.Value)).ToList();
    /// <summary>The SQLite database that holds a SQL Server database.</summary>
    static string Schema(string database) => database.Equals("master", StringComparison.OrdinalIgnoreCase) ? "main" : database;
    static Dictionary<string, object> P(params object[] values) =>
        values.Select((v, i) => (v, i)).ToDictionary(x => "@p" + x.i, x => x.v);

    public void Run(string sql, params object[] values)
    {
        using var command = Command(sql, P(values));
        command.ExecuteNonQuery();
    }

    SqliteCommand Command(string sql, Dictionary<string, object> parameters)
    {
        var command = db.CreateCommand();
        command.CommandText = sql;
        foreach (var (name, value) in parameters)
            command.Parameters.AddWithValue(name, value is DateTime d ? d.ToString(TimeFormat, Invariant) : value ?? DBNull.Value);
        return command;
    }

    Result Query(string sql, Dictionary<string, object> parameters)
    {
        using var command = Command(sql, parameters);
        using var reader = command.ExecuteReader();
        var result = new Result { Count = Regex.IsMatch(sql, @"^\s*(insert|update|delete)\b", Options) ? reader.RecordsAffected : -1 };
        if (reader.FieldCount == 0) return result;
        int n = reader.FieldCount;
        result.Names = Enumerable.Range(0, n).Select(reader.GetName).ToArray();
        string[] declared = Enumerable.Range(0, n).Select(i => { try { return reader.GetDataTypeName(i).ToLowerInvariant(); } catch (InvalidOperationException) { return ""; } }).ToArray();
        result.Rows = [];
        while (reader.Read())
        {
            object[] row = new object[n];
            reader.GetValues(row);
            result.Rows.Add(row);
        }
        // A column's type comes from its declared type, else from its value; is_ columns are bit.
        result.Types = Enumerable.Range(0, n).Select(i =>
            result.Names[i].StartsWith("is_", StringComparison.OrdinalIgnoreCase) || declared[i].Contains("bit") ? typeof(bool)
            : declared[i].Contains("int") ? (declared[i].Contains("big") || result.Rows.Any(r => r[i] is long l && l != (int)l) ? typeof(long) : typeof(int))
            : declared[i].Contains("real") || declared[i].Contains("float") ? typeof(double)
            : declared[i].Contains("date") || declared[i].Contains("time") ? typeof(DateTime)
            : declared[i].Contains("bin") || declared[i].Contains("blob") ? typeof(byte[])
            : typeof(string)).ToArray();
        foreach (object[] row in result.Rows)
            for (int i = 0; i < n; i++)
                if (row[i] is not DBNull)
                    row[i] = result.Types[i] == typeof(byte[]) ? row[i] as byte[] ?? Encoding.UTF8.GetBytes(row[i].ToString())
                        : result.Types[i] == typeof(DateTime) ? DateTime.Parse(row[i].ToString(), Invariant)
                        : result.Types[i] == typeof(bool) ? Convert.ToInt64(row[i]) != 0
                        : Convert.ChangeType(row[i], result.Types[i], Invariant);
        result.Count = result.Rows.Count;
        return result;
    }

    /// <summary>The catalog views of a SQLite database s.</summary>
    void Catalog(string s)
    {
        string literal = "'" + s.Replace("'", "''") + "'";
        Run($@"
        create view {Q(s)}.""sys.schemas"" as select min(rootpage) as schema_id, substr(name, 1, instr(name, '.') - 1) as name
            from sqlite_master where type = 'table' and name like '%.%' and name not like 'sys.%' group by 2;
        create view {Q(s)}.""sys.tables"" as select rootpage as object_id, substr(name, instr(name, '.') + 1) as name,
            (select schema_id from ""sys.schemas"" s where s.name = substr(m.name, 1, instr(m.name, '.') - 1)) as schema_id,
            name like 'cdc.%' as is_ms_shipped,
            exists(select 1 from sqlite_master g where g.type = 'trigger' and g.tbl_name = m.name and g.name like 'cdc.%') as is_tracked_by_cdc
            from sqlite_master m where type = 'table' and name like '%.%' and name not like 'sys.%';
        create view {Q(s)}.""sys.columns"" as select m.rootpage as object_id, c.cid + 1 as column_id, c.name as name,
            c.pk = 1 and upper(c.type) = 'INTEGER' as is_identity
            from sqlite_master m join pragma_table_info(m.name, {literal}) c where m.type = 'table';
        create view {Q(s)}.""sys.index_columns"" as select m.rootpage as object_id, 1 as index_id, c.pk as index_column_id, c.cid + 1 as column_id
            from sqlite_master m join pragma_table_info(m.name, {literal}) c where m.type = 'table' and c.pk > 0;
        create view {Q(s)}.""sys.indexes"" as select distinct object_id, index_id, 1 as is_primary_key from ""sys.index_columns""");
    }

    /// <summary>A table name of T-SQL as SQLite's database and "schema.name".</summary>
    static (string Database, string Name) Table(Connection c, string name)
    {
        var parts = Parts(name);
        string schema = parts.Count > 1 ? parts[^2] : "dbo", table = parts[^1];
        bool server = schema.Equals("sys", StringComparison.OrdinalIgnoreCase) && table.ToLowerInvariant() is "databases" or "dm_exec_sessions";
        return (server ? "main" : Schema(parts.Count == 3 ? parts[0] : c.Database), schema + "." + table);
    }

    /// <summary>Splits at the commas outside parentheses.</summary>
    static List<string> Split(string text)
    {
        var parts = new List<string>();
        int depth = 0, start = 0;
        for (int i = 0; i < text.Length; i++)
            if (text[i] == '(') depth++;
            else if (text[i] == ')') depth--;
            else if (text[i] == ',' && depth == 0) { parts.Add(text[start..i]); start = i + 1; }
        if (text.Trim() != "") parts.Add(text[start..]);
        return parts;
    }

    /// <summary>Replaces each call that pattern opens with what replace makes of its arguments (null keeps it).</summary>
    static string ReplaceCall(string sql, string pattern, Func<Match, List<string>, string> replace)
    {
        var regex = new Regex(pattern, Options);
        for (var m = regex.Match(sql); m.Success; m = regex.Match(sql, m.Index + 1))
        {
            int end = m.Index + m.Length;
            for (int depth = 1; depth > 0; end++)
                depth += sql[end] == '(' ? 1 : sql[end] == ')' ? -1 : 0;
            string replacement = replace(m, Split(sql[(m.Index + m.Length)..(end - 1)]));
            if (replacement != null) sql = sql[..m.Index] + replacement + sql[end..];
        }
        return sql;
    }

    /// <summary>Runs a batch statement by statement; string literals are set aside while it is rewritten.</summary>
    public IEnumerable<Result> Execute(Connection c, string sql, Dictionary<string, object> parameters)
    {
        var literals = new List<string>();
        string masked = Regex.Replace(sql, @"(?:(?<!\w)N)?('(?:[^']|'')*')", m =>
        {
            literals.Add(m.Groups[1].Value);
            return "\u0001" + (literals.Count - 1) + "\u0002";
        });
        string Unmask(string text) => Regex.Replace(text, "\u0001(\\d+)\u0002", m => literals[int.Parse(m.Groups[1].Value)]);
        foreach (string statement in masked.Split(';').Select(s => s.Trim()).Where(s => s != ""))
            yield return Statement(c, statement, Unmask, parameters ?? []);
    }

    Result Statement(Connection c, string s, Func<string, string> unmask, Dictionary<string, object> parameters)
    {
        Match m;
        if ((m = Regex.Match(s, $@"^use\s+({Part})$", Options)).Success)
        {
            string name = Unquote(m.Groups[1].Value);
            var found = Query("select name from \"sys.databases\" where name = @p0", P(name)).Rows;
            if (found.Count == 0) throw new SqlError($"Database '{name}' does not exist. Make sure that the name is entered correctly.");
            return new Result { Database = c.Database = (string)found[0][0] };
        }
        if ((m = Regex.Match(s, $@"^create\s+database\s+({Part})$", Options)).Success)
        {
            string name = Unquote(m.Groups[1].Value);
            Run("attach database ':memory:' as " + Q(name));
            Run("insert into \"sys.databases\"(name) values(@p0)", name);
            Catalog(name);
            return new Result();
        }
        if (Regex.IsMatch(s, @"^(set|create\s+schema)\s", Options)) return new Result();
        if ((m = Regex.Match(s, $@"^exec(?:ute)?\s+({Name})(.*)$", Options)).Success)
        {
            var named = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            var positional = new List<object>();
            foreach (string argument in Split(m.Groups[2].Value))
            {
                var a = Regex.Match(argument, @"^\s*(@\w+)\s*=(.*)$", Options);
                object value = Query("select " + unmask(a.Success ? a.Groups[2].Value : argument), parameters).Rows[0][0];
                if (a.Success) named[a.Groups[1].Value] = value; else positional.Add(value);
            }
            return Exec(c, m.Groups[1].Value, named, positional);
        }
        if ((m = Regex.Match(s, $@"^select\s+\*\s+into\s+({Name})\s+from\s+({Name})$", Options)).Success)
        {
            var (toDatabase, to) = Table(c, m.Groups[1].Value);
            var (database, from) = Table(c, m.Groups[2].Value);
            var definition = Query($"select sql from {Q(database)}.sqlite_master where type = 'table' and name = @p0 collate nocase", P(from)).Rows;
            if (definition.Count == 0) throw new SqlError($"Invalid object name '{m.Groups[2].Value}'.");
            string create = (string)definition[0][0];
            Run($"create table {Q(toDatabase)}.{Q(to)}{create[create.IndexOf('(')..]}");
            return Query($"insert into {Q(toDatabase)}.{Q(to)} select * from {Q(database)}.{Q(from)}", []);
        }
        s = Regex.Replace(s, $@"\b(from|join|into|update|table)\s+({Name})", t =>
        {
            var (database, table) = Table(c, t.Groups[2].Value);
            return t.Groups[1].Value + " " + Q(database) + "." + Q(table);
        }, Options);
        s = Regex.Replace(s, @"\bint\s+identity\s*\(\s*\d+\s*,\s*\d+\s*\)\s+primary\s+key", "INTEGER PRIMARY KEY AUTOINCREMENT", Options);
        s = ReplaceCall(s, @"\bconvert\s*\(", (_, a) => Regex.IsMatch(a[0], @"^\s*datetime\s*$", Options) ? "(" + a[1] + ")" : null);
        s = ReplaceCall(s, $@"(?:({Part})\s*\.\s*)?\bsys\s*\.\s*fn_cdc_map_(time_to_lsn|lsn_to_time)\s*\(", (f, a) =>
        {
            string map = Q(Schema(f.Groups[1].Success ? Unquote(f.Groups[1].Value) : c.Database)) + ".\"cdc.lsn_time_mapping\"";
            if (f.Groups[2].Value.Equals("lsn_to_time", StringComparison.OrdinalIgnoreCase))
                return $"(select tran_end_time from {map} where start_lsn = ({a[0]}))";
            string relation = unmask(a[0]).ToLowerInvariant();
            bool largest = relation.Contains("largest");
            return $"(select {(largest ? "max" : "min")}(start_lsn) from {map} where tran_end_time {(largest ? "<" : ">")}{(relation.Contains("equal") ? "=" : "")} ({a[1]}))";
        });
        return Query(unmask(s), parameters);
    }

    /// <summary>Runs a stored procedure; its arguments by name, else by position.</summary>
    public Result Exec(Connection c, string procedure, Dictionary<string, object> named, List<object> positional)
    {
        var parts = Parts(procedure);
        string database = parts.Count == 3 ? parts[0] : c.Database, d = Q(Schema(database));
        object Argument(string name, int position) => named.TryGetValue(name, out object v) ? v : position < positional.Count ? positional[position] : null;
        bool enabled = Query("select is_cdc_enabled from \"sys.databases\" where name = @p0", P(database)).Rows.Any(r => (bool)r[0]);
        switch (parts[^1].ToLowerInvariant())
        {
            case "sp_cdc_enable_db":
                if (enabled) return new Result();
                Run($@"create table {d}.""cdc.change_tables""(source_object_id int, capture_instance nvarchar(128), create_date datetime);
                    create table {d}.""cdc.lsn_time_mapping""(start_lsn binary(10), tran_end_time datetime)");
                Run("update \"sys.databases\" set is_cdc_enabled = 1 where name = @p0", database);
                return new Result();
            case "sp_cdc_disable_db":
                foreach (object[] o in Query($"select type, name from {d}.sqlite_master where name like 'cdc.%' and type in ('table', 'trigger') order by type desc", []).Rows)
                    Run($"drop {o[0]} {d}.{Q((string)o[1])}");
                Run("update \"sys.databases\" set is_cdc_enabled = 0 where name = @p0", database);
                return new Result();
            case "sp_cdc_enable_table":
                if (!enabled)
                    throw new SqlError($"Database '{database}' is not enabled for Change Data Capture. Ensure that the correct database context is set, and retry the operation.");
                string requested = Argument("@source_schema", 0) + "." + Argument("@source_name", 1);
                var source = Query($"select name from {d}.sqlite_master where type = 'table' and name = @p0 collate nocase", P(requested)).Rows;
                if (source.Count == 0) throw new SqlError($"Source table '{requested}' does not exist in the current database.");
                string table = (string)source[0][0], instance = table.Replace('.', '_'), changes = Q("cdc." + instance + "_CT");
                var columns = Query("select name, type from pragma_table_info(@p0, @p1)", P(table, Schema(database))).Rows;
                string Image(string row) => string.Join(", ", columns.Select(o => row + Q((string)o[0])));
                string Change(int operation, string row) =>
                    $"insert into {changes} values((select max(start_lsn) from \"cdc.lsn_time_mapping\"), null, next_lsn(), {operation}, null, {Image(row)});";
                Run($"create table {d}.{changes}(\"__$start_lsn\" binary(10), \"__$end_lsn\" binary(10), \"__$seqval\" binary(10), \"__$operation\" int, \"__$update_mask\" varbinary(128), "
                    + string.Join(", ", columns.Select(o => Q((string)o[0]) + " " + (((string)o[1]).Equals("INTEGER", StringComparison.OrdinalIgnoreCase) ? "int" : o[1]))) + ")");
                Run($"insert into {d}.\"cdc.change_tables\" select rootpage, @p1, now_local() from {d}.sqlite_master where type = 'table' and name = @p0", table, instance);
                // Inserts (2), deletes (1) and updates (3 old values, 4 new values) each under a new LSN.
                foreach (var (operation, rows) in new[] { ("insert", Change(2, "new.")), ("delete", Change(1, "old.")), ("update", Change(3, "old.") + Change(4, "new.")) })
                    Run($"create trigger {d}.{Q("cdc." + table + "." + operation)} after {operation} on {Q(table)} begin "
                        + $"insert into \"cdc.lsn_time_mapping\" values(next_lsn(), now_local()); {rows} end");
                return new Result();
        }
        throw new SqlError($"Could not find stored procedure '{procedure}'.");
    }
}
