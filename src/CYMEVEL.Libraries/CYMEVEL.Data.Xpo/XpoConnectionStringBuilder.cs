/*
 * Builds and reads XPO connection strings, which are a provider connection string prefixed by an
 * "XpoProvider=<DBProvider name>;" segment. The DataSource overload resolves credentials and
 * passes the fields on to the field-based overload. That overload gets the provider string from
 * ConnectionStringBuilder and adds the prefix. GetXpoProvider reads the prefix back, and
 * IsXpoConnectionString is true when that yields a non-empty value.
 */
using System;
using System.Collections.Generic;
using CYMEVEL.Data.Common;

namespace CYMEVEL.Data.Xpo
{
    public static class XpoConnectionStringBuilder
    {

        public static string Build(DataSource ds, bool useAdminCredentials = false)
        {
            // The credential can be null, and the null-conditional accesses then pass null user
            // name and password to the field-based overload.
            var nc = ds.GetCredential(useAdminCredentials);
            if (!ds.Provider.HasValue)
                throw new ArgumentException("DataSource provider is empty");
            return Build(ds.Provider.Value, ds.HostName, nc?.UserName, nc?.Password, ds.DatabaseName);
        }
        public static string Build(DBProvider providerName, string connectionString = null)
        {
            // The prefix uses the enum member name, e.g. DBProvider.MY_SQL gives
            // "XpoProvider=MY_SQL;". A null connectionString concatenates as empty, leaving just
            // the prefix.
            connectionString = "XpoProvider=" + providerName.ToString() + ";" + connectionString;
            return connectionString;
        }
        public static string Build (DBProvider providerName, string hostName = null, string userName = null, string password = null, string dbName = null)
        {
            var connStr = ConnectionStringBuilder.Build(providerName, hostName, userName, password, dbName);
            connStr = Build(providerName, connStr);
            return connStr;
        }
        public static string GetXpoProvider(string xpoConnectionString, bool throwError = false)
        {
            List<string> keys = new List<string>(xpoConnectionString.Split(';'));

            // Extract XpoProvider
            var xpoProviderPfx = "XpoProvider=";
            // Only the first matching segment counts. Prefix matching ignores case, so
            // "xpoprovider=MY_SQL" is found too.
            int xpoIdx = keys.FindIndex((i) => { return i.StartsWith(xpoProviderPfx, StringComparison.CurrentCultureIgnoreCase); });
            // With no segment found, the method throws only when throwError is set and otherwise
            // returns null.
            if (xpoIdx == -1 & throwError)
                throw new Exception("Cannot find XPO provider");
            if (xpoIdx == -1)
                return null;
            string xpoProvider = keys[xpoIdx].Substring(xpoProviderPfx.Length);

            return xpoProvider;

        }
        public static bool IsXpoConnectionString(string connectionString)
        {
            bool rv = false;
            // Called without throwError, so a string lacking the prefix yields false rather than
            // an exception.
            if (!String.IsNullOrEmpty(GetXpoProvider(connectionString))) rv = true;
            return rv;
        }
    }
}
