/*
 * Looks up one T_SystemSet row by id through SystemSetDAL, and gives null when no row matches.
 */
using DAL;
using Model;

namespace BLL
{
    public class BLLSystemSetClass
    {
        public static T_SystemSet GetEntityByID(string id)
        {
            return SystemSetDAL.GetByID(id);
        }
    }
}
