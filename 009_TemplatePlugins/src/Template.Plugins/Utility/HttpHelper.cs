/*
 * Sends a form as a URL-encoded POST with WebClient and reads the reply as text, then as an int or
 * a bool. A reply that does not parse falls back to the caller's default. Network and HTTP errors
 * from UploadValues are not caught, so they reach the caller of either public method.
 */
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Net;
using System.Text;

namespace velnera.common.Utility
{
    /// <summary>
    /// 以表单方式调用 Web 接口
    /// </summary>
    public static class HttpHelper
    {
        /// <summary>
        /// POST 表单，把应答读为整数；应答不能解析时返回默认值，调用失败时抛出异常
        /// </summary>
        public static int PostResponseInt(string url, Dictionary<string, string> form, int defaultValue)
        {
            int value;
            // The reply is already trimmed by Post, so "42\r\n" gives 42; "abc", "4.5" or an empty
            // body give defaultValue.
            return int.TryParse(Post(url, form), out value) ? value : defaultValue;
        }

        /// <summary>
        /// POST 表单，把应答读为布尔值；应答不能解析时返回默认值，调用失败时抛出异常
        /// </summary>
        public static bool PostResponseBool(string url, Dictionary<string, string> form, bool defaultValue)
        {
            bool value;
            // bool.TryParse accepts "true" or "False" in any case but not "1" or "yes", which give
            // defaultValue.
            return bool.TryParse(Post(url, form), out value) ? value : defaultValue;
        }

        private static string Post(string url, Dictionary<string, string> form)
        {
            var values = new NameValueCollection();
            // A null form throws here, before any request is sent.
            foreach (var pair in form)
            {
                values.Add(pair.Key, pair.Value);
            }
            using (var client = new WebClient())
            {
                // The reply bytes are always decoded as UTF-8, whatever charset the server
                // declares. Trim drops a trailing newline that would otherwise make the parse
                // fail.
                return Encoding.UTF8.GetString(client.UploadValues(url, "POST", values)).Trim();
            }
        }
    }
}
