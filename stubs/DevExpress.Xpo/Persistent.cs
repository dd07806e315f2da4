// A stand-in for DevExpress XPO, which no registry here serves: persistent objects, their attributes and collections.
using System;
using System.Collections;
using System.Collections.Generic;
using DevExpress.Data.Filtering;
using DevExpress.Xpo.Metadata;

namespace DevExpress.Xpo
{
    public interface IXPObject
    {
    }

    public abstract class XPBaseObject : IXPObject
    {
        internal readonly Dictionary<string, object> m_values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        internal readonly Session m_session;
        internal readonly XPClassInfo m_classInfo;
        /// <summary>Whether the object was read from or written to the database</summary>
        internal bool m_isLoaded;

        protected XPBaseObject(Session session, XPClassInfo classInfo)
        {
            m_session = session;
            m_classInfo = classInfo ?? session.GetClassInfo(GetType());
        }

        public object GetMemberValue(string propertyName)
        {
            return GetMember(propertyName).GetValue(this);
        }

        public void SetMemberValue(string propertyName, object newValue)
        {
            GetMember(propertyName).SetValue(this, newValue);
        }

        /// <summary>
        /// Write the object: at once in a Session, at CommitChanges in a UnitOfWork
        /// </summary>
        public void Save()
        {
            m_session.Save(this);
        }

        XPMemberInfo GetMember(string propertyName)
        {
            XPMemberInfo member = m_classInfo.Members.FindMember(propertyName);
            if (member == null)
            {
                throw new ArgumentException("Unknown member " + propertyName + " of " + m_classInfo.TableName);
            }
            return member;
        }
    }

    public abstract class XPLiteObject : XPBaseObject
    {
        protected XPLiteObject(Session session) : base(session, null) { }
        protected XPLiteObject(Session session, XPClassInfo classInfo) : base(session, classInfo) { }
    }

    public abstract class XPCustomObject : XPBaseObject
    {
        protected XPCustomObject(Session session) : base(session, null) { }
    }

    public abstract class XPObject : XPCustomObject
    {
        protected XPObject(Session session) : base(session) { }

        [Key(true)]
        public int Oid { get; set; }
    }

    /// <summary>
    /// The objects of a class that match a criteria, read when the collection is made
    /// </summary>
    public class XPCollection : IEnumerable
    {
        readonly List<XPBaseObject> m_objects;

        public XPCollection(Session session, XPClassInfo classInfo) : this(session, classInfo, null) { }

        public XPCollection(Session session, XPClassInfo classInfo, CriteriaOperator criteria)
        {
            // The objects are read here, when the collection is made, whereas XPO's XPCollection
            // loads them when they are first requested.
            m_objects = session.Load(classInfo, criteria, 0);
        }

        public IEnumerator GetEnumerator()
        {
            return m_objects.GetEnumerator();
        }
    }

    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Property)]
    public class NonPersistentAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class SizeAttribute : Attribute
    {
        public SizeAttribute(int size)
        {
            Size = size;
        }

        public int Size { get; }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class KeyAttribute : Attribute
    {
        public KeyAttribute(bool autoGenerate)
        {
            AutoGenerate = autoGenerate;
        }

        public bool AutoGenerate { get; }
    }
}
