/*
 * Installs missing npm packages into a local node_modules folder and retries failed installs on a
 * timer. On construction the helper schedules InstallPackageTimerJob and starts three consumer
 * routines. CheckNotInstallPackage compares the package list from INodeInstallPackage with the
 * folder names under node_modules and runs an npm install for each missing entry. Failed installs
 * are stored in the static ReInstallNodeCommandList. The timer job re-runs those stored commands
 * and reports each result back through INodeInstallPackage.
 */
using Core.DataAccess.Model;
using Core.Framework;
using Core.Framework.Util.Common;
using Local.Interface;
using Orleans.Concurrency;
using Orleans.Runtime;
using Quartz;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace Silo.SocketService
{
    public class NodePackageHelper
    {
        /// <summary>
        /// Accepts only letters, digits and the characters @ / . _ ~ ^ -, so any value with spaces,
        /// quotes or shell separators is rejected.
        /// </summary>
        private static readonly Regex SafeNpmToken = new Regex(@"^[A-Za-z0-9@/._~^-]+$");
        private INodeInstallPackage installPackage;
        public NodePackageHelper(INodeInstallPackage inode)
        {
            installPackage = inode;
            // The first run is 60 seconds after construction (UTC), and it repeats every 60
            // seconds with no end.
            new TimerJob().RegisterDisallowConcurrent<InstallPackageTimerJob>(DateTime.UtcNow.AddSeconds(60), t => { t.WithIntervalInSeconds(60).RepeatForever(); });
            // If resolving or starting the consumer fails, the message is printed and the
            // constructor still completes, so package checking can go on without the consumer.
            try
            {
                var consumer = ProviderOfServices.GetService<RegConsumer>();
                consumer.ExecuteInstallPackage();
                consumer.ExecuteScriptBuilder();
                consumer.ExecuteScriptDelete();
                Console.WriteLine("iTool> Consumer start success.");
            }
            catch (Exception ex)
            {
                Console.WriteLine("\niTool> Consumer 服务异常 请检查...");
                Console.WriteLine(ex.Message);
            }
        }
        /// <summary>
        /// 检查未安装的包
        /// </summary>
        /// <returns></returns>
        public void CheckNotInstallPackage()
        {  
            var installpackages = GetInstallPackage();
            // Reads only the first page of up to 9999 packages, ordered by id descending.
            var ipage = installPackage.GetNodePackageList(new Pagination() { page = 1, rows = 9999, sidx = "id", sord = "desc" });
            if (ipage.Data.records > 0)
            {
                var packages = ipage.Data.Data as List<NodePackage>;
                foreach (var item in packages)
                {
                    // A package counts as installed when a folder named after its drName already
                    // exists in node_modules.
                    if (!installpackages.Contains(item.drName))
                    {
                        // packageName must always pass the check, while drName and version are
                        // checked only when a version is given. A rejected entry is marked as an
                        // error and never enters the retry list.
                        if (!IsSafeNpmToken(item.packageName) || (!string.IsNullOrWhiteSpace(item.version) && (!IsSafeNpmToken(item.drName) || !IsSafeNpmToken(item.version))))
                        {
                            installPackage.InstallError(item.id);
                            continue;
                        }
                        string command = string.Empty;
                        if (!string.IsNullOrWhiteSpace(item.version))
                        {
                            command = "npm i " + item.drName + "@npm:" + item.packageName + "@" + item.version;
                        }
                        else
                        {
                            command = "npm i " + item.packageName;
                        }
                        // Runs without waiting. Output containing "error" in any letter case
                        // counts as failure, and the callback then reports the result by item id.
                        Executer.CMDAsync(command, output => { return output.ToLower().IndexOf("error") < 0; }, isSuccess =>
                        {
                            if (isSuccess)
                            {
                                installPackage.InstallSuccess(item.id);
                            }
                            else {
                                // Storing the exact command lets the timer job retry it later
                                // without reading the package list again.
                                ReInstallNodeCommandList[item.id] = command;
                                installPackage.InstallError(item.id);
                            }
                        });
                    }
                }
            }
        }

        private static bool IsSafeNpmToken(string value)
        {
            return !string.IsNullOrEmpty(value) && SafeNpmToken.IsMatch(value);
        }

        /// <summary>
        /// 获取安装后的包列表
        /// </summary>
        /// <returns></returns>
        List<string> GetInstallPackage()
        {
            // The path is relative to the working directory. A new, empty folder means every
            // listed package is treated as not installed.
            if (!Directory.Exists("node_modules"))
            {
                Directory.CreateDirectory("node_modules");
                return new List<string>();
            }
            var dirinfo = new DirectoryInfo("node_modules/");
            return dirinfo.GetDirectories().Select(a => a.Name).ToList();
        }

        /// <summary>
        /// Shared by the helper and the timer job, keyed by package id, with the npm command as the
        /// value. Both the install callbacks and the timer write to it.
        /// </summary>
        public static ConcurrentDictionary<int, string> ReInstallNodeCommandList = new ConcurrentDictionary<int, string>();
    }

    public class InstallPackageTimerJob : ITimerJob
    {
        public void Execute(IJobExecutionContext context)
        {
            var installPackage = ProviderOfServices.GetService<INodeInstallPackage>();
            // ToList takes a snapshot, so the callbacks can remove or rewrite entries while the
            // loop runs. Each tick starts every pending command again without waiting for any of
            // them.
            foreach (var item in NodePackageHelper.ReInstallNodeCommandList.ToList())
            {
                Executer.CMDAsync(item.Value, output => { return output.ToLower().IndexOf("error") < 0; }, isSuccess =>
                {
                    if (isSuccess)
                    {
                        NodePackageHelper.ReInstallNodeCommandList.TryRemove(item.Key, out _);
                        installPackage.InstallSuccess(item.Key);
                    }
                    else
                    {
                        // A failed retry keeps its entry, so it runs again on the next tick and is
                        // reported as an error each time.
                        NodePackageHelper.ReInstallNodeCommandList[item.Key] = item.Value;
                        installPackage.InstallError(item.Key);
                    }
                });
            }
        }
    }
}
