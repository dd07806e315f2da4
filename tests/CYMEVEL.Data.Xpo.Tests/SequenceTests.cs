/*
 * Creates, reads and drops database sequences for the key sequences declared on the test
 * persistent classes, plus one extra named sequence, on PostgreSQL and MySQL. The tables are
 * created by updateSchema and removed in nested finally blocks.
 */
using System.Collections.Generic;
using System.Data;
using System.Linq;
using CYMEVEL.Data.Common;
using Xunit;

namespace CYMEVEL.Data.Xpo.Tests
{
    public class SequenceTests
    {
        [Theory]
        [InlineData(DBProvider.POSTGRE_SQL)]
        [InlineData(DBProvider.MY_SQL)]
        public void CreatesSequencesForKeysAndHandsOutTheirValuesAndDropsThem(DBProvider provider)
        {
            XpoThreadSafeConnection conn = new XpoThreadSafeConnection(Db.ConnectionString(provider), types: new[] { typeof(SeqCustomer), typeof(SeqOrder), typeof(SeqNote), typeof(AutoItem) }, updateSchema: true);
            IDbConnection native = conn.GetDbConnection();
            try
            {
                // A key of 41 exists before the sequences are created, and the sequence is
                // expected to continue after it, at 42.
                new SeqCustomer(conn.Session) { ID = 41 }.Save();
                conn.CreateSequences(true, new List<string> { "seq_extra" });
                // SeqNote and AutoItem get no sequence, so only the two key sequences and the
                // extra one exist.
                Assert.Equal(new[] { "seq_extra", "seq_order_nr", "seqcustomer_id" }, native.GetSequenceNames().OrderBy(i => i).ToArray());
                Assert.Equal(42, conn.GetSequenceValue(typeof(SeqCustomer)));
                // Each call advances the sequence, so reading by name after reading by type gives
                // 43.
                Assert.Equal(43, conn.GetSequenceValue("seqcustomer_id"));
                // seq_order_nr starts at its declared start index of 50, and seq_extra starts at
                // 1.
                Assert.Equal(50, conn.GetSequenceValue("seq_order_nr"));
                Assert.Equal(1, conn.GetSequenceValue("seq_extra"));

                conn.DropSequences(new List<string> { "seq_order_nr" });
                Assert.DoesNotContain("seq_order_nr", native.GetSequenceNames());
                // Without arguments only the key sequences are dropped, and seq_extra stays.
                conn.DropSequences();
                Assert.Equal(new[] { "seq_extra" }, native.GetSequenceNames().ToArray());
            }
            finally
            {
                try
                {
                    // seq_extra is dropped by raw SQL because DropSequences leaves it in place.
                    // The inner finally still drops the tables if this fails.
                    conn.Session.ExecuteNonQuery("DROP SEQUENCE IF EXISTS seq_extra");
                    conn.DropSequences();
                }
                finally
                {
                    Db.Drop(conn, "SeqCustomer", "SeqOrder", "SeqNote", "AutoItem");
                }
            }
        }
    }
}
