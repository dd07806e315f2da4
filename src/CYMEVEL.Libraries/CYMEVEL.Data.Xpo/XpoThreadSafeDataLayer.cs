using System;
using System.Collections.Generic;
using System.Reflection;
using DevExpress.Xpo;
using DevExpress.Xpo.DB;
using DevExpress.Xpo.Metadata;

namespace CYMEVEL.Data.Xpo
{
    /// <summary>
    /// Thread-safe XPO data layer that keeps a reference to its thread-safe connection
    /// </summary>
    public class XpoThreadSafeDataLayer : ThreadSafeDataLayer
    {
        /// <summary>
        /// Gets or sets the thread-safe connection associated with this data layer
        /// </summary>
        public XpoThreadSafeConnection Connection { get; internal set; }

        #region Constructors

        /// <summary>
        /// Initializes a new instance of the XpoThreadSafeDataLayer with the specified data store
        /// </summary>
        /// <param name="provider">The data store provider for database operations</param>
        public XpoThreadSafeDataLayer(IDataStore provider) : base(provider) { }

        /// <summary>
        /// Initializes a new instance of the XpoThreadSafeDataLayer with the specified dictionary and data store
        /// </summary>
        /// <param name="dictionary">The XPO dictionary containing metadata</param>
        /// <param name="provider">The data store provider for database operations</param>
        public XpoThreadSafeDataLayer(XPDictionary dictionary, IDataStore provider) : base(dictionary, provider) { }

        /// <summary>
        /// Initializes a new instance of the XpoThreadSafeDataLayer with assemblies
        /// </summary>
        /// <param name="provider">The data store provider</param>
        /// <param name="assemblies">Assemblies containing persistent classes</param>
        public XpoThreadSafeDataLayer(IDataStore provider, params Assembly[] assemblies) : base(provider, assemblies) { }

        /// <summary>
        /// Initializes a new instance of the XpoThreadSafeDataLayer with assemblies
        /// </summary>
        /// <param name="provider">The data store provider</param>
        /// <param name="assemblies">Assemblies containing persistent classes</param>
        public XpoThreadSafeDataLayer(IDataStore provider, IEnumerable<Assembly> assemblies) : base(provider, assemblies) { }

        /// <summary>
        /// Initializes a new instance of the XpoThreadSafeDataLayer with types
        /// </summary>
        /// <param name="provider">The data store provider</param>
        /// <param name="types">Types of persistent classes</param>
        public XpoThreadSafeDataLayer(IDataStore provider, params Type[] types) : base(provider, types) { }

        /// <summary>
        /// Initializes a new instance of the XpoThreadSafeDataLayer with types
        /// </summary>
        /// <param name="provider">The data store provider</param>
        /// <param name="types">Types of persistent classes</param>
        public XpoThreadSafeDataLayer(IDataStore provider, IEnumerable<Type> types) : base(provider, types) { }

        /// <summary>
        /// Initializes a new instance of the XpoThreadSafeDataLayer with dictionary and dictionary init
        /// </summary>
        /// <param name="dictionary">The XPO dictionary</param>
        /// <param name="provider">The data store provider</param>
        /// <param name="dictionaryInit">Action to initialize the dictionary</param>
        public XpoThreadSafeDataLayer(XPDictionary dictionary, IDataStore provider, Action<XPDictionary> dictionaryInit) : base(dictionary, provider, dictionaryInit) { }

        /// <summary>
        /// Initializes a new instance of the XpoThreadSafeDataLayer with dictionary and assemblies
        /// </summary>
        /// <param name="dictionary">The XPO dictionary</param>
        /// <param name="provider">The data store provider</param>
        /// <param name="assemblies">Assemblies containing persistent classes</param>
        public XpoThreadSafeDataLayer(XPDictionary dictionary, IDataStore provider, params Assembly[] assemblies) : base(dictionary, provider, assemblies) { }

        /// <summary>
        /// Initializes a new instance of the XpoThreadSafeDataLayer with dictionary and assemblies
        /// </summary>
        /// <param name="dictionary">The XPO dictionary</param>
        /// <param name="provider">The data store provider</param>
        /// <param name="assemblies">Assemblies containing persistent classes</param>
        public XpoThreadSafeDataLayer(XPDictionary dictionary, IDataStore provider, IEnumerable<Assembly> assemblies) : base(dictionary, provider, assemblies) { }

        /// <summary>
        /// Initializes a new instance of the XpoThreadSafeDataLayer with dictionary and types
        /// </summary>
        /// <param name="dictionary">The XPO dictionary</param>
        /// <param name="provider">The data store provider</param>
        /// <param name="types">Types of persistent classes</param>
        public XpoThreadSafeDataLayer(XPDictionary dictionary, IDataStore provider, params Type[] types) : base(dictionary, provider, types) { }

        /// <summary>
        /// Initializes a new instance of the XpoThreadSafeDataLayer with dictionary and types
        /// </summary>
        /// <param name="dictionary">The XPO dictionary</param>
        /// <param name="provider">The data store provider</param>
        /// <param name="types">Types of persistent classes</param>
        public XpoThreadSafeDataLayer(XPDictionary dictionary, IDataStore provider, IEnumerable<Type> types) : base(dictionary, provider, types) { }

        #endregion
    }
}
