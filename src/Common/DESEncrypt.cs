/*
 * DES (CBC, PKCS7) with the first eight characters of the key as key and IV; the cipher text is kept
 * as Base64. statistical.xml holds its values in this form.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace Common
{
    public class DESEncrypt
    {
        public static string Encrypt(string text, string key)
        {
            byte[] data = Encoding.UTF8.GetBytes(text);
            using (ICryptoTransform t = create(key).CreateEncryptor())
            {
                return Convert.ToBase64String(t.TransformFinalBlock(data, 0, data.Length));
            }
        }

        public static string Decrypt(string text, string key)
        {
            byte[] data = Convert.FromBase64String(text);
            using (ICryptoTransform t = create(key).CreateDecryptor())
            {
                return Encoding.UTF8.GetString(t.TransformFinalBlock(data, 0, data.Length));
            }
        }

        private static DES create(string key)
        {
            DES des = DES.Create();
            des.Key = des.IV = Encoding.ASCII.GetBytes(key.Substring(0, 8));
            return des;
        }
    }
}
