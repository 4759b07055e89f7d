/*
 * Console entry point for the silo process. It copies -name:value arguments into AppSetting,
 * creating the SQL database when it is missing. It then starts Run in the background: Run sets the
 * Redis configuration, registers services, checks node packages and starts the silo. The main
 * thread reads console lines until "stop". Ctrl+C, process unload and "stop" all go through
 * UnSiloHost, which waits for Run and then stops and disposes the silo.
 */
using System;
using System.Data;
using System.Runtime.Loader;
using System.Threading;
using System.Threading.Tasks;
using Core.Framework;
using Core.Framework.Redis;
using DotNetty.IQueue;
using Local.Interface;
using Microsoft.AspNetCore.NodeServices;
using Microsoft.Extensions.DependencyInjection;
using Silo.SocketService;
using Silo.CloudService;
using DotNetty.IQueue.Rabbit;
using Core.DataAccess.Model;
using Local.Implement;
using Quartz.Impl;
using Core.Framework.Util.Common;
using Orleans.Hosting;
using Dapper;
using Grain.State;

namespace SocketService
{
    class Program
    {
        /// <summary>
        /// Set only when the silo starts successfully, and reset to null after shutdown.
        /// </summary>
        static ISiloHost siloHost;
        static Task running;
        /// <summary>
        /// Prevents a second shutdown when several exit triggers fire, for example Ctrl+C and then
        /// unload.
        /// </summary>
        static bool isUnSiloHosting;
        static bool stop = false;
        static void Main(string[] args)
        {
            // With no arguments the process only prints a prompt and runs on whatever AppSetting
            // already holds.
            if (args.Length == 0)
            {
                Console.WriteLine("pls input configinfomation");
            }
            // Arguments are matched by prefix. Unknown ones are ignored, and a repeated prefix
            // overwrites the earlier value.
            foreach (var item in args)
            {
                switch (item)
                {
                    case string sql when sql.StartsWith("-sql:"):
                        {
                            // Format is -sql:server@account,password, so "-sql:db1@sa,pw" gives
                            // server db1, account sa and password pw. A missing '@' or ',' throws
                            // an unhandled index error.
                            var cm = sql.Replace("-sql:", "").Split('@');
                            string server = cm[0];
                            string account = cm[1].Split(',')[0];
                            string pwd = cm[1].Split(',')[1];
                            AppSetting.SetValue("ConnectionStrings:MSSQL", string.Format("Data Source={0};database=Project.Orleans;uid={1};pwd={2};MultipleActiveResultSets=true;", server, account, pwd));
                            // The database structure is created only when the existence check
                            // fails.
                            var checkdb = new CheckDataBase(server, account, pwd);
                            if (!checkdb.CheckDatabaseExists())
                            {
                                checkdb.CreateDatabaseStructure();
                            }
                            // Repeats the connection string with the password masked.
                            Console.WriteLine("ConnectionStrings:MSSQL - " + string.Format("Data Source={0};database=Project.Orleans;uid={1};pwd={2};MultipleActiveResultSets=true;", server, account, "******"));
                        }
                        break;
                    case string rabbit when rabbit.StartsWith("-rabbit:"):
                        {
                            // Format is -rabbit:host,port@user,password. The values must be set
                            // before Run calls RabbitAppSetting.LoadSelection.
                            var cm = rabbit.Replace("-rabbit:", "").Split('@');
                            string ip = cm[0].Split(',')[0];
                            string port = cm[0].Split(',')[1];
                            string account = cm[1].Split(',')[0];
                            string pwd = cm[1].Split(',')[1];
                            AppSetting.SetValue("RabbitMQ:HostName", ip);
                            AppSetting.SetValue("RabbitMQ:Port", port);
                            AppSetting.SetValue("RabbitMQ:UserName", account);
                            AppSetting.SetValue("RabbitMQ:Password", pwd);
                            Console.WriteLine("RabbitMQ:HostName - " + AppSetting.GetValue("RabbitMQ:HostName"));
                            Console.WriteLine("RabbitMQ:Port - " + AppSetting.GetValue("RabbitMQ:Port"));
                            Console.WriteLine("RabbitMQ:UserName - " + AppSetting.GetValue("RabbitMQ:UserName"));
                            Console.WriteLine("RabbitMQ:Password - ******");
                        }
                        break;
                    case string redis when redis.StartsWith("-redis:"):
                        {
                            // Replace strips every occurrence of the prefix, and the rest is kept
                            // as the Redis connection string unchanged.
                            var cm = redis.Replace("-redis:", "");
                            AppSetting.SetValue("ConnectionStrings:Redis", cm);
                            Console.WriteLine("ConnectionStrings:Redis - " + AppSetting.GetValue("ConnectionStrings:Redis"));
                        }
                        break;
                    case string debug when debug.StartsWith("-debug:"):
                        {
                            // Only "true" in any letter case sets True, and any other value sets
                            // False.
                            var cm = debug.Replace("-debug:", "").ToLower() == "true";
                            AppSetting.SetValue("Function:IsDebug", cm ? "True" : "False");
                            Console.WriteLine("Function:IsDebug - " + AppSetting.GetValue("Function:IsDebug"));
                        }
                        break;
                    case string advertisedip when advertisedip.StartsWith("-advertisedip:"):
                        {
                            var cm = advertisedip.Replace("-advertisedip:", "");
                            // When set, OrleansServiceHelper binds the silo endpoints to this IP.
                            AppSetting.SetValue("Cluster:advertisedIP", cm);
                            Console.WriteLine("Cluster:advertisedIP - " + AppSetting.GetValue("Cluster:advertisedIP"));
                        }
                        break;
                    case string clusterid when clusterid.StartsWith("-clusterid:"):
                        {
                            var cm = clusterid.Replace("-clusterid:", "");
                            AppSetting.SetValue("Cluster:ClusterId", cm);
                            Console.WriteLine("Cluster:ClusterId - " + AppSetting.GetValue("Cluster:ClusterId"));
                        }
                        break;
                    case string serviceId when serviceId.StartsWith("-serviceId:"):
                        {
                            // The gateway port comes before the silo port:
                            // "-serviceId:svc@30000,11111" sets gateway 30000 and silo 11111.
                            var cm = serviceId.Replace("-serviceId:", "").Split('@');
                            string sid = cm[0];
                            string gatewayPort = cm[1].Split(',')[0];
                            string siloPort = cm[1].Split(',')[1];
                            AppSetting.SetValue("Orleans:ServiceId", sid);
                            AppSetting.SetValue("Orleans:SiloPort", siloPort);
                            AppSetting.SetValue("Orleans:GatewayPort", gatewayPort);
                            Console.WriteLine("Orleans:ServiceId - " + AppSetting.GetValue("Orleans:ServiceId"));
                            Console.WriteLine("Orleans:SiloPort - " + AppSetting.GetValue("Orleans:SiloPort"));
                            Console.WriteLine("Orleans:GatewayPort - " + AppSetting.GetValue("Orleans:GatewayPort"));
                        }
                        break;
                    case string dashboard when dashboard.StartsWith("-dashboard:"):
                        {
                            // Format is -dashboard:port@user,password. These values apply only
                            // when IsUseDashboard is true in AppSetting.
                            var cm = dashboard.Replace("-dashboard:", "").Split('@');
                            string port = cm[0];
                            string account = cm[1].Split(',')[0];
                            string pwd = cm[1].Split(',')[1];
                            AppSetting.SetValue("UseDashboard:Port", port);
                            AppSetting.SetValue("UseDashboard:Username", account);
                            AppSetting.SetValue("UseDashboard:Password", pwd);
                            Console.WriteLine("UseDashboard:Port - " + AppSetting.GetValue("UseDashboard:Port"));
                            Console.WriteLine("UseDashboard:Username - " + AppSetting.GetValue("UseDashboard:Username"));
                            Console.WriteLine("UseDashboard:Password - ******");
                        }
                        break;
                }
            }
            // Run is not awaited. The handlers and the console loop below begin while the silo may
            // still be starting, so a stop first waits for Run to finish.
            running = Run(args);
            //监听退出命令
            Console.CancelKeyPress += UnSiloHost;
            //监听程序退出
            AssemblyLoadContext.Default.Unloading += UnSiloHost;
            // Lines other than "stop" cause a 2-second pause before the next read.
            while (!stop)
            {
                if (Console.ReadLine() == "stop")
                {
                    // stop is still false during this call, so UnSiloHost also waits 10 seconds
                    // before the loop ends and Main returns.
                    UnSiloHost(null);
                    stop = true;
                }
                else
                {
                    Thread.Sleep(2000);
                }
            }
        }

