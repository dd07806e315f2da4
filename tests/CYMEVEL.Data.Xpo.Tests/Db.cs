/*
 * Shared fixtures for the Xpo tests. They provide server settings and the connection string built
 * from them, fresh table names, a five-column DataTable prototype and rows for it, reading a
 * query's first column as strings, dropping test tables, and the persistent classes the tests
 * save. The assembly attribute makes tests run one after another, since they share one database
 * and the fixed Article table.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Net;
using CYMEVEL.Data.Common;
using DevExpress.Xpo;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CYMEVEL.Data.Xpo.Tests
{
    /// <summary>
    /// The servers that tests/start-databases.sh starts, read from the same CYMEVEL_DB_* variables
    /// </summary>
    static class Db
    {
        /// <summary>
        /// Reads CYMEVEL_DB_ plus the name; for example, Setting("HOST", "localhost") reads
        /// CYMEVEL_DB_HOST and falls back to localhost when it is unset.
        /// </summary>
        public static string Setting(string name, string defaultValue)
        {
            return Environment.GetEnvironmentVariable("CYMEVEL_DB_" + name) ?? defaultValue;
        }

        /// <summary>
        /// Only the user's credential is set, so AdminCredential stays null.
        /// </summary>
        public static string ConnectionString(DBProvider provider)
        {
            return XpoConnectionStringBuilder.Build(new DataSource
            {
                Provider = provider,
                HostName = Setting("HOST", "localhost"),
                DatabaseName = Setting("NAME", "cymevel_test"),
                Credential = new NetworkCredential(Setting("USER", "cymevel"), Setting("PASSWORD", "cymevel"))
            });
        }

        public static string NewName()
        {
            // The GUID's N format gives 32 lowercase hex digits; the first 12 after a leading t
            // make a 13-character name that always starts with a letter.
            return "t" + Guid.NewGuid().ToString("N").Substring(0, 12);
        }

        /// <summary>
        /// ID (key), Name (30 chars), Amount, Changed, Updated
        /// </summary>
        public static DataTable Prototype(string tableName)
        {
            DataTable table = new DataTable(tableName);
            table.Columns.Add("ID", typeof(int));
            // MaxLength in the column's ExtendedProperties carries the 30-character size named in
            // the summary.
            table.Columns.Add("Name", typeof(string)).ExtendedProperties["MaxLength"] = 30;
            table.Columns.Add("Amount", typeof(decimal));
            table.Columns.Add("Changed", typeof(DateTime));
            table.Columns.Add("Updated", typeof(bool));
            // Making ID the DataTable's primary key marks it as the key column.
            table.PrimaryKey = new DataColumn[] { table.Columns["ID"] };
            return table;
        }

        /// <summary>
        /// Each array fills the prototype's columns by position; an array shorter than five leaves
        /// the remaining columns null, as with the exporter test's three-value rows.
        /// </summary>
        public static DataTable Rows(string tableName, params object[][] rows)
        {
            DataTable table = Prototype(tableName);
            foreach (object[] row in rows)
            {
                table.Rows.Add(row);
            }
            return table;
        }

        public static List<string> Strings(IDbConnection conn, string sql)
        {
            List<string> result = new List<string>();
            using (IDbCommand command = conn.CreateCommand())
            {
                command.CommandText = sql;
                using (IDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        // Convert.ToString turns DBNull into an empty string, so null values
                        // appear as empty entries.
                        result.Add(Convert.ToString(reader.GetValue(0)));
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Drop the tables a test made, then dispose the connection
        /// </summary>
        public static void Drop(XpoThreadSafeConnection conn, params string[] tableNames)
        {
            // The shared connection is used only to escape names for its provider; IF EXISTS lets
            // a name that was never created pass.
            IDbConnection native = conn.GetDbConnection();
            foreach (string tableName in tableNames)
            {
                conn.Session.ExecuteNonQuery("DROP TABLE IF EXISTS " + native.EscapeName(tableName));
            }
            conn.Dispose();
        }
    }

    public class Article : XPCustomObject
    {
        public Article(Session session) : base(session) { }

        /// <summary>
        /// Key(true) makes XPO generate the key value on save.
        /// </summary>
        [Key(true)]
        public int ID { get; set; }

        /// <summary>
        /// The DisplayName Title becomes this column's header in the exporter's sheet; Size(50)
        /// sets the column length.
        /// </summary>
        [DisplayName("Title"), Size(50)]
        public string Name { get; set; }

        public decimal Price { get; set; }
    }

    public class SeqCustomer : XPCustomObject
    {
        public SeqCustomer(Session session) : base(session) { }

        /// <summary>
        /// Key(false) means XPO does not generate this key value itself.
        /// </summary>
        [Key(false)]
        public int ID { get; set; }
    }

    [XpoSequence(SequenceName = "seq_order_nr", StartIndex = 50)]
    public class SeqOrder : XPCustomObject
    {
        public SeqOrder(Session session) : base(session) { }

        [Key(false)]
        public long Nr { get; set; }
    }

    [XpoNoSequence]
    public class SeqNote : XPCustomObject
    {
        public SeqNote(Session session) : base(session) { }

        [Key(false)]
        public int ID { get; set; }
    }

    /// <summary>
    /// XPObject brings its own integer key, so AutoItem declares none.
    /// </summary>
    public class AutoItem : XPObject
    {
        public AutoItem(Session session) : base(session) { }

        public string Label { get; set; }
    }
}
