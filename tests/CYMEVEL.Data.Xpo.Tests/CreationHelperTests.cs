/*
 * Checks XpoDatabaseCreationHelper on both providers. It covers creating a database with an owner,
 * either returned as SQL or executed at once, creating logins that can then connect, and creating
 * sequences from entries of the form name(start). Database and login names are fresh on each run,
 * with logins getting a leading u, and everything made is dropped in finally blocks so reruns
 * start clean.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using CYMEVEL.Data.Common;
using Xunit;

namespace CYMEVEL.Data.Xpo.Tests
{
    public class CreationHelperTests
    {
        static void Execute(IDbConnection conn, string sql)
        {
            using (IDbCommand command = conn.CreateCommand())
            {
                command.CommandText = sql;
                command.ExecuteNonQuery();
            }
        }

        [Theory]
        [InlineData(DBProvider.POSTGRE_SQL)]
        [InlineData(DBProvider.MY_SQL)]
        public void CreatesDatabasesAndLogins(DBProvider provider)
        {
            string database = Db.NewName(), owner = "u" + Db.NewName(), login = "u" + Db.NewName(), listed = "u" + Db.NewName();
            IDbConnection conn = XpoConnectionBuilder.GetDbConnection(Db.ConnectionString(provider));
            XpoDatabaseCreationHelper helper = new XpoDatabaseCreationHelper(conn);
            try
            {
                // Passing true only returns the SQL: the text names the database and the owner,
                // yet the owner does not exist afterwards.
                string sql = helper.CreateNewDatabase(database, owner, "pw", true);
                Assert.Contains("CREATE DATABASE", sql);
                Assert.Contains(owner, sql);
                Assert.False(conn.TestUser(owner));

                // Without that argument the helper executes the statements and returns null, and
                // the owner then exists.
                Assert.Null(helper.CreateNewDatabase(database, owner, "pw"));
                Assert.True(conn.TestUser(owner));
                string databases = provider == DBProvider.POSTGRE_SQL ? "SELECT datname FROM pg_database" : "SHOW DATABASES";
                Assert.Contains(database, Db.Strings(conn, databases));
                // Only for PostgreSQL does the test connect as the owner and check that it owns
                // the new database.
                if (provider == DBProvider.POSTGRE_SQL)
                {
                    // Pooling=false makes disposing close the physical connection rather than keep
                    // it open in the pool.
                    string ownerConnection = XpoConnectionStringBuilder.Build(provider, Db.Setting("HOST", "localhost"), owner, "pw", database) + ";Pooling=false";
                    using (IDbConnection own = XpoConnectionBuilder.GetDbConnection(ownerConnection))
                    {
                        Assert.Equal(owner, Db.Strings(own, "SELECT datdba::regrole::text FROM pg_database WHERE datname = current_database()").Single());
                    }
                }

                helper.CreateNewLogin(login, "pw");
                Assert.True(conn.TestUser(login));
                // For MySQL the login connects to information_schema, which every account can
                // open.
                string loginDatabase = provider == DBProvider.POSTGRE_SQL ? database : "information_schema";
                using (IDbConnection own = XpoConnectionBuilder.GetDbConnection(XpoConnectionStringBuilder.Build(provider, Db.Setting("HOST", "localhost"), login, "pw", loginDatabase) + ";Pooling=false"))
                {
                    Assert.Equal(ConnectionState.Open, own.State);
                }
                List<string> sqlList = new List<string>();
                // Given a list, CreateNewLogin adds its one statement to it and runs nothing, so
                // this login never exists and is not dropped later.
                helper.CreateNewLogin(listed, "pw", null, sqlList);
                Assert.Single(sqlList);
                Assert.False(conn.TestUser(listed));
            }
            finally
            {
                bool pg = provider == DBProvider.POSTGRE_SQL;
                // PostgreSQL's WITH (FORCE) ends sessions still connected to the database, so the
                // drop does not fail on them.
                Execute(conn, "DROP DATABASE IF EXISTS " + conn.EscapeName(database) + (pg ? " WITH (FORCE)" : ""));
                foreach (string user in new[] { owner, login })
                {
                    // MySQL accounts are a user plus a host, so both the any-host and the
                    // localhost forms are dropped; IF EXISTS keeps a form that was never made from
                    // failing.
                    Execute(conn, pg ? "DROP ROLE IF EXISTS \"" + user + "\"" : "DROP USER IF EXISTS '" + user + "'@'%', '" + user + "'@'localhost'");
                }
                conn.Dispose();
            }
        }

        [Theory]
        [InlineData(DBProvider.POSTGRE_SQL)]
        [InlineData(DBProvider.MY_SQL)]
        public void CreatesMissingSequencesWithTheirStart(DBProvider provider)
        {
            using (IDbConnection conn = XpoConnectionBuilder.GetDbConnection(Db.ConnectionString(provider)))
            {
                XpoDatabaseCreationHelper helper = new XpoDatabaseCreationHelper(conn);
                try
                {
                    // An entry may carry its start value in parentheses; helper_b has none.
                    helper.CreateSequences(new List<string> { "helper_a(5)", "helper_b" });
                    // helper_a exists already, so this call leaves it as it is: its first value
                    // stays 5, not 9, and no duplicate appears.
                    helper.CreateSequences(new List<string> { "helper_a(9)" });
                    Assert.Equal(new[] { "helper_a", "helper_b" }, conn.GetSequenceNames().OrderBy(i => i).ToArray());
                    // The next-value syntax differs by provider. The first value taken shows each
                    // sequence's start: 5 for helper_a and the default 1 for helper_b.
                    string nextValue = provider == DBProvider.POSTGRE_SQL ? "SELECT nextval('{0}')" : "SELECT NEXTVAL({0})";
                    Assert.Equal("5", Db.Strings(conn, String.Format(nextValue, "helper_a")).Single());
                    Assert.Equal("1", Db.Strings(conn, String.Format(nextValue, "helper_b")).Single());
                }
                finally
                {
                    Execute(conn, "DROP SEQUENCE IF EXISTS helper_a, helper_b");
                }
            }
        }
    }
}
