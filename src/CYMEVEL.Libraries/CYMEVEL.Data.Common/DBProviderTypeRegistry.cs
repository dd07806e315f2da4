/*
 * Maps a provider name to the ADO.NET connection class of its driver; only PostgreSQL and MySQL
 * have a type.
 */
using System;
using MySqlConnector;
using Npgsql;

namespace CYMEVEL.Data.Common
{
    public static class DBProviderTypeRegistry
    {
        /// <summary>
        /// The IDbConnection type of a provider name as XpoConnectionStringBuilder writes it
        /// </summary>
        public static Type GetDBConnectionType(string providerName)
        {
            DBProvider provider;
            // TryParse ignores case, so "postgre_sql" gives NpgsqlConnection; on failure provider
            // stays Unknown and the call throws below. MS_SQL_SERVER parses but also throws, as no
            // type is listed for it.
            Enum.TryParse(providerName, true, out provider);
            if (provider == DBProvider.POSTGRE_SQL)
            {
                return typeof(NpgsqlConnection);
            }
            if (provider == DBProvider.MY_SQL)
            {
                return typeof(MySqlConnection);
            }
            throw new ArgumentException("No connection type registered for provider " + providerName);
        }
    }
}
