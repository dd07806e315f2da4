namespace CYMEVEL.Data.Common
{
    public class ExportSettings
    {
        public string FileName { get; set; }
        public string[] TableNames { get; set; }
        /// <summary>
        /// Criteria per table, in the order of TableNames; null or empty selects all rows
        /// </summary>
        public string[] Criteria { get; set; }
        public bool NoHeaders { get; set; }
    }
}
