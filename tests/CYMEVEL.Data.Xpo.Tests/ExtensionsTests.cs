using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using CYMEVEL.Data.Common;
using DevExpress.Xpo.Metadata;
using Xunit;

namespace CYMEVEL.Data.Xpo.Tests
{
    public class ExtensionsTests
    {
        [Fact]
        public void AddsPrototypeClassesWithKeySizesAndFieldMappings()
        {
            DataTable prototype = new DataTable("Parts");
            prototype.Columns.Add("ID", typeof(int));
            // The MaxSize extended property sets this column's size to 20, as asserted below.
            prototype.Columns.Add("Name", typeof(string)).ExtendedProperties["MaxSize"] = 20;
            // MaxLength is read as well and gives a size of 5.
            prototype.Columns.Add("Code", typeof(string)).ExtendedProperties["MaxLength"] = 5;
            // Note has no size property and is renamed to Remark below, so the expected entry is
            // Parts.Remark with size 100.
            prototype.Columns.Add("Note", typeof(string));
            prototype.PrimaryKey = new[] { prototype.Columns["ID"] };
            ReflectionDictionary dictionary = new ReflectionDictionary();
            XPClassInfo parts = dictionary.AddClass(prototype, fieldMappings: new Dictionary<string, string> { { "Note", "Remark" } });
            Assert.Equal("ID", parts.KeyProperty.Name);
            Assert.False(parts.KeyProperty.IsAutoGenerate);
            // Passing true as the second argument turns auto-generation on.
            Assert.True(dictionary.AddClass(prototype, true, tableName: "Parts2").KeyProperty.IsAutoGenerate);
            // The prototype-level AutoGenerateKey property turns it on without the argument, as
            // the next assertion shows.
            prototype.ExtendedProperties["AutoGenerateKey"] = true;
            Assert.True(dictionary.AddClass(prototype, tableName: "Parts3").KeyProperty.IsAutoGenerate);
            Dictionary<string, int> sizes = dictionary.GetStringColumnSizes();
            // Keys have the form Table.Column and are matched case-insensitively, since
            // "parts.code" finds the Code column.
            Assert.Equal(new[] { 20, 5, 100 }, new[] { sizes["Parts.Name"], sizes["parts.code"], sizes["Parts.Remark"] });
            Assert.False(sizes.ContainsKey("Parts.Note"));

            prototype.TableName = "";
            // An empty table name with no tableName override is rejected.
            Assert.Throws<ArgumentException>(() => dictionary.AddClass(prototype));
            prototype.PrimaryKey = new[] { prototype.Columns["ID"], prototype.Columns["Code"] };
            // A key made of two columns is rejected even when a table name is given.
            Assert.Throws<ArgumentException>(() => dictionary.AddClass(prototype, tableName: "Composite"));
        }

        [Fact]
        public void FindsPersistentTypesAndTheirKeySequences()
        {
            Type[] types = typeof(ExtensionsTests).Assembly.GetXPOTypes();
            // The names are sorted before comparing because the order of the returned types is not
            // fixed.
            Assert.Equal(new[] { "Article", "AutoItem", "SeqCustomer", "SeqNote", "SeqOrder" }, types.Select(i => i.Name).OrderBy(i => i).ToArray());

            ReflectionDictionary dictionary = new ReflectionDictionary();
            dictionary.GetDataStoreSchema(types);
            // This class comes from a prototype, and the next assertion expects GetPrimaryKeys to
            // leave it out.
            dictionary.AddClass(Db.Prototype("Runtime"));
            Dictionary<string, DBPrimaryKeyInfo> keys = dictionary.GetPrimaryKeys().ToDictionary(i => i.ClassType.Name);
            Assert.Equal(new[] { "Article", "AutoItem", "SeqCustomer", "SeqNote", "SeqOrder" }, keys.Keys.OrderBy(i => i).ToArray());
            // SeqCustomer gets the generated name seqcustomer_id, no start index and the single
            // key column ID.
            Assert.Equal(new object[] { "seqcustomer_id", null, "ID" }, new object[] { keys["SeqCustomer"].SequenceName, keys["SeqCustomer"].SequenceStartIndex, keys["SeqCustomer"].Columns.Single() });
            // SeqOrder has its own sequence name and a start index of 50.
            Assert.Equal(new object[] { "seq_order_nr", 50 }, new object[] { keys["SeqOrder"].SequenceName, keys["SeqOrder"].SequenceStartIndex });
            // SeqNote has a key but no sequence.
            Assert.Null(keys["SeqNote"].SequenceName);
            Assert.True(keys["Article"].AutoGenerate && keys["AutoItem"].AutoGenerate);
            // The key constraint name is "PK_" followed by the class name.
            Assert.Equal("PK_SeqOrder", keys["SeqOrder"].Name);
        }
    }
}
