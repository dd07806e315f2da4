// A stand-in for DevExpress XPO, which no registry here serves: sessions over a ThreadSafeDataLayer.
using System;
using System.Collections.Generic;
using System.Linq;
using DevExpress.Data.Filtering;
using DevExpress.Xpo.DB;
using DevExpress.Xpo.Metadata;

namespace DevExpress.Xpo
{
    public class Session : IDisposable
    {
        public Session(IDataLayer layer)
        {
            DataLayer = layer;
        }

        public IDataLayer DataLayer { get; }

        /// <summary>
        /// A data layer other than ThreadSafeDataLayer throws InvalidCastException here, while XPO
        /// sessions accept any IDataLayer.
        /// </summary>
        internal ThreadSafeDataLayer Layer
        {
            get { return (ThreadSafeDataLayer)DataLayer; }
        }

        /// <summary>
        /// Does nothing in this stub; XPO's Session.Dispose releases the session.
        /// </summary>
        public void Dispose()
        {
        }

        public object ExecuteScalar(string sql)
        {
            return Layer.Run(store => store.Scalar(sql, null));
        }

        public int ExecuteNonQuery(string sql)
        {
            return Layer.Run(store => store.Execute(sql, null));
        }

        public SelectedData ExecuteQuery(string sql)
        {
            List<object[]> rows = Layer.Run(store => store.Query(sql, null));
            return new SelectedData(new SelectStatementResult(rows.Select(i => new SelectStatementResultRow(i)).ToArray()));
        }

        public XPClassInfo GetClassInfo(Type classType)
        {
            return DataLayer.Dictionary.QueryClassInfo(classType);
        }

        /// <summary>
        /// The first object that matches the criteria, or null
        /// </summary>
        public object FindObject(XPClassInfo classInfo, CriteriaOperator criteria)
        {
            return Load(classInfo, criteria, 1).FirstOrDefault();
        }

        /// <summary>
        /// An aggregate over the objects that match the criteria: Count() as int, Max(x) as the member's type
        /// </summary>
        public object Evaluate(Type objectType, CriteriaOperator expression, CriteriaOperator criteria)
        {
            XPClassInfo classInfo = GetClassInfo(objectType);
            return Layer.Run(store => store.Evaluate(classInfo, expression, criteria));
        }

        /// <summary>
        /// Begin a database transaction that the SQL and saves of this thread run in until it is committed or rolled back;
        /// the data layer serves no other thread meanwhile
        /// </summary>
        public void ExplicitBeginTransaction()
        {
            Layer.BeginTransaction();
        }

        public void ExplicitCommitTransaction()
        {
            Layer.EndTransaction(true);
        }

        public void ExplicitRollbackTransaction()
        {
            Layer.EndTransaction(false);
        }

        public virtual void DropChanges()
        {
        }

        internal virtual void Save(XPBaseObject obj)
        {
            Layer.Run(store => store.Save(new XPBaseObject[] { obj }));
        }

        internal List<XPBaseObject> Load(XPClassInfo classInfo, CriteriaOperator criteria, int top)
        {
            XPMemberInfo[] members = classInfo.PersistentProperties.ToArray();
            List<XPBaseObject> result = new List<XPBaseObject>();
            foreach (object[] row in Layer.Run(store => store.Select(classInfo, members, criteria, top)))
            {
                XPBaseObject obj = (XPBaseObject)classInfo.CreateNewObject(this);
                for (int i = 0; i < members.Length; i++)
                {
                    members[i].SetValue(obj, row[i]);
                }
                obj.m_isLoaded = true;
                result.Add(obj);
            }
            return result;
        }
    }

    /// <summary>
    /// A session whose saved objects are written together by CommitChanges: in one transaction, or in the explicit one
    /// </summary>
    public class UnitOfWork : Session
    {
        readonly List<XPBaseObject> m_changes = new List<XPBaseObject>();

        public UnitOfWork(IDataLayer layer) : base(layer) { }

        public void CommitChanges()
        {
            Layer.Run(store => store.Save(m_changes));
            m_changes.Clear();
        }

        public override void DropChanges()
        {
            m_changes.Clear();
        }

        internal override void Save(XPBaseObject obj)
        {
            if (!m_changes.Contains(obj))
            {
                m_changes.Add(obj);
            }
        }
    }
}
