/*
 * Keeps a portal session over HttpWebRequest. GetCookies reads a response's Set-Cookie header into
 * a name-to-value map, and once that map is assigned to Cookies, HttpGet sends it back as a Cookie
 * header on each GET. The map is joined as name=value pairs split by '&'; HttpGet rewrites that to
 * '; ' for the header, and the public ObterCookies hands it out as is. GetPostDataString joins
 * form fields by the same rule into UTF-8 bytes for a POST body, and Conn sets the user agent and
 * timeout that HttpGet applies before sending.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Text;
using NSoup.Helper;
using NSoup.Parse;

namespace ModuloSeguranca.Generic
{
    /// <summary>
    /// HTTP helpers shared by the portal clients: the session cookies kept between requests, a GET
    /// that sends them, and the form body of a POST.
    /// </summary>
    public class GenericConnection
    {
        protected const string PARAMETER_SEPARATOR = "&";
        protected const string NAME_VALUE_SEPARATOR = "=";

        protected IDictionary<string, string> Cookies;

        protected string ObterCookies(IDictionary<string, string> dictionaryCookies)
        {
            string cookies = "";

            foreach (KeyValuePair<string, string> cookie in dictionaryCookies)
            {
                // The separator goes only between pairs: {A=1, B=2} gives "A=1&B=2", one pair
                // gives "A=1", and an empty map gives an empty string.
                if (!cookies.Equals(""))
                {
                    cookies += PARAMETER_SEPARATOR;
                }

                cookies += cookie.Key;
                cookies += NAME_VALUE_SEPARATOR;
                cookies += cookie.Value;
            }

            return cookies;
        }

        /// <summary>
        /// Get the cookies from web response headers into our connection cookie store.
        /// </summary>
        protected IDictionary<string, string> GetCookies(WebHeaderCollection resHeaders)
        {
            // Sorted by name, so the joined cookie string comes out in key order, and a name seen
            // twice keeps its last value.
            IDictionary<string, string> cookies = new SortedDictionary<string, string>();

            foreach (string name in resHeaders.Keys)
            {
                if (string.IsNullOrWhiteSpace(name))
                { // http/1.1 line
                    continue;
                }

                var value = resHeaders[name];
                if (name.Equals("Set-Cookie", StringComparison.InvariantCultureIgnoreCase))
                {
                    // Splitting on both ';' and ',' makes each attribute and each separate cookie
                    // its own piece: "SID=abc; Path=/, LANG=pt" gives "SID=abc", " Path=/" and "
                    // LANG=pt".
                    string[] values = resHeaders["Set-Cookie"].Split(';', ',');
                    foreach (string cookie in values)
                    {
                        if (string.IsNullOrWhiteSpace(cookie))
                        {
                            continue;
                        }
                        TokenQueue cd = new TokenQueue(cookie);
                        // ChompTo takes the name up to '=', and ConsumeTo takes the rest of the
                        // piece, since the split already removed every ';'. A piece with no '=',
                        // such as "HttpOnly", becomes a name with an empty value.
                        string cookieName = cd.ChompTo("=").Trim();
                        string cookieVal = cd.ConsumeTo(";").Trim();
                        if (cookieVal == null)
                        {
                            cookieVal = string.Empty;
                        }
                        // ignores path, date, domain, secure et al.
                        // name not blank, value not null
                        if (StringUtil.In(cookieName.ToLowerInvariant(), "domain", "path", "expires", "max-age", "secure", "httponly"))
                        {
                            // Attribute names are compared in lower case, so "Path=/" or
                            // "HttpOnly" never enter the map.
                            continue;
                        }
                        if (!string.IsNullOrEmpty(cookieName))
                        {
                            cookies[cookieName] = cookieVal;
                        }
                    }

                }
            }

            return cookies;

        }

        protected HttpWebResponse HttpGet(string url)
        {
            var request = (HttpWebRequest)WebRequest.Create(url);

            request.Method = "GET";

            // Until Cookies is assigned, the request goes out with no Cookie header.
            if (Cookies != null)
            {
                var cookies = ObterCookies(Cookies);
                // "A=1&B=2" becomes "A=1; B=2", the form the Cookie header expects.
                request.Headers.Add(HttpRequestHeader.Cookie, cookies.Replace(PARAMETER_SEPARATOR, "; "));
            }

            Conn(request);
            // The caller owns the returned response and must dispose it; GetResponse throws
            // WebException for error status codes.
            return (HttpWebResponse)request.GetResponse();
        }

        protected byte[] GetPostDataString(IDictionary<string, string> formData)
        {
            var sb = new StringBuilder();

            foreach (var kvp in formData)
            {
                var encodedKey = Encode(kvp.Key);
                var value = kvp.Value;
                // A null value still sends its key: {x: null} gives "x=".
                var encodedValue = value != null ? Encode(value) : "";

                if (sb.Length > 0)
                {
                    sb.Append("&");
                }
                sb.Append(encodedKey);
                sb.Append("=");
                sb.Append(encodedValue);
            }

            return Encoding.UTF8.GetBytes(sb.ToString());
        }

        private string Encode(string value)
        {
            return Encoding.UTF8.GetString(Encoding.UTF8.GetBytes(value));
        }

        protected void Conn(HttpWebRequest connection)
        {
            const string userAgent = "Mozilla/5.0 (Windows NT 6.3; Win64; x64) AppleWebKit/537.36 (KHTML, like Gecko) Chrome/59.0.3071.115 Safari/537.36";

            connection.UserAgent = userAgent;
            // Timeout is in milliseconds, so 36,000,000 ms is 10 hours.
            connection.Timeout = 36000000;
        }

        /// <summary>
        /// The portal session's cookies in the "A=1&amp;B=2" form, for a caller that continues
        /// the session itself.
        /// </summary>
        public string ObterCookies()
        {
            return ObterCookies(Cookies);
        }
    }
}
