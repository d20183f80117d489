using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace ValneRio.Utils
{
    class EncryptHelper
    {
        /// <summary>
        /// Returns null for null or empty input. The key is the UTF-8 bytes of key, so it must be
        /// 16, 24 or 32 bytes long or setting Key throws. The output is Base64.
        /// </summary>
        public static string AesEncrypt(string str, string key)
        {
            if (string.IsNullOrEmpty(str)) return null;
            Byte[] toEncryptArray = Encoding.UTF8.GetBytes(str);

            RijndaelManaged rm = new RijndaelManaged
            {
                Key = Encoding.UTF8.GetBytes(key),
                Mode = CipherMode.ECB,
                Padding = PaddingMode.PKCS7
            };

            ICryptoTransform cTransform = rm.CreateEncryptor();
            Byte[] resultArray = cTransform.TransformFinalBlock(toEncryptArray, 0, toEncryptArray.Length);

            return Convert.ToBase64String(resultArray, 0, resultArray.Length);
        }

        /// <summary>
        /// Reverses AesEncrypt with the same key rules. It throws on input that is not Base64 or
        /// whose padding does not check out.
        /// </summary>
        public static string AesDecrypt(string str, string key)
        {
            if (string.IsNullOrEmpty(str)) return null;
            Byte[] toEncryptArray = Convert.FromBase64String(str);

            RijndaelManaged rm = new RijndaelManaged
            {
                Key = Encoding.UTF8.GetBytes(key),
                Mode = CipherMode.ECB,
                Padding = PaddingMode.PKCS7
            };

            ICryptoTransform cTransform = rm.CreateDecryptor();
            Byte[] resultArray = cTransform.TransformFinalBlock(toEncryptArray, 0, toEncryptArray.Length);

            return Encoding.UTF8.GetString(resultArray);
        }

        /// <summary>
        /// Base64 of the string's bytes in the given encoding; returns source unchanged if the
        /// conversion throws.
        /// </summary>
        public static string Base64Encode(Encoding encodeType, string source)
        {
            string encode = string.Empty;
            byte[] bytes = encodeType.GetBytes(source);
            try
            {
                encode = Convert.ToBase64String(bytes);
            }
            catch
            {
                encode = source;
            }
            return encode;
        }

        public static string Base64Encode(string source)
        {
            return Base64Encode(Encoding.UTF8, source);
        }

        /// <summary>  
        /// Base64解密  
        /// </summary>  
        public static string Base64Decode(string result)
        {
            return Base64Decode(Encoding.UTF8, result);
        }

        /// <summary>  
        /// Base64解密采用的编码方式  
        /// </summary>  
        /// <param name="encodeType">编码方式。
        /// 比如UTF8、Unicode,ASCII等</param>  
        /// <param name="result">待解密的密文</param>  
        /// <returns>解密后的字符串</returns>    
        public static string Base64Decode(Encoding encodeType, string result)
        {
            string decode = string.Empty;
            byte[] bytes = Convert.FromBase64String(result);
            try
            {
                decode = encodeType.GetString(bytes);
            }
            catch
            {
                decode = result;
            }
            return decode;
        }

        /// <summary>  
        /// 计算字符串的SHA256哈希值  
        /// </summary>  
        public static string SHA256Hash(string data)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(data);
            byte[] hash = SHA256.Create().ComputeHash(bytes);

            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < hash.Length; i++)
            {
                sb.Append(hash[i].ToString("X2"));
            }
            return sb.ToString();
        }

        //返回小写字符串
        public static string GetMD5String(string str)
        {
            var md5 = MD5.Create();
            byte[] bytes = Encoding.UTF8.GetBytes(str);
            return GetbyteToString(md5.ComputeHash(bytes));
        }

        public static string GetMD5String(string str, HashAlgorithm hash)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(str);
            return GetbyteToString(hash.ComputeHash(bytes));
        }

        /// <summary>
        /// Returns an empty string when the file does not exist.
        /// </summary>
        public static string GetMD5FromFile(string path)
        {
            var md5 = MD5.Create();
            if (!File.Exists(path))
                return "";
            using (var file = File.OpenRead(path))
            {
                byte[] val = md5.ComputeHash(file);
                return GetbyteToString(val);
            }
        }

        /// <summary>
        /// Two lower-case hex digits per byte, e.g. {0x0A, 0xFF} gives "0aff".
        /// </summary>
        private static string GetbyteToString(byte[] data)
        {
            var hex = new StringBuilder();
            for (int i = 0; i < data.Length; i++)
            {
                hex.Append(data[i].ToString("x2"));
            }
            return hex.ToString();
        }
    }
}
