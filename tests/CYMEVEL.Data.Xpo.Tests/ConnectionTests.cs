/*
 * Checks the Xpo connection layer against live PostgreSQL and MySQL servers, with each theory
 * running once per provider. It covers building and parsing connection strings that carry an
 * XpoProvider prefix, opening native connections, and the shared and dedicated connections of
 * XpoThreadSafeConnection. It also covers creating tables from DataTable prototypes and persistent
 * classes, picking up tables made outside the connection, and adding tables at run time. Prototype
 * tables get fresh names, and each test drops what it made, including the fixed Article table, in
 * a finally block through Db.Drop, which also disposes the connection.
 */
using System;
using System.Data;
using System.Linq;
using System.Net;
using CYMEVEL.Data.Common;
using DevExpress.Xpo;
using DevExpress.Xpo.Metadata;
using MySqlConnector;
using Npgsql;
using Xunit;

namespace CYMEVEL.Data.Xpo.Tests
{
    public class ConnectionTests
    {
        [Fact]
        public void BuildsXpoConnectionStringsAndReadsTheirProvider()
        {
            DataSource source = new DataSource
            {
                Provider = DBProvider.POSTGRE_SQL,
                HostName = "dbhost",
                DatabaseName = "d",
                Credential = new NetworkCredential("u", "p"),
                AdminCredential = new NetworkCredential("admin", "secret")
            };
            string pg = XpoConnectionStringBuilder.Build(source);
            Assert.StartsWith("XpoProvider=POSTGRE_SQL;", pg);
            // The prefix is cut off, so the rest must be a string Npgsql itself can parse; the
            // assert shows that host, user, password and database come from the DataSource's
            // fields.
            NpgsqlConnectionStringBuilder npgsql = new NpgsqlConnectionStringBuilder(pg.Substring("XpoProvider=POSTGRE_SQL;".Length));
            Assert.Equal(new[] { "dbhost", "u", "p", "d" }, new[] { npgsql.Host, npgsql.Username, npgsql.Password, npgsql.Database });
            // Passing true builds the string with AdminCredential instead of Credential.
            Assert.Contains("Username=admin", XpoConnectionStringBuilder.Build(source, true));

            // With a null password the built string has no Password key at all.
            string my = XpoConnectionStringBuilder.Build(DBProvider.MY_SQL, "dbhost", "u", null, "d");
            MySqlConnectionStringBuilder mysql = new MySqlConnectionStringBuilder(my.Substring("XpoProvider=MY_SQL;".Length));
            Assert.Equal(new[] { "dbhost", "u", "d" }, new[] { mysql.Server, mysql.UserID, mysql.Database });
            Assert.DoesNotContain("Password", my);

            Assert.Equal("MY_SQL", XpoConnectionStringBuilder.GetXpoProvider(my));
            Assert.True(XpoConnectionStringBuilder.IsXpoConnectionString(my));
            Assert.False(XpoConnectionStringBuilder.IsXpoConnectionString("Host=dbhost"));
            // xUnit's Assert.Throws matches the exact type, so with true as the second argument a
            // string without XpoProvider must throw a plain Exception, not a subclass.
            Assert.Throws<Exception>(() => XpoConnectionStringBuilder.GetXpoProvider("Host=dbhost", true));
            // A DataSource with no Provider cannot be built.
            Assert.Throws<ArgumentException>(() => XpoConnectionStringBuilder.Build(new DataSource { HostName = "dbhost" }));
        }

        [Theory]
        [InlineData(DBProvider.POSTGRE_SQL, typeof(NpgsqlConnection))]
        [InlineData(DBProvider.MY_SQL, typeof(MySqlConnection))]
        public void OpensNativeConnectionsOfTheProvider(DBProvider provider, Type connectionType)
        {
            // GetDbConnection returns the driver's own connection, already open, and GetDBProvider
            // maps it back to the DBProvider it came from.
            using (IDbConnection native = XpoConnectionBuilder.GetDbConnection(Db.ConnectionString(provider)))
            {
                Assert.IsType(connectionType, native);
                Assert.Equal(ConnectionState.Open, native.State);
                Assert.Equal(provider, native.GetDBProvider());
            }
            XpoThreadSafeConnection conn = new XpoThreadSafeConnection(Db.ConnectionString(provider));
            Assert.Equal(provider, conn.Session.GetDBProvider());
            // Without an argument GetDbConnection hands out the same shared connection each time;
            // with true it opens a separate one that the caller owns and disposes here.
            IDbConnection shared = conn.GetDbConnection();
            Assert.Same(shared, conn.GetDbConnection());
            using (IDbConnection dedicated = conn.GetDbConnection(true))
            {
                Assert.NotSame(shared, dedicated);
                Assert.Equal(ConnectionState.Open, dedicated.State);
            }
            // Disposing the XpoThreadSafeConnection closes the shared connection it handed out.
            conn.Dispose();
            Assert.Equal(ConnectionState.Closed, shared.State);

            // An empty string, a string without XpoProvider and an unknown provider all fail, the
            // middle one with a plain Exception.
            Assert.Throws<ArgumentException>(() => XpoConnectionBuilder.GetDbConnection(""));
            Assert.Throws<Exception>(() => XpoConnectionBuilder.GetDbConnection("Host=localhost"));
            Assert.Throws<ArgumentException>(() => XpoConnectionBuilder.GetDbConnection("XpoProvider=ORACLE;Host=localhost"));
        }

