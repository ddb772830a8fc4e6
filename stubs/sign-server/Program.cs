// 替身：云端签名服务（本机无法访问）。接收zip包字节，校验其为含main/config.json的zip包，
// 返回包的md5，以及用本服务自己的密钥对appId + md5所做的HMAC-SHA256签名。
using System;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

var key = RandomNumberGenerator.GetBytes(32);
var app = WebApplication.Create(args);
app.MapPost("/sign", async (HttpRequest request, string appId) =>
{
    var body = new MemoryStream();
    await request.Body.CopyToAsync(body);
    try
    {
        using (var zip = new ZipArchive(body, ZipArchiveMode.Read, true))
        {
            if (zip.GetEntry("main/config.json") == null)
            {
                return Results.Json(new { success = false, message = "zip包中不存在main/config.json" });
            }
        }
    }
    catch (InvalidDataException)
    {
        return Results.Json(new { success = false, message = "不是zip包" });
    }
    var md5 = Convert.ToHexStringLower(MD5.HashData(body.ToArray()));
    var sign = Convert.ToHexStringLower(HMACSHA256.HashData(key, Encoding.UTF8.GetBytes(appId + md5)));
    return Results.Json(new { success = true, md5, sign });
});
app.Run();
