/*
 * Builds and starts an Orleans silo from AppSetting values. These set the endpoints, the cluster
 * and service ids, and clustering through SQL Server ADO.NET or ZooKeeper. They also set the named
 * ADO.NET grain storages, the reminders, an optional dashboard and console logging. Service
 * registration is found by reflection: every IDIRegister implementation adds services first. Then
 * every IGrainStorageProvider type is built from those services and registered as named grain
 * storage. StartAsync is the only public entry.
 */
using Core.Framework;
using Core.Framework.Util.Common;
using Grain.State;
using Local.Interface;
using Microsoft.AspNetCore.NodeServices;
using Microsoft.Extensions.DependencyInjection;
using OrleansDashboard;
using Silo.SocketService;
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading.Tasks;
using global::Orleans;
using global::Orleans.Hosting;
using global::Orleans.Configuration;
using DotNetty.IQueue;
using Core.DataAccess.Model;
using Local.Implement;
using Microsoft.Extensions.Logging;
using global::Orleans.Runtime;

namespace SocketService
{
    public class OrleansServiceHelper
    {
        /// <summary>
        /// ADO.NET provider name for the SQL Server client, shared by clustering, grain storage and
        /// reminders.
        /// </summary>
        private const string Invariant = "System.Data.SqlClient";
        private ISiloHost SiloHostBuild()
        {
            var hostbuilder = new SiloHostBuilder();
            if (AppSetting.IsExist("Cluster:advertisedIP"))
            {
                // The fourth argument makes the silo listen on any host address while advertising
                // the configured IP to the cluster.
                hostbuilder.ConfigureEndpoints(IPAddress.Parse(AppSetting.GetValue("Cluster:advertisedIP")), AppSetting.GetValue<int>("Orleans:SiloPort"), AppSetting.GetValue<int>("Orleans:GatewayPort"), true);
            }
            else {
                // Without an advertised IP, Orleans picks an IPv4 address of this host itself.
                hostbuilder.ConfigureEndpoints(AppSetting.GetValue<int>("Orleans:SiloPort"), AppSetting.GetValue<int>("Orleans:GatewayPort"), AddressFamily.InterNetwork);
            }
            hostbuilder.Configure<ClusterOptions>(options =>
            {//id 防止脏数据混入
                options.ClusterId = AppSetting.GetValue("Cluster:ClusterId");
                options.ServiceId = AppSetting.GetValue("Orleans:ServiceId");
            });
            // MSSQL takes precedence over the ZooKeeper key, which is read exactly as written. If
            // neither key exists, no clustering provider is configured here.
            if (AppSetting.IsExist("ConnectionStrings:MSSQL"))
            {
                hostbuilder.UseAdoNetClustering(option =>
                {
                    option.Invariant = Invariant;
                    option.ConnectionString = AppSetting.GetConnectionString("MSSQL");
                });
            }
            else if (AppSetting.IsExist("ConnectionStrings:Zooleeper"))
            {
                hostbuilder.UseZooKeeperClustering(option =>
                {
                    option.ConnectionString = AppSetting.GetValue("ConnectionStrings:Zooleeper");
                });
            }
            // Each name in the AdoNetGrainStorage array becomes its own named storage provider,
            // all on the MSSQL connection with JSON-serialized state.
            var storages = AppSetting.GetArray("AdoNetGrainStorage");
            foreach (var item in storages)
            {
                hostbuilder.AddAdoNetGrainStorage(item, options =>
                {
                    options.ConnectionString = AppSetting.GetConnectionString("MSSQL");
                    options.Invariant = Invariant;
                    options.UseJsonFormat = true;
                });
            }
            // Reminders always use the MSSQL connection, even when clustering uses ZooKeeper.
            hostbuilder.UseAdoNetReminderService(options =>
            {
                options.ConnectionString = AppSetting.GetConnectionString("MSSQL");
                options.Invariant = Invariant;
            });
            // IDIRegister registrations must run before storage providers, because
            // InitStorageProviders resolves its constructor arguments from the services added here.
            hostbuilder.ConfigureServices(services=> {
                InitServices(services);
            });
            hostbuilder.ConfigureServices((IServiceCollection services) => {
                InitStorageProviders(services);
            });
            if (AppSetting.GetValueOfBool("IsUseDashboard"))
            {
                Console.WriteLine("***** Use Dashboard ******");
                // The dashboard settings come from the UseDashboard section, which Program fills
                // from the -dashboard: argument.
                hostbuilder.UseDashboard(options => { AppSetting.Bind("UseDashboard", options); });
            }
            hostbuilder.ConfigureApplicationParts(parts =>
            {
                // Grain classes and interfaces are found by scanning the assemblies in the
                // application's base directory.
                parts.AddFromApplicationBaseDirectory();
            });

            hostbuilder.ConfigureLogging(logger =>
            {
                //统一设置日志级別
                logger.AddConsole().SetMinimumLevel(Microsoft.Extensions.Logging.LogLevel.Warning);
            });
            return hostbuilder.Build();
        }
        /// <summary> 
        /// 异步启动Silo服务
        /// </summary> 
        /// <returns></returns>
        public async Task<ISiloHost> StartAsync()
        {
            // Exceptions from building or starting propagate to the caller, and the host is
            // returned only once it has fully started.
            var silo = SiloHostBuild();
            await silo.StartAsync();
            return silo;
        }

