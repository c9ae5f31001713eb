/*
 * Keeps the value of the 'w' key from the server's configuration reply. IsUsable is true only when
 * that value is not empty.
 */
using System;
using System.Net;

namespace EvbeZo.Core
{
    /// <summary>
    /// Configuration sent by the fingerprint server: URL-encoded key=value pairs joined by '&amp;'.
    /// </summary>
    internal class TDConfiguration
    {
        internal string W { get; private set; }

        internal void ParseConfig(string response)
        {
            // W is cleared first so that a reply without 'w' does not leave an earlier value in
            // place.
            W = null;
            foreach (string pair in (response ?? "").Split('&'))
            {
                string[] kv = pair.Split(new[] { '=' }, 2);
                if (kv.Length == 2 && WebUtility.UrlDecode(kv[0]) == "w")
                {
                    W = WebUtility.UrlDecode(kv[1]);
                }
            }
        }

        internal bool IsUsable()
        {
            return !String.IsNullOrEmpty(W);
        }
    }
}
