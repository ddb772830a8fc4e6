/*
 * Tests run the built udc-zip.dll as a child process inside a fresh temp folder, feed it one stdin
 * line and check its stdout and the files it leaves. Every run puts the repository's stubs folder
 * first on PATH. CloudSign also starts the stub sign server on a free local port and points
 * UDC_SIGN_URL at it. The repository root is found once by walking up from the test binaries to
 * the first folder that holds stubs.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace udc_zip.Tests
{
    /// <summary>
    /// 以用户的方式运行udc-zip：在插件目录中启动进程，读取输出与留下的文件
    /// </summary>
    public class UdcZipTests
    {
        static readonly string Root = FindRoot(AppContext.BaseDirectory);

        [Fact]
        public void ZipPathErrors()
        {
            var dir = NewDir();
            Assert.Contains("zip包文件路径不存在", Run(dir, "", null, "nothere.zip"));
            Assert.Contains("zip包文件为空", Run(dir, "", null, ""));
        }

        [Fact]
        public void Pack()
        {
            var dir = MakePlugin(true);
            // The stdin line "N" answers the tool's prompt; with it, a zip is expected and no
            // .sign file.
            Run(dir, "N", null);
            using (var zip = ZipFile.OpenRead(Path.Combine(dir, "demo.zip")))
            {
                var names = zip.Entries.Select(e => e.FullName).ToList();
                Assert.Contains("main/Demo.dll", names);
                Assert.Contains("main/config.json", names);
                Assert.Contains("source/Plugin.cs", names);
                Assert.Contains("source/Objects/Thing.cs", names);
                // Build output under obj/ must not be packed, and the publish folder used for
                // packing must be gone afterwards.
                Assert.DoesNotContain(names, e => e.Contains("obj/"));
            }
            Assert.False(Directory.Exists(Path.Combine(dir, "publish")));
            Assert.Empty(Directory.GetFiles(dir, "*.sign"));
        }

        [Fact]
        public void PackAndSignTwice()
        {
            var dir = MakePlugin(true);
            Assert.Contains("签名成功", Run(dir, "Y", null));
            var output = Run(dir, "Y", null);
            Assert.Contains("签名成功", output);
            // Single requires exactly one file matching demo2*.zip after both runs.
            var zip = Directory.GetFiles(dir, "demo2*.zip").Single();
            var lines = File.ReadAllLines(zip + ".sign");
            var md5 = Convert.ToHexStringLower(MD5.HashData(File.ReadAllBytes(zip)));
            // config.json is written with CRLF and indentation, yet the first .sign line must be
            // compact JSON carrying name, version and the final zip's MD5, so the tool rebuilds
            // the config rather than copying it.
            Assert.Equal("{\"name\":\"demo\",\"version\":\"1.0.0\",\"md5\":\"" + md5 + "\"}", lines[0]);
            // Same hashing as LocalSignZipFile, with "udc_module" in front of the config line.
            Assert.Equal(Convert.ToHexStringLower(MD5.HashData(Encoding.UTF8.GetBytes("udc_module" + lines[0]))), lines[1]);
            Assert.Contains("{\"success\":true,\"sign\":\"" + lines[1] + "\"}", output);
        }

        [Fact]
        public void PackErrors()
        {
            Assert.Contains("当前目录不存在项目文件", Run(NewDir(), "N", null));
            Assert.Contains("插件打包必要文件不存在[config.json]", Run(MakePlugin(false), "N", null));
            var broken = MakePlugin(true);
            // Assigning a string to an int makes the build fail, and no zip may be left behind.
            File.WriteAllText(Path.Combine(broken, "Broken.cs"), "namespace Demo { class Broken { int a = \"s\"; } }");
            Assert.Contains("编译失败", Run(broken, "N", null));
            Assert.Empty(Directory.GetFiles(broken, "*.zip"));
        }

        [Fact]
        public async Task CloudSign()
        {
            var dir = NewDir();
            using (var zip = ZipFile.Open(Path.Combine(dir, "plugin.zip"), ZipArchiveMode.Create))
            {
                // An empty main/config.json entry is all the stub server checks for.
                zip.CreateEntry("main/config.json");
            }
            File.WriteAllText(Path.Combine(dir, "broken.zip"), "not a zip");
            Assert.Contains("云端签名失败", Run(dir, "", null, "plugin.zip"));

            // Port 0 lets the OS pick a free port; the listener is stopped so the server can bind
            // it.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var url = "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            // Arguments after "--" go to the server, and --urls sets its listen address.
            var start = new ProcessStartInfo("dotnet") { ArgumentList = { "run", "--project", Path.Combine(Root, "stubs", "sign-server"), "--", "--urls", url } };
            using (var server = Process.Start(start))
            using (var client = new HttpClient())
            {
                try
                {
                    // Any HTTP reply, even 404, ends the wait. After 240 retries 500 ms apart
                    // (about two minutes), or once the server has exited, the filter fails and the
                    // exception fails the test.
                    for (var i = 0; ; i++)
                    {
                        try
                        {
                            await client.GetAsync(url);
                            break;
                        }
                        catch (HttpRequestException) when (i < 240 && !server.HasExited)
                        {
                            await Task.Delay(500);
                        }
                    }
                    Assert.Contains("云端签名成功", Run(dir, "", url + "/sign", "plugin.zip"));
                    Assert.Contains("云端签名失败", Run(dir, "", url + "/sign", "broken.zip"));
                }
                finally
                {
                    // Kills the whole tree, because dotnet run starts the server as a child
                    // process.
                    server.Kill(true);
                }
            }
        }

        static string Run(string dir, string input, string signUrl, params string[] args)
        {
            var start = new ProcessStartInfo("dotnet") { WorkingDirectory = dir, RedirectStandardInput = true, RedirectStandardOutput = true };
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "udc-zip.dll"));
            foreach (var arg in args)
            {
                start.ArgumentList.Add(arg);
            }
            // Programs the tool starts by name are looked up in stubs first. The ':' separator,
            // like the '/' in FindRoot, assumes Unix paths.
            start.Environment["PATH"] = Path.Combine(Root, "stubs") + ":" + Environment.GetEnvironmentVariable("PATH");
            start.Environment["UDC_SIGN_URL"] = signUrl;
            using (var process = Process.Start(start))
            {
                // Stdin is closed after one line, so any further prompt reads end of input. Stdout
                // is read to the end before WaitForExit so a full pipe cannot stall the child.
                // Stderr is not captured.
                process.StandardInput.WriteLine(input);
                process.StandardInput.Close();
                var output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output;
            }
        }

        static string MakePlugin(bool withConfig)
        {
            var dir = NewDir();
            Directory.CreateDirectory(Path.Combine(dir, "Objects"));
            File.WriteAllText(Path.Combine(dir, "Demo.csproj"), "<Project Sdk=\"Microsoft.NET.Sdk\"><PropertyGroup><TargetFramework>net10.0</TargetFramework></PropertyGroup></Project>");
            File.WriteAllText(Path.Combine(dir, "Plugin.cs"), "namespace Demo { public class Plugin { } }");
            File.WriteAllText(Path.Combine(dir, "Objects", "Thing.cs"), "namespace Demo.Objects { public class Thing { } }");
            if (withConfig)
            {
                File.WriteAllText(Path.Combine(dir, "config.json"), "{\r\n  \"name\": \"demo\",\r\n  \"version\": \"1.0.0\"\r\n}\r\n");
            }
            return dir;
        }

        static string NewDir()
        {
            return Directory.CreateTempSubdirectory("udc-zip-").FullName;
        }

        static string FindRoot(string dir)
        {
            // AppContext.BaseDirectory ends with '/', and without the trim GetDirectoryName would
            // only drop that slash: "/r/tests/bin/" becomes "/r/tests/bin" and then "/r/tests".
            return Directory.Exists(Path.Combine(dir, "stubs")) ? dir : FindRoot(Path.GetDirectoryName(dir.TrimEnd('/')));
        }
    }
}
