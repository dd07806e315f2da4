/*
 * Runs XpoDataTableImporter against live PostgreSQL and MySQL databases and checks import modes,
 * column mapping, type conversion, error handling and schema creation. Each case uses a freshly
 * named table, created through updateSchema except in the last test. It imports DataTables through
 * ImportTable and reads the table back through Select. The assertions index the read rows by
 * position as ID, name, amount, change date and update flag. So they depend on the column order of
 * the created table. Every test drops its table in a finally block, so a failed assertion still
 * cleans up.
 */
using System;
using System.Data;
using System.Linq;
using CYMEVEL.Data.Common;
using Xunit;

namespace CYMEVEL.Data.Xpo.Tests
{
    public class ImporterTests
    {
        /// <summary>
        /// Reads every row ordered by ID, so row positions in the assertions are stable. Both names
        /// are escaped for the current provider.
        /// </summary>
        static DataTable Select(XpoThreadSafeConnection conn, string table)
        {
            IDbConnection native = conn.GetDbConnection();
            return conn.GetDataTable("SELECT * FROM " + native.EscapeName(table) + " ORDER BY " + native.EscapeName("ID"));
        }

        [Theory]
        [InlineData(DBProvider.POSTGRE_SQL)]
        [InlineData(DBProvider.MY_SQL)]
        public void FullReplacesRowsAndKeepValuesUpdatesOnlyChangedOnes(DBProvider provider)
        {
            string table = Db.NewName();
            XpoThreadSafeConnection conn = new XpoThreadSafeConnection(Db.ConnectionString(provider), new[] { Db.Prototype(table) }, updateSchema: true);
            try
            {
                XpoDataTableImporter importer = new XpoDataTableImporter(conn);
                ImportResult result = importer.ImportTable(Db.Rows(table, new object[] { 9, "old", 9m }), new ImportSettings());
                // The default settings replace the whole table, so row 9 from the first import is
                // gone afterwards.
                result = importer.ImportTable(Db.Rows(table, new object[] { 1, "a", 1.5m }, new object[] { 2, "b", 2.5m }), new ImportSettings());
                Assert.Empty(result.Errors);
                Assert.Equal(new object[] { 1, 2 }, Select(conn, table).Rows.Cast<DataRow>().Select(i => i[0]).ToArray());

                // Every change date is set to a fixed old value so that an update by the next
                // import shows up as a recent date.
                conn.Session.ExecuteNonQuery("UPDATE " + conn.GetDbConnection().EscapeName(table) + " SET " + conn.GetDbConnection().EscapeName("Changed") + " = '2000-01-01'");
                ImportSettings settings = new ImportSettings { ImportMode = ImportMode.KEEP_VALUES, UpdateDateFieldName = "Changed", UpdateFlagFieldName = "Updated" };
                // Row 1 is identical, row 2 changes its name to "B" and row 3 is new.
                result = importer.ImportTable(Db.Rows(table, new object[] { 1, "a", 1.5m }, new object[] { 2, "B", 2.5m }, new object[] { 3, "c", 3m }), settings);
                Assert.Empty(result.Errors);
                DataRow[] rows = Select(conn, table).Rows.Cast<DataRow>().ToArray();
                Assert.Equal(new object[] { "a", "B", "c" }, rows.Select(i => i[1]).ToArray());
                // The unchanged row keeps the old date, so KEEP_VALUES left it untouched.
                Assert.Equal(new DateTime(2000, 1, 1), rows[0][3]);
                Assert.True((DateTime)rows[1][3] > DateTime.Now.AddHours(-1));
                // The update flag is set only on the changed existing row, and the newly inserted
                // row 3 has false.
                Assert.Equal(new object[] { true, false }, new object[] { Convert.ToBoolean(rows[1][4]), Convert.ToBoolean(rows[2][4]) });
            }
            finally
            {
                Db.Drop(conn, table);
            }
        }

