// A stand-in for DevExpress XPO, which no registry here serves: the data layer and the connection providers' factory.
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;
using System.Threading;
using DevExpress.Data.Filtering;
using DevExpress.Xpo.DB;
using DevExpress.Xpo.DB.Helpers;
using DevExpress.Xpo.Metadata;
using MySqlConnector;
using Npgsql;

namespace DevExpress.Xpo
{
    public interface IXPDictionaryProvider
    {
        XPDictionary Dictionary { get; }
    }

    public interface IDataLayer : IXPDictionaryProvider, IDisposable
    {
        void UpdateSchema(bool dontCreateIfFirstTableNotExist, params XPClassInfo[] types);
        ModificationResult ModifyData(params ModificationStatement[] dmlStatements);
    }

    /// <summary>
    /// A data layer that makes every call into its data store under one lock
    /// </summary>
    public class ThreadSafeDataLayer : IDataLayer
    {
        readonly object m_lock = new object();
        readonly DataStoreBase m_store;

        public ThreadSafeDataLayer(IDataStore provider) : this(new ReflectionDictionary(), provider) { }
        public ThreadSafeDataLayer(IDataStore provider, params Assembly[] assemblies) : this(new ReflectionDictionary(), provider, assemblies) { }
        public ThreadSafeDataLayer(IDataStore provider, IEnumerable<Assembly> assemblies) : this(new ReflectionDictionary(), provider, assemblies) { }
        public ThreadSafeDataLayer(IDataStore provider, params Type[] types) : this(new ReflectionDictionary(), provider, types) { }
        public ThreadSafeDataLayer(IDataStore provider, IEnumerable<Type> types) : this(new ReflectionDictionary(), provider, types) { }
        public ThreadSafeDataLayer(XPDictionary dictionary, IDataStore provider, params Assembly[] assemblies) : this(dictionary, provider, (IEnumerable<Assembly>)assemblies) { }
        public ThreadSafeDataLayer(XPDictionary dictionary, IDataStore provider, IEnumerable<Assembly> assemblies) : this(dictionary, provider, assemblies.SelectMany(i => i.GetTypes())) { }
        public ThreadSafeDataLayer(XPDictionary dictionary, IDataStore provider, params Type[] types) : this(dictionary, provider, (IEnumerable<Type>)types) { }

        public ThreadSafeDataLayer(XPDictionary dictionary, IDataStore provider, IEnumerable<Type> types) : this(dictionary, provider)
        {
            foreach (Type type in types.Where(i => typeof(XPBaseObject).IsAssignableFrom(i) && !i.IsAbstract))
            {
                dictionary.QueryClassInfo(type);
            }
        }

        public ThreadSafeDataLayer(XPDictionary dictionary, IDataStore provider, Action<XPDictionary> dictionaryInit) : this(dictionary, provider)
        {
            dictionaryInit(dictionary);
        }

        public ThreadSafeDataLayer(XPDictionary dictionary, IDataStore provider)
        {
            Dictionary = dictionary;
            // Only a DataStoreBase is accepted, and any other IDataStore fails this cast; XPO's
            // own data layer takes any IDataStore.
            m_store = (DataStoreBase)provider;
        }

        public XPDictionary Dictionary { get; }

        public IDataStore ConnectionProvider
        {
            get { return m_store; }
        }

        /// <summary>
        /// Create the missing tables of the classes, unless the store was opened with SchemaAlreadyExists
        /// </summary>
        public void UpdateSchema(bool dontCreateIfFirstTableNotExist, params XPClassInfo[] types)
        {
            // The flag dontCreateIfFirstTableNotExist is ignored here and the tables are created
            // in any case, whereas XPO skips creating the schema when the flag is true and the
            // first class's table does not exist.
            Run(store => store.CreateTables(types));
        }

        public ModificationResult ModifyData(params ModificationStatement[] dmlStatements)
        {
            // The store's outcome is dropped and an empty ModificationResult is returned, so no
            // generated identities come back; XPO's data layer returns the result the data store
            // produced.
            Run(store => store.Modify(dmlStatements));
            return new ModificationResult();
        }

