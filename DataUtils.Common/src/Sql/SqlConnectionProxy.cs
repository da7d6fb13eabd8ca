using System;
using Microsoft.Data.SqlClient;
using System.Data.Common;
using System.Threading.Tasks;

#nullable enable

namespace DataUtils.Common.Sql
{
    /// <summary>
    /// A proxy to manage SqlConnection and Transaction instances.
    /// </summary>
    /// <remarks>
    /// If external connection(s) are provided, these instances are used rather than creating a new one.
    /// </remarks>
    public class SqlConnectionProxy : IDisposable
    {
        /// <summary>
        /// SqlConnection object
        /// </summary>
        /// <value>Internal instance or external object (if provided)</value>
        public SqlConnection Instance { get; }
        /// <summary>
        /// Fixed at construction; every lifecycle method returns early when true, so nothing here
        /// ever opens, commits, rolls back or disposes a caller's objects.
        /// </summary>
        private readonly bool _useExternalConnection;

        /// <summary>
        /// Transaction object that has been started by this method.
        /// </summary>
        public DbTransaction? Transaction { get; private set; }

        /// <param name="connection_string">SQL Server connection string</param>
        /// <param name="external_connection">SqlConnection object being passed into the context</param>
        /// <param name="external_transaction">DbTransaction object being passed into the context</param>
        /// <remarks>
        /// Passing connection and transaction objects, methods are left with no impact on its lifetime.
        /// </remarks>
        public SqlConnectionProxy(string connection_string, SqlConnection? external_connection, DbTransaction? external_transaction)
        {
            _useExternalConnection = (external_connection != null);
            // A non-null external connection wins and the connection string is then ignored.
            Instance = _useExternalConnection ? (external_connection !) : new SqlConnection(connection_string);
            // An external transaction is kept only alongside an external connection; passed alone
            // it is dropped and the proxy may start its own.
            Transaction = _useExternalConnection ? external_transaction : null;
        }

        /// <summary>
        /// Start a new transaction if needed and attaches it to an internal container.
        /// </summary>
        public async Task BeginTransactionAsync()
        {
            // Calling again while a transaction is active is a no-op, so nested callers share one
            // transaction.
            if (_useExternalConnection || Transaction != null) 
            { return; }
            // Only a closed connection is opened here; a connection in any other state is passed
            // to BeginTransactionAsync as is.
            if (Instance.State == System.Data.ConnectionState.Closed)
            { await Instance.OpenAsync(); }

            Transaction = await Instance.BeginTransactionAsync();
        }

        /// <summary>
        /// Commit the encapsulated transaction attached.
        /// </summary>
        public async Task CommitTransactionAsync()
        {
            if (_useExternalConnection || Transaction == null) 
            { return; }

            await Transaction.CommitAsync();
            // Clearing Transaction after disposing lets a later BeginTransactionAsync start a
            // fresh one and keeps Dispose from touching it again.
            await Transaction.DisposeAsync();
            Transaction = null;
        }

        /// <summary>
        /// Rollback the encapsulated transaction attached.
        /// </summary>
        public async Task RollbackTransactionAsync()
        {
            if (_useExternalConnection || Transaction == null) 
            { return; }

            await Transaction.RollbackAsync();
            await Transaction.DisposeAsync();
            Transaction = null;
        }

        /// <summary>
        /// Disposes connection object if an instance was created. No impact on the external connection and transaction.
        /// </summary>
        public void Dispose()
        {
            if (_useExternalConnection) 
            { return; }

            // The transaction is disposed before its connection; a transaction still active at
            // this point is ended without a commit.
            Transaction?.Dispose();
            Instance?.Dispose();
        }
    }
}
