/*
 * Exports a prototype table and the Article table to an xlsx file, then reads the file back with
 * ClosedXML. Each table becomes a worksheet named after it, the first row holds headers unless
 * NoHeaders is set, and each table's rows are filtered by the criterion at its position in
 * Criteria. The file goes to the temp folder under the table's fresh name and is deleted at the
 * end.
 */
using System;
using System.IO;
using System.Linq;
using ClosedXML.Excel;
using CYMEVEL.Data.Common;
using Xunit;

namespace CYMEVEL.Data.Xpo.Tests
{
    public class ExporterTests
    {
        [Theory]
        [InlineData(DBProvider.POSTGRE_SQL)]
        [InlineData(DBProvider.MY_SQL)]
        public void WritesASheetPerTableWithHeadersAndTheRowsOfItsCriteria(DBProvider provider)
        {
            string table = Db.NewName();
            string file = Path.Combine(Path.GetTempPath(), table + ".xlsx");
            XpoThreadSafeConnection conn = new XpoThreadSafeConnection(Db.ConnectionString(provider), new[] { Db.Prototype(table) }, new[] { typeof(Article) }, updateSchema: true);
            try
            {
                // Default ImportSettings mean the column names are the database's and the table is
                // emptied before the three rows are written.
                new XpoDataTableImporter(conn).ImportTable(Db.Rows(table, new object[] { 1, "a", 1m }, new object[] { 2, "b", 2m }, new object[] { 3, "c", 3m }), new ImportSettings());
                new Article(conn.Session) { Name = "pen", Price = 2m }.Save();
                XpoExcelExporter exporter = new XpoExcelExporter(conn);
                // Criteria has one entry for two tables, so Article, which has no entry, is
                // exported whole.
                exporter.Export(new ExportSettings { FileName = file, TableNames = new[] { table, "Article" }, Criteria = new[] { "Amount >= 2" } });
                using (XLWorkbook workbook = new XLWorkbook(file))
                {
                    IXLWorksheet sheet = workbook.Worksheet(table);
                    Assert.Equal(new[] { "ID", "Name", "Amount", "Changed", "Updated" }, sheet.Row(1).Cells(1, 5).Select(i => i.GetString()).ToArray());
                    // The filter Amount >= 2 keeps b and c; their row order is not relied on,
                    // hence the sort.
                    Assert.Equal(new[] { "b", "c" }, new[] { sheet.Cell(2, 2).GetString(), sheet.Cell(3, 2).GetString() }.OrderBy(i => i).ToArray());
                    Assert.True(sheet.Cell(4, 1).IsEmpty());
                    IXLWorksheet articles = workbook.Worksheet("Article");
                    // Cells are read row by row, so the headers ID, Title and Price come before
                    // the values 1, pen and 2; the header shows the display name rather than the
                    // property name.
                    Assert.Equal(new[] { "ID", "Title", "Price", "1", "pen", "2" }, articles.Range(1, 1, 2, 3).Cells().Select(i => i.GetString()).ToArray());
                }

                // With NoHeaders the data starts at row 1 of the rewritten file.
                exporter.Export(new ExportSettings { FileName = file, TableNames = new[] { "Article" }, NoHeaders = true });
                using (XLWorkbook workbook = new XLWorkbook(file))
                {
                    Assert.Equal("pen", workbook.Worksheet("Article").Cell(1, 2).GetString());
                }
                // A missing FileName throws ArgumentException, and an unknown table throws exactly
                // Exception, as xUnit's Assert.Throws requires.
                Assert.Throws<ArgumentException>(() => exporter.Export(new ExportSettings { TableNames = new[] { table } }));
                Assert.Throws<Exception>(() => exporter.Export(new ExportSettings { FileName = file, TableNames = new[] { "NoSuchTable" } }));
            }
            finally
            {
                File.Delete(file);
                Db.Drop(conn, table, "Article");
            }
        }
    }
}