        private void InitStorageProviders(IServiceCollection services)
        {
            // Only assemblies already loaded into the AppDomain are scanned, so a provider in an
            // assembly that isn't loaded yet is not found.
            var itypes = AppDomain.CurrentDomain.GetAssemblies()
               .SelectMany(a => a.GetExportedTypes().Where(t => t.GetInterfaces().Contains(typeof(IGrainStorageProvider))))
               .ToArray();
            // This temporary container sees only the registrations added so far. Any singletons it
            // resolves are separate instances from the ones in the silo's final container.
            var provider = services.BuildServiceProvider();
            foreach (var item in itypes)
            {
                try
                {
                    object[] parameters = new object[] { };
                    Type[] parameterTypes = new Type[] { };
                    // Single throws unless the type has exactly one public constructor, and the
                    // rethrow below then aborts the host build.
                    var constructorParameters = item.GetConstructors().Single().GetParameters();
                    if (constructorParameters.Length > 0)
                    {
                        parameterTypes = constructorParameters.Select(a => a.ParameterType).ToArray();
                        parameters = new object[parameterTypes.Length];
                        for (int i = 0; i < parameterTypes.Length; i++)
                        {
                            // An unregistered parameter type resolves to null and is passed to the
                            // constructor as null.
                            parameters[i] = provider.GetService(parameterTypes[i]);
                        }
                    }
                    // This first instance exists only to read ProviderName. When the silo asks for
                    // storage by that name, the factory builds a second instance, reusing the
                    // pre-resolved arguments and filling any others from the silo's container.
                    IGrainStorageProvider storageProvider = (IGrainStorageProvider)Activator.CreateInstance(item, parameters);
                    services.AddSingletonNamedService<Orleans.Storage.IGrainStorage>(storageProvider.ProviderName, (s, n) => (Orleans.Storage.IGrainStorage)ActivatorUtilities.CreateInstance(s, item, parameters));
                }
                catch (Exception ex)
                {
                    // Any failure for any provider type stops the whole host build.
                    throw ex;
                }
            }
        }

        private void InitServices(IServiceCollection services)
        {
            // Each exported IDIRegister implementation needs a public parameterless constructor
            // and runs once, in assembly and type order, against the silo's service collection.
            var itypes = AppDomain.CurrentDomain.GetAssemblies()
                .SelectMany(a => a.GetExportedTypes().Where(t => t.GetInterfaces().Contains(typeof(IDIRegister))))
                .ToArray();
            foreach (var item in itypes)
            {
                 ((IDIRegister)Activator.CreateInstance(item)).Execute(services);                 
            }
        }

    }
}
