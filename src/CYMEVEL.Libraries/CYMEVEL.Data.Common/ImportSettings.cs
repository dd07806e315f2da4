namespace CYMEVEL.Data.Common
{
    public enum FieldMappingMode
    {
        /// <summary>The DataTable's column names are the database's</summary>
        NONE = 0,
        /// <summary>Columns are matched by position with the columns of the database table</summary>
        BY_NAME,
        /// <summary>Columns are matched by position with the columns of MappingSQL</summary>
        BY_MAPPING_QUERY
    }

    public enum ImportMode
    {
        /// <summary>The table is emptied before the rows are written</summary>
        FULL = 0,
        /// <summary>Rows found by their ID are updated where they changed, the others inserted</summary>
        KEEP_VALUES
    }

    public enum ImportErrorMode
    {
        /// <summary>A failed row is recorded and the import goes on</summary>
        CONTINUE = 0,
        ABORT,
        ROLLBACK
    }

    public enum ConversionErrorMode
    {
        /// <summary>A value that cannot be converted is stored as null and recorded</summary>
        ON_ERROR_SET_NULL = 0,
        ON_ERROR_ABORT_ROW
    }

    public class ImportSettings
    {
        public string TableName { get; set; }
        public string IDColumnName { get; set; }
        public string UpdateDateFieldName { get; set; }
        public string UpdateFlagFieldName { get; set; }
        public bool UpdateSchema { get; set; }
        public FieldMappingMode MappingMode { get; set; }
        public string MappingSQL { get; set; }
        public ImportMode ImportMode { get; set; }
        public ImportErrorMode ErrorMode { get; set; }
        public bool ConvertTypes { get; set; }
        public ConversionErrorMode ConversionErrorMode { get; set; }
    }
}
