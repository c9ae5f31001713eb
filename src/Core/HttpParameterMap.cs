using System;
using System.Collections.Generic;
using System.Net;
using System.Text;

namespace EvbeZo.Core
{
    /// <summary>
    /// Request parameters in the order they were added.
    /// </summary>
    internal class HttpParameterMap
    {
        /// <summary>
        /// Longest value kept for a free-text parameter (URLs, names, custom attributes).
        /// </summary>
        internal const int MaxFreeTextLength = 255;

        private readonly List<KeyValuePair<string, string>> entries = new List<KeyValuePair<string, string>>();

        internal HttpParameterMap Add(string key, string value)
        {
            entries.Add(new KeyValuePair<string, string>(key, value));
            return this;
        }

        /// <summary>
        /// freeText marks a value that its source may make arbitrarily long: it is cut to
        /// MaxFreeTextLength characters.
        /// </summary>
        internal HttpParameterMap Add(string key, string value, bool freeText)
        {
            if (freeText && value != null && value.Length > MaxFreeTextLength)
            {
                value = value.Substring(0, MaxFreeTextLength);
            }
            return Add(key, value);
        }

        internal string GetUrlEncodedParamString()
        {
            var sb = new StringBuilder();
            foreach (var e in entries)
            {
                if (sb.Length > 0)
                {
                    sb.Append('&');
                }
                sb.Append(WebUtility.UrlEncode(e.Key)).Append('=').Append(WebUtility.UrlEncode(e.Value ?? ""));
            }
            return sb.ToString();
        }
    }
}
