// A stand-in for DevExpress XPO, which no registry here serves: the class and member metadata.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using DevExpress.Xpo.Metadata.Helpers;

namespace DevExpress.Xpo.Metadata
{
    public abstract class XPDictionary
    {
        readonly List<XPClassInfo> m_classes = new List<XPClassInfo>();

        public List<XPClassInfo> Classes
        {
            get { return m_classes; }
        }

        /// <summary>
        /// The metadata of a persistent class (a subclass of XPBaseObject), read from its type on first use
        /// </summary>
        public XPClassInfo QueryClassInfo(Type type)
        {
            XPClassInfo classInfo = m_classes.FirstOrDefault(i => i.ClassType == type && i.m_reflected);
            if (classInfo == null)
            {
                // The table name is always the type's name here, whereas XPO takes it from a
                // Persistent attribute on the class when one is given.
                classInfo = new XPClassInfo(type, type.Name, type.GetCustomAttribute<NonPersistentAttribute>(false) == null, true);
                foreach (PropertyInfo property in type.GetProperties(BindingFlags.Public | BindingFlags.Instance).Where(i => i.CanWrite))
                {
                    classInfo.Members.Add(new XPMemberInfo(property.Name, property.PropertyType, property, property.GetCustomAttributes(true).Cast<Attribute>()));
                }
                m_classes.Add(classInfo);
            }
            return classInfo;
        }

        /// <summary>
        /// A class made at run time: its objects are of the base class's type and hold the values of its members
        /// </summary>
        public XPClassInfo CreateClass(XPClassInfo baseClass, string className)
        {
            XPClassInfo classInfo = new XPClassInfo(baseClass.ClassType, className, true, false);
            classInfo.Members.AddRange(baseClass.Members);
            m_classes.Add(classInfo);
            return classInfo;
        }

        public XPClassInfo[] GetDataStoreSchema(params Type[] types)
        {
            return types.Select(QueryClassInfo).ToArray();
        }
    }

    public class ReflectionDictionary : XPDictionary
    {
    }

    public class XPClassInfo
    {
        internal readonly bool m_reflected;
        readonly MemberInfoCollection m_members = new MemberInfoCollection();

        internal XPClassInfo(Type classType, string tableName, bool isPersistent, bool reflected)
        {
            ClassType = classType;
            TableName = tableName;
            IsPersistent = isPersistent;
            m_reflected = reflected;
        }

        public string TableName { get; }
        public Type ClassType { get; }
        public bool IsPersistent { get; }

        public XPMemberInfo KeyProperty
        {
            get { return m_members.FirstOrDefault(i => i.HasAttribute(typeof(KeyAttribute))); }
        }

        public MemberInfoCollection Members
        {
            get { return m_members; }
        }

        public IEnumerable<XPMemberInfo> PersistentProperties
        {
            get { return m_members.Where(i => i.IsPersistent); }
        }

        public XPMemberInfo CreateMember(string propertyName, Type propertyType, params Attribute[] attributes)
        {
            XPMemberInfo member = new XPMemberInfo(propertyName, propertyType, null, attributes);
            m_members.Add(member);
            return member;
        }

        public object CreateNewObject(Session session)
        {
            return m_reflected ? Activator.CreateInstance(ClassType, session) : Activator.CreateInstance(ClassType, session, this);
        }
    }

    public class XPMemberInfo
    {
        readonly PropertyInfo m_property;
        readonly List<Attribute> m_attributes;

        internal XPMemberInfo(string name, Type memberType, PropertyInfo property, IEnumerable<Attribute> attributes)
        {
            Name = name;
            MemberType = memberType;
            m_property = property;
            m_attributes = attributes.ToList();
        }

        public string Name { get; }
        public Type MemberType { get; }

        public string MappingField
        {
            // This is always the member's name in this stub, unlike XPO, where a Persistent
            // attribute on the property can name a different column.
            get { return Name; }
        }

        public Type StorageType
        {
            get { return Nullable.GetUnderlyingType(MemberType) ?? MemberType; }
        }

        public bool IsPersistent
        {
            get { return !HasAttribute(typeof(NonPersistentAttribute)); }
        }

        public bool IsAutoGenerate
        {
            get { return m_attributes.OfType<KeyAttribute>().Any(i => i.AutoGenerate); }
        }

        public string DisplayName
        {
            get { return m_attributes.OfType<DisplayNameAttribute>().Select(i => i.DisplayName).FirstOrDefault(); }
        }

        public IEnumerable<Attribute> Attributes
        {
            get { return m_attributes; }
        }

        public bool HasAttribute(Type attributeType)
        {
            return m_attributes.Any(attributeType.IsInstanceOfType);
        }

        public void AddAttribute(Attribute attribute)
        {
            m_attributes.Add(attribute);
        }

        internal object GetValue(XPBaseObject obj)
        {
            object value;
            if (m_property != null)
            {
                return m_property.GetValue(obj);
            }
            return obj.m_values.TryGetValue(Name, out value) ? value : null;
        }

        internal void SetValue(XPBaseObject obj, object value)
        {
            if (m_property != null)
            {
                m_property.SetValue(obj, value);
            }
            else
            {
                obj.m_values[Name] = value;
            }
        }
    }
}

namespace DevExpress.Xpo.Metadata.Helpers
{
    public class MemberInfoCollection : List<XPMemberInfo>
    {
        /// <summary>
        /// The member of that name, ignoring case; null if there is none
        /// </summary>
        public XPMemberInfo FindMember(string name)
        {
            return this.FirstOrDefault(i => String.Equals(i.Name, name, StringComparison.OrdinalIgnoreCase));
        }
    }
}
