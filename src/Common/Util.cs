/*
 * The log, a folder's .imgacc sync list and the folder's redirect. A sync list holds the names of
 * the folder's synced images, and beside each name an entry "name|time" with the write time it was
 * synced at. The .imgacc file is the bucket name on its first line, then the entries, one a line.
 */
using ImageCloudService;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Common
{
    public class Util
    {
        public static void log(string msg)
        {
            PublicClass.log(msg);
        }

        /// <summary>
        /// Reads a .imgacc file; empty when it is missing or was saved for another bucket.
        /// </summary>
        public static List<string> getfolderInfo(string path, string bucket)
        {
            if (!File.Exists(path)) return new List<string>();
            string[] lines = File.ReadAllLines(path, Encoding.UTF8);
            if (lines.Length == 0 || lines[0] != bucket) return new List<string>();
            return lines.Skip(1).ToList();
        }

        public static void flushInfo(List<string> list, string path, string bucket, object lockObject)
        {
            lock (lockObject)
            {
                try
                {
                    File.WriteAllLines(path, new[] { bucket }.Concat(list), Encoding.UTF8);
                }
                catch (Exception ex)
                {
                    log("保存同步信息失败：" + path + "," + ex.Message);
                }
            }
        }

        /// <summary>
        /// Lists the name with this write time, in place of any time it had.
        /// </summary>
        public static void add(List<string> list, string name, string time, object lockObject)
        {
            lock (lockObject)
            {
                remove(list, name, lockObject);
                list.Add(name);
                list.Add(name + "|" + time);
            }
        }

        public static void remove(List<string> list, string name, object lockObject)
        {
            lock (lockObject)
            {
                list.RemoveAll(item => item == name || item.StartsWith(name + "|"));
            }
        }

        public static bool ishavesync(List<string> list, string name, string time)
        {
            return list.Contains(name + "|" + time);
        }

        /// <summary>
        /// Writes the watched folder's .htaccess, which redirects its images to http://host/ with
        /// their path relative to ImagePath.
        /// </summary>
        public static void setRedirect(ConfEnty conf, string host)
        {
            string folder = Path.Combine(conf.ImagePath, conf.wPath);
            File.WriteAllText(Path.Combine(folder, ".htaccess"), string.Format(
                "RewriteEngine on\r\nRewriteRule ^(.*\\.(?:{0}))$ http://{1}/{2}$1 [NC,R=302,L]\r\n", Default.ETCS, host, cloudPath(conf)));
        }

        /// <summary>
        /// A name relative to the watched folder as the store names it: forward slashes, under wPath.
        /// </summary>
        public static string cloudPath(ConfEnty conf, string name = "")
        {
            return (string.IsNullOrEmpty(conf.wPath) ? "" : conf.wPath.Replace("\\", "/").Trim('/') + "/") + name.Replace(@"\", "/");
        }

        public static void stopRedirect(string folder)
        {
            File.Delete(Path.Combine(folder, ".htaccess"));
        }
    }
}
