/*
 * Sets the sequence name and start value (default 1) that GetPrimaryKeys uses for a class's
 * integer key.
 */
using System;

namespace CYMEVEL.Data.Xpo
{
    public class XpoSequenceAttribute : Attribute
    {
        public string SequenceName { get; set; }

        public int StartIndex { get; set; } = 1;

        public override string ToString()
        {
            return this.SequenceName;
        }
    }
}
