// Part of the SQL Server stand-in (SQL engine side): rewrites one parsed T-SQL statement into SQLite SQL and tells the
// SQL Server types of its result columns. Text that SQLite reads the same way passes through token by token; the
// fragments that differ (functions, CAST/CONVERT, string +, OUTPUT, UPDATE/DELETE ... FROM, TOP, XML methods, table
// variables and #temp names) are rewritten, with types inferred from the catalogue.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace SqlServerStandIn
{
    /// <summary>The names a statement may use: tables, table variables and scalar variables.</summary>
    public interface ITypeEnvironment
    {
        TableInfo FindTable(string name);
        TableInfo FindTableVariable(string name);
        ColType VariableType(string name);
        int RowCount { get; }
        bool InTransaction { get; }
    }

    /// <summary>A statement ready for SQLite.</summary>
    public class Translated
    {
        public string Sql { get; set; }
        public bool ReturnsRows { get; set; }
        public bool IsDml { get; set; }
        public List<(string Name, ColType Type)> Columns { get; set; }
        public List<string> AssignVariables { get; set; }          // SELECT @v = ...
        public TableInfo IntoTable { get; set; }                  // OUTPUT ... INTO
        public List<string> IntoColumns { get; set; }
        public HashSet<string> Variables { get; set; }
    }

    public class SqlTranslator
    {
        class Source
        {
            public string Alias;
            public string Table;
            public TableReference Reference;
            public List<(string Name, ColType Type)> Columns = new List<(string, ColType)>();
            public string XmlColumn;                              // the column of an xml nodes() alias
        }

        class Scope
        {
            public Scope Parent;
            public TSqlFragment Owner;
            public List<Source> Sources;
            public Source Target;                                 // INSERTED/DELETED of an INSERT, UPDATE or DELETE
        }

        class ScopeBuilder : TSqlFragmentVisitor
        {
            readonly SqlTranslator translator;
            Scope current;
            public ScopeBuilder(SqlTranslator translator, Scope root) { this.translator = translator; current = root; }
            public override void Visit(TSqlFragment node) => translator.Register(node, current);
            public override void ExplicitVisit(QuerySpecification node) { var saved = Push(node); base.ExplicitVisit(node); current = saved; }
            public override void ExplicitVisit(UpdateSpecification node) { var saved = Push(node); base.ExplicitVisit(node); current = saved; }
            public override void ExplicitVisit(DeleteSpecification node) { var saved = Push(node); base.ExplicitVisit(node); current = saved; }
            public override void ExplicitVisit(InsertSpecification node) { var saved = Push(node); base.ExplicitVisit(node); current = saved; }
            Scope Push(TSqlFragment owner)
            {
                var saved = current;
                current = new Scope { Parent = saved, Owner = owner };
                return saved;
            }
        }

        static readonly SqlType[] Precedence =
        {
            SqlType.DateTime2, SqlType.DateTime, SqlType.Date, SqlType.Time, SqlType.Float, SqlType.Decimal, SqlType.Money,
            SqlType.BigInt, SqlType.Int, SqlType.SmallInt, SqlType.TinyInt, SqlType.Bit, SqlType.NVarChar, SqlType.VarBinary, SqlType.Binary
        };

        readonly ITypeEnvironment env;
        readonly IList<TSqlParserToken> tokens;
        readonly Dictionary<int, List<TSqlFragment>> by_start = new Dictionary<int, List<TSqlFragment>>();
        readonly Dictionary<TSqlFragment, Scope> scope_of = new Dictionary<TSqlFragment, Scope>();
        readonly HashSet<TSqlFragment> active = new HashSet<TSqlFragment>();
        readonly Dictionary<TSqlFragment, Func<string, string>> wraps = new Dictionary<TSqlFragment, Func<string, string>>();
        readonly HashSet<string> variables = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        bool output_context;

        public SqlTranslator(ITypeEnvironment env, TSqlFragment root)
        {
            this.env = env;
            tokens = root.ScriptTokenStream;
            root.Accept(new ScopeBuilder(this, new Scope()));
            foreach (var list in by_start.Values)
                list.Sort((a, b) => b.LastTokenIndex.CompareTo(a.LastTokenIndex));
        }

        public HashSet<string> UsedVariables => variables;

        void Register(TSqlFragment node, Scope scope)
        {
            if (node.FirstTokenIndex < 0 || scope_of.ContainsKey(node))
                return;
            scope_of[node] = scope;
            if (!by_start.TryGetValue(node.FirstTokenIndex, out var list))
                by_start[node.FirstTokenIndex] = list = new List<TSqlFragment>();
            list.Add(node);
        }

        public static string Q(string name) => "\"" + name.Replace("\"", "\"\"") + "\"";
        public static string Literal(object value) => value switch
        {
            null or DBNull => "NULL",
            string s => "'" + s.Replace("'", "''") + "'",
            double d => d.ToString("R", CultureInfo.InvariantCulture),
            _ => System.Convert.ToString(value, CultureInfo.InvariantCulture)
        };
        static bool Is(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        static SqlServerException Unsupported(string what) => new SqlServerException(40000, $"The SQL Server stand-in does not support {what}.");

        // ------------------------------------------------------------------ emitting

        public string Emit(TSqlFragment fragment)
        {
            if (fragment == null)
                return "";
            return (active.Contains(fragment) ? null : Rewrite(fragment)) ?? EmitRange(fragment.FirstTokenIndex, fragment.LastTokenIndex, fragment);
        }

        string EmitRange(int first, int last, TSqlFragment self)
        {
            bool added = self != null && active.Add(self);
            var sb = new System.Text.StringBuilder();
            for (int i = first; i <= last; i++)
            {
                string replacement = null;
                if (by_start.TryGetValue(i, out var candidates))
                {
                    foreach (var candidate in candidates)
                    {
                        if (candidate.LastTokenIndex > last || active.Contains(candidate))
                            continue;
                        replacement = Rewrite(candidate);
                        if (replacement != null)
                        {
                            i = candidate.LastTokenIndex;
                            break;
                        }
                    }
                }
                sb.Append(replacement ?? TokenText(tokens[i]));
            }
            if (added)
                active.Remove(self);
            return sb.ToString();
        }

        string TokenText(TSqlParserToken token)
        {
            string text = token.Text;
            switch (token.TokenType)
            {
                case TSqlTokenType.SingleLineComment:
                case TSqlTokenType.MultilineComment:
                    return " ";
                case TSqlTokenType.Exists:
                    return "";                                    // written by the ExistsPredicate rewrite
                case TSqlTokenType.QuotedIdentifier:
                    return text.StartsWith("[") ? Q(text.Substring(1, text.Length - 2).Replace("]]", "]")) : text;
                case TSqlTokenType.Identifier:
                    return text.StartsWith("#") ? Q(text) : text;
                case TSqlTokenType.UnicodeStringLiteral:
                    return text.Substring(1);
                case TSqlTokenType.HexLiteral:
                    string hex = text.Substring(2);
                    return "X'" + (hex.Length % 2 == 1 ? "0" : "") + hex + "'";
                case TSqlTokenType.Variable:
                    if (text.StartsWith("@@"))
                        return text;
                    return env.FindTableVariable(text) != null ? Q(text.ToLowerInvariant()) : UseVariable(text);
                default:
                    return text;
            }
        }

        string UseVariable(string name)
        {
            name = name.ToLowerInvariant();
            variables.Add(name);
            return name;
        }

        string Rewrite(TSqlFragment fragment)
        {
            bool added = active.Add(fragment);
            try
            {
                string core = RewriteCore(fragment);
                if (wraps.TryGetValue(fragment, out var wrap))
                    return wrap(core ?? EmitRange(fragment.FirstTokenIndex, fragment.LastTokenIndex, fragment));
                return core;
            }
            finally
            {
                if (added)
                    active.Remove(fragment);
            }
        }

        string RewriteCore(TSqlFragment fragment)
        {
            switch (fragment)
            {
                case NamedTableReference table:
                    return Q(table.SchemaObject.BaseIdentifier.Value) + (table.Alias != null ? " AS " + Q(table.Alias.Value) : "");
                case VariableMethodCallTableReference xml when Is(xml.MethodName.Value, "nodes"):
                    return $"json_each(tsql_xml_nodes({UseVariable(xml.Variable.Name)}, {Emit(xml.Parameters[0])})) AS {Q(xml.Alias.Value)}";
                case FunctionCall call:
                    return RewriteFunction(call);
                case LeftFunctionCall left:
                    return $"substr({Emit(left.Parameters[0])}, 1, {Emit(left.Parameters[1])})";
                case RightFunctionCall right:
                    string text = Emit(right.Parameters[0]);
                    return $"substr({text}, max(length({text}) - ({Emit(right.Parameters[1])}) + 1, 1))";
                case CastCall cast:
                    return RewriteCast(cast.Parameter, cast.DataType, null);
                case ConvertCall convert:
                    return RewriteCast(convert.Parameter, convert.DataType, convert.Style);
                case TryCastCall try_cast:
                    return RewriteCast(try_cast.Parameter, try_cast.DataType, null);
                case TryConvertCall try_convert:
                    return RewriteCast(try_convert.Parameter, try_convert.DataType, try_convert.Style);
                case BinaryExpression binary:
                    return RewriteBinary(binary);
                case BooleanComparisonExpression comparison:
                    CanonicalLiterals(comparison.FirstExpression, comparison.SecondExpression);
                    return null;
                case InPredicate in_predicate when in_predicate.Values.Count > 0:
                    CanonicalLiterals(in_predicate.Values.Prepend(in_predicate.Expression).ToArray());
                    return null;
                case BooleanTernaryExpression between:
                    CanonicalLiterals(between.FirstExpression, between.SecondExpression, between.ThirdExpression);
                    return null;
                case ExistsPredicate exists:
                    return "EXISTS " + Emit(exists.Subquery);     // the parsed range leaves the keyword out
                case ColumnReferenceExpression column:
                    return RewriteColumn(column);
                case SelectStarExpression star when output_context && star.Qualifier != null:
                    return "*";
                case GlobalVariableExpression global:
                    switch (global.Name.ToUpperInvariant())
                    {
                        case "@@ROWCOUNT": return env.RowCount.ToString(CultureInfo.InvariantCulture);
                        // Both @@IDENTITY and SCOPE_IDENTITY() become last_insert_rowid(), which
                        // reports the rowid of the connection's last insert into any table,
                        // identity column or not, and 0 before any insert. SQL Server returns NULL
                        // when no identity value was generated and tells the two functions apart
                        // across trigger scopes.
                        case "@@IDENTITY": return "last_insert_rowid()";
                        // @@TRANCOUNT is only ever 0 or 1 here, since a nested BEGIN TRANSACTION
                        // is not counted.
                        case "@@TRANCOUNT": return env.InTransaction ? "1" : "0";
                        // Every other @@ variable, such as @@ERROR or @@SPID, reads as NULL here,
                        // where SQL Server returns a value.
                        default: return "NULL";
                    }
                case QuerySpecification query when query.TopRowFilter != null || query.OffsetClause != null:
                    string body = EmitRange(query.FirstTokenIndex, query.LastTokenIndex, query);
                    if (query.OffsetClause != null)
                        return body + $" LIMIT {(query.OffsetClause.FetchExpression != null ? Emit(query.OffsetClause.FetchExpression) : "-1")} OFFSET {Emit(query.OffsetClause.OffsetExpression)}";
                    // TOP takes only its number: TOP (10) PERCENT becomes LIMIT 10 and WITH TIES
                    // is dropped, so both return other rows than SQL Server would.
                    return body + $" LIMIT {Emit(query.TopRowFilter.Expression)}";
                case TopRowFilter:
                case OffsetClause:
                    return "";
                case SelectScalarExpression element when element.ColumnName != null && element.ColumnName.FirstTokenIndex < element.Expression.FirstTokenIndex:
                    return Emit(element.Expression) + " AS " + Q(element.ColumnName.Value);
                case SelectSetVariable assignment:
                    return Emit(assignment.Expression);
                case IIfCall iif:
                    return $"(CASE WHEN {Emit(iif.Predicate)} THEN {Emit(iif.ThenExpression)} ELSE {Emit(iif.ElseExpression)} END)";
                default:
                    return null;
            }
        }

        string RewriteColumn(ColumnReferenceExpression column)
        {
            var ids = column.MultiPartIdentifier?.Identifiers;
            if (ids == null)
                return null;
            if (output_context && ids.Count == 2 && (Is(ids[0].Value, "inserted") || Is(ids[0].Value, "deleted")))
                return Q(ids[1].Value);
            if (ids.Count == 2)
            {
                var source = FindSource(scope_of[column], ids[0].Value);
                if (source?.XmlColumn != null && Is(source.XmlColumn, ids[1].Value))
                    return Q(ids[0].Value) + ".value";
            }
            if (ids.Count > 2)
                return Q(ids[ids.Count - 2].Value) + "." + Q(ids[ids.Count - 1].Value);
            return null;
        }

        static string DatePart(ScalarExpression part) => part switch
        {
            IdentifierLiteral identifier => identifier.Value,
            ColumnReferenceExpression column => column.MultiPartIdentifier.Identifiers.Last().Value,
            StringLiteral literal => literal.Value,
            _ => throw Unsupported("this datepart")
        };

        string RewriteFunction(FunctionCall call)
        {
            var args = call.Parameters;
            string A(int i) => i < args.Count ? Emit(args[i]) : "NULL";
            if (call.CallTarget != null)
            {
                string target = call.CallTarget switch
                {
                    MultiPartIdentifierCallTarget parts => XmlTarget(call, parts.MultiPartIdentifier),
                    ExpressionCallTarget expression => Emit(expression.Expression),
                    _ => throw Unsupported("this method call")
                };
                switch (call.FunctionName.Value.ToLowerInvariant())
                {
                    case "value": return $"tsql_xml_value({target}, {A(0)}, {A(1)})";
                    case "exist": return $"(tsql_xml_value({target}, {A(0)}, 'nvarchar(max)') IS NOT NULL)";
                    default: throw Unsupported("the xml method " + call.FunctionName.Value);
                }
            }
            switch (call.FunctionName.Value.ToUpperInvariant())
            {
                // ifnull keeps the second value whole. SQL Server's ISNULL converts it to the
                // first argument's type, so ISNULL(@v, 'abcdef') with @v a NULL varchar(3) gives
                // 'abc' there.
                case "ISNULL": return $"ifnull({A(0)}, {A(1)})";
                case "GETDATE": case "SYSDATETIME": case "CURRENT_TIMESTAMP": return "tsql_getdate()";
                case "GETUTCDATE": case "SYSUTCDATETIME": return "tsql_getutcdate()";
                case "DATEADD": return $"tsql_dateadd('{DatePart(args[0])}', {A(1)}, {A(2)})";
                case "DATEDIFF": case "DATEDIFF_BIG": return $"tsql_datediff('{DatePart(args[0])}', {A(1)}, {A(2)})";
                case "DATEPART": return $"tsql_datepart('{DatePart(args[0])}', {A(1)})";
                case "YEAR": case "MONTH": case "DAY": return $"tsql_datepart('{call.FunctionName.Value.ToLowerInvariant()}', {A(0)})";
                case "LEN": return $"tsql_len({A(0)})";
                case "SUBSTRING": return $"substr({A(0)}, {A(1)}, {A(2)})";
                case "CHARINDEX": return $"tsql_charindex({A(0)}, {A(1)}, {A(2)})";
                // NEWID() here yields 32 lowercase hex digits with no hyphens or version bits,
                // unlike SQL Server's 36-character uppercase uniqueidentifier text, although its
                // type is still inferred as nvarchar(36).
                case "NEWID": return "lower(hex(randomblob(16)))";
                case "SCOPE_IDENTITY": return "last_insert_rowid()";
                case "COUNT_BIG": return $"count({(call.UniqueRowFilter == UniqueRowFilter.Distinct ? "DISTINCT " : "")}{A(0)})";
                case "CONCAT": return "(" + string.Join(" || ", args.Select(a => $"ifnull({Emit(a)}, '')")) + ")";
                case "OBJECT_ID":
                    if (!(args[0] is StringLiteral name))
                        throw Unsupported("OBJECT_ID of an expression");
                    // OBJECT_ID gives 1 for any existing table or view rather than its object id,
                    // and a second argument such as 'U' is never read. SQL Server filters by that
                    // object type and returns the real id.
                    string object_name = name.Value.Split('.').Last(p => p.Length > 0).Trim('[', ']');
                    return $"(SELECT 1 FROM {(object_name.StartsWith("#") ? "temp." : "")}sqlite_master WHERE type IN ('table', 'view') AND name = {Literal(object_name)} COLLATE NOCASE)";
                default: return null;
            }
        }

        string XmlTarget(FunctionCall call, MultiPartIdentifier parts)
        {
            var ids = parts.Identifiers;
            if (ids.Count == 2)
            {
                var source = FindSource(scope_of[call], ids[0].Value);
                if (source?.XmlColumn != null && Is(source.XmlColumn, ids[1].Value))
                    return Q(ids[0].Value) + ".value";
            }
            return string.Join(".", ids.Select(id => Q(id.Value)));
        }

        string RewriteCast(ScalarExpression expression, DataTypeReference data_type, ScalarExpression style)
        {
            var target = ColType.FromDataType(data_type, 30);
            var source = Infer(expression);
            string x = Emit(expression);
            if (target.RowVersion)
                return x;
            if (target.Type == SqlType.Bit)
                return $"tsql_bit({x})";
            // SQLite's CAST turns text that is not a number into 0, so CAST('abc' AS INTEGER) is 0
            // here, where SQL Server raises a conversion error. TRY_CAST and TRY_CONVERT take this
            // same path, so they also give 0 rather than NULL.
            if (target.IsInteger)
                return $"CAST({x} AS INTEGER)";
            // Every non-integer numeric target, decimal and money included, becomes SQLite REAL
            // with no rounding to the declared scale written into the SQL. SQL Server rounds
            // CAST(2.345 AS decimal(4,2)) to 2.35.
            if (target.IsNumeric)
                return $"CAST({x} AS REAL)";
            if (target.Type == SqlType.Date)
                return $"tsql_date({x})";
            if (target.IsDate)
                return $"tsql_dt({x})";
            if (target.IsTime)
                return $"tsql_time({x})";
            if (target.IsBinary)
                return source != null && (source.IsBinary || source.IsInteger) ? x : $"CAST({x} AS BLOB)";
            string text = source?.IsDate == true ? $"tsql_str({x}, {(style != null ? Emit(style) : "NULL")})"
                : source?.IsString == true ? x : $"CAST({x} AS TEXT)";
            bool explicit_length = data_type is SqlDataTypeReference sql_type && sql_type.Parameters.Count > 0 && !(sql_type.Parameters[0] is MaxLiteral);
            return explicit_length && target.Length > 0 ? $"substr({text}, 1, {target.Length})" : text;
        }

        bool IsConcatenation(BinaryExpression binary)
        {
            if (binary.BinaryExpressionType != BinaryExpressionType.Add)
                return false;
            var left = Infer(binary.FirstExpression);
            var right = Infer(binary.SecondExpression);
            return (left?.IsString == true && (right == null || right.IsString)) || (right?.IsString == true && left == null);
        }

        string RewriteBinary(BinaryExpression binary)
        {
            if (IsConcatenation(binary))
                return $"({Emit(binary.FirstExpression)} || {Emit(binary.SecondExpression)})";
            if (binary.BinaryExpressionType == BinaryExpressionType.Add || binary.BinaryExpressionType == BinaryExpressionType.Subtract)
            {
                var left = Infer(binary.FirstExpression);
                var right = Infer(binary.SecondExpression);
                if ((left?.IsDate == true || left?.IsTime == true) && right?.IsNumeric == true)
                    return $"tsql_dateadd('day', {(binary.BinaryExpressionType == BinaryExpressionType.Subtract ? "-" : "")}({Emit(binary.SecondExpression)}), {Emit(binary.FirstExpression)})";
            }
            return null;
        }

        /// <summary>A string literal compared with a date or time is written in the stored form, as SQL Server converts it.</summary>
        void CanonicalLiterals(params ScalarExpression[] expressions)
        {
            var type = expressions.Where(e => !(e is StringLiteral)).Select(Infer).FirstOrDefault(t => t != null && (t.IsDate || t.IsTime));
            if (type == null)
                return;
            foreach (var literal in expressions.OfType<StringLiteral>())
            {
                object stored;
                try { stored = SqlValues.ToStorage(literal.Value, type); }
                catch (SqlServerException) { continue; }
                wraps[literal] = _ => Literal(stored);
            }
        }

        // ------------------------------------------------------------------ names and types

        List<Source> Sources(Scope scope)
        {
            if (scope.Sources != null)
                return scope.Sources;
            scope.Sources = new List<Source>();
            switch (scope.Owner)
            {
                case QuerySpecification query:
                    AddSources(query.FromClause?.TableReferences, scope.Sources);
                    break;
                case UpdateSpecification update:
                    AddDmlSources(scope, update.Target, update.FromClause);
                    break;
                case DeleteSpecification delete:
                    AddDmlSources(scope, delete.Target, delete.FromClause);
                    break;
                case InsertSpecification insert:
                    AddDmlSources(scope, insert.Target, null);
                    break;
            }
            return scope.Sources;
        }

        void AddDmlSources(Scope scope, TableReference target, FromClause from)
        {
            AddSources(from?.TableReferences, scope.Sources);
            var resolved = ResolveTarget(target, from);
            scope.Target = scope.Sources.FirstOrDefault(s => s.Reference == resolved.Reference && resolved.Reference != null);
            if (scope.Target == null)
            {
                scope.Target = MakeSource(resolved.Table, null, resolved.Info);
                scope.Sources.Add(scope.Target);
            }
        }

        static Source MakeSource(string table, string alias, TableInfo info)
        {
            var source = new Source { Table = table, Alias = alias ?? table };
            if (info != null)
                source.Columns.AddRange(info.Columns.Select(c => (c.Name, c.Type)));
            return source;
        }

        void AddSources(IEnumerable<TableReference> references, List<Source> sources)
        {
            foreach (var reference in references ?? Enumerable.Empty<TableReference>())
            {
                switch (reference)
                {
                    case NamedTableReference named:
                        string name = named.SchemaObject.BaseIdentifier.Value;
                        var source = MakeSource(name, named.Alias?.Value, env.FindTable(name));
                        source.Reference = named;
                        sources.Add(source);
                        break;
                    case VariableTableReference variable:
                        string variable_name = variable.Variable.Name.ToLowerInvariant();
                        source = MakeSource(variable_name, variable.Alias?.Value, env.FindTableVariable(variable_name));
                        source.Reference = variable;
                        sources.Add(source);
                        break;
                    case QueryDerivedTable derived:
                        source = new Source { Alias = derived.Alias?.Value, Reference = derived };
                        var columns = InferSelect(derived.QueryExpression);
                        if (derived.Columns.Count > 0)
                            columns = derived.Columns.Select((c, i) => (c.Value, i < columns.Count ? columns[i].Type : null)).ToList();
                        source.Columns.AddRange(columns);
                        sources.Add(source);
                        break;
                    case VariableMethodCallTableReference xml:
                        string column = xml.Columns.Count > 0 ? xml.Columns[0].Value : "value";
                        source = new Source { Alias = xml.Alias?.Value, XmlColumn = column, Reference = xml };
                        source.Columns.Add((column, ColType.Of(SqlType.NVarChar, -1)));
                        sources.Add(source);
                        break;
                    case JoinTableReference join:
                        AddSources(new[] { join.FirstTableReference, join.SecondTableReference }, sources);
                        break;
                    case JoinParenthesisTableReference parenthesis:
                        AddSources(new[] { parenthesis.Join }, sources);
                        break;
                    case TableReferenceWithAlias other:
                        sources.Add(new Source { Alias = other.Alias?.Value, Reference = other });
                        break;
                }
            }
        }

        Source FindSource(Scope scope, string alias)
        {
            for (var s = scope; s != null; s = s.Parent)
            {
                var found = Sources(s).FirstOrDefault(x => Is(x.Alias, alias)) ?? Sources(s).FirstOrDefault(x => Is(x.Table, alias));
                if (found != null)
                    return found;
            }
            return null;
        }

        ColType ResolveColumn(Scope scope, IList<Identifier> ids)
        {
            string column = ids[ids.Count - 1].Value;
            string qualifier = ids.Count >= 2 ? ids[ids.Count - 2].Value : null;
            for (var s = scope; s != null; s = s.Parent)
            {
                var sources = Sources(s);
                if (qualifier != null && (Is(qualifier, "inserted") || Is(qualifier, "deleted")) && s.Target != null)
                    sources = new List<Source> { s.Target };
                else if (qualifier != null)
                    sources = sources.Where(x => Is(x.Alias, qualifier) || Is(x.Table, qualifier)).ToList();
                foreach (var source in sources)
                    foreach (var c in source.Columns)
                        if (Is(c.Name, column))
                            return c.Type;
            }
            return null;
        }

        /// <summary>The result columns of a query: names and SQL Server types (null where the type cannot be told).</summary>
        List<(string Name, ColType Type)> InferSelect(QueryExpression query)
        {
            switch (query)
            {
                case QueryParenthesisExpression parenthesis:
                    return InferSelect(parenthesis.QueryExpression);
                case BinaryQueryExpression binary:
                    // A UNION, EXCEPT or INTERSECT takes its column names and types from the first
                    // query alone. SQL Server derives each result type from all branches by type
                    // precedence, so a UNION of int and decimal is decimal there but int here.
                    return InferSelect(binary.FirstQueryExpression);
                case QuerySpecification specification:
                    var result = new List<(string, ColType)>();
                    var scope = scope_of[specification];
                    foreach (var element in specification.SelectElements)
                    {
                        if (element is SelectStarExpression star)
                        {
                            var qualifier = star.Qualifier?.Identifiers.Last().Value;
                            foreach (var source in Sources(scope).Where(s => qualifier == null || Is(s.Alias, qualifier) || Is(s.Table, qualifier)))
                                result.AddRange(source.XmlColumn != null ? new List<(string, ColType)> { (null, null) } : source.Columns);
                        }
                        else if (element is SelectScalarExpression scalar)
                        {
                            string name = scalar.ColumnName?.Value
                                ?? (scalar.Expression is ColumnReferenceExpression c && c.MultiPartIdentifier != null ? c.MultiPartIdentifier.Identifiers.Last().Value : null);
                            result.Add((name, Infer(scalar.Expression)));
                        }
                    }
                    return result;
                default:
                    return new List<(string, ColType)>();
            }
        }

        static ColType Highest(IEnumerable<ColType> types)
        {
            ColType best = null;
            foreach (var t in types.Where(t => t != null))
            {
                if (best == null || Array.IndexOf(Precedence, t.Type) < Array.IndexOf(Precedence, best.Type))
                    best = t;
                else if (t.Type == best.Type && (t.Length == -1 || t.Scale > best.Scale))
                    best = t.Length == -1 ? t : ColType.Of(t.Type, best.Length, Math.Max(t.Precision, best.Precision), t.Scale);
            }
            return best;
        }

        static (int P, int S) DecimalShape(ColType t) => t.Type switch
        {
            SqlType.Decimal => (t.Precision, t.Scale),
            SqlType.Money => (19, 4),
            SqlType.BigInt => (19, 0),
            SqlType.Int => (10, 0),
            SqlType.SmallInt => (5, 0),
            SqlType.TinyInt => (3, 0),
            _ => (1, 0)
        };

        ColType InferArithmetic(BinaryExpression binary)
        {
            if (IsConcatenation(binary))
                return ColType.Of(SqlType.NVarChar, -1);
            var left = Infer(binary.FirstExpression);
            var right = Infer(binary.SecondExpression);
            if (left == null || right == null)
                return left ?? right;
            if (left.IsDate || left.IsTime)
                return left;
            if (right.IsDate || right.IsTime)
                return right;
            if (left.Type == SqlType.Float || right.Type == SqlType.Float)
                return ColType.Of(SqlType.Float, 8);
            if (left.Type == SqlType.Money && right.Type == SqlType.Money || left.Type == SqlType.Money && right.IsInteger || right.Type == SqlType.Money && left.IsInteger)
                return ColType.Of(SqlType.Money, 8, 19, 4);
            if (left.Type == SqlType.Decimal || right.Type == SqlType.Decimal || left.Type == SqlType.Money || right.Type == SqlType.Money)
            {
                var (p1, s1) = DecimalShape(left);
                var (p2, s2) = DecimalShape(right);
                int p, s;
                switch (binary.BinaryExpressionType)
                {
                    case BinaryExpressionType.Multiply: p = p1 + p2 + 1; s = s1 + s2; break;
                    case BinaryExpressionType.Divide: s = Math.Max(6, s1 + p2 + 1); p = p1 - s1 + s2 + s; break;
                    default: s = Math.Max(s1, s2); p = Math.Max(p1 - s1, p2 - s2) + s + 1; break;
                }
                if (p > 38)
                {
                    s = Math.Max(Math.Min(s, 6), s - (p - 38));
                    p = 38;
                }
                return ColType.Of(SqlType.Decimal, 17, (byte)p, (byte)s);
            }
            return Highest(new[] { left, right, ColType.Of(SqlType.Int, 4) }.Where(t => t.Type != SqlType.Bit || binary.BinaryExpressionType == BinaryExpressionType.BitwiseAnd));
        }

        public ColType Infer(ScalarExpression expression)
        {
            switch (expression)
            {
                case ColumnReferenceExpression column when column.ColumnType == Microsoft.SqlServer.TransactSql.ScriptDom.ColumnType.Regular && column.MultiPartIdentifier != null:
                    return ResolveColumn(scope_of[column], column.MultiPartIdentifier.Identifiers);
                case VariableReference variable:
                    return env.VariableType(variable.Name.ToLowerInvariant());
                case GlobalVariableExpression:
                    return ColType.Of(SqlType.Int, 4);
                case IntegerLiteral integer:
                    // An integer literal outside the int range is typed bigint here, whereas SQL
                    // Server types such a literal as decimal (3000000000 is numeric(10,0) there).
                    return long.TryParse(integer.Value, out var n) && n >= int.MinValue && n <= int.MaxValue ? ColType.Of(SqlType.Int, 4) : ColType.Of(SqlType.BigInt, 8);
                case NumericLiteral numeric:
                    string digits = numeric.Value.TrimStart('-', '+');
                    int dot = digits.IndexOf('.');
                    byte scale = (byte)(dot < 0 ? 0 : digits.Length - dot - 1);
                    return ColType.Of(SqlType.Decimal, 17, (byte)Math.Max(1, Math.Max(digits.Replace(".", "").TrimStart('0').Length, scale)), scale);
                case RealLiteral:
                    return ColType.Of(SqlType.Float, 8);
                case MoneyLiteral:
                    return ColType.Of(SqlType.Money, 8, 19, 4);
                case StringLiteral literal:
                    // Every string literal, with or without N, is typed nvarchar here. In SQL
                    // Server, 'abc' is varchar and only N'abc' is nvarchar.
                    return ColType.Of(SqlType.NVarChar, Math.Max(1, literal.Value.Length));
                case BinaryLiteral:
                    return ColType.Of(SqlType.VarBinary, -1);
                case ParenthesisExpression parenthesis:
                    return Infer(parenthesis.Expression);
                case UnaryExpression unary:
                    return Infer(unary.Expression);
                case BinaryExpression binary:
                    return InferArithmetic(binary);
                case FunctionCall call:
                    return InferFunction(call);
                case CastCall cast:
                    return ColType.FromDataType(cast.DataType, 30);
                case ConvertCall convert:
                    return ColType.FromDataType(convert.DataType, 30);
                case TryCastCall try_cast:
                    return ColType.FromDataType(try_cast.DataType, 30);
                case TryConvertCall try_convert:
                    return ColType.FromDataType(try_convert.DataType, 30);
                case SearchedCaseExpression searched:
                    return Highest(searched.WhenClauses.Select(w => Infer(w.ThenExpression)).Append(Infer(searched.ElseExpression)));
                case SimpleCaseExpression simple:
                    return Highest(simple.WhenClauses.Select(w => Infer(w.ThenExpression)).Append(Infer(simple.ElseExpression)));
                case CoalesceExpression coalesce:
                    return Highest(coalesce.Expressions.Select(Infer));
                case NullIfExpression null_if:
                    return Infer(null_if.FirstExpression);
                case IIfCall iif:
                    return Highest(new[] { Infer(iif.ThenExpression), Infer(iif.ElseExpression) });
                case ScalarSubquery subquery:
                    return InferSelect(subquery.QueryExpression).Select(c => c.Type).FirstOrDefault();
                case LeftFunctionCall:
                case RightFunctionCall:
                    return ColType.Of(SqlType.NVarChar, 4000);
                default:
                    return null;
            }
        }

        ColType InferFunction(FunctionCall call)
        {
            var args = call.Parameters;
            ColType Arg(int i) => i < args.Count ? Infer(args[i]) : null;
            if (call.CallTarget != null)
            {
                switch (call.FunctionName.Value.ToLowerInvariant())
                {
                    case "value": return args.Count > 1 && args[1] is StringLiteral type ? ColType.Parse(type.Value) : null;
                    case "exist": return ColType.Of(SqlType.Bit, 1);
                    default: return ColType.Of(SqlType.NVarChar, -1);
                }
            }
            switch (call.FunctionName.Value.ToUpperInvariant())
            {
                case "COUNT": case "DATEDIFF": case "DATEPART": case "YEAR": case "MONTH": case "DAY": case "LEN":
                case "CHARINDEX": case "DATALENGTH": case "OBJECT_ID":
                    return ColType.Of(SqlType.Int, 4);
                case "COUNT_BIG": case "DATEDIFF_BIG":
                    return ColType.Of(SqlType.BigInt, 8);
                case "SUM":
                case "AVG":
                    var t = Arg(0);
                    if (t == null)
                        return null;
                    if (t.IsInteger)
                        return t.Type == SqlType.BigInt ? t : ColType.Of(SqlType.Int, 4);
                    if (t.Type == SqlType.Decimal)
                        return ColType.Of(SqlType.Decimal, 17, 38, call.FunctionName.Value.ToUpperInvariant() == "AVG" ? Math.Max((byte)6, t.Scale) : t.Scale);
                    return t;
                case "MIN": case "MAX": case "ABS": case "ROUND": case "FLOOR": case "CEILING":
                    return Arg(0);
                case "ISNULL":
                    return Arg(0) ?? Arg(1);
                case "GETDATE": case "GETUTCDATE": case "SYSDATETIME": case "SYSUTCDATETIME": case "CURRENT_TIMESTAMP":
                    // SYSDATETIME and SYSUTCDATETIME are typed datetime here, where SQL Server
                    // returns datetime2(7) for them.
                    return ColType.Of(SqlType.DateTime, 8);
                case "DATEADD":
                    var date = Arg(2);
                    return date != null && (date.IsDate || date.IsTime) ? date : ColType.Of(SqlType.DateTime, 8);
                case "SUBSTRING": case "UPPER": case "LOWER": case "LTRIM": case "RTRIM": case "TRIM": case "REPLACE":
                case "CONCAT": case "REPLICATE": case "STUFF": case "FORMAT":
                    return ColType.Of(SqlType.NVarChar, args.Select(Infer).Any(a => a?.Length == -1) ? -1 : 4000);
                case "NEWID":
                    return ColType.Of(SqlType.NVarChar, 36);
                case "SCOPE_IDENTITY":
                    return ColType.Of(SqlType.Decimal, 17, 38, 0);
                default:
                    return null;
            }
        }

        // ------------------------------------------------------------------ statements

        int LastToken(TSqlStatement statement)
        {
            int last = statement.LastTokenIndex;
            while (last > statement.FirstTokenIndex && (tokens[last].TokenType == TSqlTokenType.Semicolon
                || tokens[last].TokenType == TSqlTokenType.WhiteSpace || tokens[last].TokenType == TSqlTokenType.SingleLineComment
                || tokens[last].TokenType == TSqlTokenType.MultilineComment))
                last--;
            return last;
        }

        Translated Result(string sql, bool returns_rows) => new Translated { Sql = sql, ReturnsRows = returns_rows, Variables = variables };

        public Translated TranslateSelect(SelectStatement select)
        {
            if (select.Into != null)
                throw Unsupported("SELECT ... INTO");
            var result = Result(EmitRange(select.FirstTokenIndex, LastToken(select), select), true);
            if (select.QueryExpression is QuerySpecification query && query.SelectElements.Any(e => e is SelectSetVariable))
                result.AssignVariables = query.SelectElements.OfType<SelectSetVariable>().Select(v => v.Variable.Name.ToLowerInvariant()).ToList();
            else
                result.Columns = InferSelect(select.QueryExpression);
            return result;
        }

        /// <summary>An expression as a one-row SELECT.</summary>
        public string TranslateExpression(ScalarExpression expression) => "SELECT " + Emit(expression);

        public string TranslatePredicate(BooleanExpression predicate) => $"SELECT CASE WHEN {Emit(predicate)} THEN 1 ELSE 0 END";

        (string Table, string Alias, TableInfo Info, TableReference Reference) ResolveTarget(TableReference target, FromClause from)
        {
            string name = target is NamedTableReference named ? named.SchemaObject.BaseIdentifier.Value
                : target is VariableTableReference variable ? variable.Variable.Name.ToLowerInvariant()
                : throw Unsupported("this target of a data change");
            var references = new List<TableReference>();
            void Flatten(TableReference reference)
            {
                if (reference is JoinTableReference join) { Flatten(join.FirstTableReference); Flatten(join.SecondTableReference); }
                else if (reference is JoinParenthesisTableReference parenthesis) Flatten(parenthesis.Join);
                else references.Add(reference);
            }
            foreach (var reference in from?.TableReferences ?? new List<TableReference>())
                Flatten(reference);
            string TableOf(TableReference r) => r is NamedTableReference n ? n.SchemaObject.BaseIdentifier.Value
                : r is VariableTableReference v ? v.Variable.Name.ToLowerInvariant() : null;
            var match = references.FirstOrDefault(r => r is TableReferenceWithAlias a && a.Alias != null && Is(a.Alias.Value, name) && TableOf(r) != null)
                ?? references.FirstOrDefault(r => Is(TableOf(r), name));
            string table = match != null ? TableOf(match) : name;
            var info = table.StartsWith("@") ? env.FindTableVariable(table) : env.FindTable(table);
            if (info == null)
                throw new SqlServerException(208, $"Invalid object name '{table}'.");
            return (table, (match as TableReferenceWithAlias)?.Alias?.Value, info, match);
        }

        static ColType ColumnType(TableInfo info, string column)
            => info.Find(column)?.Type ?? throw new SqlServerException(207, $"Invalid column name '{column}'.");

        /// <summary>A value assigned to a column of type target, converted as SQL Server converts on assignment.</summary>
        string Assign(ScalarExpression expression, ColType target) => Convert(Emit(expression), Infer(expression), target, expression);

        static string Convert(string sql, ColType source, ColType target, ScalarExpression expression)
        {
            if (target == null || target.RowVersion || expression is NullLiteral)
                return sql;
            if (target.Type == SqlType.Bit)
                return source?.Type == SqlType.Bit ? sql : $"tsql_bit({sql})";
            if (target.IsInteger)
                return source?.IsInteger == true ? sql : $"CAST({sql} AS INTEGER)";
            if (target.IsDate)
                return source?.IsDate == true && (target.Type != SqlType.Date || source.Type == SqlType.Date) ? sql
                    : target.Type == SqlType.Date ? $"tsql_date({sql})" : $"tsql_dt({sql})";
            if (target.IsTime)
                return source?.IsTime == true ? sql : $"tsql_time({sql})";
            if (target.IsString && source?.IsDate == true)
                return $"tsql_str({sql}, NULL)";
            return sql;
        }

        string Output(Translated result, IList<SelectElement> elements, TableInfo target, OutputIntoClause into)
        {
            if (elements == null || elements.Count == 0)
                return "";
            output_context = true;
            var parts = new List<string>();
            var columns = new List<(string, ColType)>();
            foreach (var element in elements)
            {
                if (element is SelectStarExpression)
                {
                    parts.Add("*");
                    columns.AddRange(target.Columns.Select(c => (c.Name, c.Type)));
                }
                else if (element is SelectScalarExpression scalar)
                {
                    parts.Add(Emit(scalar.Expression) + (scalar.ColumnName != null ? " AS " + Q(scalar.ColumnName.Value) : ""));
                    columns.Add((scalar.ColumnName?.Value ?? (scalar.Expression as ColumnReferenceExpression)?.MultiPartIdentifier?.Identifiers.Last().Value,
                        Infer(scalar.Expression)));
                }
            }
            output_context = false;
            result.ReturnsRows = true;
            result.Columns = columns;
            if (into != null)
            {
                string name = into.IntoTable is VariableTableReference v ? v.Variable.Name.ToLowerInvariant()
                    : ((NamedTableReference)into.IntoTable).SchemaObject.BaseIdentifier.Value;
                result.IntoTable = (name.StartsWith("@") ? env.FindTableVariable(name) : env.FindTable(name))
                    ?? throw new SqlServerException(208, $"Invalid object name '{name}'.");
                result.IntoColumns = into.IntoTableColumns.Count > 0
                    ? into.IntoTableColumns.Select(c => c.MultiPartIdentifier.Identifiers.Last().Value).ToList()
                    : result.IntoTable.Columns.Where(c => !c.Identity && !c.Type.RowVersion).Select(c => c.Name).ToList();
            }
            return " RETURNING " + string.Join(", ", parts);
        }

        public Translated TranslateInsert(InsertStatement statement)
        {
            var spec = statement.InsertSpecification;
            var (table, _, info, _) = ResolveTarget(spec.Target, null);
            var columns = spec.Columns.Count > 0 ? spec.Columns.Select(c => c.MultiPartIdentifier.Identifiers.Last().Value).ToList()
                : info.Columns.Where(c => !c.Identity && !c.Type.RowVersion).Select(c => c.Name).ToList();
            var types = columns.Select(c => ColumnType(info, c)).ToList();
            var rowversion = info.RowVersion;
            bool add_rowversion = rowversion != null && !columns.Any(c => Is(c, rowversion.Name));
            string column_list = "(" + string.Join(", ", columns.Select(Q).Concat(add_rowversion ? new[] { Q(rowversion.Name) } : new string[0])) + ")";
            string body;
            switch (spec.InsertSource)
            {
                case ValuesInsertSource values when values.IsDefaultValues:
                    column_list = add_rowversion ? $"({Q(rowversion.Name)})" : "";
                    body = add_rowversion ? "VALUES (rv_next())" : "DEFAULT VALUES";
                    break;
                case ValuesInsertSource values:
                    body = "VALUES " + string.Join(", ", values.RowValues.Select(row =>
                        "(" + string.Join(", ", row.ColumnValues.Select((v, i) => Assign(v, i < types.Count ? types[i] : null))) + (add_rowversion ? ", rv_next()" : "") + ")"));
                    break;
                case SelectInsertSource select:
                    if (select.Select is QuerySpecification query && query.SelectElements.Count == columns.Count && query.SelectElements.All(e => e is SelectScalarExpression))
                    {
                        for (int i = 0; i < columns.Count; i++)
                        {
                            var expression = ((SelectScalarExpression)query.SelectElements[i]).Expression;
                            var target = types[i];
                            wraps[expression] = sql => Convert(sql, Infer(expression), target, expression);
                        }
                    }
                    string inner = Emit(select.Select);
                    body = add_rowversion ? $"SELECT *, rv_next() FROM ({inner})" : inner;
                    break;
                default:
                    throw Unsupported("INSERT ... EXECUTE");
            }
            var result = Result(null, false);
            result.IsDml = true;
            string returning = Output(result, spec.OutputIntoClause?.SelectColumns ?? spec.OutputClause?.SelectColumns, info, spec.OutputIntoClause);
            result.Sql = $"INSERT INTO {Q(table)} {column_list} {body}{returning}";
            return result;
        }

        public Translated TranslateUpdate(UpdateStatement statement)
        {
            var spec = statement.UpdateSpecification;
            if (spec.TopRowFilter != null)
                throw Unsupported("UPDATE TOP");
            var (table, alias, info, reference) = ResolveTarget(spec.Target, spec.FromClause);
            var sets = new List<string>();
            foreach (var clause in spec.SetClauses)
            {
                if (!(clause is AssignmentSetClause assignment) || assignment.Column == null)
                    throw Unsupported("this SET clause");
                string column = assignment.Column.MultiPartIdentifier.Identifiers.Last().Value;
                string value = Assign(assignment.NewValue, ColumnType(info, column));
                string op = assignment.AssignmentKind switch
                {
                    AssignmentKind.Equals => null,
                    AssignmentKind.AddEquals => "+",
                    AssignmentKind.SubtractEquals => "-",
                    AssignmentKind.MultiplyEquals => "*",
                    AssignmentKind.DivideEquals => "/",
                    _ => throw Unsupported("this compound assignment")
                };
                sets.Add(op == null ? $"{Q(column)} = {value}" : $"{Q(column)} = {Q(column)} {op} ({value})");
            }
            if (info.RowVersion != null)
                sets.Add($"{Q(info.RowVersion.Name)} = rv_next()");
            string where = spec.WhereClause != null ? " " + Emit(spec.WhereClause) : "";
            string sql = $"UPDATE {Q(table)}{(alias != null ? " AS " + Q(alias) : "")} SET {string.Join(", ", sets)}";
            bool only_target = spec.FromClause != null && spec.FromClause.TableReferences.Count == 1 && spec.FromClause.TableReferences[0] == reference;
            if (spec.FromClause != null && !only_target)
                sql += $" WHERE rowid IN (SELECT {Q(alias ?? table)}.rowid {Emit(spec.FromClause)}{where})";
            else
                sql += where;
            var result = Result(null, false);
            result.IsDml = true;
            sql += Output(result, spec.OutputIntoClause?.SelectColumns ?? spec.OutputClause?.SelectColumns, info, spec.OutputIntoClause);
            result.Sql = sql;
            return result;
        }

        public Translated TranslateDelete(DeleteStatement statement)
        {
            var spec = statement.DeleteSpecification;
            if (spec.TopRowFilter != null)
                throw Unsupported("DELETE TOP");
            var (table, alias, info, _) = ResolveTarget(spec.Target, spec.FromClause);
            string where = spec.WhereClause != null ? " " + Emit(spec.WhereClause) : "";
            string sql = spec.FromClause != null
                ? $"DELETE FROM {Q(table)} WHERE rowid IN (SELECT {Q(alias ?? table)}.rowid {Emit(spec.FromClause)}{where})"
                : $"DELETE FROM {Q(table)}{where}";
            var result = Result(null, false);
            result.IsDml = true;
            sql += Output(result, spec.OutputIntoClause?.SelectColumns ?? spec.OutputClause?.SelectColumns, info, spec.OutputIntoClause);
            result.Sql = sql;
            return result;
        }
    }
}
