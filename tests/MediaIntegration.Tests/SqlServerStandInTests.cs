using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using MediaIntegration.Tests.Fixtures;
using Microsoft.Data.SqlClient;
using Xunit;

namespace MediaIntegration.Tests
{
    /// <summary>The SQL Server stand-in (stubs/SqlServer) through the real Microsoft.Data.SqlClient and Dapper, on the
    /// table standin_probe of data/sqlserver_standin.sql.</summary>
    [Collection(SqlServerCollection.Name)]
    public class SqlServerStandInTests
    {
        private readonly SqlServerFixture _sql;

        public SqlServerStandInTests(SqlServerFixture sql) { _sql = sql; }

        private static string Unique(string prefix) => prefix + "-" + Guid.NewGuid().ToString("N").Substring(0, 8);

        // ---- TDS side: transactions, typed parameters, results ----

        [Fact]
        public async Task Transaction_commit_keeps_rows_and_rollback_drops_them()
        {
            // Both names carry fresh suffixes, so no earlier run has left rows with them.
            string kept = Unique("kept"), dropped = Unique("dropped");
            await using (var connection = _sql.Connection())
            {
                await connection.OpenAsync();
                await using (var tx = await connection.BeginTransactionAsync())
                {
                    await connection.ExecuteAsync("INSERT INTO standin_probe (name) VALUES (@name)", new { name = kept }, tx);
                    await tx.CommitAsync();
                }
                await using (var tx = await connection.BeginTransactionAsync())
                {
                    await connection.ExecuteAsync("INSERT INTO standin_probe (name) VALUES (@name)", new { name = dropped }, tx);
                    // Inside its own transaction the uncommitted row is visible.
                    Assert.Equal(1, await connection.ExecuteScalarAsync<int>("SELECT COUNT(*) FROM standin_probe WHERE name = @name", new { name = dropped }, tx));
                    await tx.RollbackAsync();
                }
                await using (var tx = await connection.BeginTransactionAsync())
                {
                    // disposed without Commit: rolled back
                    await connection.ExecuteAsync("INSERT INTO standin_probe (name) VALUES (@name)", new { name = dropped }, tx);
                }
            }
            // A second connection sees only committed data, so only the kept row may come back.
            await using var other = _sql.Connection();
            var names = (await other.QueryAsync<string>("SELECT name FROM standin_probe WHERE name IN @names", new { names = new[] { kept, dropped } })).ToList();
            Assert.Equal(new[] { kept }, names);
        }

        [Fact]
        public async Task Output_inserted_returns_the_new_identity_and_execute_counts_rows()
        {
            string name = Unique("out");
            await using var connection = _sql.Connection();
            int id = await connection.QuerySingleAsync<int>("INSERT INTO standin_probe (name) OUTPUT INSERTED.id VALUES (@name)", new { name });
            Assert.Equal(name, await connection.QuerySingleAsync<string>("SELECT name FROM standin_probe WHERE id = @id", new { id }));
            // Execute returns the affected row count, here the one row updated.
            Assert.Equal(1, await connection.ExecuteAsync("UPDATE standin_probe SET flag = 1 WHERE id = @id", new { id }));
            // flag is now 1, so the condition matches nothing and 0 rows are deleted.
            Assert.Equal(0, await connection.ExecuteAsync("DELETE FROM standin_probe WHERE id = @id AND flag = 0", new { id }));
        }

        [Fact]
        public async Task Rowversion_is_eight_bytes_and_moves_on_update()
        {
            await using var connection = _sql.Connection();
            int id = await connection.QuerySingleAsync<int>("INSERT INTO standin_probe (name) OUTPUT INSERTED.id VALUES (@name)", new { name = Unique("stamp") });
            byte[] before = await connection.QuerySingleAsync<byte[]>("SELECT stamp FROM standin_probe WHERE id = @id", new { id });
            await connection.ExecuteAsync("UPDATE standin_probe SET name = @name WHERE id = @id", new { id, name = Unique("stamp2") });
            byte[] after = await connection.QuerySingleAsync<byte[]>("SELECT stamp FROM standin_probe WHERE id = @id", new { id });
            Assert.Equal(8, before.Length);
            Assert.Equal(8, after.Length);
            // Rowversion bytes are big-endian; reversed, they are read by BitConverter on a
            // little-endian machine as one number, which must grow after the update.
            Assert.True(BitConverter.ToUInt64(after.Reverse().ToArray()) > BitConverter.ToUInt64(before.Reverse().ToArray()));
        }

