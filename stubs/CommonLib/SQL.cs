// Stand-in for the maker's CommonLib.SQL layer: hands each query on to ADO.NET
// (System.Data.SqlClient for SQL Server, System.Data.OleDb for Jet), passes @par1..@parN as
// parameters and returns rows keyed by UPPER-CASE column names.
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.OleDb;
using System.Data.SqlClient;

namespace CommonLib.SQL
{
    public enum MyDBType { MSSQL, JETDB }

    public class DinamicSQLGeneric
    {
        private string connStr;
        private DbConnection conn;

        public DinamicSQLGeneric(string connectionString, MyDBType type)
        {
            connStr = connectionString;
            DbType = type;
        }

        public MyDBType DbType { get; private set; }

        public bool IsMSSQL => DbType == MyDBType.MSSQL;

        /// <summary>The key that the last INSERT produced (decimal on SQL Server, int on Jet).</summary>
        public object Identity { get; private set; }

        public string InitialCatalog
        {
            get
            {
                var b = new DbConnectionStringBuilder { ConnectionString = connStr };
                foreach (var k in new[] { "Initial Catalog", "Database", "Data Source" })
                    if (b.ContainsKey(k)) return b[k].ToString();
                return "";
            }
        }

        public void setConnectionStringAndCloseConn(string s)
        {
            conn?.Close();
            conn = null;
            connStr = s;
        }

        public DbConnection getConnection()
        {
            if (conn == null)
                conn = IsMSSQL ? (DbConnection)new SqlConnection(connStr) : new OleDbConnection(connStr);
            if (conn.State != ConnectionState.Open) conn.Open();
            return conn;
        }

        public void testConnection()
        {
            getConnection();
        }

        private DbCommand command(string sql, object[] pars)
        {
            var cmd = getConnection().CreateCommand();
            cmd.CommandText = sql;
            for (int i = 0; i < pars.Length; i++)
            {
                var p = cmd.CreateParameter();
                p.ParameterName = "@par" + (i + 1);
                p.Value = pars[i] ?? DBNull.Value;
                cmd.Parameters.Add(p);
            }
            // Jet takes positional "?" markers only.
            if (!IsMSSQL)
                for (int i = pars.Length; i >= 1; i--) cmd.CommandText = cmd.CommandText.Replace("@par" + i, "?");
            return cmd;
        }

        public List<Dictionary<string, object>> ExecuteQuery(string sql, params object[] pars)
        {
            var res = new List<Dictionary<string, object>>();
            using (var cmd = command(sql, pars))
            using (var r = cmd.ExecuteReader())
                while (r.Read())
                {
                    var row = new Dictionary<string, object>();
                    for (int i = 0; i < r.FieldCount; i++)
                        row[r.GetName(i).ToUpper()] = r.IsDBNull(i) ? null : r.GetValue(i);
                    res.Add(row);
                }
            return res;
        }

        public int ExecuteNonQuery(string sql, params object[] pars)
        {
            int n;
            using (var cmd = command(sql, pars))
                n = cmd.ExecuteNonQuery();
            if (sql.TrimStart().StartsWith("insert", StringComparison.OrdinalIgnoreCase))
                using (var cmd = command("select @@IDENTITY", new object[0]))
                    Identity = cmd.ExecuteScalar();
            return n;
        }
    }

    public class DinamicSQL : DinamicSQLGeneric
    {
        public DinamicSQL(string connectionString, MyDBType type) : base(connectionString, type) { }

        /// <summary>Jet files need no upgrade for the OleDb provider; kept for the caller.</summary>
        public static void UpgradeTo40IfNecessary(string conn, string dbPath) { }
    }

    /// <summary>Parses a connection string (the caller only checks that it parses).</summary>
    public class ConnHelper
    {
        public ConnHelper(string conn)
        {
            new DbConnectionStringBuilder { ConnectionString = conn };
        }
    }
}
