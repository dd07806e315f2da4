/*
 * Turns a provider and four connection parts into an ADO.NET connection string, using the key
 * names each provider's driver expects. Each provider has its own fixed list of four keys, paired
 * by position with host, user, password and database, and any part that is null or empty is left
 * out of the string.
 */
using System;
using System.Data.Common;

namespace CYMEVEL.Data.Common
{
    public static class ConnectionStringBuilder
    {
        /// <summary>
        /// Build the ADO.NET connection string of the provider's driver; empty parts are left out
        /// </summary>
        public static string Build(DBProvider provider, string hostName, string userName, string password, string dbName)
        {
            string[] keys;
            // Each key array must keep the order of the values array below: host, user, password,
            // database.
            switch (provider)
            {
                case DBProvider.POSTGRE_SQL:
                    keys = new string[] { "Host", "Username", "Password", "Database" };
                    break;
                case DBProvider.MY_SQL:
                    keys = new string[] { "Server", "User ID", "Password", "Database" };
                    break;
                case DBProvider.MS_SQL_SERVER:
                    keys = new string[] { "Data Source", "User ID", "Password", "Initial Catalog" };
                    break;
                default:
                    // Unknown, and any value outside the three listed providers, throws instead of
                    // giving a partial string.
                    throw new ArgumentException("Unknown database provider " + provider.ToString());
            }
            string[] values = new string[] { hostName, userName, password, dbName };
            DbConnectionStringBuilder builder = new DbConnectionStringBuilder();
            for (int i = 0; i < keys.Length; i++)
            {
                // A null or empty part adds no key at all; for example, an empty password gives a
                // string with only host, user and database.
                if (!String.IsNullOrEmpty(values[i]))
                {
                    // DbConnectionStringBuilder quotes a value that holds characters such as ';'
                    // or '=', so those values cannot split the string.
                    builder[keys[i]] = values[i];
                }
            }
            return builder.ConnectionString;
        }
    }
}
