using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace ValneRio.Utils
{
    /// <summary>
    /// Success only for status 200. After an exception status_code stays 0 and error holds the
    /// message.
    /// </summary>
    public class ResponseInfo
    {
        public int status_code = 0;

        public object result = null;

        public string error = "";

        public bool Success { get { return status_code == 200; } }
    }

    public class HttpRequest
    {
        private static string _sign = "YOUR_SIGN_SECRET";

        /// <summary>
        /// Request timeout in milliseconds (10 s).
        /// </summary>
        private static int _timeout = 10000;

        public static string SoftSign
        {
            get { return _sign; }
        }

        public static Task<ResponseInfo> GetAsync(string url, Dictionary<string, string> requestParams)
        {
            return Task.Factory.StartNew(() =>
            {
                return Get(url, requestParams);
            });
        }

        public static Task<ResponseInfo> PostAsync(string url, Dictionary<string, string> requestParams, 
            object requestBody, bool encrypt)
        {
            // Runs the blocking Post on a pool task; request and response failures end up in the
            // result's error instead of faulting the task.
            return Task.Factory.StartNew(() =>
            {
                return Post(url, requestParams, requestBody, encrypt);
            });
        }

        /// <summary>
        /// Keys and values are joined as given. A null or empty dictionary adds nothing, e.g. {a:1,
        /// b:2} gives "?a=1&amp;b=2".
        /// </summary>
        private static string GetRequestParams(Dictionary<string, string> requestParams)
        {
            string strGetParams = "";

            if (requestParams != null && requestParams.Count > 0)
            {
                strGetParams += "?";
                int index = 0;
                foreach (var kvp in requestParams)
                {
                    strGetParams += index > 0 ? "&" : "";
                    strGetParams += string.Format("{0}={1}", kvp.Key, kvp.Value);
                    ++index;
                }
            }

            return strGetParams;
        }

        public static ResponseInfo Get(string url, Dictionary<string, string> requestParams)
        {
            url += GetRequestParams(requestParams);

            ResponseInfo responseInfo = new ResponseInfo();
            try
            {
                var req = (HttpWebRequest)WebRequest.Create(url);
                req.Method = "GET";
                req.Timeout = _timeout;
                using (var httpResponse = (HttpWebResponse)req.GetResponse())
                {
                    var reader = new StreamReader(httpResponse.GetResponseStream(), Encoding.UTF8);
                    string body = reader.ReadToEnd();

                    httpResponse.Close();
                    responseInfo.status_code = (int)httpResponse.StatusCode;
                    responseInfo.result = JsonConvert.DeserializeObject(body);
                }
            }
            catch (Exception e)
            {
                responseInfo.error = e.Message;
            }

            return responseInfo;
        }

        public static ResponseInfo Post(string url, Dictionary<string, string> requestParams, 
            object requestBody, bool encrypt)
        {
            url += GetRequestParams(requestParams);
            
            string content;
            string contentType = "application/json; charset=utf-8";

            // The JSON is Base64-encoded and wrapped as {sign, data}, where sign is hashed from
            // that Base64 text.
            if (encrypt == true)
            {
                string strData = EncryptHelper.Base64Encode(JsonConvert.SerializeObject(requestBody));
                var requestJsonObj = new Dictionary<string, string>();
                requestJsonObj["sign"] = GetBodySign(strData);
                requestJsonObj["data"] = strData;
                requestBody = requestJsonObj;
            }

            content = JsonConvert.SerializeObject(requestBody);
            ResponseInfo responseInfo = new ResponseInfo();
            try
            {
                var req = (HttpWebRequest)WebRequest.Create(url);
                // Posts go through the system proxy settings.
                req.Proxy = WebRequest.GetSystemWebProxy();
                req.ContentType = contentType;
                req.Method = "POST";
                req.Timeout = _timeout;

                var buf = Encoding.UTF8.GetBytes(content);
                // Length is the UTF-8 byte count, not the string length.
                req.ContentLength = buf.Length;

                var reqstream = req.GetRequestStream();
                reqstream.Write(buf, 0, buf.Length);
                reqstream.Close();

                using (var httpResponse = (HttpWebResponse)req.GetResponse())
                {
                    var reader = new StreamReader(httpResponse.GetResponseStream(), Encoding.UTF8);
                    string body = reader.ReadToEnd();
                    httpResponse.Close();

                    responseInfo.status_code = (int)httpResponse.StatusCode;
                    responseInfo.result = JsonConvert.DeserializeObject(body);
                }
            }
            catch (Exception e)
            {
                responseInfo.error = e.Message;
            }

            return responseInfo;
        }

        /// <summary>
        /// Upper-case hex SHA-256 of the secret, the body and the secret again.
        /// </summary>
        private static string GetBodySign(string requestBody)
        {
            return EncryptHelper.SHA256Hash(_sign + requestBody + _sign);
        }

        public static bool VerifySign(string data, string sign)
        {
            // The computed hash is lower-cased before comparing, so sign must be lower-case hex to
            // match.
            return EncryptHelper.SHA256Hash(_sign + data + _sign).ToLower() == sign;
        }
    }
}
