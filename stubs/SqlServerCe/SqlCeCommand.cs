// Part of the SQL Server Compact stand-in (see SqlCeConnection.cs).
using System.Collections.Generic;
using System.Linq;
using System.Data.Common;
using Mono.Data.Sqlite;

namespace System.Data.SqlServerCe
{
    public sealed class SqlCeCommand : DbCommand
    {
        private SqliteCommand _inner = new SqliteCommand();
        private SqlCeConnection _conn;
        private SqlCeTransaction _tx;

        public override string CommandText { get; set; }
        public override int CommandTimeout { get; set; }
        public override CommandType CommandType { get; set; }
        public override bool DesignTimeVisible { get; set; }
        public override UpdateRowSource UpdatedRowSource { get; set; }

        protected override DbConnection DbConnection
        {
            get { return _conn; }
            set { _conn = (SqlCeConnection)value; }
        }

        protected override DbParameterCollection DbParameterCollection { get { return _inner.Parameters; } }

        protected override DbTransaction DbTransaction
        {
            get { return _tx; }
            set { _tx = (SqlCeTransaction)value; }
        }

        public override void Cancel() { }
        public override void Prepare() { }

        protected override DbParameter CreateDbParameter()
        {
            return _inner.CreateParameter();
        }

        /// <summary>
        /// Readies the inner command: SQLite's dialect, and values stored the way they are read
        /// back (a Guid as its 16 bytes, a date as sortable text without its kind, unsigned numbers
        /// as 64-bit integers). Returns false when the statement was carried out already.
        /// </summary>
        private bool Prepared()
        {
            _inner.Connection = _conn.Inner;
            _inner.Transaction = _tx == null ? null : _tx.Inner;
            foreach (SqliteParameter p in _inner.Parameters)
            {
                object v = p.Value;
                if (v is Guid) { p.DbType = DbType.Binary; p.Value = ((Guid)v).ToByteArray(); }
                else if (v is DateTime) { p.DbType = DbType.String; p.Value = SqlCeSql.FormatDate((DateTime)v); }
                else if (v is uint || v is ulong || v is ushort) { p.DbType = DbType.Int64; p.Value = Convert.ToInt64(v); }
            }
            List<string> rebuild = SqlCeSql.Translate(CommandText, out string sql);
            if (rebuild != null)
            {
                Rebuild(rebuild[0], rebuild[1], rebuild[2]);
                return false;
            }
            _inner.CommandText = sql;
            return true;
        }

        /// <summary>
        /// SQLite takes a table's constraints and defaults only in CREATE TABLE: the table, still
        /// empty, is made again from its edited definition, and its indexes with it.
        /// </summary>
        private void Rebuild(string table, string column, string clause)
        {
            var indexes = new List<string>();
            string def;
            using (var c = _conn.Inner.CreateCommand())
            {
                c.CommandText = "SELECT sql FROM sqlite_master WHERE type = 'index' AND sql IS NOT NULL AND tbl_name = @t";
                c.Parameters.Add(new SqliteParameter("@t", table));
                using (var r = c.ExecuteReader())
                    while (r.Read()) indexes.Add(r.GetString(0));
                c.CommandText = "SELECT sql FROM sqlite_master WHERE type = 'table' AND name = @t";
                def = (string)c.ExecuteScalar();
                if (def == null) throw new SqlCeException("The table does not exist: " + table);
                def = SqlCeSql.AddToDefinition(def, column, clause);
                c.Parameters.Clear();
                foreach (string s in new[] { "DROP TABLE [" + table + "]", def }.Concat(indexes))
                {
                    c.CommandText = s;
                    c.ExecuteNonQuery();
                }
            }
        }

        public override int ExecuteNonQuery()
        {
            return Prepared() ? _inner.ExecuteNonQuery() : 0;
        }

        public override object ExecuteScalar()
        {
            return Prepared() ? _inner.ExecuteScalar() : null;
        }

        protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior)
        {
            if (!Prepared()) throw new InvalidOperationException("The statement returns no rows.");
            return new SqlCeDataReader(_inner.ExecuteReader(behavior));
        }
    }
}
