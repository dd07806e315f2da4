/*
 * Marks a class so GetPrimaryKeys gives its key no sequence.
 */
using System;

namespace CYMEVEL.Data.Xpo
{
    public class XpoNoSequenceAttribute: Attribute
    {
        public XpoNoSequenceAttribute()
        {

        }
    }
}
