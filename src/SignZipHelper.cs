/*
 * Signs a zip package in one of two ways. Locally, it writes a config string built from the zip's
 * MD5 and an MD5 signature over that config to a .sign file beside the zip. Remotely, it posts the
 * zip bytes to the service named in UDC_SIGN_URL and returns that service's reply.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;

namespace udc_zip
{
    /// <summary>
    /// zip包签名
    /// </summary>
    public class SignZipHelper
    {
        /// <summary>
        /// 本端签名zip文件，签名信息写入zip包同名的.sign文件
        /// </summary>
        public static string LocalSignZipFile(string zipFilePath, string appId, string appSecret)
        {
            var md5 = Convert.ToHexStringLower(MD5.HashData(File.ReadAllBytes(zipFilePath)));
            var config = Program.GetConfig(md5);
            // The signature is the lowercase hex MD5 of appId, config and appSecret joined with no
            // separator, so changing any of them, or the zip bytes behind config, changes it.
            var sign = Convert.ToHexStringLower(MD5.HashData(Encoding.UTF8.GetBytes(appId + config + appSecret)));
            File.WriteAllText(zipFilePath + ".sign", config + Environment.NewLine + sign);
            return "{\"success\":true,\"sign\":\"" + sign + "\"}";
        }
        /// <summary>
        /// 云端签名zip文件，签名服务地址取自环境变量UDC_SIGN_URL，失败返回空
        /// </summary>
        public static string CloudSignZipFile(string zipFilePath, string appId, string appSecret)
        {
            try
            {
                var url = Environment.GetEnvironmentVariable("UDC_SIGN_URL") + "?appId=" + Uri.EscapeDataString(appId) + "&appSecret=" + Uri.EscapeDataString(appSecret);
                using (var client = new HttpClient())
                using (var content = new ByteArrayContent(File.ReadAllBytes(zipFilePath)))
                {
                    // Blocks on the request and returns the reply body whatever the HTTP status,
                    // so success can only be read from the body.
                    var response = client.PostAsync(url, content).GetAwaiter().GetResult();
                    return response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                }
            }
            catch (Exception ex)
            {
                // Any failure prints its message and gives an empty string, including an unset
                // UDC_SIGN_URL, which leaves a relative URL that HttpClient without a base address
                // rejects.
                Console.WriteLine(ex.Message);
                return "";
            }
        }
    }
}
