using System;
using System.IO.Compression;

namespace Common
{
    public class ZipClass
    {
        /// <summary>
        /// Extracts the zip file into the folder; false when it fails.
        /// </summary>
        public static bool UnZip(string zipPath, string folder)
        {
            try
            {
                ZipFile.ExtractToDirectory(zipPath, folder);
                return true;
            }
            catch (Exception ex)
            {
                PublicClass.log("解压失败：" + ex.Message);
                return false;
            }
        }
    }
}
