// Part of the SQL Server stand-in (SQL engine side): the engine runs T-SQL batches on a SQLite file database. Each
// session has its own SQLite connection (WAL, writers wait through busy_timeout, BEGIN IMMEDIATE for transactions, its
// own #temp tables) and interprets the batch's control flow (DECLARE, SET, IF/ELSE, BEGIN...END) itself, handing each
// data statement to SqlTranslator.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.Data.Sqlite;
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace SqlServerStandIn
{
    public class SqlEngine : ISqlEngine
    {
        readonly string connection_string;
        readonly ConcurrentDictionary<string, TSqlScript> parsed = new ConcurrentDictionary<string, TSqlScript>();
        long rowversion = 2000;

        /// <summary>The catalogue of the database's tables (temp tables are the sessions').</summary>
        internal ConcurrentDictionary<string, TableInfo> Tables { get; } = new ConcurrentDictionary<string, TableInfo>(StringComparer.OrdinalIgnoreCase);

        public SqlEngine(string databaseFolder)
        {
            Directory.CreateDirectory(databaseFolder);
            connection_string = new SqliteConnectionStringBuilder
            {
                DataSource = Path.Combine(databaseFolder, "database.sqlite"),
                Pooling = false,
                DefaultTimeout = 60
            }.ToString();
            using var connection = Open();
            using var command = connection.CreateCommand();
            command.CommandText = "PRAGMA journal_mode=WAL";
            command.ExecuteNonQuery();
        }

        public ISqlSession OpenSession() => new SqlSession(this, Open());

        internal SqliteConnection Open()
        {
            var connection = new SqliteConnection(connection_string);
            connection.Open();
            EngineFunctions.Register(connection, () => Interlocked.Increment(ref rowversion));
            using var command = connection.CreateCommand();
            command.CommandText = "PRAGMA foreign_keys=ON; PRAGMA busy_timeout=60000; PRAGMA temp_store=MEMORY";
            command.ExecuteNonQuery();
            return connection;
        }

        internal TSqlScript Parse(string sql)
        {
            if (parsed.TryGetValue(sql, out var script))
                return script;
            script = (TSqlScript)new TSql160Parser(true).Parse(new StringReader(sql), out var errors);
            if (errors.Count > 0)
                throw new SqlServerException(102, errors[0].Message);
            if (parsed.Count > 5000)
                parsed.Clear();
            parsed[sql] = script;
            return script;
        }
    }

    public class SqlSession : ISqlSession, ITypeEnvironment
    {
        readonly SqlEngine engine;
        readonly SqliteConnection connection;
        readonly Dictionary<string, TableInfo> temp_tables = new Dictionary<string, TableInfo>(StringComparer.OrdinalIgnoreCase);
        Dictionary<string, (ColType Type, object Value)> variables = new Dictionary<string, (ColType, object)>();
        Dictionary<string, TableInfo> table_variables = new Dictionary<string, TableInfo>();

        public SqlSession(SqlEngine engine, SqliteConnection connection)
        {
            this.engine = engine;
            this.connection = connection;
        }

        public bool InTransaction { get; private set; }
        public int RowCount { get; private set; }

        /// <summary>
        /// Every name starting with # is looked up in this session's own catalogue, ##names
        /// included. SQL Server shares ##global temp tables across all sessions, but here they stay
        /// private to one session.
        /// </summary>
        public TableInfo FindTable(string name)
            => name.StartsWith("#") ? temp_tables.GetValueOrDefault(name) : engine.Tables.GetValueOrDefault(name);
        public TableInfo FindTableVariable(string name) => table_variables.GetValueOrDefault(name.ToLowerInvariant());
        public ColType VariableType(string name) => variables.TryGetValue(name.ToLowerInvariant(), out var v) ? v.Type : null;

        public List<StatementResult> Execute(string sql, IReadOnlyList<SqlParam> parameters)
        {
            lock (this)
            {
                var script = engine.Parse(sql);
                // Variables live for one Execute call rather than one batch, so a script with
                // several batches keeps its variables across them. SQL Server drops declared
                // variables at the end of each batch.
                variables = new Dictionary<string, (ColType, object)>();
                table_variables = new Dictionary<string, TableInfo>();
                foreach (var parameter in parameters ?? new List<SqlParam>())
                    variables[parameter.Name.ToLowerInvariant()] = (ColType.ForParameter(parameter.Type), SqlValues.ToBind(parameter.Value));
                var results = new List<StatementResult>();
                try
                {
                    foreach (var batch in script.Batches)
                        foreach (var statement in batch.Statements)
                            if (!Run(statement, results))
                                return results;
                    return results;
                }
                catch (SqliteException e)
                {
                    throw EngineErrors.Map(e);
                }
                catch (Exception e) when (!(e is SqlServerException))
                {
                    throw new SqlServerException(50000, e.Message);
                }
                finally
                {
                    foreach (string name in table_variables.Keys)
                        TryExecute($"DROP TABLE IF EXISTS temp.{SqlTranslator.Q(name)}");
                }
            }
        }

        /// <summary>Runs one statement; false when the batch ends (RETURN).</summary>
        bool Run(TSqlStatement statement, List<StatementResult> results)
        {
            switch (statement)
            {
                case SelectStatement select:
                    RunTranslated(new SqlTranslator(this, select).TranslateSelect(select), results);
                    break;
                case InsertStatement insert:
                    RunTranslated(new SqlTranslator(this, insert).TranslateInsert(insert), results);
                    break;
                case UpdateStatement update:
                    RunTranslated(new SqlTranslator(this, update).TranslateUpdate(update), results);
                    break;
                case DeleteStatement delete:
                    RunTranslated(new SqlTranslator(this, delete).TranslateDelete(delete), results);
                    break;
                case DeclareVariableStatement declare:
                    foreach (var element in declare.Declarations)
                    {
                        var type = ColType.FromDataType(element.DataType, 1);
                        variables[element.VariableName.Value.ToLowerInvariant()] = (type, element.Value == null ? DBNull.Value : Evaluate(element.Value, type));
                    }
                    break;
                case DeclareTableVariableStatement declare_table:
                    string table_variable = declare_table.Body.VariableName.Value.ToLowerInvariant();
                    var (table_sql, table_info) = SqlDdl.CreateTable(table_variable, declare_table.Body.Definition, true, this);
                    Execute($"DROP TABLE IF EXISTS temp.{SqlTranslator.Q(table_variable)}");
                    table_sql.ForEach(Execute);
                    table_variables[table_variable] = table_info;
                    break;
                case SetVariableStatement set when set.Expression != null && set.Variable != null:
                    string variable = set.Variable.Name.ToLowerInvariant();
                    if (!variables.TryGetValue(variable, out var current))
                        throw new SqlServerException(137, $"Must declare the scalar variable \"{set.Variable.Name}\".");
                    object value = Evaluate(set.Expression, current.Type);
                    if (set.AssignmentKind != AssignmentKind.Equals)
                    {
                        string op = set.AssignmentKind switch
                        {
                            AssignmentKind.AddEquals => current.Type.IsString ? "||" : "+",
                            AssignmentKind.SubtractEquals => "-",
                            AssignmentKind.MultiplyEquals => "*",
                            AssignmentKind.DivideEquals => "/",
                            _ => throw new SqlServerException(40000, "The SQL Server stand-in does not support this compound assignment.")
                        };
                        value = SqlValues.ToStorage(Scalar($"SELECT @a {op} @b", ("@a", current.Value), ("@b", value)), current.Type);
                    }
                    variables[variable] = (current.Type, value);
                    break;
                case IfStatement if_statement:
                    var predicate = new SqlTranslator(this, if_statement.Predicate);
                    bool condition = Convert.ToInt64(Scalar(predicate.TranslatePredicate(if_statement.Predicate), predicate)) == 1;
                    var branch = condition ? if_statement.ThenStatement : if_statement.ElseStatement;
                    return branch == null || Run(branch, results);
                case BeginEndBlockStatement block:
                    foreach (var inner in block.StatementList.Statements)
                        if (!Run(inner, results))
                            return false;
                    break;
                case CreateTableStatement create:
                    string table = create.SchemaObjectName.BaseIdentifier.Value;
                    bool temp = table.StartsWith("#");
                    var (sql, info) = SqlDdl.CreateTable(table, create.Definition, temp, this);
                    sql.ForEach(Execute);
                    if (temp)
                        temp_tables[table] = info;
                    else
                        engine.Tables[table] = info;
                    break;
                case CreateIndexStatement index:
                    string on = index.OnName.BaseIdentifier.Value;
                    Execute(SqlDdl.CreateIndex(index.Name.Value, on, index.Unique, index.Columns, on.StartsWith("#")));
                    break;
                case DropTableStatement drop:
                    foreach (var name in drop.Objects.Select(o => o.BaseIdentifier.Value))
                    {
                        bool is_temp = name.StartsWith("#");
                        if (FindTable(name) == null && !drop.IsIfExists)
                            throw new SqlServerException(3701, $"Cannot drop the table '{name}', because it does not exist or you do not have permission.");
                        Execute($"DROP TABLE IF EXISTS {(is_temp ? "temp." : "")}{SqlTranslator.Q(name)}");
                        if (is_temp)
                            temp_tables.Remove(name);
                        else
                            engine.Tables.TryRemove(name, out _);
                    }
                    break;
                case TruncateTableStatement truncate:
                    string truncated = truncate.TableName.BaseIdentifier.Value;
                    Execute($"DELETE FROM {SqlTranslator.Q(truncated)}");
                    TryExecute($"DELETE FROM sqlite_sequence WHERE name = {SqlTranslator.Literal(truncated)}");
                    break;
                case BeginTransactionStatement:
                    BeginTransaction();
                    break;
                case CommitTransactionStatement:
                    Commit();
                    break;
                case RollbackTransactionStatement:
                    Rollback();
                    break;
                // RETURN ends the whole Execute call, so any batches after the current one are
                // skipped. In SQL Server, RETURN exits only the current batch and later batches
                // still run.
                case ReturnStatement:
                    return false;
                // PRINT produces no message here, unlike SQL Server, which sends the text to the
                // client as an informational message.
                case PrintStatement:
                case UseStatement:
                case SetVariableStatement:
                    break;
                case ExecuteStatement execute:
                    throw new SqlServerException(2812, $"Could not find stored procedure '{execute.ExecuteSpecification.ExecutableEntity}'.");
                default:
                    // SET NOCOUNT, SET IDENTITY_INSERT, SET ANSI_... change nothing here
                    if (statement is SetOnOffStatement || statement.GetType().Name.StartsWith("Set"))
                        break;
                    throw new SqlServerException(40000, $"The SQL Server stand-in does not support {statement.GetType().Name}.");
            }
            return true;
        }

        SqliteCommand Command(string sql, IEnumerable<string> used)
        {
            var command = connection.CreateCommand();
            command.CommandText = sql;
            foreach (string name in used ?? Enumerable.Empty<string>())
            {
                if (!variables.TryGetValue(name, out var variable))
                    throw new SqlServerException(137, $"Must declare the scalar variable \"{name}\".");
                command.Parameters.AddWithValue(name, variable.Value ?? DBNull.Value);
            }
            return command;
        }

        void Execute(string sql)
        {
            using var command = connection.CreateCommand();
            command.CommandText = sql;
            command.ExecuteNonQuery();
        }

        void TryExecute(string sql)
        {
            try { Execute(sql); }
            catch (SqliteException) { }
        }

        object Scalar(string sql, params (string Name, object Value)[] values)
        {
            using var command = connection.CreateCommand();
            command.CommandText = sql;
            foreach (var (name, value) in values)
                command.Parameters.AddWithValue(name, value ?? DBNull.Value);
            return command.ExecuteScalar() ?? DBNull.Value;
        }

        object Scalar(string sql, SqlTranslator translator)
        {
            using var command = Command(sql, translator.UsedVariables);
            return command.ExecuteScalar() ?? DBNull.Value;
        }

        object Evaluate(ScalarExpression expression, ColType type)
        {
            var translator = new SqlTranslator(this, expression);
            return SqlValues.ToStorage(Scalar(translator.TranslateExpression(expression), translator), type);
        }

        void RunTranslated(Translated translated, List<StatementResult> results)
        {
            using var command = Command(translated.Sql, translated.Variables);
            if (!translated.ReturnsRows)
            {
                int count = command.ExecuteNonQuery();
                RowCount = Math.Max(count, 0);
                if (translated.IsDml)
                    results.Add(new StatementResult { RowsAffected = count });
                return;
            }
            var rows = new List<object[]>();
            int field_count;
            var names = new List<string>();
            using (var reader = command.ExecuteReader())
            {
                field_count = reader.FieldCount;
                for (int i = 0; i < field_count; i++)
                    names.Add(reader.GetName(i));
                while (reader.Read())
                {
                    var row = new object[field_count];
                    reader.GetValues(row);
                    rows.Add(row);
                }
            }
            RowCount = rows.Count;
            if (translated.AssignVariables != null)
            {
                var last = rows.LastOrDefault();
                if (last != null)
                    for (int i = 0; i < translated.AssignVariables.Count && i < last.Length; i++)
                    {
                        string name = translated.AssignVariables[i];
                        var type = VariableType(name) ?? throw new SqlServerException(137, $"Must declare the scalar variable \"{name}\".");
                        variables[name] = (type, SqlValues.ToStorage(last[i], type));
                    }
                return;
            }
            if (translated.IntoTable != null)
            {
                string insert = $"INSERT INTO {SqlTranslator.Q(translated.IntoTable.Name)} ({string.Join(", ", translated.IntoColumns.Select(SqlTranslator.Q))}) "
                    + $"VALUES ({string.Join(", ", translated.IntoColumns.Select((_, i) => "@p" + i))})";
                foreach (var row in rows)
                {
                    using var into = connection.CreateCommand();
                    into.CommandText = insert;
                    for (int i = 0; i < translated.IntoColumns.Count; i++)
                        into.Parameters.AddWithValue("@p" + i, i < row.Length ? row[i] : DBNull.Value);
                    into.ExecuteNonQuery();
                }
                results.Add(new StatementResult { RowsAffected = rows.Count });
                return;
            }
            var columns = translated.Columns != null && translated.Columns.Count == field_count ? translated.Columns : null;
            var types = new List<ColType>();
            var metadata = new List<SqlColumn>();
            for (int i = 0; i < field_count; i++)
            {
                int c = i;
                var type = columns?[i].Type ?? SqlValues.FromValues(rows.Select(r => r[c]));
                types.Add(type);
                metadata.Add(type.ToColumn(columns != null ? columns[i].Name ?? "" : names[i]));
            }
            var result = new StatementResult { Columns = metadata, RowsAffected = translated.IsDml ? rows.Count : -1 };
            foreach (var row in rows)
                result.Rows.Add(row.Select((v, i) => SqlValues.FromStorage(v, types[i])).ToArray());
            results.Add(result);
        }

        public void BeginTransaction()
        {
            // A nested BEGIN TRANSACTION is ignored and no nesting count is kept, so the first
            // COMMIT commits everything. SQL Server raises @@TRANCOUNT on each BEGIN and commits
            // only when a COMMIT brings it back to zero.
            if (InTransaction)
                return;
            // BEGIN IMMEDIATE takes SQLite's write lock on the whole database file at once, so two
            // sessions' transactions on different tables still wait for each other, up to
            // busy_timeout. SQL Server locks only the rows and pages it touches.
            Execute("BEGIN IMMEDIATE");
            InTransaction = true;
        }

        public void Commit()
        {
            if (!InTransaction)
                throw new SqlServerException(3902, "The COMMIT TRANSACTION request has no corresponding BEGIN TRANSACTION.");
            try { Execute("COMMIT"); }
            catch (SqliteException e) { throw EngineErrors.Map(e); }
            InTransaction = false;
        }

        public void Rollback()
        {
            // ROLLBACK with no open transaction does nothing here, while SQL Server raises error
            // 3903 for it.
            if (InTransaction)
                TryExecute("ROLLBACK");
            InTransaction = false;
        }

        public void Reset()
        {
            lock (this)
            {
                Rollback();
                var names = new List<string>();
                using (var command = connection.CreateCommand())
                {
                    command.CommandText = "SELECT name FROM temp.sqlite_master WHERE type = 'table'";
                    using var reader = command.ExecuteReader();
                    while (reader.Read())
                        names.Add(reader.GetString(0));
                }
                foreach (string name in names)
                    TryExecute($"DROP TABLE IF EXISTS temp.{SqlTranslator.Q(name)}");
                temp_tables.Clear();
            }
        }

        public void Dispose()
        {
            Rollback();
            connection.Dispose();
        }
    }

    /// <summary>SQLite errors as the SQL Server errors they stand for.</summary>
    public static class EngineErrors
    {
        public static SqlServerException Map(SqliteException e)
        {
            string message = e.Message;
            int start = message.IndexOf('\'');
            string text = start >= 0 && message.EndsWith("'.") ? message.Substring(start + 1, message.Length - start - 3) : message;
            string After(string prefix) => text.Substring(text.IndexOf(prefix, StringComparison.Ordinal) + prefix.Length).Trim();
            string Last(string name) => name.Contains('.') ? name.Substring(name.LastIndexOf('.') + 1) : name;
            if (e.SqliteErrorCode == 5 || e.SqliteErrorCode == 6)
                return new SqlServerException(1222, "Lock request time out period exceeded.");
            if (text.Contains("no such table:"))
                return new SqlServerException(208, $"Invalid object name '{Last(After("no such table:"))}'.");
            if (text.Contains("no such column:"))
                return new SqlServerException(207, $"Invalid column name '{Last(After("no such column:"))}'.");
            if (text.Contains("ambiguous column name:"))
                return new SqlServerException(209, $"Ambiguous column name '{Last(After("ambiguous column name:"))}'.");
            if (text.Contains("UNIQUE constraint failed:"))
            {
                string columns = After("UNIQUE constraint failed:");
                string table = columns.Contains('.') ? columns.Substring(0, columns.IndexOf('.')) : columns;
                // The 2627 message names the columns, not the constraint, and says UNIQUE KEY even
                // for a primary key. SQL Server's message names the PRIMARY KEY or UNIQUE KEY
                // constraint and shows the duplicate key value.
                return new SqlServerException(2627, $"Violation of UNIQUE KEY constraint. Cannot insert duplicate key in object 'dbo.{table}' ({columns}).", 14);
            }
            if (text.Contains("FOREIGN KEY constraint failed"))
                return new SqlServerException(547, "The statement conflicted with the FOREIGN KEY constraint.");
            if (text.Contains("NOT NULL constraint failed:"))
            {
                string column = After("NOT NULL constraint failed:");
                string table = column.Contains('.') ? column.Substring(0, column.IndexOf('.')) : "";
                return new SqlServerException(515, $"Cannot insert the value NULL into column '{Last(column)}', table '{table}'; column does not allow nulls.");
            }
            if (text.Contains("already exists"))
                return new SqlServerException(2714, $"There is already an object named '{text.Split(' ').Skip(1).FirstOrDefault()?.Trim('\"')}' in the database.");
            if (text.Contains("syntax error"))
                return new SqlServerException(102, $"Incorrect syntax: {text}", 15);
            if (text.Contains("Conversion failed"))
                return new SqlServerException(241, text);
            if (text.Contains("not a recognized datepart"))
                return new SqlServerException(155, text, 15);
            return new SqlServerException(50000, text);
        }
    }
}
