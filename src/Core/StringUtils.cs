using System;
using System.Text;
using System.Text.RegularExpressions;

namespace EvbeZo.Core
{
    internal static class StringUtils
    {
        /// <summary>
        /// An org id becomes part of a host name, so it must be letters and digits only.
        /// </summary>
        internal static bool validateOrgId(string orgID)
        {
            return orgID != null && Regex.IsMatch(orgID, "^[A-Za-z0-9]+$");
        }

        /// <summary>
        /// Keeps letters, digits, '-' and '_'. An id with nothing left becomes a new random one.
        /// </summary>
        internal static string sanitizeSessionID(string sessionID)
        {
            string clean = sessionID == null ? "" : Regex.Replace(sessionID, "[^A-Za-z0-9_-]", "");
            return clean.Length == 0 ? Guid.NewGuid().ToString("N") : clean;
        }

        internal static string MD5(string s)
        {
            using (var md5 = System.Security.Cryptography.MD5.Create())
            {
                return Hex(md5.ComputeHash(Encoding.UTF8.GetBytes(s)));
            }
        }

        internal static string SHA1(string s)
        {
            using (var sha1 = System.Security.Cryptography.SHA1.Create())
            {
                return Hex(sha1.ComputeHash(Encoding.UTF8.GetBytes(s)));
            }
        }

        /// <summary>
        /// XORs each UTF-8 byte of data with the key's bytes in turn, as lowercase hex.
        /// </summary>
        internal static string Xor(string data, string key)
        {
            byte[] d = Encoding.UTF8.GetBytes(data);
            byte[] k = Encoding.UTF8.GetBytes(key);
            for (int i = 0; i < d.Length; i++)
            {
                d[i] ^= k[i % k.Length];
            }
            return Hex(d);
        }

        internal static string Hex(byte[] bytes)
        {
            var sb = new StringBuilder(bytes.Length * 2);
            foreach (byte b in bytes)
            {
                sb.Append(b.ToString("x2"));
            }
            return sb.ToString();
        }
    }
}
