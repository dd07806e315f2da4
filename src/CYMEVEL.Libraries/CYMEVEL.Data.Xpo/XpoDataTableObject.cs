/*
 * Object type for table classes that the importer creates and casts; NonPersistent keeps XPO from
 * mapping this class itself.
 */
using DevExpress.Xpo;
using DevExpress.Xpo.Metadata;

namespace CYMEVEL.Data.Xpo
{
	[NonPersistent]
	public class XpoDataTableObject : XPLiteObject
	{
        public XpoDataTableObject(Session session) : base(session) { }
        public XpoDataTableObject(Session session, DevExpress.Xpo.Metadata.XPClassInfo classInfo) : base(session, classInfo) { }
    }
}
