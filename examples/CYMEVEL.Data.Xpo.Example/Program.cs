/*
 * Builds a DataSource from the command line, then from CYMEVEL_DB_* environment variables, then
 * from fixed defaults, and opens a connection that is given a small in-memory price table with
 * updateSchema set. The table is imported once with the default settings, then again in
 * KEEP_VALUES mode after one price is changed and one row is added, and each ImportResult is
 * printed. Last, the table is exported to the Excel file named by the first argument and the
 * stored rows are read back and printed.
 */
using System;
using System.Data;
using System.Linq;
using System.Net;
using CYMEVEL.Data.Common;

namespace CYMEVEL.Data.Xpo.Example
{
    /// <summary>
    /// Imports a small table twice into a database and exports it to Excel:
    /// FILE.xlsx [POSTGRE_SQL|MY_SQL] [host] [database] [user] [password], the missing ones from CYMEVEL_DB_* as the tests read them
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Takes the argument at index when the command line is long enough, otherwise the
        /// CYMEVEL_DB_ variable of that name, otherwise defaultValue; the ternary binds looser than
        /// ??, so the environment is read only when args is too short. Example: with only a file
        /// name, index 1 reads CYMEVEL_DB_PROVIDER and gives POSTGRE_SQL if it is unset.
        /// </summary>
        static string Argument(string[] args, int index, string name, string defaultValue)
        {
            return args.Length > index ? args[index] : Environment.GetEnvironmentVariable("CYMEVEL_DB_" + name) ?? defaultValue;
        }

        static void Print(string title, ImportResult result)
        {
            Console.WriteLine(title + ": aborted " + result.Aborted + ", errors " + result.Errors.Count + ", conversion errors " + result.ConversionErrors.Count);
            foreach (ImportError error in result.Errors)
            {
                Console.WriteLine("  row " + error.RowIndex + ": " + error.ErrorMessage);
            }
        }

        public static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.Error.WriteLine("usage: CYMEVEL.Data.Xpo.Example FILE.xlsx [POSTGRE_SQL|MY_SQL] [host] [database] [user] [password]");
                return 1;
            }
            // Enum.Parse is case-sensitive and throws on a name that is not a DBProvider member,
            // so the provider must be written exactly, as POSTGRE_SQL or MY_SQL.
            DataSource source = new DataSource
            {
                Provider = Enum.Parse<DBProvider>(Argument(args, 1, "PROVIDER", "POSTGRE_SQL")),
                HostName = Argument(args, 2, "HOST", "localhost"),
                DatabaseName = Argument(args, 3, "NAME", "cymevel_test"),
                Credential = new NetworkCredential(Argument(args, 4, "USER", "cymevel"), Argument(args, 5, "PASSWORD", "cymevel"))
            };

            DataTable prices = new DataTable("example_prices");
            prices.Columns.Add("ID", typeof(int));
            prices.Columns.Add("Product", typeof(string));
            prices.Columns.Add("Price", typeof(decimal));
            prices.Columns.Add("Changed", typeof(DateTime));
            prices.Columns.Add("Updated", typeof(bool));
            prices.PrimaryKey = new[] { prices.Columns["ID"] };

            XpoThreadSafeConnection conn = new XpoThreadSafeConnection(XpoConnectionStringBuilder.Build(source), new[] { prices }, updateSchema: true);
            XpoDataTableImporter importer = new XpoDataTableImporter(conn);
            // Only three of the five values are given, so Changed and Updated start as DBNull; the
            // settings below name these two columns as the update date and update flag fields.
            prices.Rows.Add(1, "Tea", 3.5m);
            prices.Rows.Add(2, "Coffee", 4.2m);
            ImportSettings settings = new ImportSettings { UpdateDateFieldName = "Changed", UpdateFlagFieldName = "Updated" };
            Print("full import", importer.ImportTable(prices, settings));

            // Rows[1] is Coffee (ID 2), so the second import sees one changed row and one new row
            // (ID 3), the case that KEEP_VALUES updates or inserts instead of emptying the table
            // first.
            prices.Rows[1]["Price"] = 4.5m;
            prices.Rows.Add(3, "Cocoa", 3.9m);
            settings.ImportMode = ImportMode.KEEP_VALUES;
            Print("KEEP_VALUES import", importer.ImportTable(prices, settings));

            new XpoExcelExporter(conn).Export(new ExportSettings { FileName = args[0], TableNames = new[] { "example_prices" } });
            Console.WriteLine("wrote sheet example_prices to " + args[0] + ":");
            // ORDER BY 1 sorts by the first column, ID.
            foreach (DataRow row in conn.GetDataTable("SELECT * FROM example_prices ORDER BY 1").Rows)
            {
                Console.WriteLine("  " + String.Join(" | ", row.ItemArray.Select(i => Convert.ToString(i))));
            }
            conn.Dispose();
            return 0;
        }
    }
}