        [Theory]
        [InlineData(DBProvider.POSTGRE_SQL)]
        [InlineData(DBProvider.MY_SQL)]
        public void MapsColumnsByPositionOntoTheTableOrAMappingQuery(DBProvider provider)
        {
            string table = Db.NewName();
            XpoThreadSafeConnection conn = new XpoThreadSafeConnection(Db.ConnectionString(provider), new[] { Db.Prototype(table) }, updateSchema: true);
            try
            {
                IDbConnection native = conn.GetDbConnection();
                XpoDataTableImporter importer = new XpoDataTableImporter(conn);
                DataTable source = new DataTable(table);
                source.Columns.Add("Nr", typeof(int));
                source.Columns.Add("Title", typeof(string));
                source.Columns.Add("Sum", typeof(decimal));
                source.Rows.Add(1, "one", 1m);
                source.Rows.Add(2, "two", 2m);
                // The source column names differ from the table's, yet the assertions below expect
                // Nr, Title and Sum in the first three table columns in that order.
                ImportResult result = importer.ImportTable(source, new ImportSettings { MappingMode = FieldMappingMode.BY_NAME });
                Assert.Empty(result.Errors);

                DataTable names = new DataTable(table);
                names.Columns.Add("Key", typeof(int));
                names.Columns.Add("Label", typeof(string));
                names.Rows.Add(2, "TWO");
                // The mapping query's columns ID and Name line up with Key and Label by position.
                // KEEP_VALUES updates only row 2's name and leaves its amount and row 1 as they
                // were.
                result = importer.ImportTable(names, new ImportSettings
                {
                    MappingMode = FieldMappingMode.BY_MAPPING_QUERY,
                    MappingSQL = "SELECT " + native.EscapeName("ID") + ", " + native.EscapeName("Name") + " FROM " + native.EscapeName(table),
                    ImportMode = ImportMode.KEEP_VALUES
                });
                Assert.Empty(result.Errors);
                DataRow[] rows = Select(conn, table).Rows.Cast<DataRow>().ToArray();
                Assert.Equal(new object[] { "one", "TWO" }, rows.Select(i => i[1]).ToArray());
                Assert.Equal(new object[] { 1m, 2m }, rows.Select(i => Convert.ToDecimal(i[2])).Cast<object>().ToArray());
            }
            finally
            {
                Db.Drop(conn, table);
            }
        }

        [Theory]
        [InlineData(DBProvider.POSTGRE_SQL)]
        [InlineData(DBProvider.MY_SQL)]
        public void ConvertsTypesAndStoresNullOrSkipsTheRowOnAConversionError(DBProvider provider)
        {
            string table = Db.NewName();
            XpoThreadSafeConnection conn = new XpoThreadSafeConnection(Db.ConnectionString(provider), new[] { Db.Prototype(table) }, updateSchema: true);
            try
            {
                DataTable source = new DataTable(table);
                // Both columns arrive as strings, so ConvertTypes must turn them into the table's
                // key and decimal types.
                source.Columns.Add("ID", typeof(string));
                source.Columns.Add("Amount", typeof(string));
                source.Rows.Add("1", "x");
                source.Rows.Add("2", "7");
                source.Rows.Add("3", " ");
                XpoDataTableImporter importer = new XpoDataTableImporter(conn);
                // With the default conversion error mode, "x" is stored as null and reported once.
                // The blank " " also becomes null but raises no error, so there is a single entry.
                ImportResult result = importer.ImportTable(source, new ImportSettings { ConvertTypes = true });
                Assert.Empty(result.Errors);
                ConversionError error = Assert.Single(result.ConversionErrors);
                // RowIndex is zero-based, so 0 is the first source row.
                Assert.Equal(new object[] { 0, "Amount", "x", "Decimal" }, new object[] { error.RowIndex, error.ColName, error.SourceValue, error.DestinationType });
                DataRow[] rows = Select(conn, table).Rows.Cast<DataRow>().ToArray();
                Assert.Equal(new object[] { null, 7m, null }, rows.Select(i => i[2] == DBNull.Value ? null : (object)Convert.ToDecimal(i[2])).ToArray());

                // ON_ERROR_ABORT_ROW turns the failed conversion into an ImportError for that row
                // only. The import goes on, and because the default mode replaces the table, only
                // rows 2 and 3 remain.
                result = importer.ImportTable(source, new ImportSettings { ConvertTypes = true, ConversionErrorMode = ConversionErrorMode.ON_ERROR_ABORT_ROW });
                ImportError skipped = Assert.Single(result.Errors);
                Assert.Equal(0, skipped.RowIndex);
                Assert.Equal(typeof(ConversionException).FullName, skipped.ExceptionType);
                Assert.False(result.Aborted);
                Assert.Equal(new object[] { 2, 3 }, Select(conn, table).Rows.Cast<DataRow>().Select(i => i[0]).ToArray());
            }
            finally
            {
                Db.Drop(conn, table);
            }
        }