        [Fact]
        public async Task Query_multiple_reads_every_result_set_with_its_types()
        {
            string name = Unique("multi");
            var at = new DateTime(2024, 2, 29, 13, 14, 15, 123);
            var block_time = new TimeSpan(0, 10, 20, 30, 450);
            await using var connection = _sql.Connection();
            int id = await connection.QuerySingleAsync<int>(
                "INSERT INTO standin_probe (name, amount, created, block_time, flag) OUTPUT INSERTED.id VALUES (@name, @amount, @at, @block_time, @flag)",
                new { name, amount = 12.345m, at, block_time, flag = true });
            // Three result sets are read in order, and the last one is empty but must still
            // arrive.
            using var multi = await connection.QueryMultipleAsync(
                "SELECT name, amount, created, block_time, flag FROM standin_probe WHERE id = @id; SELECT COUNT(*) FROM standin_probe WHERE id = @id; SELECT id FROM standin_probe WHERE id < 0",
                new { id });
            var row = await multi.ReadSingleAsync<(string name, decimal amount, DateTime created, TimeSpan block_time, bool flag)>();
            // The tuple checks that the decimal, the milliseconds, the time of day and the bit all
            // come back unchanged.
            Assert.Equal((name, 12.345m, at, block_time, true), row);
            Assert.Equal(1, await multi.ReadSingleAsync<int>());
            Assert.Empty(await multi.ReadAsync<int>());
        }

        [Fact]
        public async Task In_list_of_2100_parameters_goes_in_one_call()
        {
            await using var connection = _sql.Connection();
            int id = await connection.QuerySingleAsync<int>("INSERT INTO standin_probe (name) OUTPUT INSERTED.id VALUES (@name)", new { name = Unique("in") });
            // Dapper expands IN @ids into one parameter per element, so the 2098 ids plus @id and
            // @none make 2100 parameters in one request; the range ends at the new id.
            var ids = Enumerable.Range(id - 2097, 2098).ToList();
            // Only the new id passes id >= @id, so the earlier ids in the range need not exist.
            var found = (await connection.QueryAsync<int>("SELECT id FROM standin_probe WHERE id IN @ids AND id >= @id AND name <> @none", new { ids, id, none = "" })).ToList();
            Assert.Equal(new[] { id }, found);
        }

        [Fact]
        public async Task Pooled_connections_are_reset_and_serve_parallel_callers()
        {
            // Eight tasks each open and close ten connections in turn, so pooled connections are
            // reused by different callers at the same time.
            var tasks = Enumerable.Range(0, 8).Select(i => Task.Run(async () =>
            {
                for (int k = 0; k < 10; k++)
                {
                    await using var connection = _sql.Connection();
                    // Each call's value i * 100 + k is distinct, so a reply sent to the wrong
                    // caller would fail the check.
                    Assert.Equal(i * 100 + k, await connection.ExecuteScalarAsync<int>("SELECT @v", new { v = i * 100 + k }));
                }
            }));
            await Task.WhenAll(tasks);
        }

        [Fact]
        public async Task An_error_raises_sql_exception_with_its_number_and_the_connection_goes_on()
        {
            await using var connection = _sql.Connection();
            await connection.OpenAsync();
            var ex = await Assert.ThrowsAsync<SqlException>(() => connection.ExecuteAsync("SELECT id FROM no_such_table WHERE id = @id", new { id = 1 }));
            // The server's error number comes through as SqlException.Number.
            Assert.Equal(208, ex.Number);
            // The same open connection then runs a new command, so the error left it usable.
            Assert.Equal(1, await connection.ExecuteScalarAsync<int>("SELECT 1"));
        }
    }
}
