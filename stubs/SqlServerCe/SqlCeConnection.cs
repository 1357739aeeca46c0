// Stand-in for SQL Server Compact (System.Data.SqlServerCe), which runs on Windows only: a small
// ADO.NET provider under the class names LINQ to SQL looks for, handing the work on to SQLite
// through Mono.Data.Sqlite. SqlCeSql rewrites the SQL that LINQ to SQL and the service send into
// SQLite's dialect.
using System.Data.Common;
using System.IO;
using Mono.Data.Sqlite;

namespace System.Data.SqlServerCe
{
    public sealed class SqlCeConnection : DbConnection
    {
        private string _cs;
        private string _file;
        internal SqliteConnection Inner;

        public SqlCeConnection(string connectionString)
        {
            ConnectionString = connectionString;
        }

        public override string ConnectionString
        {
            get { return _cs; }
            set
            {
                _cs = value;
                var b = new DbConnectionStringBuilder { ConnectionString = value };
                _file = (string)b["Data Source"];
                Inner = new SqliteConnection("Data Source=" + _file + ";Version=3");
            }
        }

        public override string Database { get { return _file; } }
        public override string DataSource { get { return _file; } }
        public override string ServerVersion { get { return "4.0.0.0"; } }
        public override ConnectionState State { get { return Inner.State; } }

        public override void ChangeDatabase(string databaseName)
        {
            throw new NotSupportedException();
        }

        public override void Open()
        {
            if (!File.Exists(_file))
                throw new SqlCeException("The database file cannot be found: " + _file);
            Inner.Open();
            using (var c = Inner.CreateCommand())
            {
                c.CommandText = "PRAGMA foreign_keys = ON";
                c.ExecuteNonQuery();
            }
        }

        public override void Close()
        {
            Inner.Close();
        }

        protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel)
        {
            // The isolation level asked for is ignored here, unlike SQL Server Compact, which
            // honours the levels it supports.
            return new SqlCeTransaction(this, Inner.BeginTransaction());
        }

        protected override DbCommand CreateDbCommand()
        {
            return new SqlCeCommand { Connection = this };
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) Inner.Dispose();
            base.Dispose(disposing);
        }
    }

    public sealed class SqlCeTransaction : DbTransaction
    {
        private SqlCeConnection _conn;
        internal SqliteTransaction Inner;

        internal SqlCeTransaction(SqlCeConnection conn, SqliteTransaction inner)
        {
            _conn = conn;
            Inner = inner;
        }

        protected override DbConnection DbConnection { get { return _conn; } }
        public override IsolationLevel IsolationLevel { get { return Inner.IsolationLevel; } }
        public override void Commit() { Inner.Commit(); }
        public override void Rollback() { Inner.Rollback(); }
    }

    public sealed class SqlCeEngine : IDisposable
    {
        private string _file;

        public SqlCeEngine(string connectionString)
        {
            // Only Data Source is read from the connection string; other keys that SQL Server
            // Compact honours, such as Password, are dropped.
            _file = (string)new DbConnectionStringBuilder { ConnectionString = connectionString }["Data Source"];
        }

        /// <summary>Creates the empty database file; fails when it exists already.</summary>
        public void CreateDatabase()
        {
            // A zero-length file is all that is made, and SQLite opens it as an empty database.
            new FileStream(_file, FileMode.CreateNew).Dispose();
        }

        public void Dispose() { }
    }

    public sealed class SqlCeException : DbException
    {
        public SqlCeException(string message) : base(message) { }
    }
}
