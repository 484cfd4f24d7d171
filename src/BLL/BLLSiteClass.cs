/*
 * Passes site reads and updates straight to SiteDAL and returns its results unchanged: lists of
 * T_Site for reads, and the number of rows changed for updates.
 */
using DAL;
using Model;
using System.Collections.Generic;

namespace BLL
{
    public class BLLSiteClass
    {
        public static List<T_Site> GetSiteList()
        {
            return SiteDAL.GetList();
        }

        public static List<T_Site> GetSiteBySitePath(string sitePath)
        {
            // Matches sitepath by equality, so the list may hold several sites or none.
            return SiteDAL.GetBySitePath(sitePath);
        }

        /// <summary>
        /// Sets the status text of the sites with this image root.
        /// </summary>
        public static int ModifySiteBySitePath(string sitePath, string iccs)
        {
            return SiteDAL.UpdateIccs(sitePath, iccs);
        }

        public static int ModifySite(T_Site site)
        {
            return SiteDAL.Update(site);
        }
    }
}
