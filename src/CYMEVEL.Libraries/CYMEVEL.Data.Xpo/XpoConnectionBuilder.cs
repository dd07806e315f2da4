/*
 * Turns an XPO connection string into an already opened ADO.NET connection. It splits the string
 * on ';' and removes the first segment that starts with "XpoProvider=" (case-insensitive). It
 * joins the remaining segments back into a plain provider connection string. It then creates and
 * opens the connection type that DBProviderTypeRegistry maps to that provider name.
 */
using System;
using System.Collections.Generic;
using System.Data;
using CYMEVEL.Data.Common;

namespace CYMEVEL.Data.Xpo
{
    public class XpoConnectionBuilder
    {
        static XpoConnectionBuilder()
        {
        }
        public static IDbConnection GetDbConnection(string xpoConnectionString)
        {
            if (String.IsNullOrEmpty(xpoConnectionString))
                throw new ArgumentException("XPO connection string is null or empty");
            List<string> keys = new List<string>(xpoConnectionString.Split(';'));

            // Extract XpoProvider
            var xpoProviderPfx = "XpoProvider=";
            int xpoIdx = keys.FindIndex((i) => { return i.StartsWith(xpoProviderPfx, StringComparison.CurrentCultureIgnoreCase); });
            if (xpoIdx == -1)
                throw new Exception("Cannot find XPO provider");
            string xpoProvider = keys[xpoIdx].Substring(xpoProviderPfx.Length);
            keys.RemoveAt(xpoIdx);

            // For example, "XpoProvider=MY_SQL;Server=h;Database=d" becomes "Server=h;Database=d",
            // which is what the connection type's constructor receives.
            string connString = String.Join(";", keys.ToArray());

            IDbConnection conn = (IDbConnection)Activator.CreateInstance(DBProviderTypeRegistry.GetDBConnectionType(xpoProvider), connString);

            conn.Open();

            return conn;
        }
    }
}
