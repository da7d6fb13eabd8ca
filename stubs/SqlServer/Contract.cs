// Stand-in for SQL Server (see Program.cs): the contract between the TDS side and the SQL engine side.
using System;
using System.Collections.Generic;

namespace SqlServerStandIn
{
    /// <summary>SQL Server types that the stand-in receives as parameters and returns as columns.</summary>
    public enum SqlType { Int, SmallInt, TinyInt, BigInt, Bit, Decimal, Money, Float, DateTime, DateTime2, Date, Time, NVarChar, VarBinary, Binary }

    public class SqlColumn
    {
        public string Name { get; set; }
        public SqlType Type { get; set; }
        public int Length { get; set; }      // characters for NVarChar (-1 = max), bytes for (Var)Binary (-1 = max)
        public byte Precision { get; set; }  // Decimal
        public byte Scale { get; set; }      // Decimal, Time, DateTime2
    }

    /// <summary>A parameter of an RPC call (sp_executesql), decoded to .NET values:
    /// int/short/byte/long/bool/decimal/double/DateTime/TimeSpan/string/byte[] or null.</summary>
    public class SqlParam
    {
        public string Name { get; set; }     // with the leading '@'
        public SqlType Type { get; set; }
        public object Value { get; set; }
    }

    /// <summary>One statement's outcome: a result set (Columns != null) and/or a row count.</summary>
    public class StatementResult
    {
        public List<SqlColumn> Columns { get; set; }          // null when the statement returns no result set
        public List<object[]> Rows { get; set; } = new List<object[]>();
        public int RowsAffected { get; set; } = -1;           // -1 when no count applies (SELECT counts rows itself)
    }

    /// <summary>An error as SQL Server reports it (number, severity, message).</summary>
    public class SqlServerException : Exception
    {
        public int Number { get; }
        public byte Severity { get; }
        public SqlServerException(int number, string message, byte severity = 16) : base(message) { Number = number; Severity = severity; }
    }

    public interface ISqlSession : IDisposable
    {
        /// <summary>Runs a batch (several statements) with the given parameters; one StatementResult per statement that
        /// SQL Server would report (result sets and DONE counts). Throws SqlServerException on error.</summary>
        List<StatementResult> Execute(string sql, IReadOnlyList<SqlParam> parameters);
        void BeginTransaction();
        void Commit();
        void Rollback();
        bool InTransaction { get; }
        /// <summary>The reset-connection flag of a pooled connection: roll back, drop temp tables.</summary>
        void Reset();
    }

    public interface ISqlEngine
    {
        ISqlSession OpenSession();
    }
}
