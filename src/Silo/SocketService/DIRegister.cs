using Core.Framework;
using Core.Framework.Redis;
using Core.Framework.Util.Common;
using DotNetty.IQueue;
using DotNetty.IQueue.Rabbit;
using Grain.State;
using Local.Interface;
using Microsoft.Extensions.DependencyInjection;
using Orleans;
using Silo.SocketService;
using System.Net.Mail;
using Core.DataAccess.Model;

namespace Silo.SocketService
{
    /// <summary>
    /// Found by reflection in OrleansServiceHelper.InitServices and run once, while the silo's
    /// services are being built.
    /// </summary>
    public class DIRegister : IDIRegister
    {
        public void Execute(IServiceCollection services)
        {
            //数据库工厂注入
            services.AddSingleton<IDBFactory, SQLServer>();


            //Redis
            var redisHelper = new RedisHelper();
            // Performs a read right away, so Redis is contacted at registration time rather than
            // on first use.
            redisHelper.Get<string>("key");
            services.AddSingleton<IRedisHelper>(redisHelper);

            //消息推送           
            RabbitAppSetting.LoadSelection(services, "RabbitMQ");
            services.AddSingleton<IProducter, RabbitProducter>();
        }
    }
}
