/*
 * Names the supported database providers; Unknown is the zero value, which unrecognized
 * connections and failed parses come back as.
 */
namespace CYMEVEL.Data.Common
{
    public enum DBProvider
    {
        Unknown = 0,
        MY_SQL,
        MS_SQL_SERVER,
        POSTGRE_SQL
    }
}