        public void Dispose()
        {
            m_store.Dispose();
        }

        internal void BeginTransaction()
        {
            Monitor.Enter(m_lock);
            try
            {
                m_store.BeginTransaction();
            }
            catch
            {
                Monitor.Exit(m_lock);
                throw;
            }
        }

        internal void EndTransaction(bool commit)
        {
            try
            {
                m_store.EndTransaction(commit);
            }
            finally
            {
                Monitor.Exit(m_lock);
            }
        }

        internal T Run<T>(Func<DataStoreBase, T> call)
        {
            lock (m_lock)
            {
                return call(m_store);
            }
        }

        internal void Run(Action<DataStoreBase> call)
        {
            lock (m_lock)
            {
                call(m_store);
            }
        }
    }

    public static class XpoDefault
    {
        public static int DefaultStringMappingFieldSize { get; set; } = 100;

        /// <summary>
        /// A data store on its own connection, from "XpoProvider=NAME;" and the driver's connection string
        /// </summary>
        public static IDataStore GetConnectionProvider(string connectionString, AutoCreateOption autoCreateOption)
        {
            List<string> parts = connectionString.Split(';').ToList();
            string prefix = "XpoProvider=";
            int index = parts.FindIndex(i => i.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));
            // Only PostgreSql and MySql are recognised, with underscores removed and case ignored,
            // so POSTGRE_SQL matches. Any other name, or none, throws ArgumentException, while XPO
            // itself knows many more providers.
            string provider = index < 0 ? "" : parts[index].Substring(prefix.Length).Replace("_", "");
            if (index >= 0)
            {
                parts.RemoveAt(index);
            }
            IDbConnection connection;
            if (String.Equals(provider, "PostgreSql", StringComparison.OrdinalIgnoreCase))
            {
                connection = new NpgsqlConnection(String.Join(";", parts));
            }
            else if (String.Equals(provider, "MySql", StringComparison.OrdinalIgnoreCase))
            {
                connection = new MySqlConnection(String.Join(";", parts));
            }
            else
            {
                throw new ArgumentException("Unknown XpoProvider '" + provider + "'");
            }
            connection.Open();
            return Create(connection, autoCreateOption, true);
        }

        /// <summary>
        /// A data store on the caller's connection, which stays the caller's
        /// </summary>
        public static IDataStore GetConnectionProvider(IDbConnection connection, AutoCreateOption autoCreateOption)
        {
            if (connection.State != ConnectionState.Open)
            {
                connection.Open();
            }
            return Create(connection, autoCreateOption, false);
        }

        static IDataStore Create(IDbConnection connection, AutoCreateOption autoCreateOption, bool ownsConnection)
        {
            if (connection is NpgsqlConnection)
            {
                return new PostgreSqlConnectionProvider(connection, autoCreateOption, ownsConnection);
            }
            if (connection is MySqlConnection)
            {
                return new MySqlConnectionProvider(connection, autoCreateOption, ownsConnection);
            }
            throw new ArgumentException("No data store for connection " + connection.GetType().Name);
        }
    }
}

namespace DevExpress.Xpo.Generators
{
    public class BatchWideDataHolder4Modification
    {
        public BatchWideDataHolder4Modification(Session session)
        {
        }
    }

    public class ObjectGeneratorCriteriaSet
    {
        internal CriteriaOperator m_criteria;

        public void UpdateCommonCriteria(CriteriaOperator criteria)
        {
            m_criteria = criteria;
        }
    }

    public static class DeleteQueryGenerator
    {
        /// <summary>
        /// The statements that delete the objects of a class that match the criteria set
        /// </summary>
        public static List<ModificationStatement> GenerateDelete(XPClassInfo classInfo, ObjectGeneratorCriteriaSet criteriaSet, BatchWideDataHolder4Modification batchWideData)
        {
            return new List<ModificationStatement> { new ModificationStatement(classInfo, criteriaSet.m_criteria) };
        }
    }
}