        [Theory]
        [InlineData(DBProvider.POSTGRE_SQL)]
        [InlineData(DBProvider.MY_SQL)]
        public void CreatesTheSchemaOfPrototypesAndClassesAndCollectsTheDatabasesOtherTables(DBProvider provider)
        {
            string cs = Db.ConnectionString(provider);
            string table = Db.NewName(), other = Db.NewName();
            // With updateSchema, a table is created for the prototype under its fresh name and one
            // named Article for the class.
            XpoThreadSafeConnection conn = new XpoThreadSafeConnection(cs, new[] { Db.Prototype(table) }, new[] { typeof(Article) }, updateSchema: true);
            try
            {
                IDbConnection native = conn.GetDbConnection();
                Assert.Contains(table, native.GetTableNames(true, null));
                Assert.Contains("Article", native.GetTableNames(true, null));
                // Article's key is generated on save, so this first row gets ID 1, which the
                // MaxValue check further down expects. That holds only because Article is dropped
                // at the end of each test and tests do not run in parallel.
                new Article(conn.Session) { Name = "a", Price = 1 }.Save();
                // This table is made by plain SQL, so no connection has a class for it yet.
                conn.Session.ExecuteNonQuery("CREATE TABLE " + native.EscapeName(other) + " (" + native.EscapeName("Nr") + " int PRIMARY KEY, " + native.EscapeName("Label") + " varchar(20))");

                // With collectCustomTables, a new connection builds classes for the database's
                // other tables, and the key of a collected class is the column declared PRIMARY
                // KEY.
                XpoThreadSafeConnection collected = new XpoThreadSafeConnection(cs, new[] { Db.Prototype(table) }, collectCustomTables: true);
                Assert.True(collected.DataTableClasses.ContainsKey(other));
                XPClassInfo classInfo = collected.GetClassInfoForTable(other);
                Assert.Equal("Nr", classInfo.KeyProperty.Name);
                // Objects of collected tables are XpoDataTableObject instances, whose columns are
                // set by name.
                XpoDataTableObject row = (XpoDataTableObject)classInfo.CreateNewObject(collected.Session);
                row.SetMemberValue("Nr", 7);
                row.SetMemberValue("Label", "seven");
                row.Save();
                Assert.Equal("seven", collected.GetDataTable("SELECT " + native.EscapeName("Label") + " FROM " + native.EscapeName(other)).Rows[0][0]);
                collected.Dispose();

                using (IDbConnection own = XpoConnectionBuilder.GetDbConnection(cs))
                {
                    // For a connection the caller passes in, GetDbConnection returns that very
                    // object and Dispose leaves it open.
                    XpoThreadSafeConnection onOwn = new XpoThreadSafeConnection(types: new[] { typeof(Article) }, connection: own);
                    Assert.Same(own, onOwn.GetDbConnection());
                    Assert.Equal(1, onOwn.MaxValue<Article>("ID"));
                    onOwn.Dispose();
                    Assert.Equal(ConnectionState.Open, own.State);
                }
            }
            finally
            {
                Db.Drop(conn, table, other, "Article");
            }
        }

        [Theory]
        [InlineData(DBProvider.POSTGRE_SQL)]
        [InlineData(DBProvider.MY_SQL)]
        public void AddsTablesAtRunTime(DBProvider provider)
        {
            string table = Db.NewName();
            XpoThreadSafeConnection conn = new XpoThreadSafeConnection(Db.ConnectionString(provider));
            try
            {
                // The prototype's own name is not used; the table and its class take the name
                // given as the second argument.
                conn.AddTable(Db.Prototype("ignored"), table);
                XPClassInfo classInfo = conn.DataTableClasses[table];
                XpoDataTableObject row = (XpoDataTableObject)classInfo.CreateNewObject(conn.Session);
                row.SetMemberValue("ID", 1);
                row.SetMemberValue("Name", "one");
                row.Save();
                // Reading the row back through FindObject with a parsed criterion checks that the
                // saved row reached the new table.
                Assert.Equal("one", ((XpoDataTableObject)conn.Session.FindObject(classInfo, DevExpress.Data.Filtering.CriteriaOperator.Parse("ID = ?", 1))).GetMemberValue("Name"));
            }
            finally
            {
                Db.Drop(conn, table);
            }
        }
    }
}
