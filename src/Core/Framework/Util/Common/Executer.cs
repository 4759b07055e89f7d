using System;
using System.Diagnostics;
using System.Threading.Tasks;

namespace Core.Framework.Util.Common
{
    public static class Executer
    {
        /// <summary>
        /// 执行命令: runs the command with sh -c in the current folder without blocking the caller;
        /// its whole output (standard and error) goes to check, and check's answer to done.
        /// </summary>
        public static Task CMDAsync(string command, Func<string, bool> check, Action<bool> done)
        {
            return Task.Run(() =>
            {
                var info = new ProcessStartInfo("sh")
                {
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false
                };
                info.ArgumentList.Add("-c");
                info.ArgumentList.Add(command);
                using (var process = Process.Start(info))
                {
                    var error = process.StandardError.ReadToEndAsync();
                    var output = process.StandardOutput.ReadToEnd() + error.Result;
                    process.WaitForExit();
                    done(check(output));
                }
            });
        }
    }
}
