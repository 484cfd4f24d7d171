/*
 * Maps t_site rows to T_Site and runs updates through DbHelper; every query selects the same six
 * columns, in the order map reads them by index.
 */
using Model;
using System.Collections.Generic;
using System.Data;

namespace DAL
{
    public static class SiteDAL
    {
        private const string SELECT = "SELECT id, sitepath, bucketname, wpath, isicc, iccs FROM t_site";

        private static T_Site map(IDataRecord r)
        {
            // Text columns use "as string", so a NULL column, which arrives as DBNull, becomes
            // null instead of throwing; id can't be NULL, since GetInt32 throws on it.
            return new T_Site
            {
                id = r.GetInt32(0),
                sitepath = r[1] as string,
                bucketname = r[2] as string,
                wpath = r[3] as string,
                isicc = r[4] as string,
                iccs = r[5] as string
            };
        }

        public static List<T_Site> GetList()
        {
            return DbHelper.Query(SELECT + " ORDER BY id", map);
        }

        public static List<T_Site> GetBySitePath(string sitePath)
        {
            return DbHelper.Query(SELECT + " WHERE sitepath = @p0 ORDER BY id", map, sitePath);
        }

        public static int UpdateIccs(string sitePath, string iccs)
        {
            // Arguments go sitePath then iccs, so @p0 is the path in WHERE and @p1 the new text.
            return DbHelper.Execute("UPDATE t_site SET iccs = @p1 WHERE sitepath = @p0", sitePath, iccs);
        }

        public static int Update(T_Site site)
        {
            return DbHelper.Execute("UPDATE t_site SET sitepath = @p1, bucketname = @p2, wpath = @p3, isicc = @p4, iccs = @p5 WHERE id = @p0",
                site.id, site.sitepath, site.bucketname, site.wpath, site.isicc, site.iccs);
        }
    }
}
