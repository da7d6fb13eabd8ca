// Part of the SQL Server stand-in (SQL engine side): CREATE TABLE and CREATE INDEX in T-SQL as SQLite DDL, with the
// catalogue entry that keeps each column's declared SQL Server type. IDENTITY ids become AUTOINCREMENT (never reused),
// character columns compare case-insensitively, foreign keys keep their ON DELETE actions.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace SqlServerStandIn
{
    public static class SqlDdl
    {
        static string Q(string name) => SqlTranslator.Q(name);
        static bool Is(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        static string Name(ColumnReferenceExpression column) => column.MultiPartIdentifier.Identifiers.Last().Value;

        public static (List<string> Sql, TableInfo Info) CreateTable(string table, TableDefinition definition, bool temp, ITypeEnvironment env)
        {
            var info = new TableInfo { Name = table };
            var parts = new List<string>();
            var after = new List<string>();
            var primary_key = definition.TableConstraints.OfType<UniqueConstraintDefinition>().FirstOrDefault(u => u.IsPrimaryKey);
            string single_key = primary_key?.Columns.Count == 1 ? Name(primary_key.Columns[0].Column) : null;
            foreach (var column in definition.ColumnDefinitions)
            {
                if (column.DataType == null)
                    throw new SqlServerException(40000, "The SQL Server stand-in does not support computed columns.");
                var type = ColType.FromDataType(column.DataType, 1);
                string name = column.ColumnIdentifier.Value;
                bool identity = column.IdentityOptions != null;
                bool key = column.Constraints.OfType<UniqueConstraintDefinition>().Any(u => u.IsPrimaryKey) || Is(name, single_key);
                var sb = new StringBuilder(Q(name) + " " + type.SqliteType);
                string collation = column.Collation?.Value ?? "";
                if (type.IsString && !collation.Contains("_CS") && !collation.Contains("_BIN"))
                    sb.Append(" COLLATE " + EngineFunctions.Collation);
                // An IDENTITY column gets generated values here only when it is also the primary
                // key and of an integer type, through SQLite AUTOINCREMENT. SQL Server generates
                // IDENTITY values for any column that has the property, key or not.
                if (key)
                    sb.Append(identity && type.IsInteger ? " PRIMARY KEY AUTOINCREMENT" : " PRIMARY KEY");
                if (!type.RowVersion && column.Constraints.OfType<NullableConstraintDefinition>().Any(n => !n.Nullable))
                    sb.Append(" NOT NULL");
                if (column.Constraints.OfType<UniqueConstraintDefinition>().Any(u => !u.IsPrimaryKey))
                    sb.Append(" UNIQUE");
                var default_value = column.DefaultConstraint?.Expression ?? column.Constraints.OfType<DefaultConstraintDefinition>().FirstOrDefault()?.Expression;
                if (default_value != null)
                    sb.Append(" DEFAULT (" + DefaultSql(default_value, type, env) + ")");
                foreach (var foreign_key in column.Constraints.OfType<ForeignKeyConstraintDefinition>())
                    sb.Append(" " + References(foreign_key));
                parts.Add(sb.ToString());
                info.Columns.Add(new ColumnInfo { Name = name, Type = type, Identity = identity });
                // Only the IDENTITY seed is applied, by writing seed minus one into
                // sqlite_sequence: a seed of 100 stores 99, so the first row gets 100. The
                // increment is ignored and rows always step by one, whereas SQL Server steps by
                // the declared increment.
                if (identity && column.IdentityOptions.IdentitySeed is IntegerLiteral seed && seed.Value != "1")
                    after.Add($"INSERT INTO {(temp ? "temp." : "")}sqlite_sequence (name, seq) VALUES ({SqlTranslator.Literal(table)}, {long.Parse(seed.Value, CultureInfo.InvariantCulture) - 1})");
            }
            foreach (var constraint in definition.TableConstraints)
            {
                switch (constraint)
                {
                    case UniqueConstraintDefinition unique when unique == primary_key && single_key != null:
                        break;
                    case UniqueConstraintDefinition unique:
                        parts.Add((unique.IsPrimaryKey ? "PRIMARY KEY (" : "UNIQUE (") + string.Join(", ", unique.Columns.Select(c => Q(Name(c.Column)))) + ")");
                        break;
                    case ForeignKeyConstraintDefinition foreign_key:
                        parts.Add("FOREIGN KEY (" + string.Join(", ", foreign_key.Columns.Select(c => Q(c.Value))) + ") " + References(foreign_key));
                        break;
                    // CHECK constraints are left out: the stand-in stores what the statements write.
                }
            }
            foreach (var index in definition.Indexes)
                after.Add(CreateIndex(index.Name.Value, table, index.Unique, index.Columns, temp));
            after.Insert(0, $"CREATE {(temp ? "TEMP " : "")}TABLE {Q(table)} ({string.Join(", ", parts)})");
            return (after, info);
        }

        static string References(ForeignKeyConstraintDefinition foreign_key)
        {
            var sb = new StringBuilder("REFERENCES " + Q(foreign_key.ReferenceTableName.BaseIdentifier.Value));
            if (foreign_key.ReferencedTableColumns.Count > 0)
                sb.Append(" (" + string.Join(", ", foreign_key.ReferencedTableColumns.Select(c => Q(c.Value))) + ")");
            sb.Append(Action("DELETE", foreign_key.DeleteAction)).Append(Action("UPDATE", foreign_key.UpdateAction));
            return sb.ToString();
        }

        static string Action(string on, DeleteUpdateAction action) => action switch
        {
            DeleteUpdateAction.Cascade => $" ON {on} CASCADE",
            DeleteUpdateAction.SetNull => $" ON {on} SET NULL",
            DeleteUpdateAction.SetDefault => $" ON {on} SET DEFAULT",
            _ => ""
        };

        static string DefaultSql(ScalarExpression expression, ColType type, ITypeEnvironment env)
        {
            while (expression is ParenthesisExpression parenthesis)
                expression = parenthesis.Expression;
            if (expression is StringLiteral literal)
                return SqlTranslator.Literal(SqlValues.ToStorage(literal.Value, type));
            return new SqlTranslator(env, expression).Emit(expression);
        }

        public static string CreateIndex(string index, string table, bool unique, IEnumerable<ColumnWithSortOrder> columns, bool temp)
            => $"CREATE {(unique ? "UNIQUE " : "")}INDEX {(temp ? "temp." : "")}{Q(table + "." + index)} ON {Q(table)} ("
               + string.Join(", ", columns.Select(c => Q(Name(c.Column)) + (c.SortOrder == SortOrder.Descending ? " DESC" : ""))) + ")";
    }
}