        [Theory]
        [InlineData(DBProvider.POSTGRE_SQL)]
        [InlineData(DBProvider.MY_SQL)]
        public void AbortLeavesTheTableAsItWas(DBProvider provider)
        {
            string table = Db.NewName();
            XpoThreadSafeConnection conn = new XpoThreadSafeConnection(Db.ConnectionString(provider), new[] { Db.Prototype(table) }, updateSchema: true);
            try
            {
                XpoDataTableImporter importer = new XpoDataTableImporter(conn);
                // Seeds the table with the single row 1 "a".
                importer.ImportTable(Db.Rows(table, new object[] { 1, "a", 1m }), new ImportSettings { ErrorMode = ImportErrorMode.ROLLBACK });
                DataTable duplicateKey = Db.Rows(table, new object[] { 1, "changed", 1m }, new object[] { 2, "b", 2m });
                // The DataTable key is cleared so that a second row with ID 2 can be added. The
                // duplicate then fails only in the database.
                duplicateKey.PrimaryKey = null;
                duplicateKey.Rows.Add(2, "again", 2m);
                // ABORT stops on the duplicate key. The last error has RowIndex -1, since it
                // belongs to no single row, and the earlier change of row 1 to "changed" is not
                // kept.
                ImportResult result = importer.ImportTable(duplicateKey, new ImportSettings { ImportMode = ImportMode.KEEP_VALUES, ErrorMode = ImportErrorMode.ABORT });
                Assert.True(result.Aborted);
                Assert.Equal(-1, result.Errors.Last().RowIndex);
                DataRow row = Assert.Single(Select(conn, table).Rows.Cast<DataRow>());
                Assert.Equal("a", row[1]);

                // ROLLBACK with a full replace also aborts and leaves the single original row.
                result = importer.ImportTable(duplicateKey, new ImportSettings { ErrorMode = ImportErrorMode.ROLLBACK });
                Assert.True(result.Aborted);
                Assert.Equal("a", Assert.Single(Select(conn, table).Rows.Cast<DataRow>())[1]);
            }
            finally
            {
                Db.Drop(conn, table);
            }
        }

        [Theory]
        [InlineData(DBProvider.POSTGRE_SQL)]
        [InlineData(DBProvider.MY_SQL)]
        public void AnUnknownTableThrowsOrIsCreatedWithUpdateSchema(DBProvider provider)
        {
            string table = Db.NewName();
            // No prototypes are given, so the target table is unknown to the connection.
            XpoThreadSafeConnection conn = new XpoThreadSafeConnection(Db.ConnectionString(provider));
            try
            {
                XpoDataTableImporter importer = new XpoDataTableImporter(conn);
                DataTable source = Db.Rows(table, new object[] { 1, "a", 1m });
                // Without UpdateSchema, an unknown table throws ArgumentException. With it, the
                // next call creates the table from the source and imports the row.
                Assert.Throws<ArgumentException>(() => importer.ImportTable(source, new ImportSettings()));
                ImportResult result = importer.ImportTable(source, new ImportSettings { UpdateSchema = true });
                Assert.Empty(result.Errors);
                Assert.Equal("a", Assert.Single(Select(conn, table).Rows.Cast<DataRow>())[1]);
            }
            finally
            {
                Db.Drop(conn, table);
            }
        }
    }
}
