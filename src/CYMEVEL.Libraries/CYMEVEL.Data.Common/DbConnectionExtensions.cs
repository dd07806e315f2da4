/*
 * Adds schema and server queries to any IDbConnection. The provider is found from the connection's
 * class name, and each query picks its SQL dialect from it, falling back to SQL Server syntax for
 * any other provider. Name lists come from GetFirstColumn, which binds its arguments as string
 * parameters @p0, @p1 in order and reads the first column of each row. Column schemas come from a
 * schema-only read that loads into an empty DataTable.
 */
using System;
using System.Collections.Generic;
using System.Data;

namespace CYMEVEL.Data.Common
{
    /// <summary>
    /// Schema and server queries on a native connection of any supported provider
    /// </summary>
    public static class DbConnectionExtensions
    {
        public static DBProvider GetDBProvider(this IDbConnection conn)
        {
            // Only the short class name is compared, so any class named SqlConnection counts as
            // MS_SQL_SERVER whatever its namespace; other classes give Unknown.
            switch (conn.GetType().Name)
            {
                case "NpgsqlConnection":
                    return DBProvider.POSTGRE_SQL;
                case "MySqlConnection":
                    return DBProvider.MY_SQL;
                case "SqlConnection":
                    return DBProvider.MS_SQL_SERVER;
                default:
                    return DBProvider.Unknown;
            }
        }

        /// <summary>
        /// Whether a login (role, user) of that name exists on the server
        /// </summary>
        public static bool TestUser(this IDbConnection conn, string userName)
        {
            string sql;
            switch (conn.GetDBProvider())
            {
                case DBProvider.POSTGRE_SQL:
                    sql = "SELECT rolname FROM pg_roles WHERE rolname = @p0";
                    break;
                case DBProvider.MY_SQL:
                    sql = "SELECT User FROM mysql.user WHERE User = @p0";
                    break;
                // Every provider other than PostgreSQL and MySQL, Unknown included, gets the SQL
                // Server catalog query.
                default:
                    sql = "SELECT name FROM sys.server_principals WHERE name = @p0";
                    break;
            }
            // True when at least one row matches; the login name is bound as @p0, not pasted into
            // the SQL.
            return GetFirstColumn(conn, sql, userName).Count > 0;
        }

        public static IEnumerable<string> GetSequenceNames(this IDbConnection conn)
        {
            return GetFirstColumn(conn, SQLBuilder.GetSequencesSQL(conn.GetDBProvider()));
        }

        /// <summary>
        /// Names of the tables of a schema (null: the connection's current schema or database)
        /// </summary>
        /// <param name="baseTablesOnly">Leave out views and sequences</param>
        public static IEnumerable<string> GetTableNames(this IDbConnection conn, bool baseTablesOnly, string schemaName)
        {
            string currentSchema;
            switch (conn.GetDBProvider())
            {
                case DBProvider.POSTGRE_SQL:
                    currentSchema = "current_schema()";
                    break;
                case DBProvider.MY_SQL:
                    currentSchema = "DATABASE()";
                    break;
                default:
                    currentSchema = "SCHEMA_NAME()";
                    break;
            }
            // A null schemaName is sent as DBNull, so COALESCE falls back to the current schema;
            // on MySQL that is DATABASE(), the connected database.
            string sql = "SELECT table_name FROM information_schema.tables WHERE table_schema = COALESCE(@p0, " + currentSchema + ")";
            if (baseTablesOnly)
            {
                // Leaves out rows of any other table_type, such as VIEW, and on MySQL the SEQUENCE
                // rows that SQLBuilder's sequence query reads.
                sql += " AND table_type = 'BASE TABLE'";
            }
            return GetFirstColumn(conn, sql, schemaName);
        }

        public static string EscapeName(this IDbConnection conn, string name)
        {
            switch (conn.GetDBProvider())
            {
                case DBProvider.MY_SQL:
                    // The quote character inside a name is doubled, so a`b becomes `a``b`; SQL
                    // Server doubles ']' in the same way.
                    return "`" + name.Replace("`", "``") + "`";
                case DBProvider.MS_SQL_SERVER:
                    return "[" + name.Replace("]", "]]") + "]";
                default:
                    // PostgreSQL and Unknown both use standard double quotes.
                    return "\"" + name.Replace("\"", "\"\"") + "\"";
            }
        }

        /// <summary>
        /// The columns of a query (name, type, MaxLength, primary key) without rows
        /// </summary>
        public static DataTable GetDataTableSchema(this IDbConnection conn, string sql)
        {
            using (IDbCommand command = conn.CreateCommand())
            {
                command.CommandText = sql;
                // SchemaOnly returns no rows and KeyInfo adds key columns, so DataTable.Load
                // builds only the columns, including the primary key where the driver reports it.
                using (IDataReader reader = command.ExecuteReader(CommandBehavior.KeyInfo | CommandBehavior.SchemaOnly))
                {
                    DataTable table = new DataTable();
                    table.Load(reader);
                    return table;
                }
            }
        }

        public static IEnumerable<DataTable> GetDataTableSchema(this IDbConnection conn, string[] tableNames)
        {
            List<DataTable> result = new List<DataTable>();
            foreach (string tableName in tableNames)
            {
                // Load leaves the table unnamed, so the requested name is set here; the name is
                // escaped because it is placed into the SQL text.
                DataTable table = conn.GetDataTableSchema("SELECT * FROM " + conn.EscapeName(tableName));
                table.TableName = tableName;
                result.Add(table);
            }
            return result;
        }

        static List<string> GetFirstColumn(IDbConnection conn, string sql, params object[] args)
        {
            List<string> result = new List<string>();
            using (IDbCommand command = conn.CreateCommand())
            {
                command.CommandText = sql;
                for (int i = 0; i < args.Length; i++)
                {
                    IDbDataParameter parameter = command.CreateParameter();
                    // Parameter names follow the argument order, so the SQL must refer to @p0, @p1
                    // and so on; every parameter is typed as String.
                    parameter.ParameterName = "@p" + i.ToString();
                    parameter.DbType = DbType.String;
                    // ADO.NET takes DBNull.Value rather than null as the SQL NULL of a parameter.
                    parameter.Value = args[i] ?? DBNull.Value;
                    command.Parameters.Add(parameter);
                }
                using (IDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        // Convert.ToString turns a NULL cell (DBNull) into an empty string, so
                        // NULL values become "" in the list.
                        result.Add(Convert.ToString(reader.GetValue(0)));
                    }
                }
            }
            return result;
        }
    }
}
