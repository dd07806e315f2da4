/*
 * Checks raw SQL reads, maximum lookups and criteria deletes on XpoThreadSafeConnection against
 * PostgreSQL and MySQL. It uses the Article class, whose table is created by updateSchema and
 * dropped in the finally block.
 */
using System.Data;
using System.Linq;
using CYMEVEL.Data.Common;
using DevExpress.Data.Filtering;
using Xunit;

namespace CYMEVEL.Data.Xpo.Tests
{
    public class QueryTests
    {
        [Theory]
        [InlineData(DBProvider.POSTGRE_SQL)]
        [InlineData(DBProvider.MY_SQL)]
        public void RunsRawSqlAndTakesMaximaAndDeletesByCriteria(DBProvider provider)
        {
            XpoThreadSafeConnection conn = new XpoThreadSafeConnection(Db.ConnectionString(provider), types: new[] { typeof(Article) }, updateSchema: true);
            try
            {
                IDbConnection native = conn.GetDbConnection();
                foreach (string name in new[] { "a", "b", "c" })
                {
                    // Saves three articles. Only "a" costs 5, and the keys are expected to be
                    // generated as 1 to 3.
                    new Article(conn.Session) { Name = name, Price = name == "a" ? 5m : 1m }.Save();
                }
                DataTable names = conn.GetDataTable("SELECT " + native.EscapeName("Name") + " FROM " + native.EscapeName("Article") + " ORDER BY 1", typeof(string));
                Assert.Equal(new[] { "a", "b", "c" }, names.Rows.Cast<DataRow>().Select(i => (string)i[0]).ToArray());

                Assert.Equal(3, conn.MaxValue<Article>("ID"));
                // Only "a" matches Price > 2, so the maximum ID under the criteria is 1.
                Assert.Equal(1, conn.MaxValue<Article>("ID", opCode: CriteriaOperator.Parse("Price > ?", 2m)));
                // An unknown column yields the given default of -1 instead of throwing.
                Assert.Equal(-1, conn.MaxValue<Article>("NoSuchColumn", -1));

                // Removes "b" by name and "a" by price, leaving only "c".
                conn.Delete<Article>(CriteriaOperator.Parse("Name = 'b' Or Price > 4"));
                Assert.Equal(new object[] { "c" }, conn.GetDataTable("SELECT " + native.EscapeName("Name") + " FROM " + native.EscapeName("Article")).Rows[0].ItemArray);
                conn.Delete<Article>();
                // On an empty table the maximum comes back as 0.
                Assert.Equal(0, conn.MaxValue<Article>("ID"));
            }
            finally
            {
                Db.Drop(conn, "Article");
            }
        }
    }
}
