using DevExpress.Xpo;
using DevExpress.Xpo.DB;
using DevExpress.Xpo.Generators;
using DevExpress.Xpo.Metadata;
using DevExpress.Xpo.Metadata.Helpers;
using CYMEVEL.Data.Common;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;

namespace CYMEVEL.Data.Xpo
{
    public static class XpoExtensions
    {
        /// <summary>
        /// Add a datatable prototype to an existing XPO dictionary
        /// </summary>
        /// <param name="autoGenerateKey">Sets xpo key id as auto generated</param>
        /// <param name="fieldMappings">Allows to create clrs with different names than the underlying datatable</param>
        public static XPClassInfo AddClass(this XPDictionary dic, DataTable protoType, bool autoGenerateKey = false,
                int? defaultStringSize = null,
                Dictionary<string, string> fieldMappings = null,
                string tableName = null)
        {
            // An explicit tableName wins and the DataTable's own name is only the fallback. The
            // result is also the class name given to CreateClass.
            if (String.IsNullOrEmpty(tableName))
            {
                tableName = protoType.TableName;
            }

            if (String.IsNullOrEmpty(tableName))
            {
                throw new System.ArgumentException("prototype::tablename is empty");
            }

            // An "AutoGenerateKey" entry in the table's ExtendedProperties overrides the argument.
            // The stored value must be a boxed bool, or the cast throws InvalidCastException.
            if (protoType.ExtendedProperties.ContainsKey("AutoGenerateKey"))
            {
                autoGenerateKey = (bool)protoType.ExtendedProperties["AutoGenerateKey"];
            }

            // Looking up the base class info from the dictionary makes every generated class
            // inherit XpoDataTableObject.
            XPClassInfo baseType = dic.QueryClassInfo(typeof(CYMEVEL.Data.Xpo.XpoDataTableObject));
            XPClassInfo newClass = dic.CreateClass(baseType, tableName);

            string primaryKey = null;
            List<String> multiplePrimaryKeys = new List<String>();
            // A one-column key is kept by name. With two or more key columns, the names are
            // collected only so the check below can reject them. DataTable.PrimaryKey is empty
            // when no key is set, so such a table yields a class with no KeyAttribute.
            if (protoType.PrimaryKey != null)
            {
                if (protoType.PrimaryKey.Length == 1)
                {
                    primaryKey = protoType.PrimaryKey[0].ColumnName;
                }
                else
                {
                    foreach (DataColumn column in protoType.PrimaryKey)
                    {
                        multiplePrimaryKeys.Add(column.ColumnName);
                    }
                }
            }
            if (multiplePrimaryKeys.Count > 0)
            {
                throw new ArgumentException("Multiple column primary key is not supported right now");
            }

            foreach (DataColumn column in protoType.Columns)
            {
                List<Attribute> attr = new List<Attribute>();
                if (column.DataType.Equals(typeof(String)))
                {
                    // Size order for string columns is the "MaxSize" extended property, then
                    // "MaxLength", then defaultStringSize. For example, MaxSize 50 with MaxLength
                    // 100 gives 50. If none is set, no SizeAttribute is added.
                    int? maybeStringSize = defaultStringSize;
                    if (column.ExtendedProperties.ContainsKey("MaxSize"))
                    {
                        maybeStringSize = (int)column.ExtendedProperties["MaxSize"];
                    }
                    else if (column.ExtendedProperties.ContainsKey("MaxLength"))
                    {
                        maybeStringSize = (int)column.ExtendedProperties["MaxLength"];
                    }
                    if (maybeStringSize != null)
                    {
                        SizeAttribute sizeAttr = new SizeAttribute(maybeStringSize.Value);
                        attr.Add(sizeAttr);
                    }

                }

                // fieldMappings renames the member and is keyed by the original column name. The
                // key test below still compares against the original column name, so a renamed key
                // column still gets its KeyAttribute.
                string fieldName = column.ColumnName;
                if (fieldMappings != null && fieldMappings.ContainsKey(fieldName))
                {
                    fieldName = fieldMappings[fieldName];
                }
                var member = newClass.CreateMember(fieldName, column.DataType, attr.ToArray());
                if (primaryKey == column.ColumnName)
                {
                    member.AddAttribute(new KeyAttribute(autoGenerateKey));
                }
            }

            return newClass;
        }

        /// <summary>
        /// Reads the public ConnectionProvider property of the session's data layer by reflection
        /// and strips "ConnectionProvider" from its runtime type name. For a type named
        /// FooConnectionProvider the search text is "foo". It returns the first DBProvider member,
        /// in declaration order, whose name (underscores removed, lowercased) contains that text.
        /// It returns Unknown when the property is absent, null, or nothing matches.
        /// </summary>
        public static DBProvider GetDBProvider(this DevExpress.Xpo.Session session)
        {
            DBProvider dbprovider = DBProvider.Unknown;
            IDataLayer dl = session.DataLayer;
            var pi = dl.GetType().GetProperty("ConnectionProvider", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public);
            if (pi != null)
            {
                object obj = pi.GetValue(dl);
                if (obj != null)
                {
                    string driverString = obj.GetType().Name.Replace("ConnectionProvider", "");
                    foreach (DBProvider provider in Enum.GetValues(typeof(DBProvider)))
                    {
                        if (provider.ToString().Replace("_", "").ToLower().Contains(driverString.ToLower()))
                        {
                            dbprovider = provider;
                            break;
                        }
                    }
                }
            }
            return dbprovider;
        }

