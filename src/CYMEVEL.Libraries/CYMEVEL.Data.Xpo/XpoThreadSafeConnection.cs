/*
 * Wraps one XPO data layer and session over either a connection string or a caller-supplied
 * IDbConnection. Its ReflectionDictionary is built from persistent types and DataTable prototypes.
 * The constructor registers classes and can also map database tables the dictionary doesn't know
 * yet. It then creates an XpoThreadSafeDataLayer that points back at this object, can update the
 * schema, and opens the session. AddTable later disposes and rebuilds the data layer and session
 * so that new classes are included. The sequence methods combine GetPrimaryKeys records with SQL
 * from SQLBuilder, run through GetDataTable and the session.
 */
using DevExpress.Xpo;
using DevExpress.Xpo.DB;
using DevExpress.Xpo.DB.Helpers;
using DevExpress.Xpo.Generators;
using DevExpress.Xpo.Metadata;
using DevExpress.Xpo.Metadata.Helpers;
using CYMEVEL.Data.Common;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace CYMEVEL.Data.Xpo
{
    public class XpoThreadSafeConnection
    {
        private String m_connectionString;
        private IDbConnection m_nativeConnection;
        /// <summary>
        /// True only when the caller passed an IDbConnection. Dispose then leaves that connection
        /// to its owner.
        /// </summary>
        private bool m_sharedNativeConnection;
        private Object m_nativeConnectionLockObj = new object();
        /// <summary>
        /// Holds only the classes built from DataTables, keyed case-insensitively by table name.
        /// Classes registered from CLR types are not in this map.
        /// </summary>
        private System.Collections.Generic.Dictionary<string, DevExpress.Xpo.Metadata.XPClassInfo> m_dataTableClasses = new Dictionary<string, XPClassInfo>(StringComparer.CurrentCultureIgnoreCase);
        private DevExpress.Xpo.Metadata.ReflectionDictionary m_classDic;
        private bool m_updateSchema;
        private IDataLayer m_dataLayer;
        private String m_xpoProvider;
        private DevExpress.Xpo.Session m_session;
        private CYMEVEL.Data.Common.DBProvider m_dbProvider;
        /// <summary>
        /// Sorted table names of the persistent classes known after the prototypes are added. The
        /// collectCustomTables step uses it to find unmapped tables.
        /// </summary>
        private System.Collections.Generic.List<string> m_knownTableNames = new List<string>();


        #region CtorDtor
        /// <summary>
        /// Create a new XpoThreadSafeConnection with schema access
        /// </summary>
        /// <param name="collectCustomTables">At end of ctr search for remaining tables which are not mapped and create a xpclass schema on them</param>
        public XpoThreadSafeConnection(String connectionString=null,  System.Data.DataTable[] tablePrototypes = null,System.Type[] types = null, bool updateSchema = false, bool collectCustomTables=false, System.Data.IDbConnection connection=null)
        {
            DevExpress.Xpo.DB.IDataStore provider = null;
            // updateSchema picks DatabaseAndSchema. Otherwise the provider expects the schema to
            // exist already.
            var schemaOption = updateSchema ? DevExpress.Xpo.DB.AutoCreateOption.DatabaseAndSchema : DevExpress.Xpo.DB.AutoCreateOption.SchemaAlreadyExists;

            // A connection string takes precedence over a passed connection. If both are missing,
            // provider stays null. m_nativeConnection is set here only from the connection
            // argument.
            if (!String.IsNullOrEmpty(connectionString))
            {
                provider = DevExpress.Xpo.XpoDefault.GetConnectionProvider(connectionString, schemaOption);
            }
            else if (connection!=null)
            {
                provider = DevExpress.Xpo.XpoDefault.GetConnectionProvider(connection,schemaOption);
                this.m_nativeConnection = connection;
                this.m_sharedNativeConnection = true;
            }

            ReflectionDictionary dict = new ReflectionDictionary();
            this.m_classDic = dict;

            if (!String.IsNullOrEmpty(connectionString))
            {
                this.m_connectionString = connectionString;
            }

            if (types != null && types.Length!=0)
            {
                dict.GetDataStoreSchema(types);
            }

            
            if (tablePrototypes != null)
            {

                foreach (DataTable protoType in tablePrototypes)
                {
                    // Prototypes are registered under their own TableName. An "AutoGenerateKey"
                    // extended property on a prototype still overrides the false passed here.
                    XPClassInfo newClass = m_classDic.AddClass(protoType, autoGenerateKey:false);
  

                    m_dataTableClasses[protoType.TableName] = newClass;
                }
            }

           // The array is one slot larger than needed, and the filter removes that trailing null
           // along with non-persistent classes. Classes added by collectCustomTables below come
           // after this snapshot, so they are not passed to UpdateSchema.
           XPClassInfo[] classes = new XPClassInfo[m_classDic.Classes.Count + 1];
           m_classDic.Classes.CopyTo(classes, 0);

           classes = classes.Where(i => i != null && i.IsPersistent).ToArray();
           m_knownTableNames = new List<string>(classes.Select(i => i.TableName));


            this.m_knownTableNames.Sort();
            if (collectCustomTables)
            {
                // Uses the shared native connection, creating and storing it when none was passed
                // in. Table names are compared case-insensitively against the known list.
                var conn = this.GetDbConnection(false);
                List<String> missing = conn.GetTableNames(true,null).Where(i => !m_knownTableNames.Contains(i, StringComparer.CurrentCultureIgnoreCase)).ToList();
                if (missing.Count>0)
                {
                    foreach (var protoType in conn.GetDataTableSchema(missing.ToArray()))
                    {
                        XPClassInfo newClass = m_classDic.AddClass(protoType, autoGenerateKey: false);
                        m_dataTableClasses[protoType.TableName] = newClass;
                        
                    }
                }
            }
            
            // The data layer shares dict with m_classDic, so classes that AddClass adds later are
            // visible to it. The back-reference lets the data layer reach this connection.
            XpoThreadSafeDataLayer dataLayer = new XpoThreadSafeDataLayer(dict, provider);
            dataLayer.Connection = this;
            this.m_dataLayer = dataLayer;
            if (!String.IsNullOrEmpty(connectionString))
            {
               m_xpoProvider= XpoConnectionStringBuilder.GetXpoProvider(connectionString,false);
            }


            this.m_updateSchema = updateSchema;
            if (updateSchema)
            {
                this.m_dataLayer.UpdateSchema(true, classes);
            }

            this.m_session = new Session(m_dataLayer);
            // m_dbProvider is never assigned earlier in the constructor, so the value always comes
            // from GetDBProvider on the new session.
            if (this.m_dbProvider == CYMEVEL.Data.Common.DBProvider.Unknown)
            {
                this.m_dbProvider = this.m_session.GetDBProvider();
            }
        }


        public void AddTable(DataTable table,string tableName = null)
        {
            // A null tableName falls back to the DataTable's own name inside the array overload.
            AddTable(new DataTable[] { table },new string[] { tableName } );
        }
        public void AddTable(DataTable[] tableArray, string[] tableNames = null)
        {
            // The current session and data layer are disposed and replaced rather than extended.
            // Session or DataLayer references that callers took earlier are not the new ones.
            if (m_session != null)
            {
                m_session.Dispose();
            }
            if (m_dataLayer != null)
            {
                m_dataLayer.Dispose();
            }

            List<XPClassInfo> addedClasses = new List<XPClassInfo>();
            for (int index = 0; index < tableArray.Length;index++)
            {
                DataTable table = tableArray[index];
                String tableName = null;
                // tableNames may be shorter than tableArray or hold empty entries. In those cases
                // the DataTable's own name is used.
                if (tableNames!=null && tableNames.Length>index)
                {
                    tableName = tableNames[index];
                }
                if (String.IsNullOrEmpty(tableName))
                {
                    tableName = table.TableName;
                }


                XPClassInfo newClass = m_classDic.AddClass(table, autoGenerateKey: false,
                    defaultStringSize: null,
                    fieldMappings: null,
                    tableName: tableName);
                 m_dataTableClasses[tableName] = newClass;
                addedClasses.Add(newClass);
            }

            // The provider is rebuilt with SchemaOnly, preferring the stored connection string.
            // Otherwise it uses m_nativeConnection, which may be the connection passed in or one
            // created by GetDbConnection.
            IDataStore provider = null;
            if (!String.IsNullOrEmpty(m_connectionString))
            {
                provider = DevExpress.Xpo.XpoDefault.GetConnectionProvider(m_connectionString, DevExpress.Xpo.DB.AutoCreateOption.SchemaOnly);
            }
            else if (this.m_nativeConnection != null)
            {
                provider = DevExpress.Xpo.XpoDefault.GetConnectionProvider(m_nativeConnection, DevExpress.Xpo.DB.AutoCreateOption.SchemaOnly);
            }


            m_dataLayer = new XpoThreadSafeDataLayer(this.m_classDic, provider);
            ((XpoThreadSafeDataLayer)m_dataLayer).Connection = this;
            // Only the newly added classes are passed for the schema update.
            m_dataLayer.UpdateSchema(false, addedClasses.ToArray());
            this.m_session = new Session(m_dataLayer);
        }


        /// <summary>
        /// Builds DELETE statements from class metadata and sends them straight to
        /// session.DataLayer.ModifyData instead of loading and deleting objects. A null session
        /// means this connection's session. A null criteria becomes "True", which targets every row
        /// of T.
        /// </summary>
        public DevExpress.Xpo.DB.ModificationResult Delete<T>(DevExpress.Data.Filtering.CriteriaOperator criteria = null, DevExpress.Xpo.Session session = null) where T : IXPObject
        {
            if (session == null)
            {
                session = this.m_session;
            }

            if (criteria == null)
            {
                criteria = DevExpress.Data.Filtering.CriteriaOperator.Parse("True");
            }

            var classInfo = session.GetClassInfo(typeof(T));
            BatchWideDataHolder4Modification batchHolder = new BatchWideDataHolder4Modification(session);
            // The row count is evaluated first and stamped as RecordsAffected on each generated
            // statement. For example, 3 matching rows give every statement the value 3.
            int recordsAffected = (int)session.Evaluate(typeof(T), DevExpress.Data.Filtering.CriteriaOperator.Parse("Count()"), criteria);

            ObjectGeneratorCriteriaSet sets = new ObjectGeneratorCriteriaSet();
            sets.UpdateCommonCriteria(criteria);
            var result = DevExpress.Xpo.Generators.DeleteQueryGenerator.GenerateDelete(classInfo, sets, batchHolder);

            foreach (var item in result)
            {
                item.RecordsAffected = recordsAffected;
            }
            DevExpress.Xpo.DB.ModificationStatement[] statements = result.ToArray();
            return session.DataLayer.ModifyData(statements);
        }

        /// <summary>
        /// The data layer is released before the session. The native connection is disposed only
        /// when this object created it, not when the caller supplied it.
        /// </summary>
        public void Dispose()
        {
            if (m_dataLayer != null)
            {
                m_dataLayer.Dispose();
                m_dataLayer = null;
            }
            if (m_session != null)
            {
                m_session.Dispose();
                m_session = null;
            }
            if (m_nativeConnection != null && !m_sharedNativeConnection)
            {
                m_nativeConnection.Dispose();
                m_nativeConnection = null;
            }
        }


        #endregion CtorDtor

        /// <summary>
        /// The lock serialises access to the cached connection. Because of the non-short-circuit
        /// "|", dedicated=true always builds a new connection that is never stored, and the caller
        /// owns it. Otherwise the first call creates and caches the shared connection and later
        /// calls return it.
        /// </summary>
        public System.Data.IDbConnection GetDbConnection(bool dedicated = false)
        {
            lock (this.m_nativeConnectionLockObj)
            {
                IDbConnection internalConn = null;

                if ((this.m_nativeConnection == null)|dedicated)
                {
                     internalConn = XpoConnectionBuilder.GetDbConnection(this.m_connectionString);
                    if (!dedicated)
                    {
                    this.m_nativeConnection = internalConn;
                    }
                }
                else
                {
                    internalConn = this.m_nativeConnection;
                }

                return internalConn;
            }
        }


        public String ConnectionString
        {
            get { return this.m_connectionString; }
        }

        /// <summary>
        /// Dictionary of Tablenames to ORM Classes
        /// </summary>
        public Dictionary<string, XPClassInfo> DataTableClasses
        {
            // Returns the live map, not a copy, so changes made through it affect this connection.
            get { return this.m_dataTableClasses; }
        }

        public void CreateSequences(bool collectCurrentValues = false,System.Collections.Generic.IList<String> addSequences=null)
        {
            DBProvider provider = this.Session.GetDBProvider();

            // Only primary-key records that carry a sequence name are considered.
            List<DBPrimaryKeyInfo> keyInfoCol = Session.DataLayer.Dictionary.GetPrimaryKeys().Where(i => !String.IsNullOrEmpty(i.SequenceName)).ToList();
            // Existing sequence names are read once, as strings in the first column. Sequences
            // created during this call are not added to this table.
            System.Data.DataTable sequences = this.GetDataTable(SQLBuilder.GetSequencesSQL(provider), typeof(string));

            if (addSequences != null)
            {
                foreach (var sequence in addSequences)
                {
                    System.Data.DataRow[] matchingRows = new System.Data.DataRow[0];
                    if (sequences.Rows.Count > 0)
                    {
                        // DataTable.Select compares case-insensitively by default. Key sequence
                        // names are already lowercased by GetPrimaryKeys.
                        matchingRows = sequences.Select(sequences.Columns[0].ColumnName + " = '" + sequence.ToString() + "'");
                    }
                    if (matchingRows.Length == 0)
                    {
                        // nicht vorhanden
                        string sql = SQLBuilder.CreateSequenceSQL(provider, sequence.ToString());
                        // An empty statement from SQLBuilder means nothing is executed for that
                        // name.
                        if (!String.IsNullOrEmpty(sql))
                        {
                            this.Session.ExecuteNonQuery(sql);
                        }

                    }
                }
            }

                foreach (var key in keyInfoCol)
                {
                    System.Data.DataRow[] currentRow = new System.Data.DataRow[0];
                    if (sequences.Rows.Count > 0)
                    {
                        currentRow = sequences.Select(sequences.Columns[0].ColumnName + " = '" + key.SequenceName + "'");
                    }
                    if (currentRow.Length == 0)
                    {
                        // The start begins at the key's configured index. With
                        // collectCurrentValues it becomes the current maximum key plus one, so a
                        // maximum of 41 gives 42. A failed evaluation, or a result that is not int
                        // or long (for example null on an empty table), keeps the configured
                        // start.
                        int? startIndex = key.SequenceStartIndex;
                        if (collectCurrentValues && key.ClassType != null)
                        {
 
                               String keyField = key.Columns[0];

                                object ret = null;
                                try
                                {
                                ret = m_session.Evaluate(key.ClassType,
                                        DevExpress.Data.Filtering.CriteriaOperator.Parse("Max(" + keyField + ")"), DevExpress.Data.Filtering.CriteriaOperator.Parse("True")); 
                                                                }
                                catch (Exception)
                                {

                                }
                                if (ret is int || ret is long)
                                {
                                    // A long maximum above Int32.MaxValue makes Convert.ToInt32
                                    // throw OverflowException outside the try.
                                    startIndex =  Convert.ToInt32(ret) + 1;
                                }
                        }
       
                        string sql = SQLBuilder.CreateSequenceSQL(provider, key.SequenceName, startIndex);
                            if (!String.IsNullOrEmpty(sql))
                            {
                                this.Session.ExecuteNonQuery(sql);
                            }
                        
                    }
                }
        }


        /// <summary>
        /// Candidates are only the sequences named by dictionary keys that also exist in the
        /// database. A null sequencesToDrop drops them all. Otherwise a case-insensitive name
        /// filter applies, and names not derived from the dictionary are ignored.
        /// </summary>
        public void DropSequences(IList<String> sequencesToDrop = null)
        {
            DBProvider provider = this.Session.GetDBProvider();

            
            List<String> sequencesCol = Session.DataLayer.Dictionary.GetPrimaryKeys()
                .Where(i => !String.IsNullOrEmpty(i.SequenceName))
                .Select(i => i.SequenceName).ToList();
            System.Data.DataTable sequences = this.GetDataTable(SQLBuilder.GetSequencesSQL(provider), typeof(string));

            foreach (var key in sequencesCol)
            {
                System.Data.DataRow[] matchingRows = new System.Data.DataRow[0];
                if (sequences.Rows.Count > 0)
                {
                    matchingRows = sequences.Select(sequences.Columns[0].ColumnName + " = '" + key.ToString() + "'");
                }
                if (matchingRows.Length > 0)
                {
                    // vorhanden
                    if (sequencesToDrop == null || sequencesToDrop.Contains(key, StringComparer.CurrentCultureIgnoreCase))
                    {
                        string sql = SQLBuilder.DeleteSequenceSQL(provider, key.ToString());
                        if (!String.IsNullOrEmpty(sql))
                        {
                            this.Session.ExecuteNonQuery(sql);
                        }
                    
                    }
                }
            
            }
        }


        /// <summary>
        /// The SQL is built for m_dbProvider from construction, even when another session is
        /// passed. An empty statement throws ArgumentException and a null scalar throws Exception.
        /// </summary>
        public int GetSequenceValue(String sequenceName, DevExpress.Xpo.Session session=null)
        {
            if (session == null)
            {
                session = this.Session;
            }
            string sql = SQLBuilder.GetSequenceValueSQL(m_dbProvider, sequenceName);
            if (String.IsNullOrEmpty(sql))
            {
                throw new ArgumentException("Cannot build sequence SQL for provider "+m_dbProvider.ToString());
            }
            var result = session.ExecuteScalar(sql);
            if (result != null)
            {
                return System.Convert.ToInt32(result);
            }
            throw new Exception("Invalid sequence return value null");
        }

        /// <summary>
        /// Finds the class for t in the data layer's dictionary and rebuilds only the default name,
        /// TypeName_keyname in lowercase. For example, Order with key Id gives "order_id". A name
        /// set through XpoSequenceAttribute is not consulted. It throws when t is not registered or
        /// has no key.
        /// </summary>
        public int GetSequenceValue(Type t)
        {
            string sequence = null;
            foreach (XPClassInfo ci in ((IXPDictionaryProvider)m_dataLayer).Dictionary.Classes.OfType<XPClassInfo>())
            {
                if (t.Equals(ci.ClassType))
                {
                    if (ci.KeyProperty == null)
                    {
                        break;
                    }
                    sequence = t.Name + "_" + ci.KeyProperty.Name.ToLower();
                    sequence = sequence.ToLower();
                    break;
                }
            }
            
            if (!String.IsNullOrEmpty(sequence))
            {
                return this.GetSequenceValue(sequence);
            }
            throw new System.Exception("No sequence name buildable for type " + t.Name);
        }


        /// <summary>
        /// Execute a raw SQL statement and receive the result as DataTable.
        /// </summary>
        public DataTable GetDataTable(String sql, Type dataType = null)
        {
            if (dataType == null)
            {
                dataType = typeof(object);
            }
            DataTable result = new DataTable();
            var selData = this.Session.ExecuteQuery(sql);
            if (selData.ResultSet != null)
            {
                foreach (var resultSet in selData.ResultSet)
                {
                    foreach (var row in resultSet.Rows)
                    {
                        for (int i = 0; i < row.Values.Length; i++)
                        {
                            string columnName = "Column" + i.ToString();
                            if (!result.Columns.Contains(columnName))
                            {
                                result.Columns.Add(columnName, dataType);
                            }
                        }
                        result.Rows.Add(row.Values);
                    }
                    break;
                }
            }


            return result;
        }

        /// <summary>
        /// Returns the column maximum when it evaluates to int or long; a maximum of 17 gives 17.
        /// Otherwise it returns defValue, or 0 when no default is given. This covers null on an
        /// empty table, a null colName and overflow, because every exception inside the try is
        /// swallowed.
        /// </summary>
        public int MaxValue<T>(string colName = null, int? defValue = null, DevExpress.Data.Filtering.CriteriaOperator opCode = null)
        {
            int result = 0;
            if (defValue.HasValue)
            {
                result = defValue.Value;
            }

            if (opCode == null)
            {
                opCode = DevExpress.Data.Filtering.CriteriaOperator.Parse("True");
            }


            object obj = null;
            try
            {
                obj = this.m_session.Evaluate(typeof(T),
                        DevExpress.Data.Filtering.CriteriaOperator.Parse("Max(" + colName + ")"), opCode);
                if (obj is Int32 || obj is Int64)
                {
                    result = System.Convert.ToInt32(obj);
                }
            }
            catch(Exception)
            {
               
            }
            return result;
        }



        /// <summary>
        /// Null until a connection is passed in or GetDbConnection(false) has created the shared
        /// one.
        /// </summary>
        public IDbConnection NativeConnection
        {
            get { return m_nativeConnection; }
        }

        public XPClassInfo GetClassInfoForTable(String tableName)
        {
            if (m_classDic!=null)
            {
                // Compares table names case-insensitively. It returns null when nothing matches,
                // and SingleOrDefault throws if two classes map the same table.
                return m_classDic.Classes.OfType<XPClassInfo>().Where(i => String.Compare(i.TableName, tableName, true) == 0).SingleOrDefault();
            }
            return null;
        }

        public IDataLayer DataLayer
        {
            get { return m_dataLayer; }
        }

        public Session Session
        {
            get { return m_session; }
        }

        public bool SharedNativeConnection
        {
            get { return m_sharedNativeConnection; }
        }

    }
}
