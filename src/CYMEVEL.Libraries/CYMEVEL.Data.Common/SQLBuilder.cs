/*
 * Builds the SQL text for listing, creating, dropping and reading sequences in the dialect of each
 * provider. Each method returns null for Unknown. Sequence names are placed into the text as
 * given, so they must already be valid identifiers for the provider.
 */
namespace CYMEVEL.Data.Common
{
    /// <summary>
    /// SQL text per provider; null where a provider cannot serve the statement
    /// </summary>
    public static class SQLBuilder
    {
        public static string GetSequencesSQL(DBProvider provider)
        {
            switch (provider)
            {
                case DBProvider.POSTGRE_SQL:
                    // Lists only the sequences of the connection's current schema.
                    return "SELECT sequence_name FROM information_schema.sequences WHERE sequence_schema = current_schema()";
                case DBProvider.MY_SQL:
                    // On MySQL, sequences appear in information_schema.tables with table_type
                    // 'SEQUENCE' in the connected database.
                    return "SELECT table_name FROM information_schema.tables WHERE table_schema = DATABASE() AND table_type = 'SEQUENCE'";
                case DBProvider.MS_SQL_SERVER:
                    return "SELECT name FROM sys.sequences";
                default:
                    return null;
            }
        }

        public static string CreateSequenceSQL(DBProvider provider, string name, long? startIndex = null)
        {
            // A start index of 100 gives " START WITH 100"; without one, the database's own
            // default start applies.
            string start = startIndex.HasValue ? " START WITH " + startIndex.Value.ToString() : "";
            switch (provider)
            {
                case DBProvider.POSTGRE_SQL:
                case DBProvider.MY_SQL:
                    // For example, "CREATE SEQUENCE seq START WITH 100".
                    return "CREATE SEQUENCE " + name + start;
                case DBProvider.MS_SQL_SERVER:
                    // SQL Server gets an explicit bigint type ahead of the START WITH clause.
                    return "CREATE SEQUENCE " + name + " AS bigint" + start;
                default:
                    return null;
            }
        }

        public static string DeleteSequenceSQL(DBProvider provider, string name)
        {
            // All three known providers share the same DROP statement; only Unknown gives null.
            return provider == DBProvider.Unknown ? null : "DROP SEQUENCE " + name;
        }

        public static string GetSequenceValueSQL(DBProvider provider, string name)
        {
            switch (provider)
            {
                case DBProvider.POSTGRE_SQL:
                    // PostgreSQL's nextval takes the name as a string literal in quotes, while the
                    // MySQL and SQL Server forms take it as a bare identifier.
                    return "SELECT nextval('" + name + "')";
                case DBProvider.MY_SQL:
                    return "SELECT NEXTVAL(" + name + ")";
                case DBProvider.MS_SQL_SERVER:
                    return "SELECT NEXT VALUE FOR " + name;
                default:
                    return null;
            }
        }
    }
}
