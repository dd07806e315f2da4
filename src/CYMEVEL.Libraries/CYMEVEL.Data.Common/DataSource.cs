using System.Net;

namespace CYMEVEL.Data.Common
{
    /// <summary>
    /// A database server and database with the credentials of its user and of its administrator
    /// </summary>
    public class DataSource
    {
        public DBProvider? Provider { get; set; }
        public string HostName { get; set; }
        public string DatabaseName { get; set; }
        public NetworkCredential Credential { get; set; }
        public NetworkCredential AdminCredential { get; set; }

        public NetworkCredential GetCredential(bool useAdminCredentials)
        {
            return useAdminCredentials ? AdminCredential : Credential;
        }
    }
}
