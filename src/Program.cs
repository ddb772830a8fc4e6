/*
 * Builds and packs a plugin project into a zip archive, or signs an existing archive. With a
 * command-line argument, Main only passes that zip to SignZipHelper for cloud signing. Without
 * one, it asks whether to sign, then publishes the single .csproj in the working folder to
 * publish/main with RunCmd. It then trims listed files, ensures config.json is there, and copies
 * the project source into publish/source. Next it zips the publish folder under the config's name,
 * deletes publish, and optionally signs locally. GetConfigDic fills the shared configDic that
 * GetConfig reads, so it must run after the publish output holds config.json.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading;

namespace udc_zip
{
    class Program
    {
        /// <summary>
        /// Holds the last pairs parsed by GetConfigDic; it stays empty until that method finds a
        /// config file.
        /// </summary>
        static Dictionary<string, string> configDic = new Dictionary<string, string>();

        static void Main(string[] args)
        {
            //命令行第1个参数为zip包名称
            if (args.Length > 0)
            {
                var zipfilepath = args[0];
                if (string.IsNullOrEmpty(zipfilepath))
                {
                    Console.WriteLine("zip包文件为空");
                    return;
                }
                if (!File.Exists(zipfilepath))
                {
                    Console.WriteLine("zip包文件路径不存在");
                    return;
                }

                //云端在线签名zip包
                var r1 = SignZipHelper.CloudSignZipFile(zipfilepath, "udc_module", "");
                // Success is judged only by the returned text containing ":true". The process ends
                // here in both cases, so no build or packing happens in this mode.
                if (r1.Contains(":true"))
                {
                    Console.WriteLine("云端签名成功");
                }
                else
                {
                    Console.WriteLine("云端签名失败");
                }
                return;
            }

            Console.Title = "UDC插件包打包工具";
            Console.Write("是否签名（Y/N）:");
            var sign = false;
            var signinput = Console.ReadLine();
            // Signing is chosen only for the input y or Y; empty input or any other text means no
            // signing.
            if (!string.IsNullOrEmpty(signinput) && signinput.ToLower() == "y")
            {
                sign = true;
            }
            
            DirectoryInfo theFolder = new DirectoryInfo("./");
            // Only the first project file returned is built; other .csproj files in the folder are
            // ignored.
            var projectname = theFolder.GetFiles("*.csproj").Select(e => e.Name).FirstOrDefault();
            if (string.IsNullOrEmpty(projectname))
            {
                Console.WriteLine("当前目录不存在项目文件");
                return;
            }
            //删除publish文件夹
            if (Directory.Exists("publish"))
            {
                // Starts from an empty publish folder, so no output from an earlier run is packed.
                // The later File.Copy calls, which do not overwrite, also start clean.
                Directory.Delete("publish", true);
            }

            Console.WriteLine("开始编译"+projectname);
            // The project name is quoted so a name with spaces stays one argument.
            if (!RunCmd($"dotnet publish -c Release -o publish/main \"{projectname}\""))
            {
                Console.WriteLine("编译失败");
                return;
            }
            DelFile("publish/main");
            // Must run before GetZipFileName, which reads config.json from publish/main.
            CopyFile("publish/main");
            if (!Directory.Exists("./publish/source"))
            {
                Directory.CreateDirectory("./publish/source");
            }
            
            // A failed copy returns 0 and ends the run before zipping, leaving the publish folder
            // in place.
            if (CopyFolder("./", "./publish/source") == 0)
            {
                return;
            }
            Console.WriteLine("开始打包插件");
            var zipfilename = GetZipFileName();
            // When an archive with the config name already exists, a timestamped name is used
            // instead, and that new archive is the one signed below.
            if (File.Exists(zipfilename + ".zip"))
            {
                // Fourteen timestamp digits are appended directly to the name, with no separator.
                zipfilename += DateTime.Now.ToString("yyyyMMddHHmmss");
            }
            // A missing name key leaves zipfilename empty, giving the archive path ".zip".
            ZipFile.CreateFromDirectory("./publish", zipfilename + ".zip");
            Console.WriteLine("打包成功");
            Directory.Delete("./publish", true);

            //自动签名zip包
            if (sign)
            {
                Console.WriteLine("签名zip包");
                if (File.Exists(zipfilename + ".zip"))
                {
                    SignZipFile(zipfilename);
                }
                else
                {
                    Console.WriteLine("zip包不存在");
                }                
            }
            // Adds a one-second pause before the process ends.
            Thread.Sleep(1000);

        }
        static Dictionary<string, string> GetConfigDic()
        {
            Dictionary<string, string> re = new Dictionary<string, string>();
            if (!File.Exists("./publish/main/config.json"))
            {
                Console.WriteLine("配置文件不存在");
                return re;
            }
            // Parsing is plain text splitting rather than JSON parsing. For example, "name":
            // "demo" splits at the colon into key name and value demo once the quotes are
            // stripped. Nested objects are flattened into the same dictionary.
            var strs = File.ReadAllText("./publish/main/config.json").Split(new string[] { ",", "}", "{", "\r\n" }, StringSplitOptions.RemoveEmptyEntries).Select(e => e.Trim()).ToList();
            foreach (var str in strs)
            {
                if (!string.IsNullOrEmpty(str))
                {
                    var items = str.Split(new string[] { ":" }, StringSplitOptions.RemoveEmptyEntries);
                    if (items.Length > 1)
                    {
                        // Only the text before a second colon is kept as the value. A repeated key
                        // keeps its last value.
                        re[items[0].Replace("\"", "").Trim()] = items[1].Replace("\"", "").Trim();
                    }
                }
            }
            configDic = re;
            return re;
        }
        static string GetZipFileName()
        {
            string re = "";
            var dics = GetConfigDic();
            if (dics.ContainsKey("name"))
            {
                return dics["name"];
            }
            return re;
        }
        /// <summary>
        /// Runs the command through cmd.exe and returns true only for exit code 0. Any exception is
        /// printed and gives false.
        /// </summary>
        public static bool RunCmd(string cmdStr)
        {
            bool result = false;
            try
            {
                using (Process myPro = new Process())
                {
                    myPro.StartInfo.FileName = "cmd.exe";
                    myPro.StartInfo.UseShellExecute = false;
                    myPro.StartInfo.RedirectStandardInput = true;//接受来自调用程序的输入信息
                    myPro.StartInfo.RedirectStandardOutput = true;//由调用程序获取输出信息
                    myPro.StartInfo.RedirectStandardError = true;//重定向标准错误输出
                    myPro.StartInfo.CreateNoWindow = true;//不显示程序窗口
                    myPro.Start();//启动程序
                    // Stderr is read asynchronously while stdout is read to the end. This keeps a
                    // full stderr pipe from blocking the child process.
                    var error = myPro.StandardError.ReadToEndAsync();

                    //向cmd窗口写入命令
                    string str = string.Format(cmdStr + " &exit");
                    myPro.StandardInput.WriteLine(str);
                    myPro.StandardInput.AutoFlush = true;

                    //获取cmd窗口的输出信息
                    string output = myPro.StandardOutput.ReadToEnd();
                    Console.WriteLine(output);
                    Console.Write(error.Result);

                    //等待程序执行完退出进程
                    myPro.WaitForExit();
                    // cmd's closing exit passes on the publish's exit code, so true means the
                    // build succeeded.
                    result = myPro.ExitCode == 0;
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
            }

            return result;
        }
        /// <summary>
        /// Recursively copies a folder tree and returns 1 on success or 0 on the first exception.
        /// </summary>
        public static Int32 CopyFolder(string sourceFolder, string destFolder)
        {
            try
            {

                if (!Directory.Exists(destFolder))
                {
                    Directory.CreateDirectory(destFolder);
                }
                //复制文件
                string[] files = Directory.GetFiles(sourceFolder);
                foreach (string file in files)
                {
                    string name = Path.GetFileName(file);
                    string dest = Path.Combine(destFolder, name);
                    // The udc-zip.exe match ignores case, but the ICSharpCode.SharpZipLib.dll
                    // match does not.
                    if (!(name.ToLower() == "udc-zip.exe" || (name == "ICSharpCode.SharpZipLib.dll")))
                        File.Copy(file, dest);//复制文件
                }

                //复制文件夹
                string[] folders = Directory.GetDirectories(sourceFolder);
                foreach (string folder in folders)
                {
                    string name = Path.GetFileName(folder);
                    string dest = Path.Combine(destFolder, name);
                    // Only folders named obj or publish are skipped, along with everything under
                    // them.
                    if (!(name.ToLower() == "obj" || name.ToLower() == "publish") && CopyFolder(folder, dest) == 0)//构建目标路径,递归复制文件
                        return 0;
                }
                return 1;
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                // Any exception stops copying partway; 0 is passed up through the recursive
                // calls, so packing stops instead of using an incomplete copy.
                return 0;
            }
        }
        /// <summary>
        /// 本端签名zip文件
        /// </summary>
        public static void SignZipFile(string zipname)
        {
            try
            {
                //签名zip包
                var r1 = SignZipHelper.LocalSignZipFile(zipname + ".zip", "udc_module", "");
                Console.WriteLine(r1);
                if (r1.Contains(":true"))
                {
                    Console.WriteLine("签名成功");
                }
                else
                {
                    Console.WriteLine("签名失败");
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("签名失败[" + ex.Message + "]");
            }
        }
        /// <summary>
        /// 获取配置信息
        /// </summary>
        public static string GetConfig(string md5)
        {
            // Produces a flat JSON object from configDic plus the md5 entry. For example,
            // name=demo and md5 abc give {"name":"demo","md5":"abc"}. Keys and values are inserted
            // without escaping.
            StringBuilder sb = new StringBuilder();
            sb.Append("{");
            foreach (var item in configDic)
            {
                sb.Append($"\"{item.Key}\":\"{item.Value}\",");
            }
            sb.Append($"\"md5\":\"{md5}\"");
            sb.Append("}");
            return sb.ToString();
        }
        /// <summary>
        /// 删除不需要文件
        /// </summary>
        static void DelFile(string folder)
        {
            var filenames = new List<string>();
            filenames.Add("EDoc2.UDC.Contract.dll");
            filenames.Add("EDoc2.UDC.Contract.pdb");
            filenames.Add("EDoc2.UDC.Contract.xml");
            filenames.Add("udc-zip.deps.json");
            filenames.Add("udc-zip.dll");
            filenames.Add("udc-zip.exe");
            filenames.Add("udc-zip.pdb");
            filenames.Add("udc-zip.runtimeconfig.dev.json");
            filenames.Add("udc-zip.runtimeconfig.json");
            // Names absent from the publish output are skipped without error.
            foreach (var item in filenames)
            {
                var path =Path.Combine(folder, item);
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
        }
        /// <summary>
        /// 复制文件
        /// </summary>
        static void CopyFile(string folder)
        {
            var filenames = new List<string>();
            filenames.Add("config.json");
            foreach (var item in filenames)
            {
                var path = Path.Combine(folder, item);
                // An existing config.json in the output is kept, not overwritten.
                if (!File.Exists(path))
                {
                    if (File.Exists(item))
                    {
                        Console.WriteLine($"拷贝文件[{item}]->[{path}]");
                        File.Copy(item, path);
                    }
                    else
                    {
                        // The run continues even when the file is missing. GetConfigDic then
                        // reports the missing config, and the archive name falls back to empty.
                        Console.WriteLine($"插件打包必要文件不存在[{item}]");
                    }
                }
            }
        }
    }
}
