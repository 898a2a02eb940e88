/*
 * Converts text to and from Base64 through UTF-8 bytes, so any Unicode string round-trips; Decode
 * throws FormatException when its input is not valid Base64.
 */
using System;
using System.Text;

namespace windowsAppProcedureCore.util
{
    class Base64Encoding
    {
        // 编码字符串
        public static string Encode(string data)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(data);
            return Convert.ToBase64String(bytes);
        }

        // 解码字符串
        public static string Decode(string base64EncodedData)
        {
            byte[] bytes = Convert.FromBase64String(base64EncodedData);
            return Encoding.UTF8.GetString(bytes);
        }
    }
}