        public static Dictionary<String, int> GetStringColumnSizes(this DevExpress.Xpo.Metadata.XPDictionary dic)
        {
            // Keys have the form "TableName.MemberName" and compare case-insensitively. When two
            // classes map the same table and member, the later class overwrites the earlier entry.
            Dictionary<string, int> result = new Dictionary<string, int>(StringComparer.CurrentCultureIgnoreCase);
            Type sizeAttrType = typeof(SizeAttribute);
            int defaultStringSize = DevExpress.Xpo.XpoDefault.DefaultStringMappingFieldSize;
            foreach (XPClassInfo cI in dic.Classes.OfType<XPClassInfo>())
            {
                string tablename = cI.TableName;

                // Only persistent members stored as string are measured. A member without a
                // SizeAttribute is reported with XpoDefault.DefaultStringMappingFieldSize.
                foreach (XPMemberInfo mI in cI.Members.Where(i => i.IsPersistent && i.StorageType.Equals(typeof(string))))
                {
                    string key = tablename + "." + mI.Name;
                    if (mI.HasAttribute(sizeAttrType))
                    {
                        var attr = mI.Attributes.Where(i => i.GetType().Equals(sizeAttrType)).SingleOrDefault() as SizeAttribute;
                        result[key] = attr.Size;
                    }
                    else
                    {
                        result[key] = defaultStringSize;
                    }
                }
            }
            return result;
        }


        /// <summary>
        /// Matches only types whose immediate base is XPObject or XPCustomObject. A class two
        /// levels below either one is not returned.
        /// </summary>
        public static Type[] GetXPOTypes(this System.Reflection.Assembly ass)
        {
            List<Type> types = new List<Type>();
            foreach (Type t in ass.GetTypes())
            {
                Type bt = t.BaseType;
                if (bt == null) continue;
                if (bt.Equals(typeof(DevExpress.Xpo.XPObject)) || bt.Equals(typeof(DevExpress.Xpo.XPCustomObject)))
                {
                    types.Add(t);
                }
            }
            return types.ToArray();
        }

        public static List<DBPrimaryKeyInfo> GetPrimaryKeys(this DevExpress.Xpo.Metadata.XPDictionary dic)
        {
            List<DBPrimaryKeyInfo> result = new List<DBPrimaryKeyInfo>();

            
            foreach (XPClassInfo cI in dic.Classes.OfType<XPClassInfo>())
            {
                DBPrimaryKeyInfo pki = new DBPrimaryKeyInfo();

                Type classType = cI.ClassType;
                // Classes whose own type carries NonPersistentAttribute get no entry. Inherited
                // attributes are not looked at.
                if (classType.GetCustomAttribute<NonPersistentAttribute>(false) != null)
                {
                    continue;
                }
                
                string entryName = "PK_" + classType.Name;
                var key = cI.KeyProperty;
                if (key!=null && !key.IsAutoGenerate)
                {
                    Type keyType = key.MemberType;
                    if (keyType.Equals(typeof(int)) || keyType.Equals(typeof(long)) || keyType.Equals(typeof(short)))
                    {
                        XpoNoSequenceAttribute noSeqAttribute = classType.GetCustomAttribute<XpoNoSequenceAttribute>(false);
                        XpoSequenceAttribute seqAttribute = classType.GetCustomAttribute<XpoSequenceAttribute>(false);
                        // For int, long or short keys without XpoNoSequenceAttribute, the sequence
                        // name comes from XpoSequenceAttribute. When that name is empty, it
                        // becomes ClassName_KeyName. The name is then lowercased, so class Order
                        // with key OrderId gives "order_orderid", and the key's mapping field is
                        // recorded as the column.
                        if (noSeqAttribute == null)
                        {
                            String sequenceName = null;
                            if (seqAttribute != null)
                            {
                                sequenceName = seqAttribute.SequenceName;
                                // The start index is copied only when the attribute is present.
                                // Otherwise DBPrimaryKeyInfo keeps its own default.
                                pki.SequenceStartIndex=seqAttribute.StartIndex;
                            }

                            if (String.IsNullOrEmpty(sequenceName))
                            {
                                sequenceName = classType.Name + "_" + key.Name;
                            }

                            pki.SequenceName = sequenceName.ToLower();
                            pki.Columns.Add(key.MappingField);
                        }
                    }


                }
                else
                {
                    pki.AutoGenerate = true;
                }
                pki.ClassType = classType;
                pki.Name = entryName;
                result.Add(pki);
            }

            return result;
        }

    }
}
