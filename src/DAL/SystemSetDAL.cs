/*
 * Reads one t_systemset row by id; FirstOrDefault gives null when none matches, and NULL columns
 * become null strings.
 */
using Model;
using System.Linq;

namespace DAL
{
    public static class SystemSetDAL
    {
        public static T_SystemSet GetByID(string id)
        {
            return DbHelper.Query("SELECT id, sys_access, sys_secret, clouduname FROM t_systemset WHERE id = @p0",
                r => new T_SystemSet { id = r[0] as string, sys_access = r[1] as string, sys_secret = r[2] as string, clouduname = r[3] as string },
                id).FirstOrDefault();
        }
    }
}
