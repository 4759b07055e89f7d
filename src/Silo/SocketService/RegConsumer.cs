/*
 * Mirrors cloud-function scripts from a database and from queue messages onto local disk, and runs
 * package-install commands, with each queue subscription keyed by the Orleans service id. The
 * constructor first rebuilds every stored script through ScriptBuilder; the Execute methods then
 * register consumers that install packages, write scripts or delete them. Each script lives in two
 * files: the raw source at key + ".js" and a formatted module at key + "_module.js".
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Core.DataAccess.Model;
using Core.Framework;
using Core.Framework.Util;
using Core.Framework.Util.Common;
using Dapper;
using DotNetty.IQueue;
using Local.Interface;
using Microsoft.AspNetCore.NodeServices;

namespace Silo.SocketService
{
    public class RegConsumer
    {
        private IConsumer iConsumer;

        private IDBFactory iDBFactory;

        private INodeInstallPackage installPackage;

        private INodeServices iNodeServices;
        public RegConsumer(IConsumer iConsumer, INodeInstallPackage installPackage, IDBFactory iDBFactory, INodeServices iNodeServices)
        {
            this.iConsumer = iConsumer;
            this.iDBFactory = iDBFactory;
            this.installPackage = installPackage;
            this.iNodeServices = iNodeServices;

            // Runs in the constructor, so construction waits on a database query and one Node
            // formatting call per stored function.
            this.InitScript();
        }

        public void ExecuteInstallPackage()
        {
            this.iConsumer.ConsumeAsync("installpackage", AppSetting.GetValue("Orleans:ServiceId"), message =>
            {
                // The command is logged before it runs, whatever its outcome.
                File.AppendAllText("installpackage.txt", $"\n{DateTime.Now} ：" + message.Value);

                // The predicate counts output as successful only when it lacks "error" in any
                // letter case.
                Executer.CMDAsync(message.Value, output => output.ToLower().IndexOf("error") < 0, isSuccess =>
                {
                    if (isSuccess)
                    {
                        installPackage.InstallSuccess(message.Key.ToInt());
                    }
                    else
                    {
                        // The failed command is stored under the message key parsed as an int,
                        // replacing any command already held there.
                        NodePackageHelper.ReInstallNodeCommandList[message.Key.ToInt()] = message.Value;
                        installPackage.InstallError(message.Key.ToInt());
                    }
                });

            });
        }

        public void ExecuteScriptBuilder()
        {
            this.iConsumer.ConsumeAsync("scriptbudiler", AppSetting.GetValue("Orleans:ServiceId"), ScriptBuilder);
        }
        public void ExecuteScriptDelete()
        {
            this.iConsumer.ConsumeAsync("scriptdelete", AppSetting.GetValue("Orleans:ServiceId"), message =>
            {
                // These are the same two paths ScriptBuilder writes, so a delete removes both
                // files of a build.
                string originalScriptFile = message.Key + ".js";
                string moduleScriptFile = message.Key + "_module.js";

                try
                {
                    if (File.Exists(originalScriptFile)) { File.Delete(originalScriptFile); }
                    if (File.Exists(moduleScriptFile)) { File.Delete(moduleScriptFile); }
                }
                catch (Exception ex)
                {
                    // Errors are appended to error.txt and not rethrown.
                    File.AppendAllText("error.txt", $"\n{DateTime.Now} ：" + ex.Message + "\n");
                }
            });
        }

        private void ScriptBuilder(KeyValuePair<string, string> message)
        {
            string originalScriptFile = message.Key + ".js";
            string moduleScriptFile = message.Key + "_module.js";
            // Strips the prefix to get the bare name; for example "./CloudFunctions/Global"
            // becomes "Global", which skips formatting.
            var key = message.Key.Replace("./CloudFunctions/", "");
            var scriptContent = message.Value;
            if (!(new[] { "AppSetting", "Global" }).Contains(key))
            {
                // Other scripts go through the Node module FunctionFormatTemplate, and .Result
                // blocks until it returns; this call sits outside the try, so its failure is not
                // logged to error.txt.
                scriptContent = this.iNodeServices.InvokeAsync<string>("./FunctionFormatTemplate", message.Value).Result;
            }

            try
            {
                // Used only to find the file's parent folder, which is created when missing so
                // nested paths can be written.
                DirectoryInfo directoryInfo = new DirectoryInfo(originalScriptFile);
                if (!Directory.Exists(directoryInfo.Parent.FullName))
                {
                    Directory.CreateDirectory(directoryInfo.Parent.FullName);
                }

                // The .js file always gets the raw message; the module file gets the formatted
                // text, which equals the raw text for AppSetting and Global.
                File.WriteAllText(originalScriptFile, message.Value);
                File.WriteAllText(moduleScriptFile, scriptContent);
            }
            catch (Exception ex)
            {
                File.AppendAllText("error.txt", $"\n{DateTime.Now} ：" + ex.Message + "\n");
            }
        }

        private void InitScript()
        {
            Console.WriteLine("\niTool> Init builder script...");
            using (var conn = this.iDBFactory.Create(false))
            {
                // Each row's modulePath becomes the message key passed to ScriptBuilder.
                var functionList = conn.Query<Function>("SELECT [modulePath],[scriptContent] FROM [cloud].[Function]");
                if (functionList != null && functionList.Count() > 0)
                {
                    foreach (var item in functionList)
                    {
                        this.ScriptBuilder(new KeyValuePair<string, string>(item.modulePath, item.scriptContent));
                    }
                }
            }
            Console.WriteLine("iTool> Init Builder Script success.\n");
        }
    }
}
