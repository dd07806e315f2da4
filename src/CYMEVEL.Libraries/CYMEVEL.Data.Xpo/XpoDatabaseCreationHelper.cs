/*
 * Generates and runs provider-specific DDL on an open connection: logins, databases with an
 * optional owner, and sequences. Logins and databases follow the provider that GetDBProvider
 * reports, while sequences follow the connection's type name. Names and literals are spliced into
 * the SQL text through QuoteIdentifier and EscapeLiteral. CreateNewDatabase gathers login and
 * database statements into one list, then runs them in order or returns them as a script.
 * Providers outside the handled ones produce no statements.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using CYMEVEL.Data.Common;

namespace CYMEVEL.Data.Xpo
{
    public class XpoDatabaseCreationHelper
    {
        IDbConnection m_connection;

        public XpoDatabaseCreationHelper(IDbConnection conn)
        {
            m_connection = conn;
        }

        /// <summary>
        /// Doubles single quotes for every provider, e.g. O'Brien becomes O''Brien. For MySQL it
        /// also doubles backslashes, which MySQL string literals treat as escapes. A null value
        /// stays null and concatenates into the SQL as an empty literal.
        /// </summary>
        static string EscapeLiteral(string value, DBProvider dbProvider)
        {
            if (value == null) return null;
            if (dbProvider == DBProvider.MY_SQL)
                value = value.Replace("\\", "\\\\");
            return value.Replace("'", "''");
        }

        /// <summary>
        /// Wraps the name in backticks for MySQL, brackets for SQL Server, and double quotes
        /// otherwise, doubling the closing character inside. For example, my]db becomes [my]]db].
        /// </summary>
        static string QuoteIdentifier(string name, DBProvider dbProvider)
        {
            if (name == null) return null;
            if (dbProvider == DBProvider.MY_SQL)
                return "`" + name.Replace("`", "``") + "`";
            if (dbProvider == DBProvider.MS_SQL_SERVER)
                return "[" + name.Replace("]", "]]") + "]";
            return "\"" + name.Replace("\"", "\"\"") + "\"";
        }

        public void CreateNewLogin(string dbUserName, string dbPassword, string hostName = null, IList<string> sqlList = null)
        {
            var dbProvider = m_connection.GetDBProvider();

            // Statements run here only when the caller passed no list; a supplied list just
            // receives them, which is how CreateNewDatabase builds one script.
            bool execute = sqlList == null;
            if (sqlList == null) sqlList = new List<string>();
            string sql = "";

            if (dbProvider == DBProvider.MY_SQL)
            {
                // A MySQL account is bound to a host, here "localhost" by default, and gets a
                // password clause only when a password is given.
                if (String.IsNullOrEmpty(hostName)) hostName = "localhost";
                sql = "CREATE USER '" + EscapeLiteral(dbUserName, dbProvider) + "'@'" + EscapeLiteral(hostName, dbProvider) + "'";
                if (!String.IsNullOrEmpty(dbPassword)) sql += " IDENTIFIED BY '" + EscapeLiteral(dbPassword, dbProvider) + "'";
                sqlList.Add(sql);
            }
            else if (dbProvider == DBProvider.MS_SQL_SERVER)
            {
                // The SQL Server and PostgreSQL forms always include a password clause, even for
                // an empty password.
                sql = "CREATE LOGIN " + QuoteIdentifier(dbUserName, dbProvider) + " WITH PASSWORD = '" + EscapeLiteral(dbPassword, dbProvider) + "'";
                sqlList.Add(sql);
            }
            else if (dbProvider == DBProvider.POSTGRE_SQL)
            {
                sql = "CREATE ROLE " + QuoteIdentifier(dbUserName, dbProvider) + " WITH LOGIN PASSWORD '" + EscapeLiteral(dbPassword, dbProvider) + "'";
                sqlList.Add(sql);
            }
            if (execute)
            {
                foreach (var s in sqlList)
                {
                    using (IDbCommand command = m_connection.CreateCommand())
                    {
                        command.CommandText = s;
                        command.ExecuteNonQuery();
                    }
                }
            }
        }
        /// <summary>
        /// Returns the script when returnSql is set; otherwise it executes the statements and
        /// returns null.
        /// </summary>
        public string CreateNewDatabase(string dbName, string dbUserName = null, string dbPassword = null, bool returnSql = false)
        {
            List<string> sqlList = new List<string>();
            string sql;
            var dbProvider = m_connection.GetDBProvider();

            // Create user if needed
            if (!String.IsNullOrEmpty(dbUserName) && !m_connection.TestUser(dbUserName))
            {
                // The login is added only when a user name is given and TestUser reports that no
                // such user exists yet.
                CreateNewLogin(dbUserName, dbPassword, null, sqlList);
            }
            
            // Create database
            if (dbProvider == DBProvider.MY_SQL)
            {
                sqlList.Add("CREATE DATABASE IF NOT EXISTS " + QuoteIdentifier(dbName, dbProvider) + " CHARACTER SET utf8mb4 COLLATE utf8mb4_unicode_ci");
                if (!string.IsNullOrEmpty(dbUserName))
                {
                    if (!String.IsNullOrEmpty(dbPassword))
                    {
                        // On MySQL the grant targets the user at '%'. Because CreateNewLogin's
                        // default host is "localhost", a new user with a password is created for
                        // both hosts, in this order: localhost account, database, '%' account,
                        // grant, flush.
                        sqlList.Add("CREATE USER IF NOT EXISTS '" + EscapeLiteral(dbUserName, dbProvider) + "'@'%' IDENTIFIED BY '" + EscapeLiteral(dbPassword, dbProvider) + "'");
                    }
                    sqlList.Add("GRANT ALL PRIVILEGES ON " + QuoteIdentifier(dbName, dbProvider) + ".* TO '" + EscapeLiteral(dbUserName, dbProvider) + "'@'%'");
                    sqlList.Add("FLUSH PRIVILEGES");
                }
            }
            else if (dbProvider == DBProvider.MS_SQL_SERVER)
            {
                sqlList.Add("CREATE DATABASE " + QuoteIdentifier(dbName, dbProvider));
                if (!String.IsNullOrEmpty(dbUserName))
                {
                    // USE switches this connection to the new database so that sp_changedbowner
                    // makes the login its owner; the connection stays in that database afterwards.
                    sqlList.Add("USE " + QuoteIdentifier(dbName, dbProvider));
                    sqlList.Add("sp_changedbowner @loginame = '" + EscapeLiteral(dbUserName, dbProvider) + "' ");
                }
            }
            else if (dbProvider == DBProvider.POSTGRE_SQL)
            {
                sql = "CREATE DATABASE " + QuoteIdentifier(dbName, dbProvider);
                if (!String.IsNullOrEmpty(dbUserName)) sql += " OWNER " + QuoteIdentifier(dbUserName, dbProvider);
                sqlList.Add(sql);
            }

            // Script form puts one statement per line, each ending with ';'. In execute form a
            // failing statement throws and leaves the earlier statements applied.
            if (returnSql)
            {
                StringBuilder sb = new StringBuilder();
                foreach (var s in sqlList)
                {
                    sb.AppendLine(s + ";");
                }
                return sb.ToString();
            }
            else
            {
                foreach (var s in sqlList)
                {
                    using (IDbCommand command = m_connection.CreateCommand())
                    {
                        command.CommandText = s;
                        command.ExecuteNonQuery();
                    }
                }
                return null;
            }
        }

        /// <summary>
        /// Each entry can carry a start value in parentheses, e.g. "ORDER_SEQ(1000)" creates
        /// ORDER_SEQ starting at 1000; without one the sequence starts at 1.
        /// </summary>
        public void CreateSequences(List<string> sequenceNames)
        {
            var seqNames = m_connection.GetSequenceNames();
            string connName = m_connection.GetType().Name;
            foreach (string s in sequenceNames)
            {
                string seqName = s; List<String> sqlList = new List<string>(); int start = 1;
                if (seqName.EndsWith(")"))
                {
                    // Text between the parentheses that is not an integer makes Convert.ToInt32
                    // throw.
                    start = Convert.ToInt32(seqName.Substring(seqName.IndexOf("(") + 1).Replace(")", ""));
                    seqName = seqName.Substring(0, seqName.IndexOf("("));
                }
                // Names that GetSequenceNames already lists, compared case-insensitively, produce
                // no statement.
                if (!seqNames.Contains(seqName, StringComparer.CurrentCultureIgnoreCase))
                {
                    // Chooses the dialect by the connection class name; sequence names go into the
                    // SQL unquoted.
                    if (String.Compare(connName, "MySqlConnection") == 0 || String.Compare(connName, "NpgsqlConnection") == 0)
                        sqlList.Add(String.Format("CREATE SEQUENCE IF NOT EXISTS {0} START WITH {1} INCREMENT BY 1", seqName, start));
                    else if (String.Compare(connName, "SqlConnection") == 0)
                        sqlList.Add(String.Format("CREATE SEQUENCE {0} AS bigint START WITH {1} INCREMENT BY 1 NO CACHE NO CYCLE", seqName, start));
                    else if (String.Compare(connName, "OracleConnection") == 0)
                        sqlList.Add(String.Format("CREATE SEQUENCE {0} START WITH {1} INCREMENT BY 1 NOCACHE NOCYCLE", seqName, start));
                }


                foreach (string sql in sqlList)
                {
                    using (IDbCommand command = m_connection.CreateCommand())
                    {
                        command.CommandText = sql;
                        command.ExecuteNonQuery();
                    }
                }
            }
        }

    }
}
