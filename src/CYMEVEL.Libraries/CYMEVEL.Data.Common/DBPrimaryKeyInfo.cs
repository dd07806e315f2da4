using System;
using System.Collections.Generic;

namespace CYMEVEL.Data.Common
{
    /// <summary>
    /// The primary key of a persistent class and the sequence that feeds it
    /// </summary>
    public class DBPrimaryKeyInfo
    {
        public string Name { get; set; }
        public Type ClassType { get; set; }
        public string SequenceName { get; set; }
        public int? SequenceStartIndex { get; set; }
        public List<string> Columns { get; } = new List<string>();
        public bool AutoGenerate { get; set; }
    }
}