        /// <summary>
        /// 开启服务
        /// </summary>
        /// <param name="args"></param>
        /// <returns></returns>
        static async Task Run(string[] args)
        {
            Console.WriteLine("iTool> Hello World!");
            // Must run before anything that resolves the Redis helper.
            ServiceConfigurationBuilder();
            Console.WriteLine(string.Format("iTool> SiloPort:{0}", AppSetting.GetValue<int>("Orleans:SiloPort")));
            Console.WriteLine(string.Format("iTool> GatewayPort:{0} \n", AppSetting.GetValue<int>("Orleans:GatewayPort")));
            var service = new OrleansServiceHelper(); 
            // These registrations go into the collection behind ProviderOfServices, from which
            // NodePackageHelper and InstallPackageTimerJob resolve. The silo's own container gets
            // its services through IDIRegister instead.
            var services = ProviderOfServices.GetServiceCollection();
            //对象注入
            services.AddSingleton<IDBFactory,SQLServer>();
            services.AddSingleton<INodeInstallPackage, NodeInstallPackage>(); 
            //消息推送                                                                        
            RabbitAppSetting.LoadSelection(services, "RabbitMQ");
            services.AddSingleton<IProducter, RabbitProducter>(); 
            // Transient, so each resolution creates a new consumer.
            services.AddTransient<IConsumer, RabbitConsumer>();
            services.AddSingleton<InstallPackageTimerJob>();
            services.AddSingleton<RegConsumer>();
            services.AddSingleton<NodePackageHelper>();
            services.AddNodeServices();
            try
            {
                // Resolving the helper runs its constructor, which schedules the retry job and
                // starts the consumers before the package check runs.
                var node = ProviderOfServices.GetService<NodePackageHelper>();
                Console.WriteLine("\niTool> Check node install package...");
                node.CheckNotInstallPackage();
                Console.WriteLine("iTool> Check node install package success.\n");
            }
            catch (Exception ex)
            {
                // A failed package check is only printed, and the silo still starts.
                Console.WriteLine(ex.Message);
            }            
            try
            {
                siloHost = await service.StartAsync();
                Console.WriteLine("\niTool> Service start success.\n");
            }
            catch (Exception ex)
            {
                // On failure siloHost stays null, so a later shutdown request only waits for Run
                // and does nothing else.
                Console.WriteLine(ex.Message);
            }
        }
        /// <summary>
        /// 配置服务参数
        /// </summary>
        /// <returns></returns>
        static void ServiceConfigurationBuilder()
        {
            ServiceConfiguration.Redis.Connection = AppSetting.GetConnectionString("Redis");
            ServiceConfiguration.Redis.DebugDBNum = 15;
        }
        /// <summary>
        /// 关闭SiloHost
        /// </summary>
        /// <param name="context"></param>
        private static void UnSiloHost(AssemblyLoadContext context)
        {
            // Adapts the unload event to the shared Ctrl+C handler.
            UnSiloHost(null, null);
        }
        /// <summary>
        /// 关闭SiloHost
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private static void UnSiloHost(object sender, ConsoleCancelEventArgs e)
        {
            // Shutdown runs on a pool thread after Run finishes, whether startup succeeded or
            // failed.
            Task.Run(() =>
            {
                running.Wait();
                if (siloHost != null && !isUnSiloHosting)
                {
                    isUnSiloHosting = true;
                    Console.WriteLine("\niTool> 准备卸载 Silo Host");
                    Console.WriteLine("iTool> 请等待服务卸载完成");
                    Console.WriteLine("iTool> 正在卸载...");
                    Console.WriteLine("iTool> 如果强制推出可能会导致其它服务异常。请重启服务：使用 CTRL+C 正确的卸载服务");

                    // The stop is waited on synchronously, then the host is disposed and cleared,
                    // so later triggers find nothing to stop.
                    siloHost.StopAsync().Wait();
                    siloHost.Dispose();
                    siloHost = null;
                    Console.WriteLine("卸载完成\n");
                }
            });

            // For Ctrl+C or unload, the handler blocks for 10 seconds so the background shutdown
            // has time to run before the handler returns and the process exits.
            if (!stop)
            {
                Thread.Sleep(10000);
            }
        }


    }
}
