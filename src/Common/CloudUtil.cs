/*
 * Client of the cloud image store at Default.HOST. Each call but refreshUrl is signed with the
 * account's access key and an HMAC-SHA1 of "METHOD /path" under its secret. Paths are
 * /api/{verb}/{bucket}/{folder}/{name}; a stored file is served at /{bucket}/{folder}/{name}.
 */
using ImageCloudService;
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace Common
{
    public class CloudUtil
    {
        public static bool checkBucket(string ak, string sk, string bucket)
        {
            string answer;
            return send(create("GET", ak, sk, "/api/bucket/" + bucket, null), null, out answer) == 200;
        }

        public static bool createBucket(string ak, string sk, string bucket)
        {
            string answer;
            return send(create("PUT", ak, sk, "/api/bucket/" + bucket, null), null, out answer) == 200;
        }

        public static bool createFolder(string ak, string sk, string bucket, string folderPath, string parentPath)
        {
            string answer;
            return send(create("PUT", ak, sk, "/api/folder/" + bucket + "/" + folderPath, null), null, out answer) == 200;
        }

        /// <summary>
        /// 0 when stored, 999 when the store is full, else the HTTP status (-1 when there is none)
        /// with the store's answer in msg.
        /// </summary>
        public static int uploadFile(string ak, string sk, string bucket, string localPath, string fileName, string folderPath, out string msg)
        {
            int status = send(create("PUT", ak, sk, "/api/file/" + bucket + "/" + join(folderPath, fileName), null), File.ReadAllBytes(localPath), out msg);
            if (status == 200) return 0;
            if (status == 507) return 999;
            return status == 0 ? -1 : status;
        }

        /// <summary>
        /// Renames the file or folder oldName in folderPath to newName.
        /// </summary>
        public static bool fileRename(string ak, string sk, string bucket, string folderPath, string oldName, string newName)
        {
            string answer;
            return send(create("POST", ak, sk, "/api/rename/" + bucket + "/" + join(folderPath, oldName), "?to=" + Uri.EscapeDataString(newName)), null, out answer) == 200;
        }

        /// <summary>
        /// The bucket's bound domain, or null when it has none.
        /// </summary>
        public static string getBoundDomain(string ak, string sk, string bucket)
        {
            string answer;
            return send(create("GET", ak, sk, "/api/domain/" + bucket, null), null, out answer) == 200 ? answer : null;
        }

        public static string refreshUrl(string url)
        {
            string answer;
            send(create("POST", null, null, "/api/refresh", null), Encoding.UTF8.GetBytes(url), out answer);
            return answer;
        }

        /// <summary>
        /// Creates a bucket named from the first name's letters and digits and a random part:
        /// "1|bucket", or "0|reason".
        /// </summary>
        public static string randomNameWithCreate(string ak, string sk, string[] names)
        {
            string prefix = new string((names.FirstOrDefault() ?? "").ToLower().Where(c => (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9')).ToArray());
            string bucket = prefix + Guid.NewGuid().ToString("N").Substring(0, 8);
            if (createBucket(ak, sk, bucket)) return "1|" + bucket;
            return "0|创建存储空间失败";
        }

        /// <summary>
        /// folderPath/name, or name alone when there is no folder.
        /// </summary>
        public static string join(string folderPath, string name)
        {
            return string.IsNullOrEmpty(folderPath) ? name : folderPath + "/" + name;
        }

        private static HttpWebRequest create(string method, string ak, string sk, string path, string query)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(Default.HOST + string.Join("/", path.Split('/').Select(Uri.EscapeDataString)) + query);
            request.Method = method;
            if (ak != null)
            {
                using (HMACSHA1 hmac = new HMACSHA1(Encoding.UTF8.GetBytes(sk)))
                {
                    request.Headers["Authorization"] = ak + ":" + Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(method + " " + path)));
                }
            }
            return request;
        }

        /// <summary>
        /// Sends the request and returns the HTTP status with the answer's text, or 0 with the
        /// error when no answer came.
        /// </summary>
        private static int send(HttpWebRequest request, byte[] body, out string answer)
        {
            try
            {
                if (request.Method != "GET")
                {
                    body = body ?? new byte[0];
                    request.ContentLength = body.Length;
                    using (Stream stream = request.GetRequestStream())
                    {
                        stream.Write(body, 0, body.Length);
                    }
                }
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                {
                    return read(response, out answer);
                }
            }
            catch (WebException ex) when (ex.Response != null)
            {
                return read((HttpWebResponse)ex.Response, out answer);
            }
            catch (Exception ex)
            {
                answer = ex.Message;
                return 0;
            }
        }

        private static int read(HttpWebResponse response, out string answer)
        {
            using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
            {
                answer = reader.ReadToEnd();
            }
            return (int)response.StatusCode;
        }
    }
}
